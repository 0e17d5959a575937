/*
 * Adds an armor-stand gallery: it binds the settings, attaches a rotator component to every armor
 * stand and patches the stand's use, hover, drop and visual methods. Every patch reads the same
 * per-stand value, the "RotationEnabled" bool on the stand's ZDO. When that value is set, the
 * patches refuse item changes and skip drops, destruction and the base visual refresh. Use presses
 * are routed in a fixed order: the linking modifier first, then the pose modifier, then any stand
 * in linking mode, then linked status. Hover text is built from the static active-linking rotator
 * and the ZDO values "InLinkMode", "LinkUser" and "RotationEnabled". Changing the rotation mode
 * redraws every live rotator at once.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ArmorGallery
{
    /// <summary>
    /// The same identifier string is passed to the Harmony instance in Awake, so the patches are
    /// registered under the plugin's own id.
    /// </summary>
    [BepInPlugin("com.fenrimex.armorgallery", "ArmorGallery", "1.0.6")]
    public class ArmorGalleryPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake; it stays null until the plugin object has woken.
        /// </summary>
        public static ArmorGalleryPlugin instance;

        // Configuration Entries
        public static ConfigEntry<bool> configEnabled;
        public static ConfigEntry<float> configRotationInterval;
        public static ConfigEntry<float> configLinkRadius;
        public static ConfigEntry<int> configMaxLinkedChests;
        public static ConfigEntry<float> configMaxLinkDistance;
        public static ConfigEntry<KeyCode> configPrevChestKey;
        public static ConfigEntry<KeyCode> configNextChestKey;

        public static ConfigEntry<RotationMode> configRotationMode;
        public static ConfigEntry<KeyCode> configModifierKey;
        public static ConfigEntry<KeyCode> configPoseModifierKey;
        public static ConfigEntry<bool> configRandomizePoseOnCycle;
        public static ConfigEntry<bool> configRandomizeStanceOnCycle;

        /// <summary>
        /// Every config entry is bound before PatchAll runs. Because the patches read entries such
        /// as configModifierKey.Value directly, patching first could let a hooked method run while
        /// those static fields are still null.
        /// </summary>
        void Awake()
        {
            instance = this;

            configEnabled = Config.Bind("General", "Enabled", true, "Enable the automatic cycling of armor stand sets.");
            configRotationInterval = Config.Bind("General", "RotationInterval", 60f, "Time in seconds between set rotations.");
            configLinkRadius = Config.Bind("General", "LinkRadius", 20f, "Maximum distance in meters to find a chest to link.");
            // The AcceptableValueRange clamps an edited value into 1 to 12, so a config file value
            // of 0 or 50 is read back as 1 or 12.
            configMaxLinkedChests = Config.Bind("General", "MaxLinkedChests", 6, new ConfigDescription("Maximum number of chests that can be linked to a single Armor Stand.", new AcceptableValueRange<int>(1, 12)));
            configMaxLinkDistance = Config.Bind("General", "MaxLinkDistance", 20f, new ConfigDescription("Maximum distance in meters between an Armor Stand and a linked chest.", new AcceptableValueRange<float>(5f, 30f)));
            configPrevChestKey = Config.Bind("Controls", "PrevChestKey", KeyCode.Q, "Hotkey to navigate to the previous linked chest in the UI.");
            configNextChestKey = Config.Bind("Controls", "NextChestKey", KeyCode.E, "Hotkey to navigate to the next linked chest in the UI.");

            configRotationMode = Config.Bind("General", "RotationMode", RotationMode.Sequential, "Set cycling mode: Sequential (cycles row by row in order), RandomRow (picks a random set row each cycle), Chaos (mix-and-matches individual armor and weapon slots from random rows).");
            // Fires when the value changes while the game runs. Without this handler, stands would
            // keep showing the layout of the old mode. Null rotators and rotators without a stand
            // are skipped, so a destroyed stand left in s_allRotators does not break the loop.
            configRotationMode.SettingChanged += (s, e) =>
            {
                foreach (var rotator in ArmorGalleryRotator.s_allRotators)
                {
                    if (rotator != null && rotator.m_stand != null)
                    {
                        rotator.UpdateStandVisualsFromActiveRow();
                    }
                }
            };
            configRandomizePoseOnCycle = Config.Bind("General", "RandomizePoseOnCycle", false, "When enabled, automatically chooses a random pose for the Armor Stand on each rotation cycle.");
            configRandomizeStanceOnCycle = Config.Bind("General", "RandomizeStanceOnCycle", false, "When enabled, randomly alternates weapons between Equipped and Stowed on each rotation cycle.");
            configModifierKey = Config.Bind("General", "ModifierKey", KeyCode.LeftShift, "Modifier key to hold while pressing Use to toggle gallery linking mode on/off.");
            configPoseModifierKey = Config.Bind("General", "PoseModifierKey", KeyCode.LeftAlt, "Modifier key to hold while pressing Use to cycle armor stand pose.");

            Harmony harmony = new Harmony("com.fenrimex.armorgallery");
            harmony.PatchAll();
            Debug.Log("[ArmorGallery] Plugin loaded successfully!");
        }

        /// <summary>
        /// Asks the game's input system for the key bound to the "Use" action. If ZInput is
        /// missing, the lookup throws, or the result is empty, it returns the literal "Use", so
        /// prompts always have a label to show.
        /// </summary>
        public static string GetUseKeyName()
        {
            try
            {
                if (ZInput.instance != null)
                {
                    string keyStr = ZInput.instance.GetBoundKeyString("Use", false);
                    if (!string.IsNullOrEmpty(keyStr))
                        return keyStr;
                }
            }
            catch {}
            return "Use";
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "Awake")]
    public static class ArmorStand_Awake_Patch
    {
        /// <summary>
        /// The null check keeps each stand at a single rotator, even if a rotator is already on the
        /// object before this postfix runs.
        /// </summary>
        public static void Postfix(ArmorStand __instance)
        {
            if (__instance.GetComponent<ArmorGalleryRotator>() == null)
            {
                __instance.gameObject.AddComponent<ArmorGalleryRotator>();
            }
        }
    }

    [HarmonyPatch(typeof(Switch), "GetHoverText")]
    public static class Switch_GetHoverText_Patch
    {
        /// <summary>
        /// Runs for every Switch in the game, so it first climbs to a parent ArmorStand. It leaves
        /// the text untouched for switches that are not on a stand, stands without a valid view, or
        /// stands without a rotator. The branches below take precedence in order: this client's own
        /// linking stand, then a stand flagged as being linked by someone else, then the linked or
        /// unlinked state.
        /// </summary>
        public static void Postfix(Switch __instance, ref string __result)
        {
            if (__instance == null) return;
            ArmorStand stand = __instance.GetComponentInParent<ArmorStand>();
            if (stand == null) return;

            ZNetView view = stand.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;

            ArmorGalleryRotator rotator = stand.GetComponent<ArmorGalleryRotator>();
            if (rotator == null) return;

            string keyName = ArmorGalleryPlugin.GetUseKeyName();
            string modKeyName = ArmorGalleryPlugin.configModifierKey.Value.ToString();
            string poseModKeyName = ArmorGalleryPlugin.configPoseModifierKey.Value.ToString();

            // Adds one so the first pose index, 0, is shown as pose 1; with index 2 and five poses
            // the prompt reads "3/5".
            int currentPose = rotator.GetCurrentPose() + 1;
            int maxPoses = rotator.GetMaxPoses();

            if (ArmorGalleryRotator.s_activeLinkingStand == rotator)
            {
                int count = rotator.GetLinkedChestCount();
                // The plural suffix is dropped only when the count is exactly 1, so 0 reads "0
                // chests" and 1 reads "1 chest".
                string galleryStatus = $"<color=#FFD700>[Armor Gallery: In Linking Mode ({count} chest{(count == 1 ? "" : "s")} linked)]</color>";
                string action = $"\n[{modKeyName} + {keyName}] Exit Linking Mode";
                __result = $"{__result}\n{galleryStatus}{action}";
            }
            else if (view.GetZDO().GetBool("InLinkMode", false) && ArmorGalleryRotator.s_activeLinkingStand != rotator)
            {
                // GetString returns a stored empty string rather than the default, so the next
                // line replaces an empty name as well.
                string user = view.GetZDO().GetString("LinkUser", "another player");
                if (string.IsNullOrEmpty(user)) user = "another player";
                string editingStatus = $"<color=#FFAA00>[Armor Gallery: Currently being edited by {user}]</color>";
                string poseAction = $"\n[{poseModKeyName} + {keyName}] Change Pose ({currentPose}/{maxPoses})";
                __result = $"{__result}\n{editingStatus}{poseAction}";
            }
            else
            {
                // This branch is reached only when no one holds the stand in linking mode, so it
                // reports just the locked or unlocked state.
                bool isLinked = view.GetZDO().GetBool("RotationEnabled", false);
                if (isLinked)
                {
                    int count = rotator.GetLinkedChestCount();
                    string galleryStatus = $"<color=#FFD700>[Armor Gallery: Locked - Linked ({count} chest{(count == 1 ? "" : "s")})]</color>";
                    string openAction = $"\n[{keyName}] Open Gallery Chest";
                    string editAction = $"\n[{modKeyName} + {keyName}] Edit Linked Chests";
                    string poseAction = $"\n[{poseModKeyName} + {keyName}] Change Pose ({currentPose}/{maxPoses})";
                    __result = $"{__result}\n{galleryStatus}{openAction}{editAction}{poseAction}";
                }
                else
                {
                    string galleryStatus = $"<color=#AAAAAA>[Armor Gallery: Unlinked]</color>";
                    string editAction = $"\n[{modKeyName} + {keyName}] Enter Linking Mode";
                    string poseAction = $"\n[{poseModKeyName} + {keyName}] Change Pose ({currentPose}/{maxPoses})";
                    __result = $"{__result}\n{galleryStatus}{editAction}{poseAction}";
                }
            }
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "UseItem")]
    public static class ArmorStand_UseItem_Patch
    {
        /// <summary>
        /// Returning false skips the original UseItem, and setting __result to true reports the
        /// press as handled. Because the linking modifier is checked before the pose modifier,
        /// holding both keys toggles linking mode.
        /// </summary>
        public static bool Prefix(ArmorStand __instance, Switch caller, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            ArmorGalleryRotator rotator = __instance.GetComponent<ArmorGalleryRotator>();

            // 1. Handle Linking Modifier (always active to toggle linking mode on/off)
            if (Input.GetKey(ArmorGalleryPlugin.configModifierKey.Value))
            {
                // The press is consumed even without a rotator, so a modifier press never falls
                // through to the normal equip behaviour.
                if (rotator != null)
                {
                    rotator.ToggleLinkingMode();
                }
                __result = true;
                return false;
            }

            // 2. Handle Pose Modifier (always active to change pose directly)
            if (Input.GetKey(ArmorGalleryPlugin.configPoseModifierKey.Value))
            {
                if (rotator != null)
                {
                    rotator.CyclePose();
                }
                __result = true;
                return false;
            }

            // 3. Check if any armor stand is actively in linking mode
            if (ArmorGalleryRotator.s_activeLinkingStand != null)
            {
                // While any stand is in linking mode on this client, use presses on every stand
                // are swallowed. Only the stand being linked shows the instructions, so other
                // stands silently do nothing until linking mode ends.
                if (ArmorGalleryRotator.s_activeLinkingStand == rotator)
                {
                    string keyName = ArmorGalleryPlugin.GetUseKeyName();
                    string modKeyName = ArmorGalleryPlugin.configModifierKey.Value.ToString();
                    Player player = user as Player;
                    if (player != null)
                    {
                        player.Message(MessageHud.MessageType.Center, $"Armor Gallery: Aim at chests and press [{keyName}] to toggle link, or [{modKeyName} + {keyName}] to exit Linking Mode.");
                    }
                }
                __result = true;
                return false;
            }

            // 4. Check if this armor stand is linked to a gallery chest
            ZNetView view = __instance.GetComponent<ZNetView>();
            // A missing or invalid view counts as unlinked, so the stand keeps its normal
            // behaviour.
            bool isLinked = view != null && view.IsValid() && view.GetZDO().GetBool("RotationEnabled", false);
            if (isLinked)
            {
                // Linked stands: Blocking equipment modification if player actively holds a weapon or armor piece
                if (item != null)
                {
                    Player player = user as Player;
                    if (player != null)
                    {
                        player.Message(MessageHud.MessageType.Center, "Armor Stand is locked by Armor Gallery. Manage gear in the linked chest.");
                    }
                    __result = true;
                    return false;
                }
                else
                {
                    // If the user is not trying to switch pose (caller is not the pose switch)
                    if (caller != __instance.m_changePoseSwitch)
                    {
                        // Empty-handed use on any switch except the pose switch opens the primary
                        // chest, or shows the key hint if there is none. The pose switch on a
                        // linked stand skips this block and reaches the original method.
                        Container primaryChest = rotator != null ? rotator.GetPrimaryChest() : null;
                        if (primaryChest != null)
                        {
                            // Player empty-handed right-clicking on linked switch opens the primary chest GUI
                            primaryChest.Interact(user, false, false);
                        }
                        else
                        {
                            Player player = user as Player;
                            if (player != null)
                            {
                                string keyName = ArmorGalleryPlugin.GetUseKeyName();
                                string modKeyName = ArmorGalleryPlugin.configModifierKey.Value.ToString();
                                string poseModKeyName = ArmorGalleryPlugin.configPoseModifierKey.Value.ToString();
                                player.Message(MessageHud.MessageType.Center, $"Armor Gallery: Manage items in chest, [{poseModKeyName} + {keyName}] for Pose, or [{modKeyName} + {keyName}] to edit links.");
                            }
                        }
                        __result = true;
                        return false;
                    }
                }
            }

            // Otherwise run the standard armor stand behaviour
            return true;
        }
    }

    // Block dropping items from linked Armor Stands
    [HarmonyPatch(typeof(ArmorStand), "DropItem")]
    public static class ArmorStand_DropItem_Patch
    {
        /// <summary>
        /// Skipping the original keeps a linked stand's displayed gear from being dropped on this
        /// client.
        /// </summary>
        public static bool Prefix(ArmorStand __instance, int index)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            bool isLinked = view != null && view.IsValid() && view.GetZDO().GetBool("RotationEnabled", false);
            if (isLinked)
            {
                return false;
            }
            return true;
        }
    }

    // Block drops on Armor Stand destruction
    [HarmonyPatch(typeof(ArmorStand), "OnDestroyed")]
    public static class ArmorStand_OnDestroyed_Patch
    {
        /// <summary>
        /// The whole original method is skipped for a linked stand, not only its item drops, so
        /// none of its destruction work runs.
        /// </summary>
        public static bool Prefix(ArmorStand __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            bool isLinked = view != null && view.IsValid() && view.GetZDO().GetBool("RotationEnabled", false);
            if (isLinked)
            {
                return false;
            }
            return true;
        }
    }

    // Block equipment attachment updates for linked Armor Stands
    [HarmonyPatch(typeof(ArmorStand), "UpdateVisual")]
    public static class ArmorStand_UpdateVisual_Patch
    {
        /// <summary>
        /// Skipping the base visual refresh keeps the game from redrawing a linked stand's
        /// attachments. The gear shown is then left to the rotator's calls such as
        /// UpdateStandVisualsFromActiveRow.
        /// </summary>
        public static bool Prefix(ArmorStand __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            bool isLinked = view != null && view.IsValid() && view.GetZDO().GetBool("RotationEnabled", false);
            if (isLinked)
            {
                return false;
            }
            return true;
        }
    }

    // Report every attachment slot as occupied for linked Armor Stands
    [HarmonyPatch(typeof(ArmorStand), "HaveAttachment")]
    public static class ArmorStand_HaveAttachment_Patch
    {
        /// <summary>
        /// Reports every index as occupied, so any check that depends on a free slot treats a
        /// linked stand as full.
        /// </summary>
        public static bool Prefix(ArmorStand __instance, int index, ref bool __result)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            bool isLinked = view != null && view.IsValid() && view.GetZDO().GetBool("RotationEnabled", false);
            if (isLinked)
            {
                __result = true;
                return false;
            }
            return true;
        }
    }

    public static class ArmorGalleryMessaging
    {
        /// <summary>
        /// Sends a refusal to the peer that sent an RPC. It looks for the player whose ZDO owner
        /// matches the sender id and stops at the first match. A sender of 0 skips that search.
        /// </summary>
        public static void SendMessageToPlayer(long sender, Vector3 position, string msg)
        {
            bool sent = false;
            if (sender != 0L)
            {
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p != null)
                    {
                        ZNetView pv = p.GetComponent<ZNetView>();
                        if (pv != null && pv.IsValid() && pv.GetZDO() != null && pv.GetZDO().GetOwner() == sender)
                        {
                            // Only the matching player's view receives the message, through the
                            // game's "Message" RPC.
                            pv.InvokeRPC(sender, "Message", (int)MessageHud.MessageType.Center, msg, 0);
                            sent = true;
                            break;
                        }
                    }
                }
            }

            // If no player owned by the sender is loaded, the message goes instead to every player
            // within 6 meters of the stand. That can include players other than the sender.
            if (!sent)
            {
                Player.MessageAllInRange(position, 6f, MessageHud.MessageType.Center, msg, null);
            }
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "RPC_DropItem")]
    public static class ArmorStand_RPC_DropItem_Patch
    {
        /// <summary>
        /// These RPC prefixes cover drop and destroy requests that come over the network. The
        /// sender id lets the refusal go back to the player who asked. Returning false leaves the
        /// linked stand's attachments as they are.
        /// </summary>
        public static bool Prefix(ArmorStand __instance, long sender, int index)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            bool isLinked = view != null && view.IsValid() && view.GetZDO().GetBool("RotationEnabled", false);
            if (isLinked)
            {
                ArmorGalleryMessaging.SendMessageToPlayer(sender, __instance.transform.position, "Armor Gallery: Manage armor sets in the linked chest.");
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "RPC_DropItemByName")]
    public static class ArmorStand_RPC_DropItemByName_Patch
    {
        /// <summary>
        /// Blocks name-based drop requests in the same way, so a linked stand cannot be emptied by
        /// item name either.
        /// </summary>
        public static bool Prefix(ArmorStand __instance, long sender, string name)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            bool isLinked = view != null && view.IsValid() && view.GetZDO().GetBool("RotationEnabled", false);
            if (isLinked)
            {
                ArmorGalleryMessaging.SendMessageToPlayer(sender, __instance.transform.position, "Armor Gallery: Manage armor sets in the linked chest.");
                return false;
            }
            return true;
        }
    }

    // Block equipment attachment destruction for linked Armor Stands
    [HarmonyPatch(typeof(ArmorStand), "RPC_DestroyAttachment")]
    public static class ArmorStand_RPC_DestroyAttachment_Patch
    {
        /// <summary>
        /// Refusing here keeps a linked stand's attachments from being destroyed through the
        /// network request, and the sender receives the same chest-management hint.
        /// </summary>
        public static bool Prefix(ArmorStand __instance, long sender, int index)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            bool isLinked = view != null && view.IsValid() && view.GetZDO().GetBool("RotationEnabled", false);
            if (isLinked)
            {
                ArmorGalleryMessaging.SendMessageToPlayer(sender, __instance.transform.position, "Armor Gallery: Manage armor sets in the linked chest.");
                return false;
            }
            return true;
        }
    }
}
