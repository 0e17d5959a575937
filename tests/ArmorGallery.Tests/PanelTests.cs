/*
 * Drives the gallery chest panel through Session command strings and asserts on the text dump of
 * the inventory UI that the "ui" command returns. Tests link a stand to one or two chests, open
 * them, and check the AG_ overlay elements, grid scaling and the tall-chest layout. They also
 * cover refused drops into wrong columns, the equip and stance buttons, paging between linked
 * chests and the auto-close distance. Opening an unlinked chest or closing the panel is checked to
 * undo each layout change.
 */
using System.Linq;
using ArmorGallery;
using UnityEngine;
using Xunit;

namespace ArmorGallery.Tests
{
    /// <summary>Jobs 9 to 14: the gallery chest panel.</summary>
    public class PanelTests
    {
        /// <summary>
        /// Stand 1 is linked to chest 2, which holds IronHelm in column 0 and RoundShield in the
        /// chest column 1 of row 0. Chest 3 is 6 wide and 5 tall, with BronzeHelm in row 1.
        /// Shift-using the stand before and after using chest 3 links it as the second chest.
        /// </summary>
        private static Session TwoChests()
        {
            Session s = Session.LinkedStand("put 2 0 0 IronHelm", "put 2 1 0 RoundShield");
            s.Do("spawn piece_chest_wood -3 0 6 5", "put 3 0 1 BronzeHelm", "use 1 +LeftShift", "use 3", "use 1 +LeftShift");
            return s;
        }

        [Fact]
        public void Job9_OpeningALinkedChestAddsTheOverlayAndClosingRemovesIt()
        {
            Session s = TwoChests();
            s.Do("use 1");
            // The dump lists each element's name, the slot or parent it sits on, its text, and
            // whether it is a button and active.
            string ui = s.Do("ui");
            foreach (string header in new[] { "Head", "Chest", "Legs", "Shield", "Weapon", "Cape" })
            {
                Assert.Contains($"AG_Header_{header} on slot ", ui);
            }
            // Row labels are numbered from 1, so row 3 of the first chest reads "Set 4".
            Assert.Contains("AG_Label_3 on slot 0,3 \"Set 4\"", ui);
            Assert.Contains("AG_EquipBtn_2 on slot 5,2 \"Equip\" button", ui);
            Assert.Contains("AG_PoseBtn on slot 0,3 \"Pose 1/16\" button", ui);
            Assert.Contains("AG_StanceBtn on slot 0,3 \"Stowed\" button", ui);
            // This is the same scale and offset as the 6-by-4 case in the grid scaling theory.
            Assert.Contains("grid scale (0.85, 0.85, 1.00) at (24.00, -4.00)", ui);
            // The shield in column 1, which is the chest column, gets a badge, while the helmet in
            // its own column 0 gets none.
            Assert.Contains("AG_MisplacedBadge on slot 1,0 \"!\" active", ui);
            Assert.DoesNotContain("AG_MisplacedBadge on slot 0,0", ui);

            s.Chest("2").RemoveItem(s.Chest("2").GetItemAt(1, 0));
            // Emptying the slot leaves the badge object in place and only makes it inactive.
            Assert.Contains("AG_MisplacedBadge on slot 1,0 \"!\" inactive", s.Do("ui"));

            // Chest 4 is spawned after the panel closes and is never linked. Opening it must show
            // no AG_ elements and an unscaled grid, and uiElements must be empty.
            s.Do("close", "spawn piece_chest 2 2", "use 4");
            ui = s.Do("ui");
            Assert.DoesNotContain("AG_", ui);
            Assert.Contains("grid scale (1.00, 1.00, 1.00) at (0.00, 0.00)", ui);
            Assert.Empty(ArmorGalleryUI.uiElements);
        }

