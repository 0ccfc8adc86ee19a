// Stand-in for the ItemHopper mod: hoppers that pull from beehives and ground items and feed smelters,
// each with its own plain transfer, and the hopper's own filter icons on the inventory screen.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimHopper.Logic;

namespace ValheimHopper
{
    [BepInPlugin(Guid, "ItemHopper", "2.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.ralmezo.valheim.ItemHopper";

        private void Awake()
        {
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }
    }
}

namespace ValheimHopper.Patches
{
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    public static class InventoryGuiPatch
    {
        [HarmonyPostfix]
        public static void UpdateContainerPostfix(Container ___m_currentContainer, InventoryGrid ___m_containerGrid)
        {
            if (___m_currentContainer == null || !___m_currentContainer.TryGetComponent(out Hopper hopper) || !hopper.FilterItemsOption.Get())
            {
                return;
            }
            Inventory inventory = ___m_currentContainer.GetInventory();
            for (int y = 0; y < inventory.GetHeight(); ++y)
            {
                for (int x = 0; x < inventory.GetWidth(); ++x)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(hopper.filter.GetItemHash(new Vector2i(x, y)));
                    if (inventory.GetItemAt(x, y) == null && prefab != null)
                    {
                        InventoryElement element = ___m_containerGrid.GetElement(x, y);
                        element.m_icon.enabled = true;
                        element.m_icon.sprite = prefab.GetComponent<ItemDrop>().m_itemData.GetIcon();
                    }
                }
            }
        }
    }
}

namespace ValheimHopper.Logic
{
    public interface IPullTarget
    {
        // The item this target offers, or null.
        ItemDrop.ItemData GetItem();

        void RemoveItem(ItemDrop.ItemData item, Inventory destination, Vector2i position, ZDOID sender);
    }

    public class HopperOption
    {
        private bool _value;

        public bool Get() => _value;

        public void Set(bool value) => _value = value;
    }

    public class HopperFilter
    {
        private readonly Dictionary<Vector2i, int> _itemHashes = new Dictionary<Vector2i, int>();

        public int GetItemHash(Vector2i position) => _itemHashes.TryGetValue(position, out int hash) ? hash : 0;

        public void SetItemHash(Vector2i position, int hash) => _itemHashes[position] = hash;
    }

    public class Hopper : MonoBehaviour
    {
        public readonly HopperOption FilterItemsOption = new HopperOption();
        public readonly HopperFilter filter = new HopperFilter();
        // The mod finds the target beneath the hopper; here the host hands it over.
        public IPullTarget m_pullTarget;

        public void PullItems()
        {
            ItemDrop.ItemData item = m_pullTarget?.GetItem();
            if (item == null)
            {
                return;
            }
            Inventory inventory = GetComponent<Container>().GetInventory();
            for (int y = 0; y < inventory.GetHeight(); ++y)
            {
                for (int x = 0; x < inventory.GetWidth(); ++x)
                {
                    ItemDrop.ItemData held = inventory.GetItemAt(x, y);
                    if (held == null || held.m_shared.m_name == item.m_shared.m_name)
                    {
                        m_pullTarget.RemoveItem(item, inventory, new Vector2i(x, y), default);
                        return;
                    }
                }
            }
        }
    }

    public class BeehiveTarget : MonoBehaviour, IPullTarget
    {
        private void Awake()
        {
            ZNetView nview = GetComponent<ZNetView>();
            nview.Register("VH_RequestOwnership", sender => nview.GetZDO().SetOwner(sender));
        }

        public ItemDrop.ItemData GetItem()
        {
            Beehive beehive = GetComponent<Beehive>();
            return beehive.GetHoneyLevel() > 0 ? beehive.m_honeyItem.m_itemData : null;
        }

        public void RemoveItem(ItemDrop.ItemData item, Inventory destination, Vector2i position, ZDOID sender)
        {
            ZNetView nview = GetComponent<ZNetView>();
            if (!nview.IsOwner())
            {
                nview.InvokeRPC("VH_RequestOwnership");
                return;
            }
            int honey = GetComponent<Beehive>().GetHoneyLevel();
            if (honey > 0)
            {
                nview.GetZDO().Set(ZDOVars.s_level, honey - 1);
                destination.AddItem(item, 1, position.x, position.y, false);
            }
        }
    }

    public class ItemDropTarget : MonoBehaviour, IPullTarget
    {
        public ItemDrop.ItemData GetItem() => GetComponent<ItemDrop>().m_itemData;

        public void RemoveItem(ItemDrop.ItemData item, Inventory destination, Vector2i position, ZDOID sender)
        {
            if (GetComponent<ItemDrop>().RemoveOne())
            {
                destination.AddItem(item, 1, position.x, position.y, false);
            }
        }
    }

    public class SmelterFuelTarget : MonoBehaviour
    {
        public bool CanAddItem(ItemDrop.ItemData item)
        {
            Smelter smelter = GetComponent<Smelter>();
            return smelter.m_fuelItem != null && item.m_shared.m_name == smelter.m_fuelItem.m_itemData.m_shared.m_name
                && GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel) < smelter.m_maxFuel;
        }

        public void AddItem(ItemDrop.ItemData item, Inventory source)
        {
            if (source.RemoveItem(item, 1))
            {
                GetComponent<ZNetView>().InvokeRPC("RPC_AddFuel");
            }
        }
    }

    public class SmelterOreTarget : MonoBehaviour
    {
        public bool CanAddItem(ItemDrop.ItemData item)
        {
            Smelter smelter = GetComponent<Smelter>();
            return smelter.IsItemAllowed(item) && smelter.GetQueueSize() < smelter.m_maxOre;
        }

        public void AddItem(ItemDrop.ItemData item, Inventory source)
        {
            if (source.RemoveItem(item, 1))
            {
                GetComponent<ZNetView>().InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);
            }
        }
    }
}
