// The host's part: loads the plug-ins as BepInEx does, then plays the game, spawning a smelter and a
// charcoal kiln and offering each a Surtling Core and a Coal the way a hopper does.
using System;
using SurtlingFuel;
using SurtlingFuelItemHopperFix;
using UnityEngine;
using ValheimHopper.Logic;

// AddComponent runs each plug-in's Awake at once, so all three have put their patches in place
// before any machine below is spawned.
new GameObject("SurtlingFuel").AddComponent<SurtlingFuelPlugin>();
new GameObject("ItemHopper").AddComponent<ValheimHopper.Plugin>();
new GameObject("SurtlingFuelItemHopperFix").AddComponent<Plugin>();

ItemDrop core = Item("SurtlingCore", "$item_surtlingcore");
ItemDrop coal = Item("Coal", "$item_coal");
var hopper = new GameObject("itemhopper(Clone)").AddComponent<Container>();
Inventory inventory = hopper.GetInventory();
// AddItem stores clones, so the stacks that the loop reads back through GetItemAt are the objects
// that RemoveItem later finds in this inventory.
inventory.AddItem(core.m_itemData, 5, 0, 0, false);
inventory.AddItem(coal.m_itemData, 5, 1, 0, false);

foreach (string machine in new[] { "smelter(Clone)", "charcoal_kiln(Clone)" })
{
    var gameObject = new GameObject(machine);
    // ZNetView has to be added before Smelter, because Smelter's Awake looks it up and registers
    // its RPCs on it straight away.
    ZNetView nview = gameObject.AddComponent<ZNetView>();
    Smelter smelter = gameObject.AddComponent<Smelter>();
    smelter.m_fuelItem = machine.StartsWith("smelter") ? coal : null;
    SmelterFuelTarget target = gameObject.AddComponent<SmelterFuelTarget>();
    foreach (ItemDrop.ItemData item in new[] { inventory.GetItemAt(0, 0), inventory.GetItemAt(1, 0) })
    {
        bool taken = target.CanAddItem(item);
        if (taken)
        {
            target.AddItem(item, inventory);
        }
        Console.WriteLine($"{machine} {(taken ? "takes" : "refuses")} {item.m_dropPrefab.name}");
    }
    ZDO zdo = nview.GetZDO();
    // The core counter is read under the same stable hash of the key name that SurtlingFuel
    // writes, so both printed values come from one ZDO.
    Console.WriteLine($"{machine} holds fuel {zdo.GetFloat(ZDOVars.s_fuel)}, core fuel {zdo.GetInt("SurtlingFuel_CoreFuel".GetStableHashCode())}");
}

static ItemDrop Item(string prefab, string name)
{
    ItemDrop item = new GameObject(prefab).AddComponent<ItemDrop>();
    // The item points back at its own object, so checks on the prefab name, such as the core test
    // and the printout, see the prefab name, while m_name is the token that fuel checks compare.
    item.m_itemData.m_dropPrefab = item.gameObject;
    item.m_itemData.m_shared.m_name = name;
    item.m_itemData.m_shared.m_maxStackSize = 50;
    return item;
}
