/*
 * Exercises the stand rotator: timed cycling through populated chest rows, pausing while a chest
 * is open, the random pose and stance options and Chaos mode. It also covers how weapons are
 * written to hand and back slots, destroyed chests, logout and quit clean-up, and restarts. Most
 * tests start from Session.LinkedStand, with stand 1 and chest 2, and read back what the stand
 * draws in each visual slot or what its ZDO holds. Restarts reuse a world file in a fresh temp
 * directory, including one run with the plugin not loaded, to check what carries over between
 * sessions.
 */
using System.IO;
using System.Linq;
using ArmorGallery;
using UnityEngine;
using Xunit;

namespace ArmorGallery.Tests
{
    /// <summary>Jobs 8 and 15 to 18: rotation, destroyed chests, logout and restarts.</summary>
    public class RotationTests
    {
        /// <summary>
        /// Rows 0 and 2 of chest 2 are populated and row 1 is empty, so cycling must skip row 1.
        /// </summary>
        private static readonly string[] TwoSets = { "put 2 0 0 IronHelm", "put 2 4 0 ShortSword", "put 2 0 2 BronzeHelm", "put 2 4 2 GreatAxe" };

        [Fact]
        public void Job8_TheStandShowsTheNextPopulatedRowEachIntervalAndRedrawsOnModeChange()
        {
            Session s = Session.LinkedStand(TwoSets);
            Assert.Equal("IronHelm", s.Drawn("1", VisSlot.Helmet));
            // With the 60-second interval nothing changes at 59 s. By 61 s row 2 is shown, and
            // another 60 s wraps back to row 0.
            s.Do("wait 59");
            Assert.Equal("IronHelm", s.Drawn("1", VisSlot.Helmet));
            s.Do("wait 2");
            Assert.Equal(("BronzeHelm", "GreatAxe"), (s.Drawn("1", VisSlot.Helmet), s.Drawn("1", VisSlot.HandRight)));
            s.Do("wait 60");
            Assert.Equal("IronHelm", s.Drawn("1", VisSlot.Helmet));

            // Switching to Chaos redraws at once and picks up the cuirass that was just added.
            s.Do("put 2 1 1 IronCuirass", "set RotationMode Chaos");
            Assert.Equal("IronCuirass", s.Drawn("1", VisSlot.Chest));
        }

        [Fact]
        public void RotationWaitsForOpenChestsAndForTheNearestPlayerAndRedrawsWhenTheChestCloses()
        {
            Session s = Session.LinkedStand(TwoSets);
            Container chest = s.Obj("2").GetComponent<Container>();
            // While the chest is in use, neither the 61-second wait nor removing the helmet
            // changes the stand.
            chest.SetInUse(true);
            s.Do("wait 61");
            s.Chest("2").RemoveItem(s.Chest("2").GetItemAt(0, 0));
            s.Do("wait 1");
            Assert.Equal("IronHelm", s.Drawn("1", VisSlot.Helmet));
            chest.SetInUse(false);
            s.Do("wait 0.1");
            // Within 0.1 s of the chest closing, the stand redraws the current row 0, now without
            // its helmet, instead of advancing to row 2.
            Assert.Equal("-", s.Drawn("1", VisSlot.Helmet));

            // A second player is placed next to the stand and the local player is moved away.
            // After 130 s the restored IronHelm is still not drawn.
            s.Do("put 2 0 0 IronHelm", "player Bob 0 1", "move 5 0", "wait 130");
            Assert.Equal("-", s.Drawn("1", VisSlot.Helmet));
        }

        [Fact]
        public void RandomisingOptionsChangePoseAndStanceOnEachCycle()
        {
            Session s = Session.LinkedStand(TwoSets);
            // Each 1-second cycle picks a random populated row, so a helmet is always drawn.
            s.Do("set RandomizePoseOnCycle true", "set RandomizeStanceOnCycle true", "set RotationInterval 1", "set RotationMode RandomRow");
            var poses = new System.Collections.Generic.HashSet<int>();
            var stances = new System.Collections.Generic.HashSet<bool>();
            for (int i = 0; i < 30; i++)
            {
                s.Do("wait 1");
                poses.Add(s.Zdo("1").GetInt(ZDOVars.s_pose));
                stances.Add(s.Zdo("1").GetBool("WeaponsEquipped"));
                Assert.NotEqual("-", s.Drawn("1", VisSlot.Helmet));
            }
            // Thirty cycles must give more than three distinct poses, never pose 14, and both
            // stances.
            Assert.True(poses.Count > 3);
            Assert.DoesNotContain(14, poses);
            Assert.Equal(2, stances.Count);
        }

