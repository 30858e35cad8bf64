using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Storage;

/// While one of the pack's screens is open, keeps the character and camera
/// still, the cursor free and the in-game menu idle. Also adds the stored
/// contents to chest hover text.
[HarmonyPatch]
internal static class StoragePatches
{
    private static float _labelAt = -1f;
    private static Container _labelFor;
    private static string _label;

    /// No player input reaches the character while a screen is open.
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
    [HarmonyPostfix]
    private static void BlockPlayerInput(ref bool __result)
    {
        // The postfix overrides whatever vanilla decided, so no input reaches the character while
        // a screen is open.
        if (UiState.AnyOpen) __result = false;
    }

    /// Vanilla captures the mouse here; release it again while a screen is open.
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
    [HarmonyPostfix]
    private static void FreeCursor()
    {
        // Runs after vanilla locks the cursor on each call, undoing the lock only while a screen
        // is open.
        if (!UiState.AnyOpen) return;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// The in-game menu does not update while a screen is open.
    [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
    [HarmonyPrefix]
    private static bool SkipMenuWhileOpen() => !UiState.AnyOpen;

    // ---- stored contents in the chest hover text --------------------------

    /// Appends the top contents to the container hover text, rebuilt at most
    /// every half second per hovered container.
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    [HarmonyPostfix]
    private static void AppendContents(Container __instance, ref string __result)
    {
        if (!PackConfig.Enabled.Value || !PackConfig.LabelsEnabled.Value) return;
        // A null label forces the first build. After that it is rebuilt when the hovered container
        // changes or half a second has passed.
        if (_labelFor != __instance || _label == null || Time.time - _labelAt >= 0.5f)
        {
            _labelFor = __instance;
            _labelAt = Time.time;
            _label = BuildLabel(__instance);
        }
        if (_label.Length > 0) __result += _label;
    }

    /// The top three contents as one line; empty when none should show.
    private static string BuildLabel(Container container)
    {
        // Only built pieces get the contents line; tombstones are left out.
        if (container.GetComponent<Piece>() == null) return "";
        // Only built pieces get the contents line; tombstones are excluded.
        if (container.GetComponent<TombStone>() != null) return "";
        // Only containers the local player may open.
        var player = Player.m_localPlayer;
        // With no local player there is no label. Otherwise the container's own access rule
        // decides.
        if (player == null || !container.CheckAccess(player.GetPlayerID())) return "";
        // Checked without flashing, so hovering never flashes the guard stone.
        if (container.m_checkGuardStone && !PrivateArea.CheckAccess(
                container.transform.position, 0f, flash: false, wardCheck: false))
            return "";
        // Up to three entries, in the order TopItems returns them.
        var top = StorageScanner.TopItems(container, 3);
        if (top.Count == 0) return "";
        var sb = new System.Text.StringBuilder();
        sb.Append("\n<size=14><color=#b0b0b0>");
        for (int i = 0; i < top.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            // For example, "Wood ×12, Stone ×3".
            sb.Append(top[i].Key).Append(" ×").Append(top[i].Value);
        }
        sb.Append("</color></size>");
        return sb.ToString();
    }
}
