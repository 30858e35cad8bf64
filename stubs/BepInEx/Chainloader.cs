// Stand-in for the mod loader's plug-in list: every loaded plug-in by its GUID.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Plug-ins list themselves when constructed: the plug-in and the optional mods' stand-ins the
    /// host loads (--mods).
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
