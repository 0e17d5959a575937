/*
 * Stand-in for the game's placed pieces that the plugin patches or reads: the armor stand with its
 * slot and pose switches, the equipment drawing of the stand, chests, and the crafting station
 * extension that carries the link beam prefab. Each does the plain work its callers expect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum VisSlot
{
    HandLeft, HandRight, BackLeft, BackRight, Chest, Legs, Helmet, Shoulder, Utility, Trinket,
}

/// <summary>Something a player can aim at and use, by hand or with an item.</summary>
public class Switch : MonoBehaviour
{
    public string m_hoverText = "";
    public Func<Switch, Humanoid, ItemDrop.ItemData, bool> m_onUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_hoverText;

    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}

/// <summary>Draws items on a body: SetItem says what a slot should show, CustomUpdate draws it.</summary>
public class VisEquipment : MonoBehaviour
{
    private readonly Dictionary<VisSlot, (int hash, int variant)> m_wanted = new Dictionary<VisSlot, (int, int)>();
    private int m_currentHelmetItemHash;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentShoulderItemHash;
    private int m_currentLeftItemHash;
    private int m_currentRightItemHash;
    private int m_currentLeftBackItemHash;
    private int m_currentRightBackItemHash;
    private int m_currentUtilityItemHash;
    private int m_currentTrinketItemHash;
    private int m_currentShoulderItemVariant;
    private int m_currentLeftItemVariant;
    private int m_currentLeftBackItemVariant;
    private int m_otherVariant;

    public void SetItem(VisSlot slot, int hash, int variant = 0, int quality = 1) => m_wanted[slot] = (hash, variant);

    public void CustomUpdate(float dt, float time)
    {
        foreach (KeyValuePair<VisSlot, (int hash, int variant)> pair in m_wanted)
        {
            ref int current = ref CurrentHash(pair.Key);
            ref int variant = ref CurrentVariant(pair.Key);
            if (current != pair.Value.hash || variant != pair.Value.variant)
            {
                current = pair.Value.hash;
                variant = pair.Value.variant;
            }
        }
    }

    /// <summary>The item hash drawn in a slot now (0 for nothing).</summary>
    public int GetDrawnHash(VisSlot slot) => CurrentHash(slot);

    private ref int CurrentHash(VisSlot slot)
    {
        switch (slot)
        {
            case VisSlot.Helmet: return ref m_currentHelmetItemHash;
            case VisSlot.Chest: return ref m_currentChestItemHash;
            case VisSlot.Legs: return ref m_currentLegItemHash;
            case VisSlot.Shoulder: return ref m_currentShoulderItemHash;
            case VisSlot.HandLeft: return ref m_currentLeftItemHash;
            case VisSlot.HandRight: return ref m_currentRightItemHash;
            case VisSlot.BackLeft: return ref m_currentLeftBackItemHash;
            case VisSlot.BackRight: return ref m_currentRightBackItemHash;
            case VisSlot.Utility: return ref m_currentUtilityItemHash;
            default: return ref m_currentTrinketItemHash;
        }
    }

    private ref int CurrentVariant(VisSlot slot)
    {
        switch (slot)
        {
            case VisSlot.Shoulder: return ref m_currentShoulderItemVariant;
            case VisSlot.HandLeft: return ref m_currentLeftItemVariant;
            case VisSlot.BackLeft: return ref m_currentLeftBackItemVariant;
            default: return ref m_otherVariant;
        }
    }
}

/// <summary>
/// Shows items hung on its slots. Slot i keeps the stable hash of the item's prefab name as an int
/// under the key ZDOVars.s_item + i (hashed into s_itemKeyHashes[i]), its variant under
/// s_variantKeyHashes[i] and the item's own data under ItemDrop.SaveToZDO's keys for index i. A
/// key naming no known item counts as an empty slot.
/// </summary>
public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        public Switch m_switch;
        public VisSlot m_slot;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
        public int m_visualHash;
        public int m_visualVariant;
    }

    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public Switch m_changePoseSwitch;
    public int m_poseCount = 16;
    public Transform m_dropSpawnPoint;
    public VisEquipment m_visEquipment;

    private static int[] s_itemKeyHashes;
    private static int[] s_variantKeyHashes;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (s_itemKeyHashes == null || s_itemKeyHashes.Length < m_slots.Count)
        {
            s_itemKeyHashes = Enumerable.Range(0, m_slots.Count).Select(i => (ZDOVars.s_item + i).GetStableHashCode()).ToArray();
            s_variantKeyHashes = Enumerable.Range(0, m_slots.Count).Select(i => ("variant" + i).GetStableHashCode()).ToArray();
        }
        foreach (ArmorStandSlot slot in m_slots)
        {
            slot.m_switch.m_onUse = UseItem;
            slot.m_switch.m_hoverText = "Armor stand (" + slot.m_slot + ")\n[" + ZInput.instance?.GetBoundKeyString("Use") + "] Hang item";
        }
        m_changePoseSwitch.m_onUse = UseItem;
        m_changePoseSwitch.m_hoverText = "Armor stand\n[" + ZInput.instance?.GetBoundKeyString("Use") + "] Change pose";
        m_nview.Register<int>("RPC_SetPose", RPC_SetPose);
        m_nview.Register<int, int, int>("RPC_SetVisualItem", RPC_SetVisualItem);
        m_nview.Register<int>("RPC_DropItem", RPC_DropItem);
        m_nview.Register<string>("RPC_DropItemByName", RPC_DropItemByName);
        m_nview.Register<int>("RPC_DestroyAttachment", RPC_DestroyAttachment);
        InvokeRepeating("UpdateVisual", 0f, 4f);
    }

    /// <summary>The pose switch steps the pose; a slot switch takes an item of a type it supports while it is free.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (caller == m_changePoseSwitch)
        {
            m_nview.InvokeRPC(0L, "RPC_SetPose", (m_nview.GetZDO().GetInt(ZDOVars.s_pose, 0) + 1) % m_poseCount);
            return true;
        }
        int index = m_slots.FindIndex(s => s.m_switch == caller);
        if (index < 0 || item == null || HaveAttachment(index) || !m_slots[index].m_supportedTypes.Contains(item.m_shared.m_itemType)) return false;
        user.UnequipItem(item, false);
        user.GetInventory().RemoveItem(item);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_itemKeyHashes[index], Utils.GetPrefabName(item.m_dropPrefab).GetStableHashCode());
        zdo.Set(s_variantKeyHashes[index], item.m_variant);
        ItemDrop.SaveToZDO(index, item, zdo);
        UpdateVisual();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveAttachment(int index) => AttachedItem(index) != null;

    private GameObject AttachedItem(int index) => ObjectDB.instance.GetItemPrefab(m_nview.GetZDO().GetInt(s_itemKeyHashes[index], 0));

    /// <summary>Spawns the slot's item at the drop point with its saved data and empties the slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItem(int index)
    {
        if (!HaveAttachment(index)) return;
        SpawnDrop(index);
        m_nview.GetZDO().Set(s_itemKeyHashes[index], 0);
        m_nview.GetZDO().Set(s_variantKeyHashes[index], 0);
        UpdateVisual();
    }

    /// <summary>Called when the piece is destroyed: everything hung on it falls down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        for (int i = 0; i < m_slots.Count; i++)
        {
            if (AttachedItem(i) != null) SpawnDrop(i);
        }
    }

    private void SpawnDrop(int index)
    {
        GameObject drop = Instantiate(AttachedItem(index), m_dropSpawnPoint.position, Quaternion.identity);
        ItemDrop.LoadFromZDO(drop.GetComponent<ItemDrop>().m_itemData, m_nview.GetZDO(), index);
    }

    /// <summary>Draws each slot from its item key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisual()
    {
        for (int i = 0; i < m_slots.Count; i++)
        {
            GameObject item = AttachedItem(i);
            SetVisualItem(i, item != null ? item.name.GetStableHashCode() : 0, m_nview.GetZDO().GetInt(s_variantKeyHashes[i], 0));
        }
    }

    private void SetVisualItem(int index, int hash, int variant)
    {
        ArmorStandSlot slot = m_slots[index];
        if (slot.m_visualHash == hash && slot.m_visualVariant == variant) return;
        slot.m_visualHash = hash;
        slot.m_visualVariant = variant;
        m_visEquipment.SetItem(slot.m_slot, hash, variant);
        m_visEquipment.CustomUpdate(0f, 0f);
    }

    private void RPC_SetPose(long sender, int index) => m_nview.GetZDO().Set(ZDOVars.s_pose, index);

    private void RPC_SetVisualItem(long sender, int index, int hash, int variant) => SetVisualItem(index, hash, variant);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_DropItem(long sender, int index) => DropItem(index);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_DropItemByName(long sender, string name)
    {
        for (int i = 0; i < m_slots.Count; i++)
        {
            if (AttachedItem(i)?.name == name)
            {
                DropItem(i);
                return;
            }
        }
    }

    /// <summary>Empties a slot without dropping its item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_DestroyAttachment(long sender, int index)
    {
        m_nview.GetZDO().Set(s_itemKeyHashes[index], 0);
        m_nview.GetZDO().Set(s_variantKeyHashes[index], 0);
        UpdateVisual();
    }
}

/// <summary>A chest: a grid inventory kept in its ZDO, opened in the inventory panel.</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 6;
    public int m_height = 4;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        Load();
        m_inventory.m_onChanged += Save;
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this, 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[" + ZInput.instance?.GetBoundKeyString("Use") + "] Open";

    /// <summary>Called when the piece is destroyed: its contents fall out as pickups.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            GameObject drop = Instantiate(item.m_dropPrefab, transform.position + Vector3.up, Quaternion.identity);
            drop.GetComponent<ItemDrop>().m_itemData = item.Clone();
        }
    }

    private void Save()
    {
        m_nview.GetZDO().Set("items", string.Join(";", m_inventory.GetAllItems().Select(i => string.Join(",",
            Utils.GetPrefabName(i.m_dropPrefab), i.m_gridPos.x, i.m_gridPos.y, i.m_stack, i.m_quality, i.m_variant,
            i.m_durability.ToString(CultureInfo.InvariantCulture)))));
    }

    private void Load()
    {
        string data = m_nview.GetZDO().GetString("items", "");
        foreach (string entry in data.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = entry.Split(',');
            GameObject prefab = ObjectDB.instance.GetItemPrefab(f[0]);
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = int.Parse(f[3]);
            item.m_quality = int.Parse(f[4]);
            item.m_variant = int.Parse(f[5]);
            item.m_durability = float.Parse(f[6], CultureInfo.InvariantCulture);
            m_inventory.AddItem(item, new Vector2i(int.Parse(f[1]), int.Parse(f[2])));
        }
    }
}

/// <summary>A crafting station extension; its connection prefab is the beam drawn to the station.</summary>
public class StationExtension : MonoBehaviour
{
    public GameObject m_connectionPrefab;
}
