/*
 * Adds "armor gallery" behavior to armor stands. Awake binds the configuration and then applies
 * every Harmony patch in the assembly, so the patches can read the config entries whenever they
 * run. One patch attaches an ArmorGalleryRotator to each stand. Others add gallery status to the
 * stand's hover text and send Use presses to linking, pose or chest actions. The rest block item
 * removal while the stand's ZDO has RotationEnabled set. The patches share the static config
 * entries, ArmorGalleryRotator.s_activeLinkingStand (this client's stand in linking mode) and the
 * ZDO keys RotationEnabled, InLinkMode and LinkUser.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ArmorGallery
{
    [BepInPlugin("com.fenrimex.armorgallery", "ArmorGallery", "1.0.2")]
    public class ArmorGalleryPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake and static, so code without a plugin reference can reach the loaded
        /// instance.
        /// </summary>
        public static ArmorGalleryPlugin instance;

        /// <summary>
        /// Every patch reads these through .Value. They are null until Awake binds them, so a
        /// patched method running before that would throw.
        /// </summary>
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

        private void Awake()
        {
            instance = this;

            configEnabled = Config.Bind("General", "Enabled", true, 
                "Enable the automatic cycling of armor stand sets.");
                
            configRotationInterval = Config.Bind("General", "RotationInterval", 60f, 
                "Time in seconds between set rotations.");
                
            configLinkRadius = Config.Bind("General", "LinkRadius", 20f, 
                "Maximum distance in meters to find a chest to link.");
                
            // The AcceptableValueRange keeps the stored value between 1 and 12 inclusive.
            configMaxLinkedChests = Config.Bind("General", "MaxLinkedChests", 6, 
                new ConfigDescription("Maximum number of chests that can be linked to a single Armor Stand.", new AcceptableValueRange<int>(1, 12)));

            // The allowed range is 5 to 30 metres. LinkRadius above has no such limit.
            configMaxLinkDistance = Config.Bind("General", "MaxLinkDistance", 20f,
                new ConfigDescription("Maximum distance in meters between an Armor Stand and a linked chest.", new AcceptableValueRange<float>(5f, 30f)));

            configPrevChestKey = Config.Bind("Controls", "PrevChestKey", KeyCode.Q,
                "Hotkey to navigate to the previous linked chest in the UI.");
                
            configNextChestKey = Config.Bind("Controls", "NextChestKey", KeyCode.E,
                "Hotkey to navigate to the next linked chest in the UI.");

            configRotationMode = Config.Bind("General", "RotationMode", RotationMode.Sequential,
                "Set cycling mode: Sequential (cycles row by row in order), RandomRow (picks a random set row each cycle), Chaos (mix-and-matches individual armor and weapon slots from random rows).");
            // Changing the mode at runtime redraws every registered stand at once instead of
            // waiting for its next rotation. The null checks skip rotators or stands that Unity
            // has already destroyed.
            configRotationMode.SettingChanged += (s, e) => {
                foreach (var rotator in ArmorGalleryRotator.s_allRotators)
                {
                    if (rotator != null && rotator.m_stand != null)
                    {
                        rotator.UpdateStandVisualsFromActiveRow();
                    }
                }
            };

            configRandomizePoseOnCycle = Config.Bind("General", "RandomizePoseOnCycle", false,
                "When enabled, automatically chooses a random pose for the Armor Stand on each rotation cycle.");
                
            configRandomizeStanceOnCycle = Config.Bind("General", "RandomizeStanceOnCycle", false,
                "When enabled, randomly alternates weapons between Equipped and Stowed on each rotation cycle.");

            configModifierKey = Config.Bind("General", "ModifierKey", KeyCode.LeftShift,
                "Modifier key to hold while pressing Use to toggle gallery linking mode on/off.");

            configPoseModifierKey = Config.Bind("General", "PoseModifierKey", KeyCode.LeftAlt,
                "Modifier key to hold while pressing Use to cycle armor stand pose.");

            // Uses the same id as the plugin GUID. PatchAll applies every [HarmonyPatch] class in
            // this assembly, which includes all the patch classes below.
            Harmony harmony = new Harmony("com.fenrimex.armorgallery");
            harmony.PatchAll();
            Debug.Log("[ArmorGallery] Plugin loaded successfully!");
        }

        /// <summary>
        /// Returns the text bound to the "Use" action for prompts. If ZInput does not exist yet,
        /// the binding is empty, or the lookup throws, it returns the literal "Use", so prompts
        /// always have a label.
        /// </summary>
        public static string GetUseKeyName()
        {
            try
            {
                if (ZInput.instance != null)
                {
                    string key = ZInput.instance.GetBoundKeyString("Use", false);
                    if (!string.IsNullOrEmpty(key))
                        return key;
                }
            }
            catch
            {
                // Fallback
            }
            return "Use";
        }
    }

    /// <summary>
    /// Runs after each stand's Awake. The check ensures a stand never receives a second rotator.
    /// </summary>
    [HarmonyPatch(typeof(ArmorStand), "Awake")]
    public static class ArmorStand_Awake_Patch
    {
        public static void Postfix(ArmorStand __instance)
        {
            if (__instance.GetComponent<ArmorGalleryRotator>() == null)
            {
                __instance.gameObject.AddComponent<ArmorGalleryRotator>();
            }
        }
    }

    /// <summary>
    /// Adds gallery lines under the vanilla hover text of any switch whose parent has an
    /// ArmorStand. It returns quietly when the ZNetView is invalid or the stand has no rotator.
    /// </summary>
    [HarmonyPatch(typeof(Switch), "GetHoverText")]
    public static class Switch_GetHoverText_Patch
    {
        public static void Postfix(Switch __instance, ref string __result)
        {
            if (__instance == null) return;
            ArmorStand stand = __instance.GetComponentInParent<ArmorStand>();
            if (stand == null) return;

            ZNetView nview = stand.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            ArmorGalleryRotator rotator = stand.GetComponent<ArmorGalleryRotator>();
            if (rotator == null) return;

            string useKey = ArmorGalleryPlugin.GetUseKeyName();
            string modifierKey = ArmorGalleryPlugin.configModifierKey.Value.ToString();
            string poseModifierKey = ArmorGalleryPlugin.configPoseModifierKey.Value.ToString();

            // Converts the pose to 1-based for display. A current pose of 0 with 5 poses shows as
            // "(1/5)".
            int currentPoseIndex = rotator.GetCurrentPose() + 1;
            int maxPoses = rotator.GetMaxPoses();

            string statusText;
            string optionText;
            string poseText;

            // Checks the states in order. First, this client is linking this stand. Second, the
            // ZDO says some other client is linking it. Third, the stand is linked or unlinked,
            // based on RotationEnabled.
            if (ArmorGalleryRotator.s_activeLinkingStand == rotator)
            {
                int linkCount = rotator.GetLinkedChests().Count;
                // Pluralizes the count: 1 gives "1 chest", while 0 or 3 gives "0 chests" or "3
                // chests".
                statusText = $"<color=#FFD700>[Armor Gallery: In Linking Mode ({linkCount} chest{(linkCount == 1 ? "" : "s")} linked)]</color>";
                optionText = $"\n[{modifierKey} + {useKey}] Exit Linking Mode";
                __result += $"\n{statusText}{optionText}";
            }
            else if (nview.GetZDO().GetBool("InLinkMode", false) && ArmorGalleryRotator.s_activeLinkingStand != rotator)
            {
                // The LinkUser key may be missing or stored as an empty string. Both cases fall
                // back to "another player".
                string user = nview.GetZDO().GetString("LinkUser", "another player");
                if (string.IsNullOrEmpty(user)) user = "another player";
                
                statusText = $"<color=#FFAA00>[Armor Gallery: Currently being edited by {user}]</color>";
                poseText = $"\n[{poseModifierKey} + {useKey}] Change Pose ({currentPoseIndex}/{maxPoses})";
                __result += $"\n{statusText}{poseText}";
            }
            else
            {
                // RotationEnabled is the same flag that the UseItem and drop patches check to
                // decide whether the stand behaves as a gallery.
                bool isLinked = nview.GetZDO().GetBool("RotationEnabled", false);
                if (isLinked)
                {
                    int linkCount = rotator.GetLinkedChests().Count;
                    statusText = $"<color=#FFD700>[Armor Gallery: Linked ({linkCount} chest{(linkCount == 1 ? "" : "s")})]</color>";
                    optionText = $"\n[{useKey}] Open Gallery Chest";
                    string unlinkText = $"\n[{modifierKey} + {useKey}] Edit Linked Chests";
                    poseText = $"\n[{poseModifierKey} + {useKey}] Change Pose ({currentPoseIndex}/{maxPoses})";
                    
                    __result = $"{__result}\n{statusText}{optionText}{unlinkText}{poseText}";
                }
                else
                {
                    statusText = "<color=#AAAAAA>[Armor Gallery: Unlinked]</color>";
                    optionText = $"\n[{modifierKey} + {useKey}] Enter Linking Mode";
                    poseText = $"\n[{poseModifierKey} + {useKey}] Change Pose ({currentPoseIndex}/{maxPoses})";
                    
                    __result = $"{__result}\n{statusText}{optionText}{poseText}";
                }
            }
        }
    }

    /// <summary>
    /// Returning false skips the original UseItem, and __result = true reports the use as handled.
    /// Returning true lets vanilla handle it.
    /// </summary>
    [HarmonyPatch(typeof(ArmorStand), "UseItem")]
    public static class ArmorStand_UseItem_Patch
    {
        public static bool Prefix(ArmorStand __instance, Switch caller, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            ArmorGalleryRotator rotator = __instance.GetComponent<ArmorGalleryRotator>();

            // The linking modifier is checked first, so holding both modifiers toggles linking and
            // never changes the pose.
            if (Input.GetKey(ArmorGalleryPlugin.configModifierKey.Value))
            {
                if (rotator != null)
                {
                    // Even with no rotator, the press is still consumed below, so a modifier plus
                    // Use never reaches vanilla.
                    rotator.ToggleLinkingMode();
                }
                __result = true;
                return false;
            }

            if (Input.GetKey(ArmorGalleryPlugin.configPoseModifierKey.Value))
            {
                if (rotator != null)
                {
                    rotator.CyclePose();
                }
                __result = true;
                return false;
            }

            // While this client is linking any stand, every armor stand use is swallowed. Only the
            // stand being linked shows the hint message.
            if (ArmorGalleryRotator.s_activeLinkingStand != null)
            {
                if (ArmorGalleryRotator.s_activeLinkingStand == rotator)
                {
                    string useKey = ArmorGalleryPlugin.GetUseKeyName();
                    string modifierKey = ArmorGalleryPlugin.configModifierKey.Value.ToString();
                    if (user is Player player)
                    {
                        player.Message(MessageHud.MessageType.Center, $"Armor Gallery: Aim at chests and press [{useKey}] to toggle link, or [{modifierKey} + {useKey}] to exit Linking Mode.");
                    }
                }
                __result = true;
                return false;
            }

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.GetZDO().GetBool("RotationEnabled", false))
            {
                // A press on the pose switch falls through to return true, so vanilla pose
                // changing still works on linked stands. Any other switch is redirected.
                if (caller != __instance.m_changePoseSwitch)
                {
                    Container chest = rotator != null ? rotator.GetPrimaryChest() : null;
                    if (chest != null)
                    {
                        // Opens the rotator's primary chest in place of the stand's own slot, so
                        // items are managed in the chest.
                        chest.Interact(user, false, false);
                    }
                    else
                    {
                        // With no primary chest, a player only gets a hint and nothing opens.
                        if (user is Player player)
                        {
                            string useKey = ArmorGalleryPlugin.GetUseKeyName();
                            string modifierKey = ArmorGalleryPlugin.configModifierKey.Value.ToString();
                            string poseModifierKey = ArmorGalleryPlugin.configPoseModifierKey.Value.ToString();
                            player.Message(MessageHud.MessageType.Center, $"Armor Gallery: Manage items in chest, [{poseModifierKey} + {useKey}] for Pose, or [{modifierKey} + {useKey}] to edit links.");
                        }
                    }
                    __result = true;
                    return false;
                }
            }

            // Unlinked stands, or stands whose ZNetView is invalid, keep vanilla behavior.
            return true;
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "DropItem")]
    public static class ArmorStand_DropItem_Patch
    {
        /// <summary>
        /// Blocks local drops while the stand is linked and shows no message. The RPC patches below
        /// report refused remote requests.
        /// </summary>
        public static bool Prefix(ArmorStand __instance, int index)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.GetZDO().GetBool("RotationEnabled", false))
            {
                return false;
            }
            return true;
        }
    }

    public static class ArmorGalleryMessaging
    {
        /// <summary>
        /// Shows a centre-screen message to the peer given by sender. It looks for the player whose
        /// ZDO owner equals sender and sends that peer the "Message" RPC.
        /// </summary>
        public static void SendMessageToPlayer(long sender, Vector3 position, string msg)
        {
            bool sent = false;
            // 0 and Everybody name no single peer, so the search is skipped and the range
            // broadcast below is used.
            if (sender != 0L && sender != ZRoutedRpc.Everybody)
            {
                foreach (var p in Player.GetAllPlayers())
                {
                    if (p != null)
                    {
                        ZNetView pNview = p.GetComponent<ZNetView>();
                        if (pNview != null && pNview.IsValid() && pNview.GetZDO() != null)
                        {
                            if (pNview.GetZDO().GetOwner() == sender)
                            {
                                // The arguments are the message type as an int, the text, and an
                                // amount of 0.
                                pNview.InvokeRPC(sender, "Message", new object[] { (int)MessageHud.MessageType.Center, msg, 0 });
                                sent = true;
                                break;
                            }
                        }
                    }
                }
            }
            
            // Also used when no loaded player matches sender. Every player within 6 metres of
            // position gets the message.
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
        /// Handles drop requests that arrive over the network. While the stand is linked, the
        /// vanilla handler is skipped and the requester is told to use the chest.
        /// </summary>
        public static bool Prefix(ArmorStand __instance, long sender, int index)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.GetZDO().GetBool("RotationEnabled", false))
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
        /// Same refusal as RPC_DropItem, for drops requested by item name.
        /// </summary>
        public static bool Prefix(ArmorStand __instance, long sender, string name)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.GetZDO().GetBool("RotationEnabled", false))
            {
                ArmorGalleryMessaging.SendMessageToPlayer(sender, __instance.transform.position, "Armor Gallery: Manage armor sets in the linked chest.");
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "RPC_DestroyAttachment")]
    public static class ArmorStand_RPC_DestroyAttachment_Patch
    {
        /// <summary>
        /// Same refusal for removing an attachment by index while the stand is linked.
        /// </summary>
        public static bool Prefix(ArmorStand __instance, long sender, int index)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.GetZDO().GetBool("RotationEnabled", false))
            {
                ArmorGalleryMessaging.SendMessageToPlayer(sender, __instance.transform.position, "Armor Gallery: Manage armor sets in the linked chest.");
                return false;
            }
            return true;
        }
    }
}