        [Fact]
        public void TallChestsGetTheGalleryLayoutAndItIsUndoneOnClose()
        {
            Session s = TwoChests();
            s.Do("use 3");
            string ui = s.Do("ui");
            // Chest 3 is 5 rows tall, so the scroll area shrinks to 256 high at y -8. The pose
            // button and headers move onto the container instead of a slot.
            Assert.Contains("scroll at (0.00, -8.00) size (540.00, 256.00)", ui);
            Assert.Contains("AG_PoseBtn on Container \"Pose 1/16\" button active pos (-225.00, -152.00)", ui);
            Assert.Contains("AG_Header_Weapon on Container \"Weapon\" active pos (312.00, -38.00)", ui);
            // Numbering continues across chests: chest 2 has four rows (Sets 1 to 4), so row 0 of
            // chest 3 is "Set 5".
            Assert.Contains("AG_Label_0 on slot 0,0 \"Set 5\"", ui);
            Assert.Contains("grid scale (1.00, 1.00, 1.00)", ui);

            s.Do("close", "use 2");
            // After reopening the 4-row chest, the scroll is back at y -10 and 278 high. The
            // container grid's top and bottom offsets are restored to -46 and 0.
            Assert.Contains("scroll at (0.00, -10.00) size (540.00, 278.00)", s.Do("ui"));
            RectTransform group = (RectTransform)InventoryGui.instance.GetContainerGrid().transform;
            Assert.Equal((-46f, 0f), (group.offsetMax.y, group.offsetMin.y));
        }

        /// <summary>
        /// An 8-by-4 chest also scales to 0.85 but moves to (38, -14). A 6-by-3 chest keeps scale 1
        /// at the origin.
        /// </summary>
        [Theory]
        [InlineData(8, 4, 0.85f, 38f, -14f)]
        [InlineData(6, 4, 0.85f, 24f, -4f)]
        [InlineData(6, 3, 1f, 0f, 0f)]
        public void GridScalingDependsOnWidthAndHeight(int w, int h, float scale, float x, float y)
        {
            Session s = Session.LinkedStand();
            // The new chest is object 3; it is linked through shift-use on the stand and then
            // opened twice.
            s.Do($"spawn piece_chest 0 3 {w} {h}", "use 1 +LeftShift", "use 3", "use 1 +LeftShift", "use 3");
            RectTransform root = InventoryGui.instance.GetContainerGrid().m_gridRoot;
            Assert.Equal((scale, x, y), (root.localScale.x, root.anchoredPosition.x, root.anchoredPosition.y));
        }

        [Fact]
        public void Job10_DropsIntoTheWrongColumnOfALinkedChestAreRefused()
        {
            Session s = Session.LinkedStand();
            s.Do("give IronHelm", "give BronzeHelm", "use 2");
            // Column 1 refuses a helmet and column 0 accepts it.
            Assert.Contains("drop of IronHelm refused", s.Do("drop IronHelm 1 0"));
            Assert.Contains("dropped IronHelm", s.Do("drop IronHelm 0 0"));
            Assert.Equal("IronHelm", s.Cell(s.Chest("2"), 0, 0));

            s.Do("close", "spawn piece_chest 2 2", "use 3");
            // Chest 3 here is unlinked, and the same drop into column 1 goes through.
            Assert.Contains("dropped BronzeHelm", s.Do("drop BronzeHelm 1 0"));
        }

        [Fact]
        public void SlotRulesAcceptOnlyTheColumnsItemTypes()
        {
            Session.Start();
            // Wood belongs to no gallery column and only passes the catch-all check.
            string[] items = { "IronHelm", "IronCuirass", "IronGreaves", "RoundShield", "ShortSword", "WoolCape", "GreatAxe", "TwinBlades", "LongBow", "Torch", "Wood" };
            string Valid(int col) => string.Join(" ", items.Where(i => InventoryGrid_DropItem_Patch.IsItemValidForSlot(col, Item(i))));
            Assert.Equal("IronHelm", Valid(0));
            Assert.Equal("IronCuirass", Valid(1));
            Assert.Equal("IronGreaves", Valid(2));
            Assert.Equal("RoundShield", Valid(3));
            // Column 4 takes all the weapons here, including the torch and the bow.
            Assert.Equal("ShortSword GreatAxe TwinBlades LongBow Torch", Valid(4));
            Assert.Equal("WoolCape", Valid(5));
            // Column 6 lies past the six gallery columns and accepts every item, and a null item
            // is accepted in any checked column.
            Assert.Equal(string.Join(" ", items), Valid(6));
            Assert.True(InventoryGrid_DropItem_Patch.IsItemValidForSlot(0, null));

            // Only GreatAxe, TwinBlades and LongBow count as two-handed among the prefab items.
            Assert.Equal("GreatAxe TwinBlades LongBow", string.Join(" ", items.Where(i => InventoryGrid_DropItem_Patch.IsTwoHandedWeapon(Item(i)))));
            ItemDrop.ItemData dual = Item("ShortSword");
            dual.m_shared = new ItemDrop.ItemData.SharedData { m_name = "Dual knives", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon };
            // An item typed as one-handed still counts as two-handed when named "Dual knives".
            Assert.True(InventoryGrid_DropItem_Patch.IsTwoHandedWeapon(dual));
            dual.m_shared.m_name = "Knife";
            dual.m_shared.m_attachOverride = ItemDrop.ItemData.ItemType.Bow;
            // With a plain name, an attach override of Bow is enough to make the item two-handed.
            // A null item is not two-handed.
            Assert.True(InventoryGrid_DropItem_Patch.IsTwoHandedWeapon(dual));
            Assert.False(InventoryGrid_DropItem_Patch.IsTwoHandedWeapon(null));
        }

