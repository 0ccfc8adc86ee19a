// Stand-in for Jotunn, the Valheim modding library: the plug-in's GUID constant and the attributes the
// plug-in carries. Nothing here syncs settings or checks peers.
using System;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Patch
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness)
        {
        }
    }
}

public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
