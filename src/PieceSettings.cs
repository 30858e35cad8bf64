using HarmonyLib;

namespace ValdeTra
{
    /// <summary>
    /// Re-applies the configurable parts of the prefabs every time a game session starts.
    /// The prefab copies created at registration are shared between worlds and sessions in the same process,
    /// so the settings of the session that registered first would otherwise stick.
    /// </summary>
    [HarmonyPatch]
    internal static class PieceSettings
    {
        /// <summary>
        /// Runs after the game's own Start, once per session, including each world loaded in the
        /// same process.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void OnGameStart() => ApplyAll();

        /// <summary>Applies every piece's saved config to its build cost.</summary>
        internal static void ApplyAll()
        {
            // The three run in this order inside one call. An exception from one skips the ones
            // after it.
            Storage.StoragePieces.ApplySettings();
            ValdeTra.Altar.GodsAltar.ApplySettings();
            ValdeTra.Ward.Ward.ApplySettings();
        }
    }
}
