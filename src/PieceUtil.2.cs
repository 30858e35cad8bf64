/*
 * Helpers for build pieces that remove interaction from a prefab, replace a piece's build cost
 * from a recipe string, and render its icon. ApplyRecipe finds the piece through Jotunn's
 * PieceManager or the game's prefab list, turns each recipe entry into a requirement, and
 * refreshes the local player's build menu so the new cost shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValdeTra
{
    internal static class PieceUtil
    {
        internal static void StripInteraction(GameObject prefab)
        {
            // Includes inactive children. Matching components are collected into a list first and
            // then destroyed, so the hierarchy is not changed while it is being searched.
            var interactive = prefab.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(c => c is Interactable || c is Hoverable || c is TextReceiver)
                .ToList();
            foreach (var component in interactive)
                UnityEngine.Object.DestroyImmediate(component, true);
        }

        internal static void ApplyRecipe(string prefabName, string recipe, string description = null)
        {
            Piece piece = PieceManager.Instance.GetPiece(prefabName)?.Piece;
            // Falls back to ZNetScene for pieces not registered through Jotunn once the scene
            // exists. If neither lookup finds the piece, nothing changes.
            if (piece == null && ZNetScene.instance != null)
                piece = ZNetScene.instance.GetPrefab(prefabName)?.GetComponent<Piece>();
            if (piece == null)
                return;

            // The description is set before the recipe is checked, so it applies even when the
            // cost is left unchanged below.
            if (description != null)
                piece.m_description = description;

            var requirements = new List<Piece.Requirement>();
            foreach (var config in Storage.StoragePieces.ParseRecipe(recipe ?? ""))
            {
                var item = PrefabManager.Instance.GetPrefab(config.Item)?.GetComponent<ItemDrop>();
                if (item == null)
                {
                    Plugin.Log.LogWarning("Recipe of " + prefabName + ": unknown item \"" + config.Item + "\", the cost is left as it was");
                    // One unknown item aborts the whole update, so the piece keeps its previous
                    // cost rather than getting a partial list.
                    return;
                }
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = config.Amount,
                    m_amountPerLevel = config.AmountPerLevel,
                    m_recover = config.Recover
                });
            }
            piece.m_resources = requirements.ToArray();
            RefreshHammer();
        }

        private static void RefreshHammer()
        {
            var player = Player.m_localPlayer;
            // Nothing needs refreshing when no local player exists.
            if (player == null)
                return;
            try
            {
                player.UpdateAvailablePiecesList();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Build menu not refreshed: " + e.Message);
            }
        }

        internal static void RenderIcon(Piece piece)
        {
            // Skipped when there is no graphics device, as on a headless server.
            if (piece == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                return;
            try
            {
                // Renders a fresh 128x128 isometric image, bypassing the render cache, and a null
                // result keeps the old icon.
                var icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(piece.gameObject)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 128,
                    Height = 128,
                    UseCache = false
                });
                if (icon != null)
                    piece.m_icon = icon;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Icon for " + piece.name + " not rendered: " + e.Message);
            }
        }
    }
}
