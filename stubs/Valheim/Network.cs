// Stand-in for Valheim's networked objects: a ZDO holds an object's values by key, its prefab hash and
// its owner; a ZNetView holds the ZDO and calls the handlers registered under an RPC's name. This
// process is the only peer, so every RPC is delivered here at once.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 17;
            foreach (char character in text)
            {
                hash = hash * 31 + character;
            }
            return hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

public struct ZDOID
{
}

public class ZDO
{
    private readonly int m_prefab;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private long m_owner = ZNetView.LocalPeer;

    public ZDO(int prefab)
    {
        m_prefab = prefab;
    }

    public int GetPrefab() => m_prefab;

    public bool IsOwner() => m_owner == ZNetView.LocalPeer;

    public void SetOwner(long owner) => m_owner = owner;

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float value) ? value : defaultValue;

    // The game's third argument has no use in a world of one peer.
    public void Set(int hash, int value, bool flag = false) => m_ints[hash] = value;

    public void Set(int hash, float value) => m_floats[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    public const long LocalPeer = 1;

    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    private ZDO m_zdo;

    private void Awake()
    {
        // As the game's scene does, the ZDO takes the prefab of the spawned "name(Clone)".
        m_zdo = new ZDO(gameObject.name.Replace("(Clone)", "").GetStableHashCode());
    }

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo.IsOwner();

    public ZDO GetZDO() => m_zdo;

    public void Register(string name, Action<long> function) => m_functions[name] = function;

    public void Register<T>(string name, Action<long, T> function) => m_functions[name] = function;

    public void Register<T1, T2>(string name, Action<long, T1, T2> function) => m_functions[name] = function;

    public void Unregister(string name) => m_functions.Remove(name);

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out Delegate function))
        {
            return;
        }
        object[] arguments = new object[parameters.Length + 1];
        arguments[0] = LocalPeer;
        parameters.CopyTo(arguments, 1);
        function.DynamicInvoke(arguments);
    }
}
