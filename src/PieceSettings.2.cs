/*
 * Reapplies the configured settings of the storage, altar and ward pieces after Game.Start runs,
 * and exposes the same refresh as ApplyAll.
 */
using HarmonyLib;

namespace ValdeTra
{
    [HarmonyPatch]
    internal static class PieceSettings
    {
        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void OnGameStart()
        {
            ApplyAll();
        }

        internal static void ApplyAll()
        {
            Storage.StoragePieces.ApplySettings();
            Altar.GodsAltar.ApplySettings();
            Ward.Ward.ApplySettings();
        }
    }
}
