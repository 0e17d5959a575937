/*
 * Two Harmony prefixes clear armor-stand contents before the game logs out or quits. Each walks
 * the shared static rotator list and skips any entry whose rotator, stand, or ZNetView is missing
 * or whose view is invalid. For the rest, it clears items and visuals only where the stand's ZDO
 * has RotationEnabled set. Exceptions are caught and logged, so they do not propagate out of the
 * patched game method. The file also declares the three rotation modes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ArmorGallery
{
    // Clears items and visuals of every rotator with rotation enabled
    // when logging out or quitting the game, only when its view is valid
    [HarmonyPatch(typeof(Game), "Logout")]
    public static class Game_Logout_Patch
    {
        /// <summary>
        /// Since this prefix returns void, Harmony always runs the original Logout afterwards.
        /// </summary>
        public static void Prefix()
        {
            try
            {
                foreach (var rotator in ArmorGalleryRotator.s_allRotators)
                {
                    if (rotator != null && rotator.m_stand != null)
                    {
                        var nview = rotator.m_stand.GetComponent<ZNetView>();
                        // Validity is checked first so the ZDO is read only from a live network
                        // view.
                        if (nview != null && nview.IsValid())
                        {
                            // A missing key yields false, so stands that were never flagged keep
                            // their items.
                            bool rotationEnabled = nview.GetZDO().GetBool("RotationEnabled", false);
                            if (rotationEnabled)
                            {
                                rotator.ClearStandItemsAndVisuals();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ArmorGallery] Exception in Game_Logout_Patch: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(Game), "OnApplicationQuit")]
    public static class Game_OnApplicationQuit_Patch
    {
        /// <summary>
        /// This prefix repeats the logout loop, run before the application quits.
        /// </summary>
        public static void Prefix()
        {
            try
            {
                foreach (var rotator in ArmorGalleryRotator.s_allRotators)
                {
                    if (rotator != null && rotator.m_stand != null)
                    {
                        var nview = rotator.m_stand.GetComponent<ZNetView>();
                        if (nview != null && nview.IsValid())
                        {
                            bool rotationEnabled = nview.GetZDO().GetBool("RotationEnabled", false);
                            if (rotationEnabled)
                            {
                                rotator.ClearStandItemsAndVisuals();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ArmorGallery] Exception in Game_OnApplicationQuit_Patch: {ex}");
            }
        }
    }

    /// <summary>
    /// With no explicit values, the modes take 0, 1 and 2 in declaration order.
    /// </summary>
    public enum RotationMode
    {
        Sequential,
        RandomRow,
        Chaos
    }
}
