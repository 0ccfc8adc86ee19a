// Stand-in for the SurtlingFuel mod: surtling cores as smelter fuel, counted in the ZDO beside the
// fuel. Its plug-in patches every Smelter at load, unguarded.
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace SurtlingFuel
{
    [BepInPlugin("com.dravitia.surtlingfuel", "SurtlingFuel", "1.4.0")]
    public class SurtlingFuelPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> PreferCoresOverCoal;
        private static ConfigEntry<int> _fuelPerCore;

        private void Awake()
        {
            PreferCoresOverCoal = Config.Bind("General", "Prefer Cores Over Coal", true,
                new ConfigDescription("An empty hand adds a carried Surtling Core before coal."));
            _fuelPerCore = Config.Bind("General", "Fuel Per Core", 3, new ConfigDescription("Fuel that one Surtling Core adds."));

            var harmony = new Harmony("com.dravitia.surtlingfuel");
            harmony.Patch(AccessTools.Method(typeof(Smelter), "Awake"), postfix: Patch(nameof(SmelterPatches.Awake_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(Smelter), "OnAddFuel"), prefix: Patch(nameof(SmelterPatches.OnAddFuel_Prefix)));
            harmony.Patch(AccessTools.Method(typeof(Smelter), "OnHoverAddFuel"), postfix: Patch(nameof(SmelterPatches.OnHoverAddFuel_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(Smelter), "UpdateSmelter"),
                prefix: Patch(nameof(SmelterPatches.UpdateSmelter_Prefix)), postfix: Patch(nameof(SmelterPatches.UpdateSmelter_Postfix)));
        }

        private static HarmonyMethod Patch(string name) => new HarmonyMethod(typeof(SmelterPatches), name);

        public static int GetFuelPerCore(Smelter smelter) => _fuelPerCore.Value;
    }

    public static class SmelterPatches
    {
        private const string CoreFuelRpc = "RPC_SurtlingFuel_AddCoreFuel";
        private static readonly int CoreFuelKey = "SurtlingFuel_CoreFuel".GetStableHashCode();

        public static void Awake_Postfix(Smelter __instance)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            nview.Register<int>(CoreFuelRpc, (sender, amount) =>
            {
                if (nview.IsOwner())
                {
                    ZDO zdo = nview.GetZDO();
                    zdo.Set(ZDOVars.s_fuel, zdo.GetFloat(ZDOVars.s_fuel) + amount);
                    zdo.Set(CoreFuelKey, zdo.GetInt(CoreFuelKey) + amount);
                }
            });
        }

        public static bool OnAddFuel_Prefix(Smelter __instance, ref bool __result, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            Inventory inventory = user.GetInventory();
            ItemDrop.ItemData core = item ?? (SurtlingFuelPlugin.PreferCoresOverCoal.Value ? inventory.GetAllItems().Find(IsCore) : null);
            if (core == null || !IsCore(core))
            {
                return true;
            }
            inventory.RemoveItem(core, 1);
            __instance.GetComponent<ZNetView>().InvokeRPC(CoreFuelRpc, SurtlingFuelPlugin.GetFuelPerCore(__instance));
            __result = true;
            return false;
        }

        public static void OnHoverAddFuel_Postfix(Smelter __instance, ref string __result)
        {
            __result += "\nSurtling Cores: " + Zdo(__instance).GetInt(CoreFuelKey);
        }

        public static void UpdateSmelter_Prefix(Smelter __instance, ref float __state)
        {
            __state = Zdo(__instance).GetFloat(ZDOVars.s_fuel);
        }

        public static void UpdateSmelter_Postfix(Smelter __instance, float __state)
        {
            ZDO zdo = Zdo(__instance);
            float burned = __state - zdo.GetFloat(ZDOVars.s_fuel);
            int cores = zdo.GetInt(CoreFuelKey);
            if (burned > 0f && cores > 0)
            {
                zdo.Set(CoreFuelKey, Math.Max(0, cores - (int)Math.Ceiling(burned)));
            }
        }

        private static bool IsCore(ItemDrop.ItemData item) => item.m_dropPrefab != null && item.m_dropPrefab.name == "SurtlingCore";

        private static ZDO Zdo(Smelter smelter) => smelter.GetComponent<ZNetView>().GetZDO();
    }
}
