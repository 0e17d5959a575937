/*
 * Tests that drive the in-process host through text commands sent by Session.Do. They assert on
 * the returned text, ZDO values, chest cells, drawn slots and the message log. Each test starts
 * its own Session, which first removes the Harmony patches of the previous one. Objects are
 * addressed by the ids "1", "2" and so on, in the order the test spawns them. The assembly
 * attribute in Session keeps the tests from running in parallel, as they share one host and static
 * state.
 */
using System.Linq;
using ArmorGallery;
using UnityEngine;
using Xunit;

namespace ArmorGallery.Tests
{
    /// <summary>Jobs 2 to 7: hover status, linking mode, chest links, pose, use and protection of a stand.</summary>
    public class StandTests
    {
        [Fact]
        public void Job2_HoverShowsTheStandStatusWithPose()
        {
            // A fresh stand shows pose 1/16, and the single LeftAlt use further down steps it to
            // 2/16.
            Session s = Session.Start();
            s.Do("spawn ArmorStand 0 0", "spawn piece_chest 3 0");
            Assert.Contains("[Armor Gallery: Unlinked]</color>\n[LeftShift + E] Enter Linking Mode\n[LeftAlt + E] Change Pose (1/16)", s.Do("hover 1"));

            s.Do("use 1 +LeftShift");
            Assert.Contains("[Armor Gallery: In Linking Mode (0 chests linked)]</color>\n[LeftShift + E] Exit Linking Mode", s.Do("hover 1"));
            // Using chest 2 links it, the second LeftShift use leaves linking mode, and the
            // LeftAlt use steps the pose.
            s.Do("use 2", "use 1 +LeftShift", "use 1 +LeftAlt");
            Assert.Contains("[Armor Gallery: Locked - Linked (1 chest)]</color>\n[E] Open Gallery Chest\n[LeftShift + E] Edit Linked Chests\n[LeftAlt + E] Change Pose (2/16)", s.Do("hover 1"));

            // Writing InLinkMode and LinkUser straight into the ZDO stands for another player
            // editing, so hovering offers only the pose hint.
            s.Do("zdo 1 InLinkMode bool true", "zdo 1 LinkUser string Bob");
            Assert.Contains("[Armor Gallery: Currently being edited by Bob]</color>\n[LeftAlt + E] Change Pose (2/16)", s.Do("hover 1 pose"));
            // An empty LinkUser makes the hover text fall back to the generic wording.
            s.Do("zdo 1 LinkUser string ");
            Assert.Contains("edited by another player", s.Do("hover 1"));
        }

        [Fact]
        public void Job3_LinkingModeMovesHangingGearIntoTheFirstEmptyRowAndRendersTheFirstSet()
        {
            Session s = Session.Start();
            // BronzeHelm fills row 0 of the chest, so the IronHelm and ShortSword hanging on the
            // stand must move to a later row.
            s.Do("spawn ArmorStand 0 0", "spawn piece_chest 3 0", "put 2 0 0 BronzeHelm", "give IronHelm", "give ShortSword", "use 1 IronHelm", "use 1 ShortSword");

            string enter = s.Do("use 1 +LeftShift", "use 2", "wait 1");
            Assert.Contains("Linking Mode Started (0 chests linked)", enter);
            Assert.Contains("[ARMOR GALLERY: LINKING MODE]", enter);
            Assert.True(s.Zdo("1").GetBool("InLinkMode"));
            Assert.Equal("Erik", s.Zdo("1").GetString("LinkUser"));
            // The beam starts at the linked chest's position, raised 0.4 on the y axis.
            Assert.Contains("beams: 1 from (3.00, 0.40, 0.00)", s.Do("show 1"));

            // Leaving linking mode moves the gear into row 1, the first empty row, with the helmet
            // in column 0 and the sword in column 4. The stand then draws row 0, whose helmet is
            // BronzeHelm.
            Assert.Contains("Linking Mode Finished (1 chest linked)", s.Do("use 1 +LeftShift"));
            Assert.False(s.Zdo("1").GetBool("InLinkMode"));
            Assert.Equal(("IronHelm", "ShortSword"), (s.Cell(s.Chest("2"), 0, 1), s.Cell(s.Chest("2"), 4, 1)));
            Assert.Equal("BronzeHelm", s.Drawn("1", VisSlot.Helmet));
            Assert.Contains("beams: 0", s.Do("show 1"));
        }