        /// <summary>
        /// Returns a clone of the prefab's item data, and the test assigns it a new SharedData
        /// before changing names.
        /// </summary>
        private static ItemDrop.ItemData Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();

        [Fact]
        public void Job11_EquipButtonSwapsTheRowWithTheEquippedGear()
        {
            // Row 1 holds IronHelm and GreatAxe. The player carries Wood and wears BronzeHelm, so
            // the button must swap in both directions.
            Session s = Session.LinkedStand("put 2 0 1 IronHelm", "put 2 4 1 GreatAxe");
            s.Do("give Wood", "give BronzeHelm", "equip BronzeHelm", "use 2", "click AG_EquipBtn_1");

            // The worn helmet goes back into the chest, and column 4 is left empty because no
            // weapon was held.
            Assert.Equal(("BronzeHelm", "-"), (s.Cell(s.Chest("2"), 0, 1), s.Cell(s.Chest("2"), 4, 1)));
            // Wood keeps backpack slot 0, so the row's items land in slots 1 and 2 and are
            // equipped.
            Assert.Equal(("IronHelm", "GreatAxe"), (s.Cell(s.Host.LocalPlayer.GetInventory(), 1, 0), s.Cell(s.Host.LocalPlayer.GetInventory(), 2, 0)));
            Assert.Contains("equipped: helmet=IronHelm chest=- legs=- shoulder=- right=GreatAxe left=-", s.Do("show player"));
            // The stand redraws with the helmet that was swapped into the row.
            Assert.Equal("BronzeHelm", s.Drawn("1", VisSlot.Helmet));
        }

        [Fact]
        public void EquipRowSkipsMisplacedItemsAndReportsAFullBackpack()
        {
            Session s = Session.LinkedStand("put 2 3 0 ShortSword", "put 2 1 0 IronCuirass", "put 2 5 0 WoolCape");
            // The 31 Wood leave room for only one of the row's items.
            for (int i = 0; i < 31; i++) s.Do("give Wood");
            s.Do("use 2", "click AG_EquipBtn_0");
            // The sword sits in the shield column and is skipped as misplaced. The cuirass is
            // taken and equipped, and the cape stays because the backpack is then full.
            Assert.Equal(("ShortSword", "-", "WoolCape"), (s.Cell(s.Chest("2"), 3, 0), s.Cell(s.Chest("2"), 1, 0), s.Cell(s.Chest("2"), 5, 0)));
            Assert.Contains("MESSAGE Erik: Inventory full!", s.Log.ToString());
            Assert.Contains("equipped: helmet=- chest=IronCuirass", s.Do("show player"));
        }

