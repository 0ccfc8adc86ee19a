/*
 * Stands in for the game host shared by all test classes. The static constructor redirects the
 * console, creates SurtlingFuel, the hopper plug-in and the fix, saves their output as LoadLog,
 * and only then registers an ObjectDB and five items. Spawn writes fuel and core fuel into a
 * machine's ZDO before attaching Smelter and both hopper targets, and FuelState reads those two
 * values back. Parallel runs are disabled because every test reads and changes this one static
 * state.
 */
using System.IO;
using SurtlingFuel;
using SurtlingFuelItemHopperFix;
using UnityEngine;
using ValheimHopper.Logic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SurtlingFuelItemHopperFix.Tests;

/// <summary>
/// Plays the host's part as the example does: the plug-ins are loaded once, in BepInEx's order, and
/// machines, hoppers and items are spawned as GameObjects with their components.
/// </summary>
internal static class Host
{
    /// <summary>
    /// Receives all Console output once it is redirected, and keeps growing until TakeOutput
    /// empties it.
    /// </summary>
    private static readonly StringWriter Output = new StringWriter();
    internal static readonly string LoadLog;
    internal static readonly ItemDrop Core;
    internal static readonly ItemDrop Coal;
    internal static readonly ItemDrop Wood;
    internal static readonly ItemDrop Honey;
    internal static readonly ItemDrop CopperOre;
    /// <summary>
    /// Not readonly: LoadFix replaces it whenever a test destroys and reloads the fix.
    /// </summary>
    internal static Plugin Fix;

    static Host()
    {
        System.Console.SetOut(Output);
        new GameObject("SurtlingFuel").AddComponent<SurtlingFuelPlugin>();
        new GameObject("ItemHopper").AddComponent<ValheimHopper.Plugin>();
        // The fix loads last, after both plug-ins it works with, and its messages become LoadLog
        // before any later output mixes in.
        LoadFix();
        LoadLog = TakeOutput();
        // Created before any Item call, since Item registers each prefab in
        // ObjectDB.instance.m_items.
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        Core = Item("SurtlingCore", "$item_surtlingcore");
        Coal = Item("Coal", "$item_coal");
        Wood = Item("Wood", "$item_wood");
        Honey = Item("Honey", "$item_honey");
        CopperOre = Item("CopperOre", "$item_copperore");
    }

    internal static void LoadFix()
    {
        Fix = new GameObject("SurtlingFuelItemHopperFix").AddComponent<Plugin>();
    }

    internal static string TakeOutput()
    {
        string text = Output.ToString();
        Output.GetStringBuilder().Clear();
        return text;
    }

    internal static ItemDrop Item(string prefab, string name)
    {
        ItemDrop item = new GameObject(prefab).AddComponent<ItemDrop>();
        item.m_itemData.m_dropPrefab = item.gameObject;
        item.m_itemData.m_shared.m_name = name;
        // The tests rely on this limit of 50 for a full hopper slot and for the "0/50" and "4/50"
        // slot labels.
        item.m_itemData.m_shared.m_maxStackSize = 50;
        item.m_itemData.m_shared.m_icon = new Sprite();
        ObjectDB.instance.m_items.Add(item.gameObject);
        return item;
    }

    /// <summary>The state is written before Smelter.Awake, as a loaded world's ZDO holds it.</summary>
    internal static Smelter Spawn(string prefab, float fuel = 0f, int coreFuel = 0)
    {
        var gameObject = new GameObject(prefab + "(Clone)");
        ZDO zdo = gameObject.AddComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_fuel, fuel);
        zdo.Set(Plugin.CoreFuelZdoKey, coreFuel);
        Smelter smelter = gameObject.AddComponent<Smelter>();
        // Every spawned machine, whatever its prefab, burns Coal and accepts CopperOre; tests that
        // need another fuel overwrite m_fuelItem afterwards.
        smelter.m_fuelItem = Coal;
        smelter.m_allowedOre.Add("CopperOre");
        gameObject.AddComponent<SmelterFuelTarget>();
        gameObject.AddComponent<SmelterOreTarget>();
        return smelter;
    }

    internal static (float fuel, int coreFuel) FuelState(Component machine)
    {
        ZDO zdo = machine.GetComponent<ZNetView>().GetZDO();
        return (zdo.GetFloat(ZDOVars.s_fuel), zdo.GetInt(Plugin.CoreFuelZdoKey));
    }

    internal static Hopper NewHopper(IPullTarget pullTarget = null)
    {
        var gameObject = new GameObject("itemhopper(Clone)");
        gameObject.AddComponent<Container>();
        Hopper hopper = gameObject.AddComponent<Hopper>();
        hopper.m_pullTarget = pullTarget;
        return hopper;
    }

    internal static Inventory Inventory(Component holder) => holder.GetComponent<Container>().GetInventory();

    internal static ItemDrop.ItemData Stack(Inventory inventory, ItemDrop item, int amount, int x = 0)
    {
        inventory.AddItem(item.m_itemData, amount, x, 0, false);
        // Callers get the stack read back from slot (x, 0) and work on that, not on
        // item.m_itemData.
        return inventory.GetItemAt(x, 0);
    }

    /// <summary>Offers one item to the machine's fuel target the way a hopper does.</summary>
    internal static bool Feed(Smelter machine, ItemDrop item)
    {
        // A fresh 1x1 inventory holds the single unit, so false means CanAddItem refused and
        // AddItem never ran.
        Inventory inventory = new Inventory(1, 1);
        ItemDrop.ItemData stack = Stack(inventory, item, 1);
        var target = machine.GetComponent<SmelterFuelTarget>();
        if (!target.CanAddItem(stack))
        {
            return false;
        }
        target.AddItem(stack, inventory);
        return true;
    }

    internal static void Rpc(Component machine, string name, params object[] parameters)
    {
        machine.GetComponent<ZNetView>().InvokeRPC(name, parameters);
    }
}
