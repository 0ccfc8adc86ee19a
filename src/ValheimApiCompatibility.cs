/*
 * Adapts ItemHopper to the game's inventory API through reflection and Harmony.
 * InstallHopperAdapters checks that the reflected members resolved, swaps ItemHopper's own
 * InventoryGui.UpdateContainer postfix for the one here, and rewrites Hopper.PullItems so that its
 * one IPullTarget.RemoveItem call goes through RemoveFromTarget. RemoveFromTarget handles beehives
 * and dropped items itself, adding one item to the destination slot before taking it from the
 * source. It passes every other target to that target's own RemoveItem. AddInventoryItem and
 * PreserveProvenance are the helpers these transfers share.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimHopper.Logic;

namespace SurtlingFuelItemHopperFix;

internal static class ValheimApiCompatibility
{
    private const BindingFlags InstanceMembers =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Reflection returns null instead of throwing when a game member is absent, and
    /// InstallHopperAdapters checks for that null.
    /// </summary>
    private static readonly FieldInfo GridElements =
        typeof(InventoryGrid).GetField("m_elements", InstanceMembers);

    private static readonly FieldInfo CurrentContainer =
        typeof(InventoryGui).GetField("m_currentContainer", InstanceMembers);

    private static readonly FieldInfo ContainerGrid =
        typeof(InventoryGui).GetField("m_containerGrid", InstanceMembers);

    /// <summary>
    /// Matching uses the exact parameter list, so an AddItem overload with other parameters is not
    /// chosen.
    /// </summary>
    private static readonly MethodInfo AddItemAtPosition = typeof(Inventory).GetMethod(
        "AddItem",
        InstanceMembers,
        null,
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) },
        null);

    private static readonly MethodInfo HoneyLevel =
        typeof(Beehive).GetMethod("GetHoneyLevel", InstanceMembers);

    private static readonly MethodInfo PullRemove =
        typeof(IPullTarget).GetMethod(nameof(IPullTarget.RemoveItem));

    /// <summary>
    /// This static method takes the interface call's receiver followed by its four arguments, so
    /// the call can be swapped without changing the stack.
    /// </summary>
    private static readonly MethodInfo PullReplacement =
        typeof(ValheimApiCompatibility).GetMethod(nameof(RemoveFromTarget));

    /// <summary>
    /// Throws before patching anything if a reflected member is missing. Unpatch removes only
    /// ItemHopper's UpdateContainerPostfix and leaves other patches on UpdateContainer in place.
    /// </summary>
    internal static void InstallHopperAdapters(Harmony harmony)
    {
        if (GridElements == null || CurrentContainer == null || ContainerGrid == null ||
            AddItemAtPosition == null || HoneyLevel == null || PullRemove == null ||
            PullReplacement == null)
        {
            throw new MissingMemberException(
                "The supplied Valheim inventory API is not supported by this build.");
        }

        // Passing true makes GetType throw if ItemHopper's patch class is absent; a missing method
        // yields null, which is reported below.
        MethodInfo hopperPatch = AccessTools.Method(
            typeof(SmelterFuelTarget).Assembly.GetType("ValheimHopper.Patches.InventoryGuiPatch", true),
            "UpdateContainerPostfix");
        MethodInfo targetMethod = AccessTools.Method(typeof(InventoryGui), "UpdateContainer");
        if (hopperPatch == null || targetMethod == null)
        {
            throw new MissingMethodException("The ItemHopper inventory UI patch could not be resolved.");
        }

        harmony.Unpatch(targetMethod, hopperPatch);
        harmony.Patch(
            targetMethod,
            postfix: new HarmonyMethod(typeof(ValheimApiCompatibility), nameof(UpdateContainerPostfix)));

        MethodInfo hopperPull = AccessTools.Method(typeof(Hopper), "PullItems", Type.EmptyTypes);
        if (hopperPull == null)
        {
            throw new MissingMethodException(typeof(Hopper).FullName, "PullItems");
        }

        harmony.Patch(
            hopperPull,
            transpiler: new HarmonyMethod(typeof(ValheimApiCompatibility), nameof(RoutePullTransfers)));
    }

    /// <summary>
    /// Copies each instruction and turns a call or callvirt to IPullTarget.RemoveItem into a static
    /// call to RemoveFromTarget, whose first parameter takes the target reference already on the
    /// stack.
    /// </summary>
    internal static IEnumerable<CodeInstruction> RoutePullTransfers(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> replacements = new List<CodeInstruction>();
        int count = 0;
        foreach (CodeInstruction source in instructions)
        {
            CodeInstruction instruction = new CodeInstruction(source);
            if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) &&
                Equals(instruction.operand, PullRemove))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = PullReplacement;
                count++;
            }

            replacements.Add(instruction);
        }

        // Any count other than one throws, so Harmony.Patch fails instead of applying a partial
        // rewrite.
        if (count != 1)
        {
            throw new InvalidOperationException(
                $"Expected one ItemHopper pull-transfer call, found {count}.");
        }

        return replacements;
    }

    public static void RemoveFromTarget(
        IPullTarget target,
        ItemDrop.ItemData item,
        Inventory destination,
        Vector2i position,
        ZDOID sender)
    {
        // A null argument makes the pull a no-op, as if the transfer had been refused.
        if (target == null || item == null || destination == null)
        {
            return;
        }

        if (target is BeehiveTarget beehiveTarget)
        {
            // Until Plugin reports its patches ready, beehive pulls are skipped and do not fall
            // back to the target's own removal.
            if (!Plugin.PatchesReady)
            {
                return;
            }

            Beehive beehive = beehiveTarget.GetComponent<Beehive>();
            ZNetView view = beehive == null ? null : beehive.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }

            // Only the owner writes the honey level; a non-owner requests ownership and moves
            // nothing on this call.
            if (!view.IsOwner())
            {
                view.InvokeRPC("VH_RequestOwnership");
                return;
            }

            // GetHoneyLevel is not public, so it is invoked by reflection and its boxed result is
            // unboxed.
            int honey = (int)HoneyLevel.Invoke(beehive, null);
            if (honey <= 0)
            {
                return;
            }

            ItemDrop.ItemData pulledItem = item.Clone();
            pulledItem.m_stack = 1;
            // The item is added first and honey is lowered only if that succeeds: with honey 3,
            // one item goes to the slot and the stored level becomes 2.
            if (!AddInventoryItem(destination, pulledItem, 1, position.x, position.y))
            {
                return;
            }

            view.GetZDO().Set(ZDOVars.s_level, honey - 1, false);
            PreserveProvenance(destination, position, pulledItem);
            return;
        }

        if (target is ItemDropTarget dropTarget)
        {
            if (!Plugin.PatchesReady)
            {
                return;
            }

            ItemDrop itemDrop = dropTarget.GetComponent<ItemDrop>();
            ZNetView view = itemDrop == null ? null : itemDrop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || itemDrop.m_itemData == null ||
                itemDrop.m_itemData.m_stack <= 0)
            {
                return;
            }

            if (!view.IsOwner())
            {
                itemDrop.RequestOwn();
                return;
            }

            ItemDrop.ItemData pulledItem = itemDrop.m_itemData.Clone();
            pulledItem.m_stack = 1;
            if (!AddInventoryItem(destination, pulledItem, 1, position.x, position.y))
            {
                return;
            }

            // This is read before RemoveOne, so a rollback can remove from the item that is now in
            // the slot.
            ItemDrop.ItemData destinationCopy = destination.GetItemAt(position.x, position.y);
            if (!itemDrop.RemoveOne())
            {
                // If the drop refuses to give up one item, one item is taken back out of the same
                // slot so nothing is duplicated. The slot may hold a larger stack that the clone
                // merged into, so only one item is removed.
                if (destinationCopy == null || !destination.RemoveItem(destinationCopy, 1))
                {
                    Plugin.Log.LogError("Could not roll back a refused hopper item pickup.");
                }

                return;
            }

            PreserveProvenance(destination, position, pulledItem);
            return;
        }

        // Every other target type keeps the hopper's original removal.
        target.RemoveItem(item, destination, position, sender);
    }

    /// <summary>
    /// For a hopper with item filtering enabled, each slot whose icon is disabled shows the
    /// filtered item's icon faded to half alpha. Its amount label reads 0 over the max stack size,
    /// for example 0/50. Slots whose icon is already enabled are left unchanged.
    /// </summary>
    private static void UpdateContainerPostfix(InventoryGui __instance)
    {
        Container container = CurrentContainer.GetValue(__instance) as Container;
        if (container == null || !container.TryGetComponent(out Hopper hopper) ||
            !hopper.FilterItemsOption.Get())
        {
            return;
        }

        InventoryGrid grid = ContainerGrid.GetValue(__instance) as InventoryGrid;
        List<InventoryElement> elements = grid == null ? null : GridElements.GetValue(grid) as List<InventoryElement>;
        if (elements == null || ObjectDB.instance == null)
        {
            return;
        }

        foreach (InventoryElement element in elements)
        {
            if (element == null || element.m_icon == null || element.m_icon.enabled)
            {
                continue;
            }

            int filterHash = hopper.filter.GetItemHash(element.Position);
            GameObject prefab = ObjectDB.instance.GetItemPrefab(filterHash);
            ItemDrop itemDrop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null)
            {
                continue;
            }

            element.m_icon.enabled = true;
            element.m_icon.sprite = itemDrop.m_itemData.GetIcon();
            element.m_icon.color = new Color(0.9f, 0.9f, 0.9f, 0.5f);
            if (element.m_amount != null)
            {
                element.m_amount.enabled = true;
                element.m_amount.text = $"0/{itemDrop.m_itemData.m_shared.m_maxStackSize}";
            }
        }
    }

    /// <summary>
    /// Calls the Inventory.AddItem overload that takes a slot position, with false as its last
    /// argument, and returns its bool result unchanged.
    /// </summary>
    public static bool AddInventoryItem(
        Inventory inventory,
        ItemDrop.ItemData item,
        int amount,
        int x,
        int y)
    {
        return (bool)AddItemAtPosition.Invoke(inventory, new object[] { item, amount, x, y, false });
    }

    /// <summary>
    /// The slot is read back because the clone may have merged into an existing stack. If the
    /// source was cheated, the stored item is marked as well and m_onChanged fires so listeners see
    /// the change.
    /// </summary>
    private static void PreserveProvenance(Inventory destination, Vector2i position, ItemDrop.ItemData source)
    {
        ItemDrop.ItemData destinationCopy = destination.GetItemAt(position.x, position.y);
        if (destinationCopy != null && source.m_cheated && !destinationCopy.m_cheated)
        {
            destinationCopy.m_cheated = true;
            destination.m_onChanged?.Invoke();
        }
    }
}
