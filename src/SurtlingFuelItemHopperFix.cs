/*
 * Restricts a core-fuel dependency's smelter behaviour to the vanilla smelter and blast furnace,
 * and gives hopper code entry points that feed ore, ordinary fuel, Surtling Cores and listed
 * alternative items. Awake resolves the dependency's patch methods and private Smelter members by
 * reflection. Only if every member is found does it remove the dependency's own Smelter patches
 * and install bridge patches that run that logic just for allowed machines. It also adds
 * first-priority prefixes on the dependency's methods, and these turn them off for other machines.
 * Fuel state lives in the machine's ZDO as a generic fuel float plus an integer core-fuel marker,
 * and the acceptance checks keep one kind from being added while the other is burning. Hopper
 * calls check first, remove one item from the source inventory, then send an RPC that the owner
 * applies, and the static PatchesReady flag gates each path.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace SurtlingFuelItemHopperFix
{
    /// <summary>
    /// Jotunn's network check requires every connecting peer to have this plugin, with version
    /// strictness at patch level.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(SurtlingFuelGuid, "1.4.0")]
    [BepInDependency(ItemHopperGuid, "2.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.0")]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "local.valheim.surtlingfuelitemhopperfix";
        public const string PluginName = "SurtlingFuel ItemHopper Fix";
        public const string PluginVersion = "1.2.2";
        public const string SurtlingFuelGuid = "com.dravitia.surtlingfuel";
        public const string ItemHopperGuid = "com.ralmezo.valheim.ItemHopper";

        /// <summary>
        /// These names must match the dependency exactly, because this plugin registers and invokes
        /// that RPC and reads and writes that ZDO key itself.
        /// </summary>
        internal const string SurtlingCorePrefab = "SurtlingCore";
        internal const string CoalPrefab = "Coal";
        internal const string CoreFuelRpc = "RPC_SurtlingFuel_AddCoreFuel";
        internal const string CoreFuelZdoKeyName = "SurtlingFuel_CoreFuel";
        internal const string SmelterPrefab = "smelter";
        internal const string BlastFurnacePrefab = "blastfurnace";
        /// <summary>
        /// Valheim's stable string hash is used so these values compare directly with ZDO keys and
        /// with the prefab id a ZDO stores.
        /// </summary>
        internal static readonly int CoreFuelZdoKey = CoreFuelZdoKeyName.GetStableHashCode();
        internal static readonly int SmelterPrefabHash = SmelterPrefab.GetStableHashCode();
        internal static readonly int BlastFurnacePrefabHash = BlastFurnacePrefab.GetStableHashCode();
        /// <summary>
        /// The set is case-insensitive and always holds SurtlingCore. RebuildAlternativeFuelSet
        /// replaces the whole set instead of mutating it, so a reader sees either the old set or
        /// the new one.
        /// </summary>
        private static HashSet<string> _alternativeFuelPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            SurtlingCorePrefab
        };

        internal static ConfigEntry<string> AdditionalFuelPrefabs;
        internal static ManualLogSource Log;
        private Harmony _harmony;
        /// <summary>
        /// Each reflected member stays null when lookup fails, and Awake then refuses to install
        /// any patch.
        /// </summary>
        private static MethodInfo _getFuelPerCore;
        private static FieldInfo _nviewField;
        private static MethodInfo _isOreAllowed;
        private static MethodInfo _getOreQueueSize;
        private static MethodInfo _surtlingAwakePostfix;
        private static MethodInfo _surtlingOnAddFuelPrefix;
        private static MethodInfo _surtlingOnHoverAddFuelPostfix;
        private static MethodInfo _surtlingUpdateSmelterPrefix;
        private static MethodInfo _surtlingUpdateSmelterPostfix;
        private static ConfigEntry<bool> _preferCoresOverCoal;
        /// <summary>
        /// Ensures a failing m_nview read is logged only once, no matter how often TryGetNView is
        /// called.
        /// </summary>
        private static bool _nviewReadFailureLogged;
        /// <summary>
        /// Set only after every patch installed without throwing, and cleared in OnDestroy. While
        /// false, the bridges fall back to vanilla handling and no core-fuel RPC handler is
        /// registered.
        /// </summary>
        internal static bool PatchesReady;

        private void Awake()
        {
            // Log is assigned before the config is built, because RebuildAlternativeFuelSet may
            // already log a warning about Coal.
            Log = Logger;

            var fuelListAttributes = new ConfigurationManagerAttributes { IsAdminOnly = true };
            AdditionalFuelPrefabs = Config.Bind(
                "Fuel",
                "Additional Fuel Prefabs",
                "BlackCore",
                new ConfigDescription(
                    "Comma-, semicolon-, or line-separated item prefab names that ItemHopper may feed as SurtlingFuel core fuel into the vanilla smelter and blast furnace only. SurtlingCore is always enabled. Coal is always ignored. Every listed item receives SurtlingFuel's configured fuel value and speed boost. [Synced with Server]",
                    null,
                    fuelListAttributes));
            // The set is built once from the current value and then kept in step with later edits
            // through SettingChanged.
            RebuildAlternativeFuelSet();
            AdditionalFuelPrefabs.SettingChanged += OnFuelListChanged;

            // Types are looked up by name. A null result leaves the dependent members null, and
            // the check below then blocks patching.
            var surtlingPlugin = AccessTools.TypeByName("SurtlingFuel.SurtlingFuelPlugin");
            var patchesType = AccessTools.TypeByName("SurtlingFuel.SmelterPatches");
            _getFuelPerCore = surtlingPlugin == null ? null : AccessTools.Method(surtlingPlugin, "GetFuelPerCore", new[] { typeof(Smelter) });
            _nviewField = AccessTools.Field(typeof(Smelter), "m_nview");
            _isOreAllowed = AccessTools.Method(typeof(Smelter), "IsItemAllowed", new[] { typeof(ItemDrop.ItemData) });
            _getOreQueueSize = AccessTools.Method(typeof(Smelter), "GetQueueSize", Type.EmptyTypes);
            // The static PreferCoresOverCoal field must hold a ConfigEntry<bool>. Any other value,
            // or a missing field, yields null.
            _preferCoresOverCoal = surtlingPlugin == null
                ? null
                : AccessTools.Field(surtlingPlugin, "PreferCoresOverCoal")?.GetValue(null) as ConfigEntry<bool>;

            // On any missing member this returns before a Harmony instance exists, so the
            // dependency's own patches and vanilla behaviour stay untouched.
            if (!ResolveSurtlingFuelPatchMethods(patchesType) || _getFuelPerCore == null || _nviewField == null
                || _isOreAllowed == null || _getOreQueueSize == null || _preferCoresOverCoal == null)
            {
                Logger.LogError("A required SurtlingFuel 1.4.0/Smelter member was not found. No compatibility or restriction patches were installed.");
                return;
            }

            // Order matters. The dependency's patches are swapped for bridges first, then its
            // methods are guarded, then hopper adapters and this assembly's attribute patches go
            // in. If any step throws, PatchesReady stays false and the installed bridges fall
            // through.
            _harmony = new Harmony(PluginGuid);
            try
            {
                ReplaceSurtlingFuelPatches();
                InstallDirectSurtlingFuelGuards();
                ValheimApiCompatibility.InstallHopperAdapters(_harmony);
                _harmony.PatchAll(typeof(Plugin).Assembly);
                PatchesReady = true;
            }
            catch (Exception exception)
            {
                Logger.LogError("Core-fuel compatibility could not start; core fueling is disabled by the replacement hooks. " + exception);
                return;
            }

            Logger.LogInfo("Loaded " + PluginName + " " + PluginVersion + ". Core fuel is restricted to prefab names 'smelter' and 'blastfurnace'. "
                + "Alternative hopper fuels: " + string.Join(", ", _alternativeFuelPrefabs) + ".");
        }

        /// <summary>
        /// PatchesReady is cleared first, so a bridge call made while unpatching takes the fallback
        /// path.
        /// </summary>
        private void OnDestroy()
        {
            PatchesReady = false;
            if (AdditionalFuelPrefabs != null)
            {
                AdditionalFuelPrefabs.SettingChanged -= OnFuelListChanged;
            }
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
        }

        private static void OnFuelListChanged(object sender, EventArgs eventArgs)
        {
            RebuildAlternativeFuelSet();
            Log.LogInfo("Updated alternative hopper fuels: " + string.Join(", ", _alternativeFuelPrefabs) + ".");
        }

        /// <summary>
        /// Example: the value "BlackCore; Coal\n foo" splits into "BlackCore", " Coal" and " foo".
        /// After trimming, Coal is dropped with a warning, leaving {SurtlingCore, BlackCore, foo}.
        /// </summary>
        private static void RebuildAlternativeFuelSet()
        {
            var fuels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                SurtlingCorePrefab
            };

            // A null entry is read as an empty list, which leaves only SurtlingCore.
            string value = AdditionalFuelPrefabs == null ? string.Empty : AdditionalFuelPrefabs.Value;
            string[] parts = value.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < parts.Length; ++index)
            {
                string text = parts[index].Trim();
                // RemoveEmptyEntries keeps whitespace-only parts, so trimming can still produce
                // empty text here.
                if (text.Length == 0)
                {
                    continue;
                }
                if (string.Equals(text, CoalPrefab, StringComparison.OrdinalIgnoreCase))
                {
                    Log.LogWarning("Ignored Coal in Additional Fuel Prefabs; vanilla coal must use ItemHopper's normal fuel RPC.");
                    continue;
                }
                fuels.Add(text);
            }
            _alternativeFuelPrefabs = fuels;
        }

        /// <summary>
        /// Each method is matched by exact parameter signature, including the by-ref parameters.
        /// Returns true only when all five are found.
        /// </summary>
        private static bool ResolveSurtlingFuelPatchMethods(Type patchesType)
        {
            if (patchesType == null)
            {
                return false;
            }

            _surtlingAwakePostfix = AccessTools.Method(patchesType, "Awake_Postfix", new[] { typeof(Smelter) });
            _surtlingOnAddFuelPrefix = AccessTools.Method(patchesType, "OnAddFuel_Prefix", new[] { typeof(Smelter), typeof(bool).MakeByRefType(), typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) });
            _surtlingOnHoverAddFuelPostfix = AccessTools.Method(patchesType, "OnHoverAddFuel_Postfix", new[] { typeof(Smelter), typeof(string).MakeByRefType() });
            _surtlingUpdateSmelterPrefix = AccessTools.Method(patchesType, "UpdateSmelter_Prefix", new[] { typeof(Smelter), typeof(float).MakeByRefType() });
            _surtlingUpdateSmelterPostfix = AccessTools.Method(patchesType, "UpdateSmelter_Postfix", new[] { typeof(Smelter), typeof(float) });
            return _surtlingAwakePostfix != null && _surtlingOnAddFuelPrefix != null && _surtlingOnHoverAddFuelPostfix != null
                && _surtlingUpdateSmelterPrefix != null && _surtlingUpdateSmelterPostfix != null;
        }

        /// <summary>
        /// Unpatch(original, method) removes just the named dependency patch from each Smelter
        /// method, leaving other patches in place. The bridge equivalents are added afterwards. A
        /// missing Smelter method throws, and Awake catches that.
        /// </summary>
        private void ReplaceSurtlingFuelPatches()
        {
            MethodInfo awake = AccessTools.Method(typeof(Smelter), "Awake");
            MethodInfo addFuel = AccessTools.Method(typeof(Smelter), "OnAddFuel", new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) });
            MethodInfo hover = AccessTools.Method(typeof(Smelter), "OnHoverAddFuel");
            MethodInfo update = AccessTools.Method(typeof(Smelter), "UpdateSmelter");
            if (awake == null || addFuel == null || hover == null || update == null)
            {
                throw new MissingMethodException("One or more Valheim Smelter methods required by SurtlingFuel 1.4.0 were not found.");
            }

            _harmony.Unpatch(awake, _surtlingAwakePostfix);
            _harmony.Unpatch(addFuel, _surtlingOnAddFuelPrefix);
            _harmony.Unpatch(hover, _surtlingOnHoverAddFuelPostfix);
            _harmony.Unpatch(update, _surtlingUpdateSmelterPrefix);
            _harmony.Unpatch(update, _surtlingUpdateSmelterPostfix);

            _harmony.Patch(awake, postfix: GuardMethod("AwakePostfix"));
            _harmony.Patch(addFuel, prefix: GuardMethod("OnAddFuelPrefix"));
            _harmony.Patch(hover, postfix: GuardMethod("OnHoverAddFuelPostfix"));
            _harmony.Patch(update, prefix: GuardMethod("UpdateSmelterPrefix"));
            _harmony.Patch(update, postfix: GuardMethod("UpdateSmelterPostfix"));
        }

        /// <summary>
        /// These prefixes run ahead of the dependency's own methods with first priority. They also
        /// run when the bridges invoke those methods by reflection, because Harmony replaces the
        /// method body.
        /// </summary>
        private void InstallDirectSurtlingFuelGuards()
        {
            // Awake_Postfix is skipped every time. InvokeSurtlingAwake takes over its RPC
            // registration and installs this plugin's receiver instead.
            _harmony.Patch(_surtlingAwakePostfix, prefix: GuardMethod("RegisterDependencyRpcPrefix", priority: Priority.First));
            _harmony.Patch(_surtlingOnHoverAddFuelPostfix, prefix: GuardMethod("VoidDependencyPatchPrefix", priority: Priority.First));
            _harmony.Patch(_surtlingUpdateSmelterPrefix, prefix: GuardMethod("VoidDependencyPatchPrefix", priority: Priority.First));
            _harmony.Patch(_surtlingUpdateSmelterPostfix, prefix: GuardMethod("VoidDependencyPatchPrefix", priority: Priority.First));
            // GetFuelPerCore returns 0 for machines that are not allowed.
            _harmony.Patch(_getFuelPerCore, prefix: GuardMethod("GetFuelPerCorePrefix", priority: Priority.First));
        }

        /// <summary>
        /// Points Harmony at a SurtlingFuelPatchBridge method by name, at normal priority unless
        /// told otherwise.
        /// </summary>
        private static HarmonyMethod GuardMethod(string methodName, int priority = Priority.Normal)
        {
            return new HarmonyMethod(typeof(SurtlingFuelPatchBridge), methodName) { priority = priority };
        }

        /// <summary>
        /// The drop prefab name is matched against the configured set. The shared-name fallback
        /// accepts the Surtling Core token always, and the black core token only when "BlackCore"
        /// is listed in any letter case.
        /// </summary>
        internal static bool IsAlternativeFuel(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }
            if (item.m_dropPrefab != null && _alternativeFuelPrefabs.Contains(item.m_dropPrefab.name))
            {
                return true;
            }
            string sharedName = item.m_shared == null ? null : item.m_shared.m_name;
            if (string.Equals(sharedName, "$item_surtlingcore", StringComparison.Ordinal))
            {
                return true;
            }
            return _alternativeFuelPrefabs.Contains("BlackCore")
                && string.Equals(sharedName, "$item_blackcore", StringComparison.Ordinal);
        }

        /// <summary>
        /// The ZDO's prefab hash decides when it is available and non-zero. Otherwise the
        /// GameObject name is used, so "blastfurnace(Clone)" counts as "blastfurnace" and is
        /// allowed.
        /// </summary>
        internal static bool IsAllowedMachine(Smelter smelter)
        {
            ZNetView nview;
            if (TryGetNView(smelter, out nview))
            {
                var zdo = nview.GetZDO();
                if (zdo != null)
                {
                    int configuredPrefab = zdo.GetPrefab();
                    if (configuredPrefab != 0)
                    {
                        return configuredPrefab == SmelterPrefabHash || configuredPrefab == BlastFurnacePrefabHash;
                    }
                }
            }
            string name = GetMachinePrefabName(smelter);
            return string.Equals(name, SmelterPrefab, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, BlastFurnacePrefab, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns empty for a null smelter or GameObject. Example: "smelter (Clone)" loses the
        /// suffix to give "smelter ", and trimming then gives "smelter".
        /// </summary>
        internal static string GetMachinePrefabName(Smelter smelter)
        {
            if (smelter == null || smelter.gameObject == null)
            {
                return string.Empty;
            }
            string name = smelter.gameObject.name ?? string.Empty;
            if (name.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - "(Clone)".Length);
            }
            return name.Trim();
        }

        /// <summary>
        /// Only the owner clears the marker, and only when it is positive. The generic fuel value
        /// is left as is, so whatever remains keeps burning as ordinary fuel.
        /// </summary>
        internal static void ClearDisallowedCoreFuelMarker(Smelter smelter)
        {
            if (IsAllowedMachine(smelter))
            {
                return;
            }
            ZNetView nview;
            if (!TryGetNView(smelter, out nview) || !nview.IsOwner())
            {
                return;
            }
            var zdo = nview.GetZDO();
            if (zdo == null || zdo.GetInt(CoreFuelZdoKey, 0) <= 0)
            {
                return;
            }
            zdo.Set(CoreFuelZdoKey, 0);
            Log.LogWarning("Cleared stale SurtlingFuel core state from disallowed machine prefab '" + GetMachinePrefabName(smelter) + "'. Existing generic fuel was preserved.");
        }

        /// <summary>
        /// Returns false when the fuel state can't be read.
        /// </summary>
        internal static bool IsCoreFuelActive(Smelter smelter)
        {
            ZDO zdo;
            float fuel;
            int coreFuel;
            return TryReadFuelState(smelter, out zdo, out fuel, out coreFuel) && coreFuel > 0;
        }

        /// <summary>
        /// Example with m_maxFuel 10: fuel 9.2 with no core marker counts as ordinary fuel burning,
        /// so the item is rejected. Fuel 0.005 falls under the 0.01 threshold, so it counts as
        /// empty and fits.
        /// </summary>
        internal static bool CanAcceptAlternativeFuel(Smelter smelter)
        {
            if (!PatchesReady || !IsAllowedMachine(smelter))
            {
                return false;
            }

            ZDO zdo;
            float fuel;
            int coreFuel;
            if (!TryReadFuelState(smelter, out zdo, out fuel, out coreFuel))
            {
                return false;
            }

            bool ordinaryFuelActive = fuel > 0.01f && coreFuel <= 0;
            // At least one whole unit of room is required. For example, fuel 9.5 against a maximum
            // of 10 is rejected.
            bool hasCapacity = fuel <= smelter.m_maxFuel - 1f;
            return !ordinaryFuelActive && hasCapacity;
        }

        /// <summary>
        /// The item must share its shared name with the machine's fuel item. On allowed machines it
        /// is refused while core fuel burns, and on other machines the core marker is ignored.
        /// </summary>
        internal static bool CanAcceptOrdinaryFuel(Smelter smelter, ItemDrop.ItemData item)
        {
            if (smelter == null || item == null || item.m_shared == null || smelter.m_fuelItem == null
                || smelter.m_fuelItem.m_itemData.m_shared == null || smelter.m_fuelItem.m_itemData.m_shared.m_name != item.m_shared.m_name
                || (IsAllowedMachine(smelter) && IsCoreFuelActive(smelter)))
            {
                return false;
            }

            ZDO zdo;
            float fuel;
            int coreFuel;
            return TryReadFuelState(smelter, out zdo, out fuel, out coreFuel) && fuel <= smelter.m_maxFuel - 1f;
        }

        /// <summary>
        /// The item is removed before the RPC goes out. If RemoveItem fails, nothing is sent.
        /// </summary>
        internal static bool TryAddOrdinaryFuel(Smelter smelter, ItemDrop.ItemData item, Inventory source)
        {
            ZNetView nview;
            if (source == null || !CanAcceptOrdinaryFuel(smelter, item) || !TryGetNView(smelter, out nview) || !source.RemoveItem(item, 1))
            {
                return false;
            }
            nview.InvokeRPC("RPC_AddFuel");
            return true;
        }

        /// <summary>
        /// Alternative-fuel items are refused as ore on disallowed machines. Otherwise the private
        /// IsItemAllowed check decides, and the queue must stay below m_maxOre.
        /// </summary>
        internal static bool CanAcceptOre(Smelter smelter, ItemDrop.ItemData item)
        {
            ZNetView nview;
            if (!PatchesReady || item == null || item.m_dropPrefab == null || !TryGetNView(smelter, out nview)
                || IsAlternativeFuel(item) && !IsAllowedMachine(smelter))
            {
                return false;
            }

            bool allowed = (bool)_isOreAllowed.Invoke(smelter, new object[] { item });
            int queued = (int)_getOreQueueSize.Invoke(smelter, null);
            return allowed && queued < smelter.m_maxOre;
        }

        internal static bool TryAddOre(Smelter smelter, ItemDrop.ItemData item, Inventory source)
        {
            ZNetView nview;
            if (source == null || !CanAcceptOre(smelter, item) || !TryGetNView(smelter, out nview))
            {
                return false;
            }

            // The prefab name and cheated flag are read before the item is removed, and then sent
            // as the ore RPC's arguments.
            string prefab = item.m_dropPrefab.name;
            bool cheated = item.m_cheated;
            if (!source.RemoveItem(item, 1))
            {
                return false;
            }
            nview.InvokeRPC("RPC_AddOre", prefab, cheated);
            return true;
        }

        /// <summary>
        /// The same checks as CanAcceptAlternativeFuel apply, after which the state is read again
        /// to size the amount.
        /// </summary>
        internal static bool TryAddAlternativeFuel(Smelter smelter, ItemDrop.ItemData item, Inventory source)
        {
            if (source == null || !CanAcceptAlternativeFuel(smelter))
            {
                return false;
            }

            ZDO zdo;
            float fuel;
            int coreFuel;
            if (!TryReadFuelState(smelter, out zdo, out fuel, out coreFuel))
            {
                return false;
            }

            int configuredFuel;
            try
            {
                // This reflective call goes through GetFuelPerCorePrefix, which returns 0 on
                // machines that are not allowed.
                configuredFuel = (int)_getFuelPerCore.Invoke(null, new object[] { smelter });
            }
            catch (Exception exception)
            {
                Log.LogError("Could not read SurtlingFuel's configured fuel value: " + exception);
                return false;
            }
            // Example: maximum 10 and fuel 6.3 give a ceiling of 7, so 3 is missing. A configured
            // value of 5 then sends 3. When the amount is zero or less, nothing is removed.
            int missingFuel = smelter.m_maxFuel - (int)Math.Ceiling(fuel);
            int amount = Math.Min(configuredFuel, missingFuel);
            if (amount <= 0)
            {
                return false;
            }

            ZNetView nview;
            if (!TryGetNView(smelter, out nview) || !source.RemoveItem(item, 1))
            {
                return false;
            }
            // The owner's ReceiveCoreFuel checks the requested amount again before applying it.
            nview.InvokeRPC(CoreFuelRpc, amount);
            return true;
        }

        /// <summary>
        /// On failure the outputs stay null or zero. The core marker defaults to 0 when the key is
        /// absent.
        /// </summary>
        private static bool TryReadFuelState(Smelter smelter, out ZDO zdo, out float fuel, out int coreFuel)
        {
            zdo = null;
            fuel = 0f;
            coreFuel = 0;
            ZNetView nview;
            if (!TryGetNView(smelter, out nview))
            {
                return false;
            }
            zdo = nview.GetZDO();
            if (zdo == null)
            {
                return false;
            }
            fuel = zdo.GetFloat(ZDOVars.s_fuel);
            coreFuel = zdo.GetInt(CoreFuelZdoKey, 0);
            return true;
        }

        /// <summary>
        /// Reads the private m_nview by reflection. Returns false for a null smelter, a missing
        /// field, or a null or invalid view.
        /// </summary>
        private static bool TryGetNView(Smelter smelter, out ZNetView nview)
        {
            nview = null;
            if (smelter == null || _nviewField == null)
            {
                return false;
            }
            try
            {
                nview = _nviewField.GetValue(smelter) as ZNetView;
                return nview != null && nview.IsValid();
            }
            catch (Exception exception)
            {
                if (!_nviewReadFailureLogged)
                {
                    _nviewReadFailureLogged = true;
                    Log.LogError("Could not read Smelter.m_nview; hopper compatibility is failing closed: " + exception);
                }
                return false;
            }
        }

        /// <summary>
        /// Follows the Harmony prefix convention: true lets vanilla OnAddFuel run, and false skips
        /// it with result already set. Every early exit here hands control to vanilla.
        /// </summary>
        internal static bool InvokeSurtlingOnAddFuel(Smelter smelter, ref bool result, Switch fuelSwitch, Humanoid user, ItemDrop.ItemData item)
        {
            if (!PatchesReady || !IsAllowedMachine(smelter) || user == null)
            {
                return true;
            }
            var inventory = user.GetInventory();
            ZDO zdo;
            float fuel;
            int coreFuel;
            if (inventory == null || !TryReadFuelState(smelter, out zdo, out fuel, out coreFuel))
            {
                return true;
            }

            bool coreFuelActive = coreFuel > 0;
            bool ordinaryFuelActive = fuel > 0.01f && !coreFuelActive;
            ItemDrop.ItemData available = null;

            // A player-chosen item qualifies only if it is a Surtling Core. Listed alternative
            // items go in through the hopper path alone.
            if (item != null)
            {
                if (IsSurtlingCore(item))
                {
                    available = item;
                }
            }
            else
            {
                // When the player does not prefer cores, no cores are burning and the player
                // carries the machine's regular fuel, vanilla adds that fuel. Otherwise the first
                // core in inventory order is used.
                if (!_preferCoresOverCoal.Value && !coreFuelActive && smelter.m_fuelItem != null
                    && inventory.HaveItem(smelter.m_fuelItem.m_itemData.m_shared.m_name))
                {
                    return true;
                }
                foreach (var carried in inventory.GetAllItems())
                {
                    if (IsSurtlingCore(carried))
                    {
                        available = carried;
                        break;
                    }
                }
            }

            // The checks run in order. No core while cores burn gives a rejection, as does a core
            // while ordinary fuel burns. No core at all goes to vanilla, and a full machine shows
            // the "$msg_itsfull" token.
            if (available == null && coreFuelActive)
            {
                return RejectFuel(user, "Smelter is burning Surtling Cores", ref result);
            }
            if (available != null && ordinaryFuelActive)
            {
                return RejectFuel(user, "Smelter is burning Coal", ref result);
            }
            if (available == null)
            {
                return true;
            }
            if (fuel > smelter.m_maxFuel - 1f)
            {
                return RejectFuel(user, "$msg_itsfull", ref result);
            }

            // Returns false even when adding fails, so vanilla never also consumes fuel. result
            // carries the actual outcome.
            result = TryAddAlternativeFuel(smelter, available, inventory);
            if (result)
            {
                user.Message(MessageHud.MessageType.Center, "Surtling Core added");
            }
            return false;
        }

        private static bool IsSurtlingCore(ItemDrop.ItemData item)
        {
            return item != null && ((item.m_dropPrefab != null && item.m_dropPrefab.name == SurtlingCorePrefab)
                || (item.m_shared != null && item.m_shared.m_name == "$item_surtlingcore"));
        }

        /// <summary>
        /// Always returns false, so callers can return its value directly to skip vanilla.
        /// </summary>
        private static bool RejectFuel(Humanoid user, string message, ref bool result)
        {
            user.Message(MessageHud.MessageType.Center, message);
            result = false;
            return false;
        }

        /// <summary>
        /// Any existing handler under the RPC name is removed first. A disallowed machine, or any
        /// machine while the plugin is not ready, is left with no handler, and an allowed machine
        /// gets exactly this receiver.
        /// </summary>
        internal static void InvokeSurtlingAwake(Smelter smelter)
        {
            ZNetView nview;
            if (!TryGetNView(smelter, out nview))
            {
                return;
            }
            nview.Unregister(CoreFuelRpc);
            if (!PatchesReady || !IsAllowedMachine(smelter))
            {
                ClearDisallowedCoreFuelMarker(smelter);
                return;
            }
            nview.Register<int>(CoreFuelRpc, (long sender, int amount) => ReceiveCoreFuel(smelter, sender, amount));
        }

        /// <summary>
        /// Only the owner applies fuel, and it checks the machine again on arrival.
        /// FuelRules.AcceptedAmount decides how much of the request is taken.
        /// </summary>
        internal static void ReceiveCoreFuel(Smelter smelter, long sender, int requested)
        {
            ZNetView nview;
            if (!PatchesReady || !TryGetNView(smelter, out nview) || !nview.IsOwner())
            {
                return;
            }
            if (!IsAllowedMachine(smelter))
            {
                ClearDisallowedCoreFuelMarker(smelter);
                return;
            }

            var zdo = nview.GetZDO();
            float fuel = zdo.GetFloat(ZDOVars.s_fuel);
            int coreFuel = zdo.GetInt(CoreFuelZdoKey, 0);
            int accepted = FuelRules.AcceptedAmount(fuel, smelter.m_maxFuel, coreFuel, requested);
            if (accepted <= 0)
            {
                return;
            }
            zdo.Set(ZDOVars.s_fuel, fuel + accepted);
            // The sum is done in long and clamped. Example: a marker at int.MaxValue - 1 plus 5
            // stays at int.MaxValue, and a negative marker counts as 0.
            zdo.Set(CoreFuelZdoKey, (int)Math.Min(int.MaxValue, Math.Max(0L, coreFuel) + accepted));
            if (smelter.m_fuelAddedEffects != null)
            {
                smelter.m_fuelAddedEffects.Create(smelter.transform.position, smelter.transform.rotation, smelter.transform, 1f);
            }
        }

        /// <summary>
        /// The by-ref slot lives in the arguments array. arguments[1] is copied back only on
        /// success, so a throwing patch leaves the vanilla hover text.
        /// </summary>
        internal static void InvokeSurtlingHover(Smelter smelter, ref string result)
        {
            if (!PatchesReady)
            {
                return;
            }
            object[] arguments = { smelter, result };
            if (InvokeSurtlingVoidPatch(_surtlingOnHoverAddFuelPostfix, arguments, "hover-text"))
            {
                result = arguments[1] as string;
            }
        }

        /// <summary>
        /// The state value is copied back the same way, only after a successful invoke.
        /// </summary>
        internal static void InvokeSurtlingUpdatePrefix(Smelter smelter, ref float state)
        {
            if (!PatchesReady)
            {
                return;
            }
            object[] arguments = { smelter, state };
            if (InvokeSurtlingVoidPatch(_surtlingUpdateSmelterPrefix, arguments, "UpdateSmelter prefix"))
            {
                state = (float)arguments[1];
            }
        }

        internal static void InvokeSurtlingUpdatePostfix(Smelter smelter, float state)
        {
            if (!PatchesReady)
            {
                return;
            }
            InvokeSurtlingVoidPatch(_surtlingUpdateSmelterPostfix, new object[] { smelter, state }, "UpdateSmelter postfix");
        }

        /// <summary>
        /// Reflection wraps an exception from the dependency in TargetInvocationException. It is
        /// logged and turned into false here, so it never reaches Smelter.
        /// </summary>
        private static bool InvokeSurtlingVoidPatch(MethodInfo patch, object[] arguments, string pathName)
        {
            try
            {
                patch.Invoke(null, arguments);
                return true;
            }
            catch (Exception exception)
            {
                Log.LogError("SurtlingFuel " + pathName + " patch failed: " + exception);
                return false;
            }
        }

        /// <summary>
        /// Returns null when there are no arguments or the first one is not a Smelter.
        /// </summary>
        internal static Smelter GetFirstSmelterArgument(object[] arguments)
        {
            return arguments != null && arguments.Length > 0 ? arguments[0] as Smelter : null;
        }
    }

    /// <summary>
    /// Harmony patch methods that GuardMethod looks up by name. The double-underscore parameters
    /// are ones Harmony injects.
    /// </summary>
    internal static class SurtlingFuelPatchBridge
    {
        /// <summary>
        /// Lets the dependency's patch run for allowed machines. Otherwise it skips the patch and
        /// clears any leftover core marker, and a null smelter is always skipped.
        /// </summary>
        internal static bool VoidDependencyPatchPrefix(object[] __args)
        {
            var smelter = Plugin.GetFirstSmelterArgument(__args);
            if (Plugin.IsAllowedMachine(smelter))
            {
                return true;
            }
            Plugin.ClearDisallowedCoreFuelMarker(smelter);
            return false;
        }

        /// <summary>
        /// Always skips the dependency's Awake_Postfix and does the RPC registration itself.
        /// </summary>
        internal static bool RegisterDependencyRpcPrefix(object[] __args)
        {
            Plugin.InvokeSurtlingAwake(Plugin.GetFirstSmelterArgument(__args));
            return false;
        }

        internal static void AwakePostfix(Smelter __instance)
        {
            Plugin.InvokeSurtlingAwake(__instance);
        }

        /// <summary>
        /// On a disallowed machine the prefix refuses fuel when the offered item or the machine's
        /// own fuel item is an alternative fuel. Every other item goes to vanilla.
        /// </summary>
        internal static bool OnAddFuelPrefix(Smelter __instance, ref bool __result, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            if (!Plugin.IsAllowedMachine(__instance))
            {
                Plugin.ClearDisallowedCoreFuelMarker(__instance);
                if (Plugin.IsAlternativeFuel(item) || (__instance.m_fuelItem != null && Plugin.IsAlternativeFuel(__instance.m_fuelItem.m_itemData)))
                {
                    __result = false;
                    return false;
                }
                return true;
            }
            return Plugin.InvokeSurtlingOnAddFuel(__instance, ref __result, sw, user, item);
        }

        internal static void OnHoverAddFuelPostfix(Smelter __instance, ref string __result)
        {
            if (Plugin.IsAllowedMachine(__instance))
            {
                Plugin.InvokeSurtlingHover(__instance, ref __result);
            }
        }

        /// <summary>
        /// On disallowed machines the dependency's update logic never runs, and the per-update call
        /// clears any stale marker.
        /// </summary>
        internal static void UpdateSmelterPrefix(Smelter __instance, ref float __state)
        {
            if (Plugin.IsAllowedMachine(__instance))
            {
                Plugin.InvokeSurtlingUpdatePrefix(__instance, ref __state);
            }
            else
            {
                Plugin.ClearDisallowedCoreFuelMarker(__instance);
            }
        }

        internal static void UpdateSmelterPostfix(Smelter __instance, float __state)
        {
            if (Plugin.IsAllowedMachine(__instance))
            {
                Plugin.InvokeSurtlingUpdatePostfix(__instance, __state);
            }
        }

        /// <summary>
        /// Returns 0 for disallowed machines, so TryAddAlternativeFuel would compute an amount of
        /// zero and add nothing.
        /// </summary>
        internal static bool GetFuelPerCorePrefix(Smelter smelter, ref int __result)
        {
            if (Plugin.IsAllowedMachine(smelter))
            {
                return true;
            }
            __result = 0;
            Plugin.ClearDisallowedCoreFuelMarker(smelter);
            return false;
        }
    }
}
