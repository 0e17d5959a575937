/*
 * Stand-in host program: plays the loader's part (finds the [BepInPlugin] class in the plugin's
 * assembly, gives it its .cfg file and puts it on a new GameObject) and the game's part (the world
 * with the local player, the inventory panel, item and piece prefabs, saved objects), and carries
 * out the commands of HOST.md one line at a time, running one 0.1 s frame after each.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ArmorGalleryHost
{
    public class Host
    {
        public const float FrameTime = 0.1f;
        public const string BeamPrefab = "vfx_station_connection";
        private const long LocalPeer = 1L;

        private static readonly (string name, string display, ItemDrop.ItemData.ItemType type)[] s_itemPrefabs =
        {
            ("IronHelm", "Iron helm", ItemDrop.ItemData.ItemType.Helmet),
            ("BronzeHelm", "Bronze helm", ItemDrop.ItemData.ItemType.Helmet),
            ("IronCuirass", "Iron cuirass", ItemDrop.ItemData.ItemType.Chest),
            ("IronGreaves", "Iron greaves", ItemDrop.ItemData.ItemType.Legs),
            ("RoundShield", "Round shield", ItemDrop.ItemData.ItemType.Shield),
            ("ShortSword", "Short sword", ItemDrop.ItemData.ItemType.OneHandedWeapon),
            ("GreatAxe", "Great axe", ItemDrop.ItemData.ItemType.TwoHandedWeapon),
            ("TwinBlades", "Twin blades", ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft),
            ("LongBow", "Long bow", ItemDrop.ItemData.ItemType.Bow),
            ("Torch", "Torch", ItemDrop.ItemData.ItemType.Torch),
            ("WoolCape", "Wool cape", ItemDrop.ItemData.ItemType.Shoulder),
            ("Wood", "Wood", ItemDrop.ItemData.ItemType.Material),
        };

        private readonly StringBuilder m_out = new StringBuilder();
        private readonly Dictionary<Player, string> m_lastMessage = new Dictionary<Player, string>();
        private readonly HashSet<GameObject> m_panelObjects = new HashSet<GameObject>();
        private readonly string m_worldFile;
        private Transform m_prefabRoot;
        private long m_nextPeer = LocalPeer + 1;

        public Action<string> Echo;
        public BaseUnityPlugin Plugin { get; private set; }
        public Player LocalPlayer { get; private set; }

        private Host(string worldFile) => m_worldFile = worldFile;

        /// <summary>Loads the plugin (unless vanilla), then creates the world, as the game starts.</summary>
        public static Host Start(string configDir, string worldFile, bool vanilla, Action<string> echo = null)
        {
            Host host = new Host(worldFile) { Echo = echo };
            Engine.Reset();
            Debug.Output = host.Print;
            Player.s_onMessage = host.OnMessage;
            if (!vanilla) host.LoadPlugin(configDir);
            host.CreateWorld();
            host.Frame();
            return host;
        }

        private void Print(string line)
        {
            m_out.Append(line).Append('\n');
            Echo?.Invoke(line);
        }

        private void OnMessage(Player player, string msg)
        {
            if (m_lastMessage.TryGetValue(player, out string last) && last == msg) return;
            m_lastMessage[player] = msg;
            Print($"MESSAGE {player.GetPlayerName()}: {msg}");
        }

        private void LoadPlugin(string configDir)
        {
            // Loads the plugin assembly by name from wherever the runtime resolves it, unlike
            // BepInEx, which scans the DLLs in its plugins folder.
            Assembly assembly = Assembly.Load("ArmorGallery");
            // Takes only the first class that carries [BepInPlugin]. BepInEx loads every such
            // class it finds and checks their dependency and process attributes before it does.
            Type pluginType = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            // Sets the config folder to the given directory. In BepInEx this path comes from its
            // own install folder.
            Paths.ConfigPath = configDir;
            // Each plugin gets its own GameObject named after its GUID, unlike BepInEx, which adds
            // every plugin component to one shared manager object.
            GameObject go = new GameObject(pluginType.GetCustomAttribute<BepInPlugin>().GUID);
            Plugin = (BaseUnityPlugin)go.AddComponent(pluginType);
        }

        private void CreateWorld()
        {
            new ZDOMan(LocalPeer);
            ZInput.instance = new ZInput();
            ZInput.instance.m_buttons["Use"] = KeyCode.E;
            GameObject game = new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(Game));
            GameObject prefabs = new GameObject("_Prefabs");
            prefabs.SetActive(false);
            m_prefabRoot = prefabs.transform;

            foreach (var (name, display, type) in s_itemPrefabs)
            {
                GameObject item = Prefab(name, typeof(ZNetView), typeof(ItemDrop), typeof(Rigidbody));
                ItemDrop drop = item.GetComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = display;
                drop.m_itemData.m_shared.m_itemType = type;
                drop.m_itemData.m_dropPrefab = item;
                ObjectDB.instance.m_items.Add(item);
            }
            GameObject extension = Prefab("piece_workbench_ext1", typeof(StationExtension));
            extension.GetComponent<StationExtension>().m_connectionPrefab = Prefab(BeamPrefab);
            ZNetScene.instance.m_prefabs.Add(extension);

            LocalPlayer = AddPlayer("Erik", LocalPeer, Vector3.zero);
            Player.m_localPlayer = LocalPlayer;
            CreateInventoryPanel();

            if (m_worldFile != null && File.Exists(m_worldFile))
            {
                foreach (WorldFile.SavedObject saved in WorldFile.Read(m_worldFile))
                {
                    ZNetView.m_initZDO = saved.ToZDO();
                    ZDOMan.instance.AddLoaded(ZNetView.m_initZDO);
                    Place(saved.Prefab, saved.Position, saved.Width, saved.Height);
                }
            }
        }

        private GameObject Prefab(string name, params Type[] components)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(m_prefabRoot, false);
            foreach (Type type in components) go.AddComponent(type);
            return go;
        }

        private Player AddPlayer(string name, long peer, Vector3 position)
        {
            GameObject go = new GameObject("Player");
            go.SetActive(false);
            go.transform.position = position;
            // A player's object is its peer's own, outside the numbering of placed objects.
            ZNetView.m_initZDO = new ZDO { m_uid = new ZDOID(peer, 0u), m_owner = peer };
            go.AddComponent<ZNetView>();
            Player player = go.AddComponent<Player>();
            player.m_playerName = name;
            player.m_playerID = 1000 + peer;
            go.SetActive(true);
            return player;
        }

        private void CreateInventoryPanel()
        {
            GameObject gui = new GameObject("InventoryGui");
            gui.SetActive(false);
            GameObject container = Panel("Container", gui.transform);
            GameObject name = Panel("ContainerName", container.transform);
            GameObject scroll = Panel("ContainerScroll", container.transform);
            ((RectTransform)scroll.transform).anchoredPosition = new Vector2(0f, -10f);
            ((RectTransform)scroll.transform).sizeDelta = new Vector2(540f, 278f);
            GameObject group = Panel("ContainerElementGroup", scroll.transform);
            ((RectTransform)group.transform).offsetMax = new Vector2(0f, -46f);
            ((RectTransform)group.transform).offsetMin = new Vector2(0f, 0f);
            GameObject root = Panel("Root", group.transform);
            InventoryGrid grid = group.AddComponent<InventoryGrid>();
            grid.m_gridRoot = (RectTransform)root.transform;
            InventoryGui inventoryGui = gui.AddComponent<InventoryGui>();
            inventoryGui.m_container = (RectTransform)container.transform;
            inventoryGui.m_containerName = name.AddComponent<TextMeshProUGUI>();
            inventoryGui.m_containerName.font = new TMP_FontAsset();
            gui.SetActive(true);
        }

        private GameObject Panel(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            m_panelObjects.Add(go);
            return go;
        }

        /// <summary>Builds a piece, item or chest of that prefab at a spot and wakes it.</summary>
        private GameObject Place(string prefab, Vector3 position, int width, int height)
        {
            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            if (itemPrefab != null) return UnityEngine.Object.Instantiate(itemPrefab, position, Quaternion.identity);
            GameObject go = new GameObject(prefab);
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            go.AddComponent<Collider>();
            if (prefab == "ArmorStand") BuildStand(go);
            else
            {
                Container container = go.AddComponent<Container>();
                container.m_name = prefab;
                container.m_width = width;
                container.m_height = height;
            }
            go.SetActive(true);
            return go;
        }

        private static void BuildStand(GameObject go)
        {
            VisEquipment vis = go.AddComponent<VisEquipment>();
            ArmorStand stand = go.AddComponent<ArmorStand>();
            stand.m_visEquipment = vis;
            (VisSlot, ItemDrop.ItemData.ItemType[])[] slots =
            {
                (VisSlot.Helmet, new[] { ItemDrop.ItemData.ItemType.Helmet }),
                (VisSlot.Chest, new[] { ItemDrop.ItemData.ItemType.Chest }),
                (VisSlot.Legs, new[] { ItemDrop.ItemData.ItemType.Legs }),
                (VisSlot.Shoulder, new[] { ItemDrop.ItemData.ItemType.Shoulder }),
                (VisSlot.HandLeft, new[] { ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft }),
                (VisSlot.HandRight, new[] { ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.Torch }),
            };
            foreach (var (slot, types) in slots)
            {
                GameObject sw = new GameObject("switch_" + slot, typeof(Switch), typeof(Collider));
                sw.transform.SetParent(go.transform, false);
                stand.m_slots.Add(new ArmorStand.ArmorStandSlot { m_switch = sw.GetComponent<Switch>(), m_slot = slot, m_supportedTypes = types.ToList() });
            }
            GameObject pose = new GameObject("switch_pose", typeof(Switch), typeof(Collider));
            pose.transform.SetParent(go.transform, false);
            stand.m_changePoseSwitch = pose.GetComponent<Switch>();
            GameObject dropPoint = new GameObject("dropspawn");
            dropPoint.transform.SetParent(go.transform, false);
            dropPoint.transform.localPosition = new Vector3(0f, 0.5f, 1f);
            stand.m_dropSpawnPoint = dropPoint.transform;
        }

        public void Frame()
        {
            Engine.Frame(FrameTime);
            Input.s_down.Clear();
        }

        /// <summary>Carries out one command line and returns what it printed; after logout or quit Running is false.</summary>
        public string Run(string line)
        {
            m_out.Clear();
            string text = line.Split('#')[0].Trim();
            if (text.Length == 0) return "";
            string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                Command(args[0], args.Skip(1).ToArray());
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException || ex is InvalidOperationException || ex is HostError)
            {
                Print("error: " + ex.Message);
            }
            return m_out.ToString();
        }

        public bool Running { get; private set; } = true;

        private class HostError : Exception
        {
            public HostError(string message) : base(message) { }
        }

        private void Command(string command, string[] a)
        {
            switch (command)
            {
                case "spawn":
                {
                    int w = a.Length > 4 ? int.Parse(a[3]) : 6;
                    int h = a.Length > 4 ? int.Parse(a[4]) : 4;
                    GameObject go = Place(a[0], new Vector3(F(a[1]), 0f, F(a[2])), w, h);
                    Print($"spawned {Id(go)} {a[0]}");
                    break;
                }
                case "list":
                    foreach (ZNetView view in Views()) Print($"{Id(view.gameObject)} {Utils.GetPrefabName(view.gameObject)} {view.transform.position}");
                    break;
                case "items":
                    foreach (GameObject item in ObjectDB.instance.m_items) Print($"{item.name} {item.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType}");
                    break;
                case "player":
                    AddPlayer(a[0], m_nextPeer++, new Vector3(F(a[1]), 0f, F(a[2])));
                    Print($"player {a[0]} joined");
                    break;
                case "move":
                    LocalPlayer.transform.position = new Vector3(F(a[0]), 0f, F(a[1]));
                    break;
                case "give":
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(a[0]) ?? throw new HostError("no item " + a[0]);
                    if (!LocalPlayer.GetInventory().AddItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone())) Print("inventory full");
                    break;
                }
                case "equip":
                    LocalPlayer.EquipItem(PlayerItem(a[0]), true);
                    break;
                case "put":
                {
                    Container chest = Find(a[0]).GetComponent<Container>() ?? throw new HostError("not a chest");
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(a[3]) ?? throw new HostError("no item " + a[3]);
                    if (!chest.GetInventory().AddItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone(), new Vector2i(int.Parse(a[1]), int.Parse(a[2])))) Print("cell taken");
                    break;
                }
                case "hover":
                {
                    GameObject go = Find(a[0]);
                    ArmorStand stand = go.GetComponent<ArmorStand>();
                    if (stand != null) Print((a.Length > 1 && a[1] == "pose" ? stand.m_changePoseSwitch : stand.m_slots[0].m_switch).GetHoverText());
                    else Print(go.GetComponent<Container>()?.GetHoverText() ?? "nothing to hover");
                    break;
                }
                case "use":
                    Use(a);
                    return;
                case "key":
                {
                    KeyCode key = Enum.Parse<KeyCode>(a[0], true);
                    Input.s_down.Add(key);
                    Input.s_held.Add(key);
                    Frame();
                    Input.s_held.Remove(key);
                    return;
                }
                case "wait":
                    for (int i = (int)Math.Round(F(a[0]) / FrameTime); i > 1; i--) Frame();
                    break;
                case "ui":
                    PrintPanel();
                    break;
                case "click":
                {
                    Button button = PanelButtons().FirstOrDefault(b => b.name == a[0] && b.gameObject.activeInHierarchy) ?? throw new HostError("no button " + a[0]);
                    if (button.interactable) button.onClick.Invoke();
                    else Print($"{a[0]} is not interactable");
                    break;
                }
                case "drop":
                {
                    InventoryGrid grid = InventoryGui.instance.GetContainerGrid();
                    if (grid.GetInventory() == null || !InventoryGui.instance.IsContainerOpen()) throw new HostError("no container open");
                    ItemDrop.ItemData item = PlayerItem(a[0]);
                    bool done = grid.DropItem(LocalPlayer.GetInventory(), item, item.m_stack, new Vector2i(int.Parse(a[1]), int.Parse(a[2])));
                    Print(done ? $"dropped {a[0]}" : $"drop of {a[0]} refused");
                    break;
                }
                case "close":
                    InventoryGui.instance.Hide();
                    break;
                case "show":
                    if (a[0] == "player") ShowPlayer();
                    else Show(Find(a[0]));
                    break;
                case "destroy":
                {
                    GameObject go = Find(a[0]);
                    go.GetComponent<ArmorStand>()?.OnDestroyed();
                    go.GetComponent<Container>()?.OnDestroyed();
                    ZNetScene.instance.Destroy(go);
                    Print($"destroyed {a[0]}");
                    break;
                }
                case "rpc":
                    Rpc(a);
                    break;
                case "zdo":
                {
                    ZDO zdo = Find(a[0]).GetComponent<ZNetView>().GetZDO();
                    string value = string.Join(" ", a.Skip(3));
                    switch (a[2])
                    {
                        case "bool": zdo.Set(a[1], bool.Parse(value)); break;
                        case "int": zdo.Set(a[1], int.Parse(value)); break;
                        case "long": zdo.Set(a[1], long.Parse(value)); break;
                        case "string": zdo.Set(a[1], value); break;
                        default: throw new HostError("type is bool, int, long or string");
                    }
                    break;
                }
                case "set":
                {
                    ConfigEntryBase entry = Plugin?.Config.Entries.FirstOrDefault(e => string.Equals(e.Key, a[0], StringComparison.OrdinalIgnoreCase)) ?? throw new HostError("no config entry " + a[0]);
                    entry.SetSerializedValue(string.Join(" ", a.Skip(1)));
                    Print($"{entry.Section}.{entry.Key} = {entry.GetSerializedValue()}");
                    break;
                }
                case "logout":
                case "quit":
                    if (command == "logout") Game.instance.Logout();
                    else Engine.Quit();
                    if (m_worldFile != null) WorldFile.Write(m_worldFile, Views());
                    Print(command == "logout" ? "logged out" : "quit");
                    Running = false;
                    return;
                default:
                    throw new HostError("unknown command " + command);
            }
            Frame();
        }

        private void Use(string[] a)
        {
            GameObject go = Find(a[0]);
            bool pose = a.Length > 1 && a[1] == "pose";
            string itemName = a.Skip(1).FirstOrDefault(x => x != "pose" && !x.StartsWith("+"));
            List<KeyCode> keys = a.Skip(1).Where(x => x.StartsWith("+")).Select(x => Enum.Parse<KeyCode>(x.Substring(1), true)).ToList();
            ItemDrop.ItemData item = itemName != null ? PlayerItem(itemName) : null;
            foreach (KeyCode key in keys) Input.s_held.Add(key);
            ZInput.SetButtonPressed("Use");
            ArmorStand stand = go.GetComponent<ArmorStand>();
            Container chest = go.GetComponent<Container>();
            if (stand != null)
            {
                Switch target = pose ? stand.m_changePoseSwitch
                    : (item != null ? stand.m_slots.FirstOrDefault(s => s.m_supportedTypes.Contains(item.m_shared.m_itemType))?.m_switch : null) ?? stand.m_slots[0].m_switch;
                if (item != null) target.UseItem(LocalPlayer, item);
                else target.Interact(LocalPlayer, false, false);
            }
            else if (chest != null && item == null) chest.Interact(LocalPlayer, false, false);
            else Print("nothing to use");
            Frame();
            ZInput.ResetButtonStatus("Use");
            foreach (KeyCode key in keys) Input.s_held.Remove(key);
        }

        private void Rpc(string[] a)
        {
            ZNetView view = Find(a[0]).GetComponent<ZNetView>();
            List<string> rest = a.Skip(2).ToList();
            long sender = LocalPeer;
            int from = rest.IndexOf("from");
            if (from >= 0)
            {
                Player player = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName() == rest[from + 1]) ?? throw new HostError("no player " + rest[from + 1]);
                sender = player.GetComponent<ZNetView>().GetZDO().GetOwner();
                rest = rest.Take(from).ToList();
            }
            Type[] types = view.GetRPCParameters(a[1]) ?? throw new HostError("no RPC " + a[1]);
            if (types.Length != rest.Count) throw new HostError($"{a[1]} takes {types.Length} arguments");
            object[] values = types.Select((t, i) => Convert.ChangeType(rest[i], t, CultureInfo.InvariantCulture)).ToArray();
            view.HandleRPC(sender, a[1], values);
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static string Id(GameObject go) => go.GetComponent<ZNetView>().GetZDO().m_uid.ID.ToString();

        private static IEnumerable<ZNetView> Views() =>
            ZNetScene.instance.m_instances.Values.Where(v => v != null && v.GetComponent<Player>() == null).OrderBy(v => v.GetZDO().m_uid.ID).ToList();

        public GameObject Find(string id) =>
            Views().FirstOrDefault(v => v.GetZDO().m_uid.ID.ToString() == id)?.gameObject ?? throw new HostError("no object " + id);

        private ItemDrop.ItemData PlayerItem(string name) =>
            LocalPlayer.GetInventory().GetAllItems().FirstOrDefault(i => Utils.GetPrefabName(i.m_dropPrefab) == name) ?? throw new HostError("no " + name + " in the inventory");

        private static string ItemName(int hash) => hash == 0 ? "-" : ObjectDB.instance.GetItemPrefab(hash)?.name ?? hash.ToString();

        private static string Grid(Inventory inv, int row) =>
            string.Join(" ", Enumerable.Range(0, inv.GetWidth()).Select(c => inv.GetItemAt(c, row) is ItemDrop.ItemData i ? Utils.GetPrefabName(i.m_dropPrefab) : "."));

        private void Show(GameObject go)
        {
            ArmorStand stand = go.GetComponent<ArmorStand>();
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            if (stand != null)
            {
                Print($"ArmorStand {Id(go)} at {go.transform.position}, pose {zdo.GetInt(ZDOVars.s_pose) + 1}/{stand.m_poseCount}");
                Print("drawn: " + string.Join(" ", stand.m_slots.Select(s => $"{s.m_slot}={ItemName(stand.m_visEquipment.GetDrawnHash(s.m_slot))}")));
                Print("hung: " + string.Join(" ", stand.m_slots.Select((s, i) => $"{s.m_slot}={Hung(zdo, i)}")));
                Print($"hands: right={ItemName(zdo.GetInt(ZDOVars.s_rightItem))} left={ItemName(zdo.GetInt(ZDOVars.s_leftItem))} rightBack={ItemName(zdo.GetInt(ZDOVars.s_rightBackItem))} leftBack={ItemName(zdo.GetInt(ZDOVars.s_leftBackItem))}");
                int count = zdo.GetInt("LinkedChestCount", 0);
                Print($"links: RotationEnabled={zdo.GetBool("RotationEnabled")} InLinkMode={zdo.GetBool("InLinkMode")} LinkUser='{zdo.GetString("LinkUser")}' LinkUserID={zdo.GetLong("LinkUserID")} AG_Locked={zdo.GetBool("AG_Locked")} WeaponsEquipped={zdo.GetBool("WeaponsEquipped")} LinkedChestCount={count} LinkedChestID={zdo.GetZDOID("LinkedChestID").ID}");
                for (int i = 0; i < count; i++) Print($"  LinkedChest_{i}={zdo.GetZDOID("LinkedChest_" + i).ID} pos {zdo.GetVec3("LinkedChestPos_" + i, Vector3.zero)}");
                Vector3 end = go.transform.position + Vector3.up * 0.9f;
                List<Transform> beams = Beams().Where(b => Vector3.Distance(b.position + b.rotation * Vector3.forward * b.localScale.z, end) < 0.05f).ToList();
                Print($"beams: {beams.Count}" + string.Concat(beams.Select(b => $" from {b.position} length {b.localScale.z.ToString("F2", CultureInfo.InvariantCulture)}")));
                return;
            }
            Container chest = go.GetComponent<Container>();
            if (chest != null)
            {
                Inventory inv = chest.GetInventory();
                Print($"{chest.m_name} {Id(go)} at {go.transform.position}, {inv.GetWidth()}x{inv.GetHeight()}, in use {chest.IsInUse()}");
                for (int r = 0; r < inv.GetHeight(); r++) Print($"row {r}: {Grid(inv, r)}");
                return;
            }
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null) Print($"pickup {Utils.GetPrefabName(go)} {Id(go)} at {go.transform.position}, quality {drop.m_itemData.m_quality}, variant {drop.m_itemData.m_variant}");
        }

        private static string Hung(ZDO zdo, int slot)
        {
            int hash = zdo.GetInt(ZDOVars.s_item + slot);
            return hash == ArmorGalleryLockedHash ? "locked" : ItemName(hash);
        }

        private static readonly int ArmorGalleryLockedHash = "AG_LOCKED".GetStableHashCode();

        private static IEnumerable<Transform> Beams() =>
            Engine.AllComponents().OfType<Transform>().Where(t => t.name == BeamPrefab + "(Clone)");

        private void ShowPlayer()
        {
            Inventory inv = LocalPlayer.GetInventory();
            Print($"player {LocalPlayer.GetPlayerName()} at {LocalPlayer.transform.position}");
            for (int r = 0; r < inv.GetHeight(); r++) Print($"row {r}: {Grid(inv, r)}");
            Print("equipped: " + string.Join(" ", LocalPlayer.GetEquipment().Select(e => $"{e.Item1}={(e.Item2 != null ? Utils.GetPrefabName(e.Item2.m_dropPrefab) : "-")}")));
        }

        private IEnumerable<Button> PanelButtons() =>
            Descendants(InventoryGui.instance.m_container).Select(t => t.GetComponent<Button>()).Where(b => b != null);

        private static IEnumerable<Transform> Descendants(Transform t)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                yield return t.GetChild(i);
                foreach (Transform d in Descendants(t.GetChild(i))) yield return d;
            }
        }

        /// <summary>The open container's grid with its items, then each object others added to the panel.</summary>
        private void PrintPanel()
        {
            InventoryGui gui = InventoryGui.instance;
            Container chest = gui.GetCurrentContainer();
            if (chest == null)
            {
                Print("no container open");
                return;
            }
            InventoryGrid grid = gui.GetContainerGrid();
            Inventory inv = grid.GetInventory();
            RectTransform scroll = (RectTransform)gui.m_container.Find("ContainerScroll");
            Print($"container {gui.m_containerName.text} ({Id(chest.gameObject)}) {inv.GetWidth()}x{inv.GetHeight()}, grid scale {grid.m_gridRoot.localScale} at {grid.m_gridRoot.anchoredPosition}, scroll at {scroll.anchoredPosition} size {scroll.sizeDelta}");
            for (int r = 0; r < inv.GetHeight(); r++) Print($"row {r}: {Grid(inv, r)}");
            foreach (Transform t in Descendants(gui.m_container))
            {
                if (m_panelObjects.Contains(t.gameObject) || t.parent == null) continue;
                Transform parent = t.parent;
                if (!m_panelObjects.Contains(parent.gameObject) && parent.name != "Element") continue;
                if (t.name == "Element" && parent == grid.m_gridRoot) continue;
                string where = parent.name == "Element" ? $"slot {SlotOf(parent)}" : parent.name;
                var sb = new StringBuilder($"{t.name} on {where}");
                TMP_Text text = t.GetComponentInChildren<TMP_Text>();
                if (text != null) sb.Append($" \"{text.text}\"");
                Button button = t.GetComponent<Button>();
                if (button != null) sb.Append(button.interactable ? " button" : " button (not interactable)");
                sb.Append(t.gameObject.activeSelf ? " active" : " inactive");
                if (t is RectTransform rt && (rt.anchoredPosition.x != 0f || rt.anchoredPosition.y != 0f)) sb.Append($" pos {rt.anchoredPosition}");
                if (t.localScale != Vector3.one) sb.Append($" scale {t.localScale}");
                Print(sb.ToString());
            }
        }

        private static string SlotOf(Transform element)
        {
            Vector2 pos = ((RectTransform)element).anchoredPosition;
            return $"{(int)Math.Round(pos.x / 70f)},{(int)Math.Round(-pos.y / 70f)}";
        }
    }
}