        [Fact]
        public void PopulatedSetsAreNumberedAcrossChestsAndTheSequenceWrapsOverAShrunkenList()
        {
            // Chest 2 has a cape in row 3. Chest 3 is 8 wide and 2 tall, with a cuirass in row 1
            // and Wood in column 7 of row 0.
            Session s = Session.LinkedStand("put 2 5 3 WoolCape");
            s.Do("spawn piece_chest_wood -3 0 8 2", "put 3 1 1 IronCuirass", "put 3 7 0 Wood", "use 1 +LeftShift", "use 3", "use 1 +LeftShift");
            ArmorGalleryRotator rotator = s.Rotator("1");

            var sets = rotator.GetAllPopulatedSets();
            // Row 0 of chest 3 is not counted, since its only item is in column 7, past the six
            // gallery columns. Chest 3 row 1 is set 6: four rows of chest 2 plus row index 1 plus
            // 1.
            Assert.Equal(new[] { (0, 3, 4), (1, 1, 6) }, sets.Select(x => (x.ChestIndex, x.ChestRow, x.GlobalSetNumber)));
            Assert.Equal(new[] { 3 }, rotator.GetPopulatedRows(s.Chest("2")));

            // Index 5 is past the two-entry set list and is reset to 0 before drawing.
            rotator.m_activeSetIndex = 5;
            rotator.UpdateStandVisualsFromActiveRow();
            Assert.Equal(0, rotator.m_activeSetIndex);
            Assert.Equal("WoolCape", s.Drawn("1", VisSlot.Shoulder));
            s.Do("wait 61");
            Assert.Equal(("IronCuirass", "-"), (s.Drawn("1", VisSlot.Chest), s.Drawn("1", VisSlot.Shoulder)));
            s.Do("wait 60");
            Assert.Equal("WoolCape", s.Drawn("1", VisSlot.Shoulder));
        }

        [Fact]
        public void ChaosTakesForEachSlotOnlyItemsValidForIt()
        {
            // Every item sits in a column that is not its own, and Wood has no slot at all.
            Session s = Session.LinkedStand("put 2 0 0 WoolCape", "put 2 1 0 IronHelm", "put 2 2 1 RoundShield", "put 2 5 2 Torch", "put 2 3 3 Wood");
            s.Do("set RotationMode Chaos");
            for (int i = 0; i < 20; i++)
            {
                s.Rotator("1").UpdateStandVisualsChaos();
                // Over 20 draws each slot gets only the one item of its type, so the result never
                // varies and Wood is never drawn.
                Assert.Equal(("IronHelm", "-", "-", "RoundShield", "Torch", "WoolCape"),
                    (s.Drawn("1", VisSlot.Helmet), s.Drawn("1", VisSlot.Chest), s.Drawn("1", VisSlot.Legs), s.Drawn("1", VisSlot.HandLeft), s.Drawn("1", VisSlot.HandRight), s.Drawn("1", VisSlot.Shoulder)));
            }
        }

        [Theory]
        [InlineData("ShortSword", false, "-", "-", "ShortSword", "RoundShield")]
        [InlineData("ShortSword", true, "ShortSword", "RoundShield", "-", "-")]
        [InlineData("GreatAxe", true, "GreatAxe", "-", "-", "RoundShield")]
        public void WeaponStanceWritesHandAndBackItems(string weapon, bool equipped, string right, string left, string rightBack, string leftBack)
        {
            // A stowed one-handed weapon and the shield go to the back slots. When equipped they
            // move to the hands. A two-handed weapon takes the right hand and leaves the shield on
            // the left back slot.
            Session s = Session.LinkedStand("put 2 3 0 RoundShield", "put 2 4 0 " + weapon);
            s.Do($"zdo 1 WeaponsEquipped bool {equipped}");
            s.Rotator("1").UpdateStandVisualsFromActiveRow();
            Assert.Equal((right, left, rightBack, leftBack),
                (s.ZdoItem("1", ZDOVars.s_rightItem), s.ZdoItem("1", ZDOVars.s_leftItem), s.ZdoItem("1", ZDOVars.s_rightBackItem), s.ZdoItem("1", ZDOVars.s_leftBackItem)));
        }

