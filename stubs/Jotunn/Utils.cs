// Stand-in for the modding library's utilities: its own log source.
namespace Jotunn.Utils
{
    /// <summary>The library's own log source.</summary>
    internal static class Logger
    {
        private static readonly BepInEx.Logging.ManualLogSource Source = new BepInEx.Logging.ManualLogSource("Jotunn");

        internal static void LogInfo(object data) => Source.LogInfo(data);

        internal static void LogWarning(object data) => Source.LogWarning(data);

        internal static void LogError(object data) => Source.LogError(data);
    }
}
