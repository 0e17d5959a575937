/*
 * Harmony patches that connect the game's inventory screen and chests to armor stands that have
 * linked chests. Showing, hiding and closing a container feed the shared static state in
 * ArmorGalleryUI (activeContainer, activeStand). The per-frame container and grid updates then add
 * or refresh the extra UI while a linked chest is open, and grid drops are limited by column to
 * matching item types. While a stand is in linking mode (ArmorGalleryRotator.s_activeLinkingStand
 * is set), interacting with a chest toggles its link instead of opening it, and hover text shows
 * the link state. Destroyed chests are reported to every rotator that links them, and configured
 * keys step through a stand's linked chests.
 */
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ArmorGallery
{
    /// <summary>
    /// The Type array picks the Show(Container, int) overload, so the opened container reaches
    /// ArmorGalleryUI after the game has built its own view.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Show", new System.Type[] { typeof(Container), typeof(int) })]
    public static class InventoryGui_Show_Patch
    {
        public static void Postfix(InventoryGui __instance, Container container)
        {
            ArmorGalleryUI.OnShowContainer(__instance, container);
        }
    }

    /// <summary>
    /// Hide and CloseContainer both call OnHideContainer, so the gallery state is cleared whichever
    /// way the screen closes.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    public static class InventoryGui_Hide_Patch
    {
        public static void Postfix(InventoryGui __instance)
        {
            ArmorGalleryUI.OnHideContainer(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
    public static class InventoryGui_CloseContainer_Patch
    {
        public static void Postfix(InventoryGui __instance)
        {
            ArmorGalleryUI.OnHideContainer(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer", new System.Type[] { typeof(Player) })]
    public static class InventoryGui_UpdateContainer_Patch
    {
        // Runs before the game's own container update and always returns true, so the original
        // still runs. For a chest linked to a stand, the auto-close distance becomes the
        // configured link distance plus 5 (a setting of 20 gives 25). Any other chest is set back
        // to 4, so a widened value does not carry over to an unlinked chest.
        public static bool Prefix(InventoryGui __instance, Player player)
        {
            if (__instance == null || player == null) return true;

            // currentContainerField is read by reflection; if it was not found, the chest is
            // treated as absent and nothing is changed.
            var container = ArmorGalleryUI.currentContainerField != null ? (Container)ArmorGalleryUI.currentContainerField.GetValue(__instance) : null;
            if (container != null)
            {
                var stand = ArmorGalleryUI.GetLinkedArmorStand(container);
                if (stand != null)
                {
                    __instance.m_autoCloseDistance = ArmorGalleryPlugin.configMaxLinkDistance.Value + 5f;
                    
                    var nview = container.GetComponent<ZNetView>();
                    // Ownership is claimed only when the network view is valid and another peer
                    // owns it.
                    if (nview != null && nview.IsValid() && !nview.IsOwner())
                    {
                        nview.ClaimOwnership();
                    }
                }
                else
                {
                    __instance.m_autoCloseDistance = 4f;
                }
            }
            return true;
        }

        // Runs after the game's update. If a linked chest is open but is not the active one, the
        // show logic is re-run so that activeStand matches it. The UI is injected only when its
        // elements are missing; otherwise only the grid transform is reapplied.
        public static void Postfix(InventoryGui __instance, Player player)
        {
            if (__instance == null || __instance.m_container == null) return;

            var container = ArmorGalleryUI.currentContainerField != null ? (Container)ArmorGalleryUI.currentContainerField.GetValue(__instance) : null;
            if (container == null) return;
            
            var stand = ArmorGalleryUI.GetLinkedArmorStand(container);
            if (stand == null) return;

            // Check if the InventoryGui is operating on our active chest
            if (ArmorGalleryUI.activeContainer != container)
            {
                ArmorGalleryUI.OnShowContainer(__instance, container);
            }

            if (ArmorGalleryUI.activeStand != null)
            {
                if (!ArmorGalleryUI.HasValidUIElements())
                {
                    ArmorGalleryUI.InjectUI(__instance, container);
                }
                else
                {
                    // Don't call UpdateMisplacedSlotHighlights here; the highlights are
                    // handled by InventoryGrid_UpdateInventory.
                    // We should ONLY run InjectUI if elements didn't exist.
                    ArmorGalleryUI.EnforceGridTransform(__instance);
                }
            }
        }
    }

    /// <summary>
    /// Fires for every grid refresh, but only the container grid (fetched from InventoryGui by
    /// reflection) is handled, so the player's own grid is left untouched.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory", new System.Type[] { typeof(Inventory), typeof(Player), typeof(ItemDrop.ItemData) })]
    public static class InventoryGrid_UpdateInventory_Patch
    {
        public static void Postfix(InventoryGrid __instance, Inventory inventory, Player player, ItemDrop.ItemData dragItem)
        {
            if (InventoryGui.instance == null || ArmorGalleryUI.activeContainer == null || ArmorGalleryUI.activeStand == null) return;

            var containerGrid = (InventoryGrid)ArmorGalleryUI.containerGridField.GetValue(InventoryGui.instance);
            if (__instance == containerGrid)
            {
                if (!ArmorGalleryUI.HasValidUIElements())
                {
                    ArmorGalleryUI.InjectUI(InventoryGui.instance, ArmorGalleryUI.activeContainer);
                }
                else
                {
                    ArmorGalleryUI.UpdateMisplacedSlotHighlights(InventoryGui.instance, ArmorGalleryUI.activeContainer);
                }
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    public static class InventoryGrid_DropItem_Patch
    {
        /// <summary>
        /// Blocks a drop into the active linked chest when the target column rejects the item.
        /// Setting __result to false and returning false skips the game's DropItem. For example, a
        /// Chest-type item dropped at x = 0 fails the Helmet check and stays where it was. Drops
        /// into any other inventory go through unchanged.
        /// </summary>
        public static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
        {
            var inv = __instance.GetInventory();
            if (ArmorGalleryUI.activeStand != null && ArmorGalleryUI.activeContainer != null && inv != null)
            {
                var rotator = ArmorGalleryUI.activeStand.GetComponent<ArmorGalleryRotator>();
                if (rotator != null && rotator.IsChestLinked(ArmorGalleryUI.activeContainer) && ArmorGalleryUI.activeContainer.GetInventory() == inv)
                {
                    if (!IsItemValidForSlot(pos.x, item, inv, pos.y))
                    {
                        __result = false;
                        return false;
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Matches on the item type or the attach override first, then falls back to substring
        /// checks on the lower-cased item name and drop-prefab name. A prefab whose name contains
        /// "crossbow" already matches on "bow".
        /// </summary>
        public static bool IsTwoHandedWeapon(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            var type = item.m_shared.m_itemType;
            var attachType = item.m_shared.m_attachOverride;
            
            if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || 
                type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || 
                type == ItemDrop.ItemData.ItemType.Bow ||
                attachType == ItemDrop.ItemData.ItemType.Bow || 
                attachType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || 
                attachType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            {
                return true;
            }
            
            string n = item.m_shared.m_name != null ? item.m_shared.m_name.ToLower() : "";
            string dp = item.m_dropPrefab != null ? item.m_dropPrefab.name.ToLower() : "";
            
            if (n.Contains("bow") || n.Contains("crossbow") || dp.Contains("bow") || dp.Contains("crossbow") || n.Contains("dual") || n.Contains("berserker") || dp.Contains("early") || dp.Contains("dual"))
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Maps grid column to allowed type: 0 helmet, 1 chest, 2 legs, 3 shield, 4 any weapon,
        /// torch or bow, 5 shoulder. Columns 6 and above, and a null item, accept anything.
        /// </summary>
        public static bool IsItemValidForSlot(int slotIndex, ItemDrop.ItemData item, Inventory inv = null, int row = -1)
        {
            if (item == null) return true;
            var type = item.m_shared.m_itemType;

            switch (slotIndex)
            {
                case 0: return type == ItemDrop.ItemData.ItemType.Helmet;
                case 1: return type == ItemDrop.ItemData.ItemType.Chest;
                case 2: return type == ItemDrop.ItemData.ItemType.Legs;
                case 3: return type == ItemDrop.ItemData.ItemType.Shield;
                case 4: return type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Torch || type == ItemDrop.ItemData.ItemType.Bow;
                case 5: return type == ItemDrop.ItemData.ItemType.Shoulder;
                default: return true;
            }
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    public static class Container_Interact_Patch
    {
        /// <summary>
        /// During linking mode, any chest interaction toggles that chest's link on the active
        /// stand. __result = true reports the interaction as handled.
        /// </summary>
        public static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (ArmorGalleryRotator.s_activeLinkingStand != null)
            {
                ArmorGalleryRotator.s_activeLinkingStand.ToggleChestLink(__instance);
                __result = true;
                return false; // Skip original Interact logic to avoid opening the chest
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    public static class Container_GetHoverText_Patch
    {
        public static void Postfix(Container __instance, ref string __result)
        {
            // Hover text is changed only while a stand is in linking mode.
            if (__instance == null || ArmorGalleryRotator.s_activeLinkingStand == null) return;
            // The key name comes from the plugin, so the hint matches the player's current use
            // binding.
            string keyName = ArmorGalleryPlugin.GetUseKeyName();
            if (ArmorGalleryRotator.s_activeLinkingStand.IsChestLinked(__instance))
                __result += $"\n<color=#FF4444>[{keyName}] Unlink from Armor Stand</color>";
            else
            {
                // A chest linked to a different stand gets a warning instead of a link prompt.
                ArmorGalleryRotator other = ArmorGalleryRotator.GetRotatorLinkingChest(__instance);
                if (other != null && other != ArmorGalleryRotator.s_activeLinkingStand)
                    __result += "\n<color=#FFAA00>[Chest already linked to another Armor Stand]</color>";
                else
                    __result += $"\n<color=#00FF00>[{keyName}] Link to Armor Stand</color>";
            }
        }
    }

    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    public static class Container_OnDestroyed_Patch
    {
        /// <summary>
        /// A prefix, so each rotator is told while the container still exists. Every rotator that
        /// links it is notified, and null entries in the registry are skipped.
        /// </summary>
        public static void Prefix(Container __instance)
        {
            if (__instance == null) return;

            foreach (var rotator in ArmorGalleryRotator.s_allRotators)
            {
                if (rotator != null && rotator.IsChestLinked(__instance))
                {
                    rotator.OnChestDestroyed(__instance);
                }
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    public static class InventoryGui_Update_Patch
    {
        /// <summary>
        /// Lets the player page through a stand's linked chests while one of them is open.
        /// </summary>
        public static void Postfix(InventoryGui __instance)
        {
            if (__instance == null || !__instance.IsContainerOpen() || ArmorGalleryUI.activeStand == null || ArmorGalleryUI.activeContainer == null) return;

            var rotator = ArmorGalleryUI.activeStand.GetComponent<ArmorGalleryRotator>();
            if (rotator == null) return;
            
            var chests = rotator.GetLinkedChests();
            // Fewer than two linked chests leaves nothing to switch to. IndexOf returns -1 when
            // the active chest is not in this stand's list.
            if (chests.Count <= 1) return;

            int currentIndex = chests.IndexOf(ArmorGalleryUI.activeContainer);
            if (currentIndex < 0) return;

            // Steps follow list order without wrapping. With three chests and the first one open,
            // the previous key does nothing and the next key opens index 1. The previous key is
            // checked first, so it wins if both are pressed in the same frame.
            if (Input.GetKeyDown(ArmorGalleryPlugin.configPrevChestKey.Value))
            {
                if (currentIndex > 0)
                {
                    // Use and JoyUse are reset before switching, clearing their button state so
                    // the same press is not also read as an interaction.
                    ZInput.ResetButtonStatus("Use");
                    ZInput.ResetButtonStatus("JoyUse");
                    ArmorGalleryUI.SwitchToContainer(__instance, chests[currentIndex - 1]);
                }
            }
            else if (Input.GetKeyDown(ArmorGalleryPlugin.configNextChestKey.Value))
            {
                if (currentIndex < chests.Count - 1)
                {
                    ZInput.ResetButtonStatus("Use");
                    ZInput.ResetButtonStatus("JoyUse");
                    ArmorGalleryUI.SwitchToContainer(__instance, chests[currentIndex + 1]);
                }
            }
        }
    }
}
