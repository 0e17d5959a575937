/*
 * Hooks the game's logout and application-quit paths with Harmony prefixes that run before the
 * original methods. Both walk the shared static rotator list, skip entries whose rotator or stand
 * is gone, and clear only stands whose network data has rotation switched on, passing false for
 * unlinking, so their item keys keep the lock marker. Any exception is caught and logged so the
 * game's own logout or quit still proceeds.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ArmorGallery
{
    [HarmonyPatch(typeof(Game), "Logout")]
    public static class Game_Logout_Patch
    {
        public static void Prefix()
        {
            try
            {
                foreach (ArmorGalleryRotator rotator in ArmorGalleryRotator.s_allRotators)
                {
                    if (rotator != null && rotator.m_stand != null)
                    {
                        ZNetView zNetView = rotator.m_stand.GetComponent<ZNetView>();
                        // Reads the flag from the stand's synced ZDO; without a valid view there
                        // is no data, so that stand is left as it is.
                        if (zNetView != null && zNetView.IsValid() && zNetView.GetZDO().GetBool("RotationEnabled"))
                        {
                            rotator.ClearStandItemsAndVisuals(unlinking: false);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[ArmorGallery] Exception in Game_Logout_Patch: {ex}");
            }
        }
    }

    /// <summary>
    /// Same loop as the logout patch, run before the quit handler.
    /// </summary>
    [HarmonyPatch(typeof(Game), "OnApplicationQuit")]
    public static class Game_OnApplicationQuit_Patch
    {
        public static void Prefix()
        {
            try
            {
                foreach (ArmorGalleryRotator rotator in ArmorGalleryRotator.s_allRotators)
                {
                    if (rotator != null && rotator.m_stand != null)
                    {
                        ZNetView zNetView = rotator.m_stand.GetComponent<ZNetView>();
                        if (zNetView != null && zNetView.IsValid() && zNetView.GetZDO().GetBool("RotationEnabled"))
                        {
                            rotator.ClearStandItemsAndVisuals(unlinking: false);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[ArmorGallery] Exception in Game_OnApplicationQuit_Patch: {ex}");
            }
        }
    }
}