        [Fact]
        public void GearThatNoChestCellTakesStaysOnTheStandWhichIsLeftUnlinked()
        {
            Session s = Session.Start();
            // ZDO key of the stand's first item slot, built by appending the slot index to
            // ZDOVars.s_item.
            int helmetKey = (ZDOVars.s_item + 0).GetStableHashCode();
            // The test relies on this chest having no empty row once BronzeHelm is put in, so the
            // stand's helmet finds no cell.
            s.Do("spawn ArmorStand 0 0", "spawn piece_chest 3 0 6 1", "put 2 0 0 BronzeHelm", "give IronHelm", "use 1 IronHelm");
            Assert.Contains("All linked chests are full!", s.Do("use 1 +LeftShift", "use 2", "use 1 +LeftShift"));
            Assert.Equal("IronHelm", s.ZdoItem("1", helmetKey));
            Assert.False(s.Zdo("1").GetBool("RotationEnabled"));

            // Second case: the IronHelm finds a cell in the wood chest, but the WoolCape in slot 3
            // does not. The cape stays on the stand and the stand stays unlinked.
            s.Do("spawn ArmorStand 5 0", "spawn piece_chest_wood 8 0 5 2", "give WoolCape", "give IronHelm", "use 3 WoolCape", "use 3 IronHelm");
            s.Do("use 3 +LeftShift", "use 4", "use 3 +LeftShift");
            Assert.Equal(("IronHelm", "WoolCape"), (s.Cell(s.Chest("4"), 0, 0), s.ZdoItem("3", (ZDOVars.s_item + 3).GetStableHashCode())));
            Assert.False(s.Zdo("3").GetBool("RotationEnabled"));

            // Stand 5 links chests 2 and 4, then unlinks 4 and 2 again, so it leaves linking mode
            // with no chests.
            s.Do("spawn ArmorStand 0 5", "give IronHelm", "use 5 IronHelm", "use 5 +LeftShift", "use 2", "use 4", "use 4", "use 2");
            Assert.Contains("Linking Mode Finished (Unlinked)", s.Do("use 5 +LeftShift"));
            Assert.Equal("IronHelm", s.ZdoItem("5", helmetKey));
        }

        [Fact]
        public void LeavingLinkingModeWithoutChestsUnlinksTheStand()
        {
            // Re-entering linking mode and using chest 2 unlinks its only chest.
            Session s = Session.LinkedStand();
            s.Do("use 1 +LeftShift", "use 2");
            Assert.Contains("Linking Mode Finished (Unlinked)", s.Do("use 1 +LeftShift"));
            Assert.False(s.Zdo("1").GetBool("RotationEnabled"));
            Assert.Equal(0, s.Zdo("1").GetInt("LinkedChestCount"));
            Assert.Contains("Unlinked", s.Do("hover 1"));
        }

        [Fact]
        public void LinkingModeIsRefusedWhileAnotherPlayerEditsAndOtherUsesOnlyRepeatTheInstructions()
        {
            Session s = Session.Start();
            // Stand 1 is marked as edited by Bob with user id 77, so the local player Erik must be
            // refused.
            s.Do("spawn ArmorStand 0 0", "spawn ArmorStand 5 0", "zdo 1 InLinkMode bool true", "zdo 1 LinkUser string Bob", "zdo 1 LinkUserID long 77");
            Assert.Contains("Stand is currently being edited by Bob!", s.Do("use 1 +LeftShift"));
            Assert.Null(ArmorGalleryRotator.s_activeLinkingStand);

            // Stand 2 is in linking mode for the local player, and a plain use on it only repeats
            // the instructions.
            s.Do("use 2 +LeftShift");
            Assert.Contains("Aim at chests and press [E] to toggle link", s.Do("use 2"));
            // Stand 1 is still held by Bob, so the item is not hung and stays in the player's
            // inventory.
            s.Do("give IronHelm", "use 1 IronHelm");
            Assert.Equal("-", s.ZdoItem("1", (ZDOVars.s_item + 0).GetStableHashCode()));
            Assert.Equal("IronHelm", s.Cell(s.Host.LocalPlayer.GetInventory(), 0, 0));
        }

