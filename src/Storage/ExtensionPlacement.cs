/*
 * Checks placement of storage-extension pieces in two Harmony postfixes that share static state.
 * After each ghost update, the ghost is linked to the storage table found for it, and a placement
 * the game still counts as valid is refused when no table is found or that table already has this
 * extension. The reason is stored so that, when TryPlacePiece then fails, a centred message
 * explains which rule blocked it.
 */
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Storage
{
    /// <summary>
    /// A storage extension goes only near a storage table that doesn't have it
    /// yet. The ghost turns red, and a failed placement says why.
    /// </summary>
    [HarmonyPatch]
    internal static class ExtensionPlacement
    {
        private enum Block { None, NoTable, Duplicate }

        /// <summary>
        /// Written on every ghost update and read by ExplainBlock after a placement attempt.
        /// </summary>
        private static Block _block;
        private static int _blockedLevel;

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static void CheckGhost(Player __instance)
        {
            // Reset first so a ghost that is no extension, or is allowed, leaves no old reason
            // behind.
            _block = Block.None;
            GameObject ghost = __instance.m_placementGhost;
            StorageExtension piece = ghost != null ? ghost.GetComponent<StorageExtension>() : null;
            if (piece == null) return;
            // An inactive ghost or a disabled pack leaves placement entirely to the game.
            if (!ghost.activeSelf || !PackConfig.Enabled.Value) { piece.HideConnection(); return; }

            bool duplicate;
            // A null table means none was found for this level; duplicate is set when the table
            // found already has it.
            StorageTable table = StorageLevels.TableFor(piece.Grants, ghost.transform.position, out duplicate);
            if (table != null) piece.ShowConnection(table.ConnectionPoint, 1f);
            else piece.HideConnection();

            // Already blocked for another reason — the game says so itself.
            if (__instance.m_placementStatus != Player.PlacementStatus.Valid) return;
            // Existing placement statuses are reused for both reasons, and _block records which
            // one is meant.
            if (table == null) { __instance.m_placementStatus = Player.PlacementStatus.ExtensionMissingStation; _block = Block.NoTable; }
            else if (duplicate) { __instance.m_placementStatus = Player.PlacementStatus.MoreSpace; _block = Block.Duplicate; }
            else return;
            _blockedLevel = piece.Grants;
            __instance.SetPlacementGhostValid(false);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static void ExplainBlock(Player __instance, bool __result)
        {
            // Only a failed placement blocked by this class gets the message; other failures keep
            // the game's own handling.
            if (__result || _block == Block.None) return;
            string text = _block == Block.NoTable
                ? Loc.T("Ставится не дальше " + PackConfig.ExtensionRange.Value.ToString("0") + " м от стола склада",
                        "Must be placed within " + PackConfig.ExtensionRange.Value.ToString("0") + " m of a storage table")
                : Loc.T("У этого стола склада уже есть: " + StorageLevels.ExtensionName(_blockedLevel),
                        "This storage table already has: " + StorageLevels.ExtensionName(_blockedLevel));
            __instance.Message(MessageHud.MessageType.Center, text);
        }
    }
}