        [Fact]
        public void Job12_StanceButtonMovesWeaponAndShieldBetweenHandsAndBack()
        {
            Session s = Session.LinkedStand("put 2 3 0 RoundShield", "put 2 4 0 ShortSword");
            s.Do("use 2");
            // A freshly opened linked chest starts stowed, with the sword on the right back slot
            // and the hands empty.
            Assert.Equal(("-", "ShortSword"), (s.ZdoItem("1", ZDOVars.s_rightItem), s.ZdoItem("1", ZDOVars.s_rightBackItem)));
            s.Do("click AG_StanceBtn");
            // Clicking moves the sword to the right hand and the shield to the left, clearing both
            // back slots.
            Assert.Equal(("ShortSword", "RoundShield", "-", "-"), (s.ZdoItem("1", ZDOVars.s_rightItem), s.ZdoItem("1", ZDOVars.s_leftItem), s.ZdoItem("1", ZDOVars.s_rightBackItem), s.ZdoItem("1", ZDOVars.s_leftBackItem)));
            Assert.Contains("AG_StanceBtn on slot 0,3 \"Equipped\"", s.Do("ui"));
            s.Do("click AG_StanceBtn");
            // A second click stows them again, so the shield returns to the left back slot.
            Assert.Equal(("-", "RoundShield"), (s.ZdoItem("1", ZDOVars.s_leftItem), s.ZdoItem("1", ZDOVars.s_leftBackItem)));
        }

        [Fact]
        public void Job13_PrevAndNextKeysAndButtonsPageBetweenLinkedChests()
        {
            Session s = TwoChests();
            s.Do("use 1");
            string ui = s.Do("ui");
            // The page label shows the position of the open chest among the linked chests.
            Assert.Contains("AG_PageLabel on slot 5,3 \"Chest 1/2\"", ui);
            // On the first page the Prev button is not interactable, and Q leaves the same
            // container open.
            Assert.Contains("AG_PrevChestBtn on slot 5,3 \"< Prev (Q)\" button (not interactable)", ui);
            Assert.Contains("AG_NextChestBtn on slot 5,3 \"Next (E) >\" button active", ui);
            Assert.Contains("not interactable", s.Do("click AG_PrevChestBtn"));
            s.Do("key Q");
            Assert.Same(s.Obj("2").GetComponent<Container>(), InventoryGui.instance.GetCurrentContainer());

            // E opens chest 3 and marks it in use while chest 2 is released. Pressing E on the
            // last page stays on chest 3.
            s.Do("key E");
            ui = s.Do("ui");
            Assert.Contains("AG_PageLabel on Container \"Chest 2/2\"", ui);
            Assert.Contains("row 1: BronzeHelm", ui);
            Assert.True(s.Obj("3").GetComponent<Container>().IsInUse());
            Assert.False(s.Obj("2").GetComponent<Container>().IsInUse());
            s.Do("key E");
            Assert.Same(s.Obj("3").GetComponent<Container>(), InventoryGui.instance.GetCurrentContainer());

            s.Do("click AG_PrevChestBtn");
            Assert.Contains("\"Chest 1/2\"", s.Do("ui"));

            // Chest 3 is marked in use with owner 99, a session other than the local one.
            s.Obj("3").GetComponent<Container>().SetInUse(true);
            s.Zdo("3").SetOwner(99L);
            // E is refused with a message, chest 2 stays open and the owner is left unchanged.
            Assert.Contains("Chest is in use by another player!", s.Do("key E"));
            Assert.Same(s.Obj("2").GetComponent<Container>(), InventoryGui.instance.GetCurrentContainer());
            Assert.Equal(99L, s.Zdo("3").GetOwner());
        }

        [Fact]
        public void Job14_ALinkedChestStaysOpenUpToTheLinkDistancePlusFiveMetres()
        {
            Session s = TwoChests();
            // Opening a linked chest makes the local session its owner even though another session
            // owned it.
            s.Zdo("2").SetOwner(99L);
            s.Do("use 2", "move 25 0");
            Assert.Equal(ZDOMan.GetSessionID(), s.Zdo("2").GetOwner());
            Assert.NotNull(InventoryGui.instance.GetCurrentContainer());
            // The default MaxLinkDistance of 20 plus 5 metres gives 25, so the chest stays open at
            // 25 and closes by 29.
            Assert.Equal(25f, InventoryGui.instance.m_autoCloseDistance);
            s.Do("move 29 0");
            Assert.Null(InventoryGui.instance.GetCurrentContainer());

            s.Do("move 0 0", "spawn piece_chest 0 2", "use 4", "move 0 7");
            Assert.Null(InventoryGui.instance.GetCurrentContainer());
            // The unlinked chest 4 keeps an auto-close distance of 4 and closes when the player is
            // 5 metres away.
            Assert.Equal(4f, InventoryGui.instance.m_autoCloseDistance);
        }
    }
}
