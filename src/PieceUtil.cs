using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace ValdeTra
{
    internal static class PieceUtil
    {
        /// <summary>
        /// Модели построек — только вид: всё интерактивное из префаба Valheim убирается.
        /// </summary>
        internal static void StripInteraction(GameObject prefab)
        {
            // The list is copied before destroying, so the loop does not walk components as they
            // go away. Inactive children are included. Destroying with assets allowed is needed
            // because the target is a prefab, not a scene object.
            foreach (var c in prefab.GetComponentsInChildren<MonoBehaviour>(true)
                         .Where(c => c is Interactable || c is Hoverable || c is TextReceiver).ToList())
                Object.DestroyImmediate(c, true);
        }

        /// <summary>
        /// Replaces a piece's build cost. PieceTable holds the same Piece instance the builder reads materials from,
        /// so editing the table entry also changes what the hammer bills.
        /// </summary>
        internal static void ApplyRecipe(string prefabName, string recipe, string description = null)
        {
            // A piece registered through Jotunn is tried first, then a game prefab. The game
            // prefab is only reachable once ZNetScene exists.
            Piece piece = PieceManager.Instance.GetPiece(prefabName)?.Piece;
            if (piece == null && ZNetScene.instance != null)
                piece = ZNetScene.instance.GetPrefab(prefabName)?.GetComponent<Piece>();
            // An unknown prefab name changes nothing and logs nothing.
            if (piece == null) return;

            // A null description keeps the current text; an empty string clears it.
            if (description != null) piece.m_description = description;

            var reqs = new List<Piece.Requirement>();
            // A null recipe counts as empty, which leaves the piece with no cost.
            foreach (var req in Storage.StoragePieces.ParseRecipe(recipe ?? ""))
            {
                ItemDrop item = PrefabManager.Instance.GetPrefab(req.Item)?.GetComponent<ItemDrop>();
                if (item == null)
                {
                    Plugin.Log.LogWarning("Recipe of " + prefabName + ": unknown item \"" + req.Item + "\", the cost is left as it was");
                    // One unknown item abandons the whole recipe before m_resources is touched, so
                    // a partial cost is never applied.
                    return;
                }
                reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = req.Amount, m_amountPerLevel = req.AmountPerLevel, m_recover = req.Recover });
            }
            piece.m_resources = reqs.ToArray();
            RefreshHammer();
        }

        /// <summary>
        /// Rebuilds the local player's list of available pieces, so the build menu shows a new cost at once.
        /// </summary>
        private static void RefreshHammer()
        {
            Player player = Player.m_localPlayer;
            // With no local player, as in the main menu or on a server, there is no build menu to
            // refresh.
            if (player == null) return;
            try { player.UpdateAvailablePiecesList(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Build menu not refreshed: " + e.Message); }
        }

        /// <summary>
        /// An isometric icon rendered from the piece model itself; skipped where there is no graphics device.
        /// </summary>
        internal static void RenderIcon(Piece piece)
        {
            // Without a graphics device the existing icon is kept.
            if (piece == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            try
            {
                // With the cache off, the icon is rendered fresh from the current model on every
                // call.
                var icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(piece.gameObject)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 128,
                    Height = 128,
                    UseCache = false
                });
                // If nothing was rendered, the previous icon stays.
                if (icon != null) piece.m_icon = icon;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Icon for " + piece.name + " not rendered: " + e.Message);
            }
        }
    }
}