        [Fact]
        public void Job4_UseOnAChestInLinkingModeLinksAndUnlinksItAndSavesTheLinks()
        {
            Session s = Session.Start();
            s.Do("spawn ArmorStand 0 0", "spawn piece_chest 3 0", "use 1 +LeftShift");
            Assert.Contains("[E] Link to Armor Stand", s.Do("hover 2"));
            Assert.Contains("Chest Linked (1/6 chests linked)", s.Do("use 2"));
            // A use that links the chest must not open the chest's inventory.
            Assert.Null(InventoryGui.instance.GetCurrentContainer());
            Assert.Contains("[E] Unlink from Armor Stand", s.Do("hover 2"));
            ZDO zdo = s.Zdo("1");
            // A link is stored as a count plus, for each index, the chest's ZDOID and its
            // position.
            Assert.Equal((1, s.Zdo("2").m_uid, new Vector3(3f, 0f, 0f)), (zdo.GetInt("LinkedChestCount"), zdo.GetZDOID("LinkedChest_0"), zdo.GetVec3("LinkedChestPos_0", Vector3.zero)));

            // Unlinking the last chest resets the slot to ZDOID.None and turns rotation off.
            Assert.Contains("Chest Unlinked (0 chests remaining)", s.Do("use 2"));
            Assert.False(s.Zdo("1").GetBool("RotationEnabled"));
            Assert.Equal(ZDOID.None, s.Zdo("1").GetZDOID("LinkedChest_0"));
        }

        [Fact]
        public void ToggleChestLinkRefusesOtherPrefabsFarChestsChestsOfOtherStandsAndMoreThanTheCap()
        {
            Session s = Session.Start();
            // Objects 3 to 7 are a private chest, a chest 25 m away, a chest near stand 2, a wood
            // chest and a barrel.
            s.Do("spawn ArmorStand 0 0", "spawn ArmorStand 8 0", "spawn piece_chest_private 2 0", "spawn piece_chest 25 0", "spawn piece_chest 9 0", "spawn piece_chest_wood 2 2", "spawn piece_chest_barrel 2 -2");
            // Stand 2 claims chest 5 first. The cap is then lowered to 1 before stand 1 enters
            // linking mode.
            s.Do("use 2 +LeftShift", "use 5", "use 2 +LeftShift", "set MaxLinkedChests 1", "use 1 +LeftShift");

            Assert.Contains("Only standard chests", s.Do("use 3"));
            Assert.Contains("Container is too far away (25.0m > 20m max)!", s.Do("use 4"));
            Assert.Contains("[Chest already linked to another Armor Stand]", s.Do("hover 5"));
            Assert.Contains("Chest is already linked to another Armor Stand!", s.Do("use 5"));
            // The wood chest is accepted and fills the cap of 1, so the barrel gets the cap
            // message.
            s.Do("use 6");
            Assert.Contains("Maximum linked chests reached (1/1)!", s.Do("use 7"));
            Assert.Equal(1, s.Zdo("1").GetInt("LinkedChestCount"));
            Assert.Equal(s.Zdo("5").m_uid, s.Zdo("2").GetZDOID("LinkedChest_0"));
        }

        [Fact]
        public void Job5_PoseModifierAndPoseButtonStepThePoseWithWrapAround()
        {
            Session s = Session.LinkedStand();
            // Pose 15 is the last of 16, so one LeftAlt step wraps to 0, shown as 1/16.
            s.Do("zdo 1 pose int 15");
            Assert.Contains("Armor Stand: Pose 1/16", s.Do("use 1 +LeftAlt"));
            Assert.Equal(0, s.Zdo("1").GetInt(ZDOVars.s_pose));

            // A plain use opens the gallery UI, and its pose button steps the pose from 0 to 1.
            s.Do("use 1", "click AG_PoseBtn");
            Assert.Equal(1, s.Zdo("1").GetInt(ZDOVars.s_pose));
            Assert.Contains("AG_PoseBtn on slot 0,3 \"Pose 2/16\"", s.Do("ui"));
        }

