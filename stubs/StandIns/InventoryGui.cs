/*
 * Stand-in for the game's inventory panel as the plugin hooks it: the panel that shows an opened
 * container's grid, keeps it updated each frame and closes it when the player walks away, and the
 * grid of slot objects that items are dropped onto.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
    }

    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    private int m_width;
    private int m_height;
    private readonly List<Element> m_elements = new List<Element>();
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shows an inventory; the slot objects are made anew only when the grid size changes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        // The player and dragItem arguments are never read, and no slot shows an item icon or
        // amount in this stub, unlike the game's grid, which draws each item into its slot when it
        // updates.
        if (m_width == inventory.GetWidth() && m_height == inventory.GetHeight() && m_elements.Count == m_width * m_height) return;
        foreach (Element e in m_elements) Destroy(e.m_go);
        m_elements.Clear();
        m_width = inventory.GetWidth();
        m_height = inventory.GetHeight();
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                GameObject go = new GameObject("Element", typeof(RectTransform));
                go.transform.SetParent(m_gridRoot, false);
                ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                ((RectTransform)go.transform).sizeDelta = new Vector2(64f, 64f);
                m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go });
            }
        }
    }

    /// <summary>Moves the item from the inventory it is dragged from into a free cell of this grid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || m_inventory.GetItemAt(pos.x, pos.y) != null) return false;
        if (item.m_equipped && Player.m_localPlayer != null) Player.m_localPlayer.UnequipItem(item, false);
        fromInventory.RemoveItem(item);
        return m_inventory.AddItem(item, pos);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_container;
    public TextMeshProUGUI m_containerName;
    public float m_autoCloseDistance = 4f;
    private InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private bool m_firstContainerUpdate = true;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_containerGrid = GetComponentInChildren<InventoryGrid>();
        m_container.gameObject.SetActive(false);
    }

    public InventoryGrid GetContainerGrid() => m_containerGrid;
    public Container GetCurrentContainer() => m_currentContainer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup)
    {
        m_visible = true;
        if (container == null) return;
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        m_currentContainer.SetInUse(true);
        m_firstContainerUpdate = true;
        if (Player.m_localPlayer != null) UpdateContainer(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        CloseContainer();
        m_visible = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_visible && Player.m_localPlayer != null) UpdateContainer(Player.m_localPlayer);
    }

    /// <summary>Closes the container once the player is farther than the auto-close distance, else shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        if (Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > m_autoCloseDistance)
        {
            CloseContainer();
            return;
        }
        m_container.gameObject.SetActive(true);
        m_containerName.text = m_currentContainer.m_name;
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, null);
        m_firstContainerUpdate = false;
    }
}
