/*
 * Stand-in for the game's items, inventories and players as the plugin uses them: item prefabs and
 * their data, the item database, grid inventories with a change callback, players with equipment,
 * messages and peer IDs, and the game's logout and quit paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => $"({x}, {y})";
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, TwoHandedWeapon, Torch, Shoulder, TwoHandedWeaponLeft,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public ItemType m_attachOverride = ItemType.None;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public Vector2i m_gridPos;
        public bool m_equipped;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    internal protected override Component CloneComponent()
    {
        ItemDrop copy = (ItemDrop)base.CloneComponent();
        copy.m_itemData = m_itemData.Clone();
        return copy;
    }

    /// <summary>Writes an item's own data under the keys of slot (or index) <paramref name="index"/>.</summary>
    public static void SaveToZDO(int index, ItemData item, ZDO zdo)
    {
        // Durability is cast to int, so its fractional part is lost on the way back through
        // LoadFromZDO, unlike the game, which stores it as a float.
        zdo.Set(index + "_durability", (int)item.m_durability);
        zdo.Set(index + "_stack", item.m_stack);
        zdo.Set(index + "_quality", item.m_quality);
        zdo.Set(index + "_variant", item.m_variant);
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo, int index)
    {
        item.m_durability = zdo.GetInt(index + "_durability", (int)item.m_durability);
        item.m_stack = zdo.GetInt(index + "_stack", item.m_stack);
        item.m_quality = zdo.GetInt(index + "_quality", item.m_quality);
        item.m_variant = zdo.GetInt(index + "_variant", item.m_variant);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
}

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>Puts the item into the first free cell, row by row; false when the grid is full.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        // Only an empty cell is ever used, unlike the game, whose AddItem first tops up an
        // existing partial stack of the same item.
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return AddItem(item, new Vector2i(x, y));
            }
        }
        return false;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    private void Changed() => m_onChanged?.Invoke();
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_shoulderItem;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Wears the item in the place its type takes, first taking off what was there.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Nothing checks that the item is in this inventory, unlike the game, whose EquipItem
        // returns false for an item the inventory does not hold.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: Swap(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Swap(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Swap(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Swap(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Shield: Swap(ref m_leftItem, item); break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch: Swap(ref m_rightItem, item); break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                Swap(ref m_rightItem, item);
                Swap(ref m_leftItem, null);
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Swap(ref m_leftItem, item);
                Swap(ref m_rightItem, null);
                break;
            default: return false;
        }
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        item.m_equipped = false;
    }

    /// <summary>What is worn, by place, for the host to show.</summary>
    public IEnumerable<(string, ItemDrop.ItemData)> GetEquipment() => new[]
    {
        ("helmet", m_helmetItem), ("chest", m_chestItem), ("legs", m_legItem), ("shoulder", m_shoulderItem), ("right", m_rightItem), ("left", m_leftItem),
    };

    private static void Swap(ref ItemDrop.ItemData place, ItemDrop.ItemData item)
    {
        if (place != null) place.m_equipped = false;
        place = item;
        if (item != null) item.m_equipped = true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    /// <summary>Every message a player is shown, with the player; the host prints them.</summary>
    public static Action<Player, string> s_onMessage;

    public string m_playerName = "";
    public long m_playerID;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<int, string, int>("Message", RPC_Message);
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    /// <summary>
    /// The message type, amount and icon are ignored here; the text only goes to s_onMessage, while
    /// the game shows it on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => s_onMessage?.Invoke(this, msg);

    private void RPC_Message(long sender, int type, string msg, int amount) => Message((MessageHud.MessageType)type, msg, amount);

    public static void MessageAllInRange(Vector3 point, float range, MessageHud.MessageType type, string msg, Sprite icon = null)
    {
        foreach (Player p in s_players.ToList())
        {
            if (Vector3.Distance(p.transform.position, point) < range) p.Message(type, msg, 0, icon);
        }
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < best)
            {
                best = d;
                closest = p;
            }
        }
        return closest;
    }
}

/// <summary>The running game session: its logout and quit paths.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public bool m_shuttingDown;

    private void Awake() => instance = this;

    /// <summary>
    /// Logout only raises the m_shuttingDown flag, while the game's Logout also shuts the running
    /// session down.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Logout() => m_shuttingDown = true;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnApplicationQuit() => m_shuttingDown = true;
}
