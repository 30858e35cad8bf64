using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using YamlDotNet.Serialization;

namespace ValdeTra
{
    /// <summary>Не даёт горячим клавишам (Space/T/E) прожиматься в чат, пока открыты наши окна.</summary>
    internal static class UiState
    {
        /// <summary>
        /// Starts low enough that the "just closed" check below is never true before a window has
        /// closed once; Reset returns it to that state.
        /// </summary>
        private static int _closedFrame = -10;

        /// <summary>
        /// Stays true for the frame a window closed and the frame after it. Closed at frame 100
        /// means true through frame 101, so the key that closed the window does not also reach the
        /// game.
        /// </summary>
        internal static bool AnyOpen =>
            ValdeTra.Storage.StorageWindow.IsOpen
            || ValdeTra.Contracts.BoardWindow.IsOpen
            || ValdeTra.Caravan.CaravanWindow.IsOpen
            || ValdeTra.Altar.AltarWindow.IsOpen
            || ValdeTra.Tavern.SagaWindow.IsOpen
            || Time.frameCount <= _closedFrame + 1;

        /// <summary>
        /// Call when a window closes; it records the frame for the check in AnyOpen.
        /// </summary>
        internal static void Closed() => _closedFrame = Time.frameCount;
        internal static void Reset() => _closedFrame = -10;

        /// <summary>True on a dedicated server or in -batchmode: no window is ever shown and no input exists.</summary>
        internal static bool Headless =>
            SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
            || (ZNet.instance != null && ZNet.instance.IsDedicated());

        /// <summary>A game menu is open. It pauses the game world: timers must not advance while it is up.</summary>
        internal static bool GameMenuOpen =>
            InventoryGui.IsVisible() || Menu.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen();
    }

}