        [Fact]
        public void StandGearFindsTheFirstRowWithNothingInItOrReportsFullChests()
        {
            Session s = Session.Start();
            // The stand holds a helmet, and chest 2 is 2 by 1 with Wood in its only row.
            s.Do("spawn ArmorStand 0 0", "spawn piece_chest 3 0 2 1", "put 2 1 0 Wood", "give IronHelm", "use 1 IronHelm");
            string output = s.Do("use 1 +LeftShift", "use 2", "use 1 +LeftShift");
            Assert.Contains("Armor Gallery: All linked chests are full!", output);
            // With no empty row the search returns false and a row of -1.
            Assert.False(s.Rotator("1").FindFirstEmptyChestRow(out _, out int none));
            Assert.Equal(-1, none);

            // Chest 3 is 2 by 2 and has Wood in row 0, so its row 1 is the first row with nothing
            // in it.
            s.Do("spawn piece_chest -3 0 2 2", "put 3 0 0 Wood", "use 1 +LeftShift", "use 3");
            Assert.True(s.Rotator("1").FindFirstEmptyChestRow(out Container chest, out int row));
            Assert.Equal((s.Obj("3").GetComponent<Container>(), 1), (chest, row));
        }

        [Fact]
        public void Job15_DestroyingTheOnlyChestUnlinksTheStand()
        {
            Session s = Session.LinkedStand(TwoSets);
            s.Do("spawn piece_chest -3 0", "put 3 2 0 IronGreaves", "use 1 +LeftShift", "use 3", "use 1 +LeftShift");

            s.Do("destroy 2");
            // Destroying chest 2 leaves one link, with chest 3 moved to index 0, and the stand
            // draws chest 3's greaves.
            Assert.Equal((1, s.Zdo("3").m_uid), (s.Zdo("1").GetInt("LinkedChestCount"), s.Zdo("1").GetZDOID("LinkedChest_0")));
            Assert.Equal("IronGreaves", s.Drawn("1", VisSlot.Legs));

            s.Do("destroy 3");
            // With no chests left, rotation is switched off, the hover text reads Unlinked and the
            // greaves are cleared.
            Assert.False(s.Zdo("1").GetBool("RotationEnabled"));
            Assert.Contains("Unlinked", s.Do("hover 1"));
            Assert.Equal("-", s.Drawn("1", VisSlot.Legs));
        }

        [Theory]
        [InlineData("logout")]
        [InlineData("quit")]
        public void Job16_LogoutAndQuitClearLinkedStands(string command)
        {
            Session s = Session.LinkedStand(TwoSets);
            // Stand 3 is not linked and has a BronzeHelm hung on it by hand.
            s.Do("spawn ArmorStand 6 0", "give BronzeHelm", "use 3 BronzeHelm");
            s.Do(command);
            Assert.Equal(("-", "-"), (s.Drawn("1", VisSlot.Helmet), s.ZdoItem("1", ZDOVars.s_rightBackItem)));
            // The linked stand is cleared and its item slot 0 holds AG_LOCKED_HASH, while the
            // unlinked stand keeps its helmet.
            Assert.Equal(ArmorGalleryRotator.AG_LOCKED_HASH, s.Zdo("1").GetInt((ZDOVars.s_item + 0).GetStableHashCode()));
            Assert.Equal("BronzeHelm", s.Drawn("3", VisSlot.Helmet));
        }

        private static Session SavedLinkedStand(string world)
        {
            Session s = Session.Start(world);
            s.Do("spawn ArmorStand 0 0", "spawn piece_chest 3 0");
            s.Do(TwoSets);
            s.Do("use 1 +LeftShift", "use 2", "use 1 +LeftShift", "quit");
            return s;
        }

        private static string NewWorld() => Path.Combine(Directory.CreateTempSubdirectory("ag-world").FullName, "world.json");

        [Fact]
        public void Job17_GearHungWhileThePluginWasNotLoadedIsDroppedAtTheStand()
        {
            string world = NewWorld();
            Session s = SavedLinkedStand(world);
            // In the run without the plugin, greaves are hung directly on the linked stand and
            // saved.
            s.Restart(world, vanilla: true);
            s.Do("give IronGreaves", "use 1 IronGreaves", "quit");
            Assert.Equal("IronGreaves", s.Drawn("1", VisSlot.Legs));

            s.Restart(world);
            // On the next run with the plugin, the hung greaves are dropped into the world near
            // the stand and the stand shows row 0 again.
            Assert.Contains("MESSAGE Erik: <color=#FFD700>Armor Gallery: Gear attached during vanilla session was safely dropped at the stand.</color>", s.Log.ToString());
            Assert.Contains("IronGreaves (0.00, 0.50, 1.00)", s.Do("list"));
            Assert.Equal(("IronHelm", "-"), (s.Drawn("1", VisSlot.Helmet), s.Drawn("1", VisSlot.Legs)));
        }

