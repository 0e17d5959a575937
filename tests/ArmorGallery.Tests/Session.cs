using System;
using System.IO;
using System.Linq;
using System.Text;
using ArmorGallery;
using ArmorGalleryHost;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArmorGallery.Tests
{
    /// <summary>
    /// The host started as a user starts it, inside the test process. Patches of an earlier session
    /// are removed first, as a new process would not have them.
    /// </summary>
    public sealed class Session
    {
        public const string PluginId = "com.fenrimex.armorgallery";
        public readonly StringBuilder Log = new StringBuilder();
        public Host Host { get; private set; }
        public string ConfigDir { get; }

        public Session(string configDir = null)
        {
            ConfigDir = configDir ?? Directory.CreateTempSubdirectory("ag-config").FullName;
        }

        public static Session Start(string world = null, bool vanilla = false, string configDir = null)
        {
            var s = new Session(configDir);
            s.Restart(world, vanilla);
            return s;
        }

        public void Restart(string world = null, bool vanilla = false)
        {
            new Harmony(PluginId).UnpatchAll(PluginId);
            Host = Host.Start(ConfigDir, world, vanilla, line => Log.Append(line).Append('\n'));
        }

        public string Do(params string[] commands) => string.Concat(commands.Select(c => Host.Run(c)));

        public GameObject Obj(string id) => Host.Find(id);
        public ArmorGalleryRotator Rotator(string id) => Obj(id).GetComponent<ArmorGalleryRotator>();
        public ZDO Zdo(string id) => Obj(id).GetComponent<ZNetView>().GetZDO();
        public Inventory Chest(string id) => Obj(id).GetComponent<Container>().GetInventory();

        /// <summary>Stand 1 at the origin linked to chest 2 at (3, 0), after the given commands filled the chest.</summary>
        public static Session LinkedStand(params string[] before)
        {
            Session s = Start();
            s.Do("spawn ArmorStand 0 0", "spawn piece_chest 3 0");
            s.Do(before);
            s.Do("use 1 +LeftShift", "use 2", "use 1 +LeftShift");
            Assert.True(s.Zdo("1").GetBool("RotationEnabled"));
            return s;
        }

        /// <summary>What the stand draws in a slot, as an item prefab name or "-".</summary>
        public string Drawn(string id, VisSlot slot)
        {
            int hash = Obj(id).GetComponent<ArmorStand>().m_visEquipment.GetDrawnHash(slot);
            return ObjectDB.instance.GetItemPrefab(hash)?.name ?? "-";
        }

        public string ZdoItem(string id, int key) => ObjectDB.instance.GetItemPrefab(Zdo(id).GetInt(key))?.name ?? "-";

        public string Cell(Inventory inv, int col, int row)
        {
            ItemDrop.ItemData item = inv.GetItemAt(col, row);
            return item == null ? "-" : Utils.GetPrefabName(item.m_dropPrefab);
        }
    }
}
