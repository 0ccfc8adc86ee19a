// Stand-in for Valheim's items, inventories, containers, players and beehives: an inventory is a grid
// of stacks, a player carries one and is told messages on the console.
using System;
using System.Collections.Generic;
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
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public void RequestOwn()
    {
        GetComponent<ZNetView>().GetZDO().SetOwner(ZNetView.LocalPeer);
    }

    public bool RemoveOne()
    {
        if (!GetComponent<ZNetView>().IsOwner())
        {
            RequestOwn();
            return false;
        }
        m_itemData.m_stack--;
        if (m_itemData.m_stack <= 0)
        {
            Destroy(gameObject);
        }
        return true;
    }

    public class ItemData
    {
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_cheated;
        public Vector2i m_gridPos;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icon;

        public class SharedData
        {
            public string m_name;
            public int m_maxStackSize = 1;
            public Sprite m_icon;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;
    public Action m_onChanged;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool HaveItem(string name) => m_inventory.Exists(item => item.m_shared.m_name == name);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    // The game's last argument has no use here.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool flag)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        ItemDrop.ItemData held = GetItemAt(x, y);
        if (held == null)
        {
            ItemDrop.ItemData added = item.Clone();
            added.m_stack = amount;
            added.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(added);
        }
        else if (held.m_shared.m_name == item.m_shared.m_name && held.m_stack + amount <= held.m_shared.m_maxStackSize)
        {
            held.m_stack += amount;
        }
        else
        {
            return false;
        }
        m_onChanged?.Invoke();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0)
        {
            m_inventory.Remove(item);
        }
        m_onChanged?.Invoke();
        return true;
    }
}

public class Container : MonoBehaviour
{
    /// <summary>
    /// This is a fixed 4 by 1 inventory, whereas Valheim's container takes its size from width and
    /// height fields set on each piece.
    /// </summary>
    private readonly Inventory m_inventory = new Inventory(4, 1);

    public Inventory GetInventory() => m_inventory;
}

public class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

public class Humanoid : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() => m_inventory;

    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine($"[{type}] {gameObject.name}: {msg}");
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item.name.GetStableHashCode() == hash);
}

public class Beehive : MonoBehaviour
{
    public ItemDrop m_honeyItem;

    public int GetHoneyLevel() => GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_level);
}

public class EffectList
{
    // Effects are sound and particles; with no renderer there is nothing to create.
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale)
    {
    }
}