        [Fact]
        public void Job6_UsingALinkedStandOpensItsFirstChestAndRefusesItems()
        {
            Session s = Session.LinkedStand();
            s.Do("give IronHelm");
            // The item is refused and stays in the first cell of the player's inventory.
            Assert.Contains("Armor Stand is locked by Armor Gallery. Manage gear in the linked chest.", s.Do("use 1 IronHelm"));
            Assert.Equal("IronHelm", s.Cell(s.Host.LocalPlayer.GetInventory(), 0, 0));

            s.Do("use 1");
            Assert.Same(s.Obj("2").GetComponent<Container>(), InventoryGui.instance.GetCurrentContainer());
            // "use 1 pose" steps the pose without opening the chest again.
            s.Do("close", "use 1 pose");
            Assert.Equal(1, s.Zdo("1").GetInt(ZDOVars.s_pose));
            Assert.Null(InventoryGui.instance.GetCurrentContainer());
        }

        [Fact]
        public void UsingALinkedStandWhoseChestIsNotLoadedGivesTheKeyHint()
        {
            Session s = Session.Start();
            // The link is written straight into the ZDO and points at an id no spawned object has,
            // so no chest can be opened and only the key hint is given.
            s.Do("spawn ArmorStand 0 0", "zdo 1 RotationEnabled bool true", "zdo 1 LinkedChestCount int 1");
            s.Zdo("1").Set("LinkedChest_0", new ZDOID(1L, 99u));

            Assert.Contains("Armor Gallery: Manage items in chest, [LeftAlt + E] for Pose, or [LeftShift + E] to edit links.", s.Do("use 1"));
        }

        [Fact]
        public void Job7_ALinkedStandKeepsWhatItShowsAndRefusesOtherPlayersWithAMessage()
        {
            // IronHelm in chest cell 0,0 makes it the helmet of the first set the stand draws.
            Session s = Session.LinkedStand("put 2 0 0 IronHelm");
            ArmorStand stand = s.Obj("1").GetComponent<ArmorStand>();
            int helmetKey = (ZDOVars.s_item + 0).GetStableHashCode();
            // The ZDO helmet slot is overwritten so that it differs from what the stand draws.
            s.Zdo("1").Set(helmetKey, "BronzeHelm".GetStableHashCode());
            Assert.True(stand.HaveAttachment(3));

            stand.DropItem(0);
            // Bob stands 2 m away and Ann 30 m away; each gets the refusal message as the sender
            // of the RPC.
            s.Do("player Bob 2 0", "player Ann 30 0");
            Assert.Contains("MESSAGE Bob: Armor Gallery: Manage armor sets in the linked chest.", s.Do("rpc 1 RPC_DropItem 0 from Bob"));
            Assert.Contains("MESSAGE Ann: Armor Gallery: Manage armor sets in the linked chest.", s.Do("rpc 1 RPC_DropItemByName BronzeHelm from Ann"));
            Assert.Contains("MESSAGE Erik: Armor Gallery: Manage armor sets in the linked chest.", s.Do("rpc 1 RPC_DestroyAttachment 0"));
            // After time passes, the stand still draws the chest's IronHelm and the ZDO still
            // holds BronzeHelm, so none of the drop or destroy calls changed the stand.
            s.Do("wait 5");
            Assert.Equal("IronHelm", s.Drawn("1", VisSlot.Helmet));
            Assert.Equal("BronzeHelm", s.ZdoItem("1", helmetKey));

            // Destroying the stand leaves no BronzeHelm in the listed objects.
            s.Do("destroy 1");
            Assert.DoesNotContain("BronzeHelm", s.Do("list"));
        }

        [Fact]
        public void SendMessageToPlayerFallsBackToEveryoneWithinSixMetres()
        {
            Session s = Session.Start();
            s.Do("player Bob 2 0", "player Ann 10 0");
            // Sender ids 0 and 4242 match no player, so each message goes to every player within 6
            // m of the origin. That reaches Erik and Bob at 2 m but not Ann at 10 m.
            ArmorGalleryMessaging.SendMessageToPlayer(0L, Vector3.zero, "hello");
            ArmorGalleryMessaging.SendMessageToPlayer(4242L, Vector3.zero, "again");
            string log = s.Log.ToString();
            Assert.Contains("MESSAGE Erik: hello", log);
            Assert.Contains("MESSAGE Bob: hello", log);
            Assert.Contains("MESSAGE Erik: again", log);
            Assert.DoesNotContain("MESSAGE Ann", log);
        }

    }
}
