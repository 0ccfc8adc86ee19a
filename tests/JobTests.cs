/*
 * Exercises the loaded fix end to end through Host. Smelters, kilns and blast furnaces are fed by
 * hand, through hopper targets and by RPC, and the fuel and core fuel in their ZDOs are compared
 * after each step. Tests that change config values or SurtlingFuel statics put them back in
 * finally blocks, because every test shares the one loaded plug-in set, and the teardown test
 * reloads the fix at its end.
 */
using System.Linq;
using HarmonyLib;
using SurtlingFuel;
using UnityEngine;
using ValheimHopper.Logic;
using Xunit;
using static SurtlingFuelItemHopperFix.Tests.Host;

namespace SurtlingFuelItemHopperFix.Tests;

public class JobTests
{
    public JobTests()
    {
        // xUnit builds the class anew for each test, so this drops earlier output and the Contains
        // checks see only the current test's lines.
        TakeOutput();
    }

    [Fact]
    public void Load_ReplacesSurtlingFuelSmelterPatchesWithGuardedOnes()
    {
        // Each of these Smelter methods must still carry a prefix or postfix, with the fix's GUID
        // as the sole owner, so no SurtlingFuel patch is left on them.
        foreach (string method in new[] { "Awake", "OnAddFuel", "OnHoverAddFuel", "UpdateSmelter" })
        {
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Smelter), method));
            Assert.NotEmpty(patches.Prefixes.Concat(patches.Postfixes));
            Assert.Equal(new[] { Plugin.PluginGuid }, patches.Owners);
        }
        Assert.True(Plugin.PatchesReady);
        Assert.Contains("Alternative hopper fuels: SurtlingCore, BlackCore.", LoadLog);
    }

    [Fact]
    public void FuelSetting_IsSplitDropsBlanksAndCoalAndIsRebuiltWhenChanged()
    {
        ItemDrop redCore = Item("RedCore", "$item_redcore");
        ItemDrop blackCore = Item("BlackCore", "$item_blackcore");
        try
        {
            // Entries split at semicolons and commas, blanks vanish, Coal is refused with a
            // message, and SurtlingCore stays first, giving SurtlingCore, RedCore.
            Plugin.AdditionalFuelPrefabs.Value = "Coal; RedCore,\r\n ,";
            string output = TakeOutput();
            Assert.Contains("Ignored Coal in Additional Fuel Prefabs", output);
            Assert.Contains("Updated alternative hopper fuels: SurtlingCore, RedCore.", output);
            // RedCore now counts as a core, adding 3 core fuel like SurtlingCore, while Coal and
            // the dropped BlackCore add none.
            Assert.Equal(3, CoreFuelFed(redCore));
            Assert.Equal(3, CoreFuelFed(Core));
            Assert.Equal(0, CoreFuelFed(Coal));
            Assert.Equal(0, CoreFuelFed(blackCore));
        }
        finally
        {
            Plugin.AdditionalFuelPrefabs.Value = "BlackCore";
        }
    }

    /// <summary>
    /// Feeds one unit to a fresh empty smelter and returns its core fuel: 3 when the item was taken
    /// as a core, 0 otherwise.
    /// </summary>
    private static int CoreFuelFed(ItemDrop item)
    {
        Smelter smelter = Spawn("smelter");
        Feed(smelter, item);
        return FuelState(smelter).coreFuel;
    }

    [Fact]
    public void HopperCoreFuel_GoesIntoSmelterAndBlastFurnaceOnlyCappedByFreeSpace()
    {
        foreach (string prefab in new[] { "smelter", "blastfurnace" })
        {
            Smelter machine = Spawn(prefab);
            Assert.True(Feed(machine, Core));
            // One core on an empty machine adds 3 fuel and marks all 3 as core fuel.
            Assert.Equal((3f, 3), FuelState(machine));
        }
        Smelter nearlyFull = Spawn("smelter", 8f, 8);
        Assert.True(Feed(nearlyFull, Core));
        // At 8 of 10 only 2 of the core's 3 units fit, so the state stops at 10.
        Assert.Equal((10f, 10), FuelState(nearlyFull));

        // Refused: a kiln, a smelter burning 2 units of coal, and a smelter at 9.5 with less than
        // one whole unit free.
        Assert.False(Feed(Spawn("charcoal_kiln"), Core));
        Assert.False(Feed(Spawn("smelter", 2f), Core));
        Assert.False(Feed(Spawn("smelter", 9.5f, 9), Core));
    }

    [Fact]
    public void HopperCoal_IsTakenThroughTheFuelRpcOnlyWhileNoCoreBurns()
    {
        Smelter smelter = Spawn("smelter");
        Assert.True(Feed(smelter, Coal));
        Assert.Equal((1f, 0), FuelState(smelter));

        // Coal is refused while 3 cores burn, and Wood is refused because Spawn made Coal the
        // smelter's fuel item.
        Assert.False(Feed(Spawn("smelter", 3f, 3), Coal));
        Assert.False(Feed(Spawn("smelter"), Wood));
    }

    [Fact]
    public void HopperOre_IsQueuedWithItsCheatedFlagWhileAllowedAndRoomLeft()
    {
        Smelter smelter = Spawn("smelter");
        var oreTarget = smelter.GetComponent<SmelterOreTarget>();
        Inventory inventory = new Inventory(2, 1);
        ItemDrop.ItemData copper = Stack(inventory, CopperOre, 2);
        copper.m_cheated = true;
        Assert.True(oreTarget.CanAddItem(copper));
        // One of the two units moves into the queue with its cheated flag, leaving one in the
        // source stack.
        oreTarget.AddItem(copper, inventory);
        Assert.Equal(("CopperOre", true), smelter.m_queue.Single());
        Assert.Equal(1, copper.m_stack);

        smelter.m_maxOre = 1;
        Assert.False(oreTarget.CanAddItem(copper));
        // Wood is not allowed ore on the smelter, and the kiln refuses a Surtling Core even when
        // it is listed as allowed ore.
        Assert.False(Spawn("smelter").GetComponent<SmelterOreTarget>().CanAddItem(Stack(inventory, Wood, 1, 1)));

        Smelter kiln = Spawn("charcoal_kiln");
        kiln.m_allowedOre.Add("SurtlingCore");
        Assert.False(kiln.GetComponent<SmelterOreTarget>().CanAddItem(Core.m_itemData));
    }

    [Fact]
    public void FuelRpc_IsBlockedWhileCoresBurnOrWhereTheMachineFuelIsACore()
    {
        Smelter burningCores = Spawn("smelter", 3f, 3);
        // RPC_AddFuel changes nothing while 3 cores burn but adds 1 unit to an empty smelter.
        Rpc(burningCores, "RPC_AddFuel");
        Assert.Equal(3f, FuelState(burningCores).fuel);
        Smelter smelter = Spawn("smelter");
        Rpc(smelter, "RPC_AddFuel");
        Assert.Equal(1f, FuelState(smelter).fuel);

        // A kiln whose fuel item is Core ignores the RPC, while one with Wood as its fuel item
        // takes 1 unit.
        Smelter coreKiln = Spawn("charcoal_kiln");
        coreKiln.m_fuelItem = Core;
        Rpc(coreKiln, "RPC_AddFuel");
        Assert.Equal(0f, FuelState(coreKiln).fuel);
        Smelter woodKiln = Spawn("charcoal_kiln");
        woodKiln.m_fuelItem = Wood;
        Rpc(woodKiln, "RPC_AddFuel");
        Assert.Equal(1f, FuelState(woodKiln).fuel);
    }

    [Fact]
    public void FuelSwitch_AddsCoresByHandWithTheRightRefusals()
    {
        Humanoid player = new GameObject("Player").AddComponent<Humanoid>();
        ItemDrop.ItemData core = Stack(player.GetInventory(), Core, 5);
        ItemDrop.ItemData coal = Stack(player.GetInventory(), Coal, 5, 1);
        Smelter smelter = Spawn("smelter");
        Assert.True(smelter.m_addWoodSwitch.UseItem(player, core));
        Assert.Equal((3f, 3), FuelState(smelter));
        Assert.Contains("Surtling Core added", TakeOutput());

        // Each refusal returns false and prints its own reason: coal already burning, cores
        // burning when coal is offered, and no whole unit free.
        Assert.False(Spawn("smelter", 2f).m_addWoodSwitch.UseItem(player, core));
        Assert.Contains("Smelter is burning Coal", TakeOutput());
        Assert.False(Spawn("smelter", 3f, 3).m_addWoodSwitch.UseItem(player, coal));
        Assert.Contains("Smelter is burning Surtling Cores", TakeOutput());
        Assert.False(Spawn("smelter", 9.5f, 9).m_addWoodSwitch.UseItem(player, core));
        Assert.Contains("$msg_itsfull", TakeOutput());

        // With cores no longer preferred, the switch used with no item adds coal: 1 fuel and 0
        // core fuel.
        SurtlingFuelPlugin.PreferCoresOverCoal.Value = false;
        try
        {
            Smelter coalSmelter = Spawn("smelter");
            Assert.True(coalSmelter.m_addWoodSwitch.UseItem(player, null));
            Assert.Equal((1f, 0), FuelState(coalSmelter));
        }
        finally
        {
            SurtlingFuelPlugin.PreferCoresOverCoal.Value = true;
        }

        Smelter coreKiln = Spawn("charcoal_kiln");
        coreKiln.m_fuelItem = Core;
        Assert.False(coreKiln.m_addWoodSwitch.UseItem(player, null));
        Assert.Equal((0f, 0), FuelState(coreKiln));
    }

    [Fact]
    public void SmelterAwake_RegistersCoreFuelOnAllowedMachinesAndClearsStaleMarks()
    {
        // The 4 core fuel written before Awake is wiped on the kiln while its fuel of 4 stays, and
        // the clearing is logged.
        Smelter kiln = Spawn("charcoal_kiln", 4f, 4);
        Assert.Equal((4f, 0), FuelState(kiln));
        Assert.Contains("Cleared stale SurtlingFuel core state from disallowed machine prefab 'charcoal_kiln'", TakeOutput());
        // The core fuel RPC is ignored on the kiln but adds 3 fuel, all of it core fuel, on a
        // blast furnace.
        Rpc(kiln, Plugin.CoreFuelRpc, 3);
        Assert.Equal((4f, 0), FuelState(kiln));

        Smelter furnace = Spawn("blastfurnace");
        Rpc(furnace, Plugin.CoreFuelRpc, 3);
        Assert.Equal((3f, 3), FuelState(furnace));
    }

    [Fact]
    public void SurtlingFuelHoverAndUpdate_RunOnAllowedMachinesOnly()
    {
        Smelter smelter = Spawn("smelter", 3f, 3);
        Smelter kiln = Spawn("charcoal_kiln", 3f);
        kiln.m_allowedOre.Add("Wood");
        // Written after Spawn, so Awake's clearing has already run and the kiln starts this test
        // with core fuel 3.
        kiln.GetComponent<ZNetView>().GetZDO().Set(Plugin.CoreFuelZdoKey, 3);
        Rpc(smelter, "RPC_AddOre", "CopperOre", false);
        Rpc(kiln, "RPC_AddOre", "Wood", false);

        Assert.Contains("Surtling Cores: 3", smelter.m_addWoodSwitch.GetHoverText());
        Assert.DoesNotContain("Surtling Cores", kiln.m_addWoodSwitch.GetHoverText());
        // Called by reflection: the smelter goes from (3, 3) to (2, 2), while the kiln burns one
        // unit of fuel and ends with core fuel 0.
        AccessTools.Method(typeof(Smelter), "UpdateSmelter").Invoke(smelter, null);
        AccessTools.Method(typeof(Smelter), "UpdateSmelter").Invoke(kiln, null);
        Assert.Equal((2f, 2), FuelState(smelter));
        Assert.Equal((2f, 0), FuelState(kiln));
        // GetFuelPerCore gives 3 on the smelter and 0 on the kiln.
        Assert.Equal(3, SurtlingFuelPlugin.GetFuelPerCore(smelter));
        Assert.Equal(0, SurtlingFuelPlugin.GetFuelPerCore(kiln));
    }

    [Fact]
    public void PullFromBeehive_TakesOneHoneyAndLowersTheHiveOnlyAfterTheHopperTookIt()
    {
        var hive = new GameObject("Beehive(Clone)");
        ZNetView nview = hive.AddComponent<ZNetView>();
        nview.GetZDO().Set(ZDOVars.s_level, 2);
        Beehive beehive = hive.AddComponent<Beehive>();
        beehive.m_honeyItem = Honey;
        var target = hive.AddComponent<BeehiveTarget>();

        Hopper hopper = NewHopper(target);
        // A pull moves one honey into the hopper and lowers the hive from level 2 to 1.
        hopper.PullItems();
        Assert.Equal(1, Inventory(hopper).GetItemAt(0, 0).m_stack);
        Assert.Equal(1, beehive.GetHoneyLevel());

        Hopper fullHopper = NewHopper(target);
        Stack(Inventory(fullHopper), Honey, 50);
        // With 50 honey already in its first slot, this hopper takes nothing and the level stays
        // 1.
        fullHopper.PullItems();
        Assert.Equal(1, beehive.GetHoneyLevel());

        // While another peer id owns the hive's ZDO, a pull adds no honey and leaves the level
        // unchanged, and the view reports itself owner afterwards.
        nview.GetZDO().SetOwner(2);
        hopper.PullItems();
        Assert.Equal(1, Inventory(hopper).GetItemAt(0, 0).m_stack);
        Assert.Equal(1, beehive.GetHoneyLevel());
        Assert.True(nview.IsOwner());
    }

    [Fact]
    public void PullFromGround_MovesOneUnitRollsBackARefusalAndKeepsTheCheatedMark()
    {
        var ground = new GameObject("Wood(Clone)");
        ZNetView nview = ground.AddComponent<ZNetView>();
        ItemDrop itemDrop = ground.AddComponent<ItemDrop>();
        itemDrop.m_itemData = Wood.m_itemData.Clone();
        itemDrop.m_itemData.m_stack = 5;
        Hopper hopper = NewHopper(ground.AddComponent<ItemDropTarget>());
        Inventory inventory = Inventory(hopper);

        hopper.PullItems();
        Assert.Equal(1, inventory.GetItemAt(0, 0).m_stack);
        Assert.Equal(4, itemDrop.m_itemData.m_stack);

        itemDrop.m_itemData.m_cheated = true;
        // A cheated ground item passes the mark on to the hopper's stack.
        hopper.PullItems();
        Assert.Equal(2, inventory.GetItemAt(0, 0).m_stack);
        Assert.True(inventory.GetItemAt(0, 0).m_cheated);

        // Ownership of the ground item moves away while the hopper adds the copy.
        inventory.m_onChanged = () => nview.GetZDO().SetOwner(2);
        // The hopper stays at 2, the ground item ends at 3, and no roll-back failure may appear in
        // the log.
        hopper.PullItems();
        Assert.Equal(2, inventory.GetItemAt(0, 0).m_stack);
        Assert.Equal(3, itemDrop.m_itemData.m_stack);
        Assert.DoesNotContain("Could not roll back", TakeOutput());
    }

    [Fact]
    public void InventoryScreen_ShowsFilterIconsOnEmptyHopperSlotsInsteadOfTheHopperOwnPostfix()
    {
        Hopper hopper = NewHopper();
        hopper.FilterItemsOption.Set(true);
        hopper.filter.SetItemHash(new Vector2i(0, 0), "SurtlingCore".GetStableHashCode());
        hopper.filter.SetItemHash(new Vector2i(1, 0), "Coal".GetStableHashCode());
        Stack(Inventory(hopper), Coal, 4, 1);
        InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.Show(hopper.GetComponent<Container>());

        var grid = (InventoryGrid)AccessTools.Field(typeof(InventoryGui), "m_containerGrid").GetValue(gui);
        InventoryElement filtered = grid.GetElement(0, 0);
        // The empty slot filtering SurtlingCore shows the core's icon at half alpha with 0/50, and
        // the slot holding 4 coal shows full alpha and 4/50.
        Assert.True(filtered.m_icon.enabled);
        Assert.Same(Core.m_itemData.GetIcon(), filtered.m_icon.sprite);
        Assert.Equal(0.5f, filtered.m_icon.color.a);
        Assert.Equal("0/50", filtered.m_amount.text);
        InventoryElement filled = grid.GetElement(1, 0);
        Assert.Equal(1f, filled.m_icon.color.a);
        Assert.Equal("4/50", filled.m_amount.text);
        // Only the fix owns patches on UpdateContainer.
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), "UpdateContainer"));
        Assert.Equal(new[] { Plugin.PluginGuid }, patches.Owners);
    }

    [Fact]
    public void Teardown_ClearsReadyAndPatchesAndAReloadMissingASurtlingFuelMemberInstallsNothing()
    {
        // Destroying the fix must clear PatchesReady and remove every patch it owned.
        Object.Destroy(Fix);
        var preferCores = SurtlingFuelPlugin.PreferCoresOverCoal;
        try
        {
            Assert.False(Plugin.PatchesReady);
            Assert.DoesNotContain(Plugin.PluginGuid, Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners));

            // With this SurtlingFuel member nulled, a reload logs the missing member, stays not
            // ready and installs no patch.
            SurtlingFuelPlugin.PreferCoresOverCoal = null;
            LoadFix();
            Assert.Contains("A required SurtlingFuel 1.4.0/Smelter member was not found.", TakeOutput());
            Assert.False(Plugin.PatchesReady);
            Assert.DoesNotContain(Plugin.PluginGuid, Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners));
            Object.Destroy(Fix);
        }
        finally
        {
            SurtlingFuelPlugin.PreferCoresOverCoal = preferCores;
            LoadFix();
        }
    }
}
