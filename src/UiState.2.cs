/*
 * Answers shared UI questions for the mod's windows and the game's menus. AnyOpen reports the
 * mod's windows and also stays true for the frame in which Closed was called and the one after it.
 * Headless detects a missing graphics device or a dedicated server, and GameMenuOpen covers the
 * game's own menus.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ValdeTra
{
    internal static class UiState
    {
        /// <summary>
        /// The value -10 keeps the grace check false from frame 0 until Closed is first called, and
        /// Reset restores it.
        /// </summary>
        private static int _closedFrame = -10;

        internal static bool AnyOpen
        {
            get
            {
                return Storage.StorageWindow.IsOpen
                    || Contracts.BoardWindow.IsOpen
                    || Caravan.CaravanWindow.IsOpen
                    || Altar.AltarWindow.IsOpen
                    || Time.frameCount <= _closedFrame + 1;
            }
        }

        internal static void Closed()
        {
            _closedFrame = Time.frameCount;
        }

        internal static void Reset()
        {
            _closedFrame = -10;
        }

        internal static bool Headless
        {
            get
            {
                return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
                    || (ZNet.instance != null && ZNet.instance.IsDedicated());
            }
        }

        internal static bool GameMenuOpen
        {
            get
            {
                return InventoryGui.IsVisible() || Menu.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen();
            }
        }
    }
}
