/*
 * Harmony patches that tie game input and hover text to the mod's UI state. While any mod window
 * is open, player controls report no input, the cursor is unlocked and shown, and the menu's
 * Update is skipped. Container hover text gets one extra line listing up to three top items. This
 * applies only to built pieces that are not tombstones, that the local player may open, and whose
 * ward allows access.
 */
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Storage
{
    [HarmonyPatch]
    internal static class StoragePatches
    {
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPostfix]
        private static void BlockPlayerInput(ref bool __result)
        {
            // The postfix overrides whatever TakeInput returned.
            if (UiState.AnyOpen) __result = false;
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        [HarmonyPostfix]
        private static void FreeCursor()
        {
            if (!UiState.AnyOpen) return;
            // Set in a postfix, so these are the last values written during that call.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        [HarmonyPatch(typeof(Menu), "Update")]
        [HarmonyPrefix]
        private static bool SkipMenuWhileOpen()
        {
            // Returning false from a prefix skips the original Menu.Update entirely.
            return !UiState.AnyOpen;
        }

        /// <summary>Подсказка сундука: самые многочисленные предметы в нём.</summary>
        [HarmonyPatch(typeof(Container), "GetHoverText")]
        [HarmonyPostfix]
        private static void AppendContents(Container __instance, ref string __result)
        {
            if (!PackConfig.Enabled.Value || !PackConfig.LabelsEnabled.Value) return;
            // Только постройки, не надгробия.
            if (__instance.GetComponent<Piece>() == null || __instance.GetComponent<TombStone>() != null) return;
            var player = Player.m_localPlayer;
            if (player == null || !__instance.CheckAccess(player.GetPlayerID())) return;
            // Чужая охранная зона: содержимое не показываем.
            if (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
            var top = StorageScanner.TopItems(__instance, 3);
            if (top.Count == 0) return;
            var sb = new StringBuilder(__result);
            sb.Append("\n<size=14><color=#b0b0b0>");
            for (int i = 0; i < top.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                // Entries are joined by commas, each written as key, " ×" and count, in grey at
                // size 14, for example "A ×50, B ×20".
                sb.Append(top[i].Key).Append(" ×").Append(top[i].Value);
            }
            sb.Append("</color></size>");
            __result = sb.ToString();
        }
    }
}
