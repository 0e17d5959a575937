/*
 * Checks plugin startup and configuration handling through a Session that boots the host and
 * records its log. The first test confirms the load message and that twelve config keys are
 * written to a .cfg file named after the plugin id. It also checks that Harmony patches on
 * ArmorStand.UseItem and InventoryGrid.DropItem are owned by that id, and that a spawned stand
 * gets one rotator. The second test edits the written file, restarts, and checks that out-of-range
 * values are pulled back into range both on load and when set while running.
 */
using System.IO;
using System.Linq;
using ArmorGallery;
using HarmonyLib;
using Xunit;

namespace ArmorGallery.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Job1_LoaderCreatesPluginThatBindsConfigPatchesAndAddsOneRotatorPerStand()
        {
            Session s = Session.Start();

            Assert.Contains("[ArmorGallery] Plugin loaded successfully!", s.Log.ToString());
            string cfg = File.ReadAllText(Path.Combine(s.ConfigDir, Session.PluginId + ".cfg"));
            string[] keys = { "Enabled", "RotationInterval", "LinkRadius", "MaxLinkedChests", "MaxLinkDistance", "PrevChestKey", "NextChestKey", "RotationMode", "RandomizePoseOnCycle", "RandomizeStanceOnCycle", "ModifierKey", "PoseModifierKey" };
            // Prefixing each key with a newline makes it match only at the start of a line, so
            // "ModifierKey" is not satisfied by the "PoseModifierKey" line.
            Assert.All(keys, k => Assert.Contains("\n" + k + " = ", cfg));
            Assert.Equal(12, s.Host.Plugin.Config.Entries.Count());
            Assert.Contains(Session.PluginId, Harmony.GetPatchInfo(typeof(ArmorStand).GetMethod("UseItem")).Owners);
            Assert.Contains(Session.PluginId, Harmony.GetPatchInfo(typeof(InventoryGrid).GetMethod("DropItem")).Owners);

            s.Do("spawn ArmorStand 0 0");
            // Object "1" is the stand just spawned; Assert.Single with a predicate requires
            // exactly one rotator on it.
            Assert.Single(UnityEngine.Engine.AllComponents().OfType<ArmorGalleryRotator>(), r => r.gameObject == s.Obj("1"));
        }

        [Fact]
        public void ConfigValuesAreReadBackFromTheFileAndKeptWithinTheirRanges()
        {
            Session first = Session.Start();
            string path = Path.Combine(first.ConfigDir, Session.PluginId + ".cfg");
            // Each Replace changes text only when the written default line matches exactly.
            string cfg = File.ReadAllText(path)
                .Replace("MaxLinkedChests = 6", "MaxLinkedChests = 50")
                .Replace("MaxLinkDistance = 20", "MaxLinkDistance = 2")
                .Replace("RotationMode = Sequential", "RotationMode = Chaos")
                .Replace("ModifierKey = LeftShift", "ModifierKey = LeftControl");
            File.WriteAllText(path, cfg);

            first.Restart();

            // A value of 50 reads back as 12 and 2 reads back as 5, and the file itself is
            // rewritten with the clamped 12.
            Assert.Equal(12, ArmorGalleryPlugin.configMaxLinkedChests.Value);
            Assert.Equal(5f, ArmorGalleryPlugin.configMaxLinkDistance.Value);
            Assert.Equal(RotationMode.Chaos, ArmorGalleryPlugin.configRotationMode.Value);
            Assert.Equal(UnityEngine.KeyCode.LeftControl, ArmorGalleryPlugin.configModifierKey.Value);
            Assert.Contains("MaxLinkedChests = 12", File.ReadAllText(path));

            // The low end of a range, and a value set while running, are kept in range too.
            first.Do("set MaxLinkedChests 0");
            // Setting 0 yields 1, so with the earlier case MaxLinkedChests is held between 1 and
            // 12.
            Assert.Equal(1, ArmorGalleryPlugin.configMaxLinkedChests.Value);
        }
    }
}
