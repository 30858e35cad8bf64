/*
 * Adds a buildable altar, made from a copy of the vanilla workbench, that opens the offering
 * window when used. Register hooks AddPiece to the vanilla-prefab event and re-applies the
 * configured recipe whenever that setting changes. AddPiece creates the piece, builds its model,
 * sets an icon, attaches this component and registers it. When a player looks at an altar, the
 * hover text lists the active blessings from AltarNet. Interact opens AltarWindow only for the
 * local player, and only when both the mod and the altar are enabled.
 */
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ValdeTra.Models;
using ValdeTra.Storage;
using UnityEngine;

namespace ValdeTra.Altar
{
    /// <summary>
    /// "Алтарь богов" — общий алтарь группы: приносишь трофеи и ресурсы, чтобы
    /// поднять благосклонность бога; активные благословения видны при наведении.
    /// Работает только при включённой настройке AltarEnabled.
    /// </summary>
    internal sealed class GodsAltar : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Key under which the piece is created and under which ApplySettings finds it again to
        /// update its recipe.
        /// </summary>
        internal const string PrefabName = "LC_GodsAltar";

        private const string BasePrefab = "piece_table"; // ванильный верстак

        /// <summary>Регистрация префаба.</summary>
        internal static void Register()
        {
            // AddPiece removes itself from this event when it runs, so the piece is built once.
            PrefabManager.OnVanillaPrefabsAvailable += AddPiece;
            // Lets recipe edits take effect while the game runs, without a restart.
            PackConfig.AltarRecipe.SettingChanged += (_, __) => ApplySettings();
        }

        /// <summary>Рецепт с конфига — на лету и при изменении настроек.</summary>
        internal static void ApplySettings()
        {
            PieceUtil.ApplyRecipe(PrefabName, PackConfig.AltarRecipe.Value, null);
        }

        private static void AddPiece()
        {
            // Unsubscribing first means a repeated event cannot register a second altar.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;

            var config = new PieceConfig
            {
                Name = Loc.T("Алтарь богов", "Gods' altar"),
                Description = Loc.T(
                    "Дары богам: трофеи и ресурсы. Наполните благосклонность бога — и вся группа получит его благословение.",
                    "Offerings to the gods: trophies and resources. Fill a god's favour and the whole group is blessed."),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Usage = new[] { PieceUsages.Misc },
                CraftingStation = CraftingStations.Workbench,
                Requirements = StoragePieces.ParseRecipe(PackConfig.AltarRecipe.Value)
            };

            var piece = new CustomPiece(PrefabName, BasePrefab, config);
            // On failure the error is logged and nothing is registered, so ApplySettings at the
            // end is never reached.
            if (!piece.IsValid())
            {
                Plugin.Log.LogError("Could not create the gods' altar from piece_table");
                return;
            }

            var prefab = piece.PiecePrefab;
            PieceUtil.StripInteraction(prefab);
            AltarModel.Build(prefab);

            // иконка — как у трофея Эйкфюра
            var trophy = PrefabManager.Instance.GetPrefab("TrophyEikthyr")?.GetComponent<ItemDrop>();
            // Without the trophy, or if it has no icons, the piece keeps the icon copied from the
            // workbench.
            if (trophy != null && trophy.m_itemData.m_shared.m_icons.Length > 0)
                piece.Piece.m_icon = trophy.m_itemData.m_shared.m_icons[0];

            // Added to the prefab, so every placed altar carries the hover and interaction
            // handlers below.
            prefab.AddComponent<GodsAltar>();
            PieceUtil.RenderIcon(piece.Piece);
            PieceManager.Instance.AddPiece(piece);
            // Applies the configured recipe once more, now that the piece is registered.
            ApplySettings();
        }

        // --- наведение и использование ---

        public string GetHoverName() => Loc.T("Алтарь богов", "Gods' altar");
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            // While disabled, only the name is shown, with neither blessings nor the use hint.
            if (!PackConfig.Enabled.Value || !PackConfig.AltarEnabled.Value)
                return GetHoverName();
            var gods = AltarNet.ActiveGods();
            var blessing = "";
            // Each active god adds one green line; two active gods give two blessing lines under
            // the name.
            foreach (var g in gods)
                blessing += "\n<color=#8fd96f>" + Loc.T("Благословение", "Blessing") + ": " + g.LocalName + "</color>";
            // Localize replaces $KEY_Use with the player's bound use key.
            return Localization.instance.Localize(GetHoverName() + blessing + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("Принести дары", "Make offerings"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing, other players are ignored, and a disabled mod refuses
            // silently without a message.
            if (hold || user != Player.m_localPlayer || !PackConfig.Enabled.Value) return false;
            if (!PackConfig.AltarEnabled.Value)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T(
                    "Алтарь выключен в настройках", "The altar is disabled in the settings"));
                return false;
            }
            AltarWindow.Open();
            return true;
        }

        /// <summary>
        /// Items cannot be used on the altar directly; offerings are made through the window.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
