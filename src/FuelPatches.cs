/*
 * Replaces ItemHopper's smelter fuel and ore handling with Plugin's rules, and controls when the
 * smelter's add-fuel RPC runs. Each of the four target prefixes computes its result through Plugin
 * and returns false on every path, so the hopper's own CanAddItem and AddItem bodies never run.
 * Fuel is first sorted into alternative or ordinary fuel, and that sort decides which Plugin check
 * or add is used.
 */
using HarmonyLib;
using UnityEngine;
using ValheimHopper.Logic;

namespace SurtlingFuelItemHopperFix;

[HarmonyPatch(typeof(SmelterFuelTarget), nameof(SmelterFuelTarget.CanAddItem))]
internal static class SmelterFuelTargetCanAddItemPatch
{
    /// <summary>
    /// Priority.First places this prefix before other prefixes on the same method.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    [HarmonyPrefix]
    private static bool Prefix(SmelterFuelTarget __instance, ItemDrop.ItemData item, ref bool __result)
    {
        Smelter smelter = __instance.GetComponent<Smelter>();
        // Both branches set __result, so callers get Plugin's answer for either fuel kind instead
        // of the hopper's own check.
        if (Plugin.IsAlternativeFuel(item))
        {
            __result = Plugin.CanAcceptAlternativeFuel(smelter);
            return false;
        }

        __result = Plugin.CanAcceptOrdinaryFuel(smelter, item);
        return false;
    }
}

[HarmonyPatch(typeof(SmelterFuelTarget), nameof(SmelterFuelTarget.AddItem))]
internal static class SmelterFuelTargetAddItemPatch
{
    [HarmonyPriority(Priority.First)]
    [HarmonyPrefix]
    private static bool Prefix(SmelterFuelTarget __instance, ItemDrop.ItemData item, Inventory source)
    {
        Smelter smelter = __instance.GetComponent<Smelter>();
        // The add follows the same alternative-or-ordinary split as CanAddItem, so a check and the
        // add that follows it use matching rules.
        if (Plugin.IsAlternativeFuel(item))
        {
            Plugin.TryAddAlternativeFuel(smelter, item, source);
            return false;
        }

        Plugin.TryAddOrdinaryFuel(smelter, item, source);
        return false;
    }
}

[HarmonyPatch(typeof(SmelterOreTarget), nameof(SmelterOreTarget.CanAddItem))]
internal static class SmelterOreTargetCanAddItemPatch
{
    [HarmonyPrefix]
    private static bool Prefix(SmelterOreTarget __instance, ItemDrop.ItemData item, ref bool __result)
    {
        __result = Plugin.CanAcceptOre(__instance.GetComponent<Smelter>(), item);
        return false;
    }
}

[HarmonyPatch(typeof(SmelterOreTarget), nameof(SmelterOreTarget.AddItem))]
internal static class SmelterOreTargetAddItemPatch
{
    [HarmonyPrefix]
    private static bool Prefix(SmelterOreTarget __instance, ItemDrop.ItemData item, Inventory source)
    {
        Plugin.TryAddOre(__instance.GetComponent<Smelter>(), item, source);
        return false;
    }
}

/// <summary>
/// typeof(long) selects the RPC_AddFuel overload whose only parameter is the sender id.
/// </summary>
[HarmonyPatch(typeof(Smelter), "RPC_AddFuel", typeof(long))]
internal static class SmelterOrdinaryFuelRpcPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Smelter __instance)
    {
        // For machines Plugin allows, the original RPC runs only while core fuel is inactive;
        // returning false drops the add-fuel request.
        if (Plugin.IsAllowedMachine(__instance))
        {
            return !Plugin.IsCoreFuelActive(__instance);
        }

        // On other smelters the RPC runs unless their fuel item counts as alternative fuel, and it
        // runs whenever m_fuelItem is null.
        return __instance.m_fuelItem == null || !Plugin.IsAlternativeFuel(__instance.m_fuelItem.m_itemData);
    }
}
