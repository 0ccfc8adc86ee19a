// Stand-in for Valheim's smelting machines (smelter, blast furnace, kiln): a fuel switch, fuel kept in
// the ZDO, an ore queue, and one queued ore burned per update. Nothing is produced.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Switch
{
    public Func<Switch, Humanoid, ItemDrop.ItemData, bool> m_onUse;
    public Func<string> m_onHover;

    // A null item is an empty hand.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse(this, user, item);

    public string GetHoverText() => m_onHover();
}

public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public EffectList m_fuelAddedEffects = new EffectList();
    public readonly Switch m_addWoodSwitch = new Switch();
    public readonly List<string> m_allowedOre = new List<string>();
    public readonly List<(string ore, bool cheated)> m_queue = new List<(string ore, bool cheated)>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_addWoodSwitch.m_onUse = OnAddFuel;
        m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
    }

    public bool IsItemAllowed(ItemDrop.ItemData item) => item.m_dropPrefab != null && m_allowedOre.Contains(item.m_dropPrefab.name);

    public int GetQueueSize() => m_queue.Count;

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    private void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);

    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuelName = m_fuelItem == null ? null : m_fuelItem.m_itemData.m_shared.m_name;
        if (fuelName == null || (item != null && item.m_shared.m_name != fuelName))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        ItemDrop.ItemData fuel = user.GetInventory().GetAllItems().Find(carried => carried.m_shared.m_name == fuelName);
        if (fuel == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuelName);
            return false;
        }
        if (GetFuel() > m_maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        user.Message(MessageHud.MessageType.Center, "$msg_added " + fuelName);
        return true;
    }

    /// <summary>
    /// It gives only the object name and the fuel level, while Valheim's hover text is localized
    /// and also names the fuel and the key that adds it.
    /// </summary>
    private string OnHoverAddFuel()
    {
        return $"{gameObject.name} ({GetFuel()}/{m_maxFuel})";
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        SetFuel(GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation, transform, 1f);
    }

    private void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (m_nview.IsOwner() && m_allowedOre.Contains(name))
        {
            m_queue.Add((name, cheated));
        }
    }

    private void UpdateSmelter()
    {
        if (!m_nview.IsOwner() || m_queue.Count == 0 || GetFuel() < 1f)
        {
            return;
        }
        m_queue.RemoveAt(0);
        SetFuel(GetFuel() - 1f);
    }
}