        [Fact]
        public void Job18_LinksSurviveARestartAndRotationGoesOn()
        {
            string world = NewWorld();
            Session s = SavedLinkedStand(world);
            s.Restart(world);
            // A normal restart drops nothing, keeps the one link, and goes on rotating from row 0
            // to row 2.
            Assert.DoesNotContain("safely dropped", s.Log.ToString());
            Assert.Contains("Locked - Linked (1 chest)", s.Do("hover 1"));
            Assert.Equal("IronHelm", s.Drawn("1", VisSlot.Helmet));
            s.Do("wait 61");
            Assert.Equal("BronzeHelm", s.Drawn("1", VisSlot.Helmet));
        }

        [Fact]
        public void ALinkedChestIsFoundAgainByItsSavedPositionWhenItsIdChanged()
        {
            Session s = Session.LinkedStand(TwoSets);
            ZDO stand = s.Zdo("1");
            // Both the indexed key and the single id key point at an id that no object has.
            stand.Set("LinkedChest_0", new ZDOID(1L, 555u));
            stand.Set("LinkedChestID", new ZDOID(1L, 555u));
            UnityEngine.Object.Destroy(s.Rotator("1"));
            ArmorGalleryRotator fresh = s.Obj("1").AddComponent<ArmorGalleryRotator>();

            // The fresh rotator finds chest 2 again by its saved position and writes chest 2's
            // real id back into LinkedChest_0.
            fresh.LoadLinkedChestsFromZDO();
            Assert.Equal(s.Zdo("2").m_uid, stand.GetZDOID("LinkedChest_0"));
            Assert.True(fresh.IsChestLinked(s.Obj("2").GetComponent<Container>()));
        }

        [Fact]
        public void IsChestLinkedMatchesByIndexedIdSavedPositionAndTheSingleIdKey()
        {
            Session s = Session.Start();
            s.Do("spawn ArmorStand 0 0", "spawn piece_chest 3 0", "spawn piece_chest 4 0", "spawn piece_chest 5 0", "spawn piece_chest 6 0");
            ZDO stand = s.Zdo("1");
            // Chest 2 matches by LinkedChest_0, chest 3 at (4, 0, 0) by LinkedChestPos_1, and
            // chest 4 by LinkedChestID, while chest 5 matches nothing.
            stand.Set("LinkedChestCount", 2);
            stand.Set("LinkedChest_0", s.Zdo("2").m_uid);
            stand.Set("LinkedChestPos_1", new Vector3(4f, 0f, 0f));
            stand.Set("LinkedChestID", s.Zdo("4").m_uid);
            ArmorGalleryRotator rotator = s.Rotator("1");

            Assert.Equal(new[] { true, true, true, false }, new[] { "2", "3", "4", "5" }.Select(id => rotator.IsChestLinked(s.Obj(id).GetComponent<Container>())));
        }

        [Fact]
        public void SavingLinksBlanksEntriesPastTheNewEndAndKeepsIdsOfChestsNotLoaded()
        {
            Session s = Session.LinkedStand();
            // In link mode chest 3 is added and chest 4 is used twice, which leaves two links.
            s.Do("spawn piece_chest -3 0", "spawn piece_chest 0 3", "use 1 +LeftShift", "use 3", "use 4", "use 4", "use 1 +LeftShift");
            ZDO stand = s.Zdo("1");
            // Entry 2, beyond the new count, is blanked to ZDOID.None and a zero position.
            Assert.Equal((2, ZDOID.None, Vector3.zero), (stand.GetInt("LinkedChestCount"), stand.GetZDOID("LinkedChest_2"), stand.GetVec3("LinkedChestPos_2", Vector3.one)));

            ArmorGalleryRotator rotator = s.Rotator("1");
            // An id with no loaded chest is still saved, raising the count to 3.
            rotator.GetLinkedChestZDOIDs().Add(new ZDOID(1L, 777u));
            rotator.SaveLinkedChestsToZDO();
            Assert.Equal((3, new ZDOID(1L, 777u)), (stand.GetInt("LinkedChestCount"), stand.GetZDOID("LinkedChest_2")));
            Assert.Equal(3, rotator.GetLinkedChestCount());

            ZDOID gone = new ZDOID(1L, 888u);
            stand.Set("LinkedChestPos_0", new Vector3(9f, 0f, 9f));
            // An unknown id inserted at index 0 keeps its id and its stale saved position.
            rotator.GetLinkedChestZDOIDs().Insert(0, gone);
            rotator.SaveLinkedChestsToZDO();
            s.Do("wait 1");
            // After a frame, entry 1, now chest 2, has its position rewritten to chest 2's (3, 0,
            // 0).
            Assert.Equal((gone, new Vector3(3f, 0f, 0f)), (stand.GetZDOID("LinkedChest_0"), stand.GetVec3("LinkedChestPos_1", Vector3.zero)));
        }
    }
}
