// Stand-in for BepInEx, the plug-in loader: plug-in metadata, a plug-in's logger and its settings,
// kept in memory. HarmonyX's UnpatchSelf, which BepInEx ships, hands on to the real Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Only the name is kept in this stub, while BepInEx's attribute also exposes the GUID and
        /// the version given here.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The arguments are dropped, so nothing here orders or checks loading the way BepInEx's
        /// loader does.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        /// <summary>
        /// Entries live only in memory, unlike BepInEx, which backs them with a saved config file,
        /// and any acceptable-value range in the description is ignored.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string path = section + "." + key;
            if (!_entries.TryGetValue(path, out object entry))
            {
                entry = new ConfigEntry<T>(defaultValue);
                _entries.Add(path, entry);
            }
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        private T _value;

        internal ConfigEntry(T defaultValue)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
        }
    }

    public abstract class AcceptableValueBase
    {
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
