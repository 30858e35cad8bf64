/*
 * Registers a buildable contract board and lets it open the contract window. AddPiece clones the
 * vanilla piece_table, strips its interaction, builds a new model onto it, attaches this component
 * and hands the piece to Jotunn. The hover text and Interact both check PackConfig first. When the
 * pack or contracts are off, the board stays placed but only shows its name.
 */
using System.Linq;
using UnityEngine;

namespace ValdeTra.Contracts
{
    // Доска контрактов: постройка, через которую открывается окно контрактов.
    internal sealed class ContractBoard : MonoBehaviour, Hoverable, Interactable
    {
        internal const string PrefabName = "LC_ContractBoard";
        private const string BasePrefab = "piece_table";

        internal static void AddPiece()
        {
            var config = new Jotunn.Configs.PieceConfig
            {
                Name = Loc.T("Доска контрактов", "Contract board"),
                Description = Loc.T("Групповые и личные контракты, цепочки, контракт недели и награды.",
                    "Group and personal contracts, chains, the weekly contract and rewards."),
                PieceTable = Jotunn.Configs.PieceTables.Hammer,
                Category = Jotunn.Configs.PieceCategories.Misc,
                Usage = new[] { Jotunn.Configs.PieceUsages.Misc },
                CraftingStation = Jotunn.Configs.CraftingStations.Workbench,
                Requirements = ValdeTra.Storage.StoragePieces.ParseRecipe(PackConfig.BoardRecipe.Value),
            };

            // The Jotunn piece is a copy of piece_table, and its build cost is parsed from the
            // BoardRecipe config string.
            var piece = new Jotunn.Entities.CustomPiece(PrefabName, BasePrefab, config);
            // If the clone failed, nothing is registered and the board simply doesn't appear in
            // the hammer menu.
            if (!piece.IsValid())
            {
                Plugin.Log.LogError("Could not create the contract board from piece_table");
                return;
            }

            var prefab = piece.PiecePrefab;
            PieceUtil.StripInteraction(prefab);
            ValdeTra.Models.BoardModel.Build(prefab);

            // The icon is borrowed from the vanilla sign only when that prefab and its Piece
            // exist; otherwise the cloned table's icon stays.
            var sign = Jotunn.Managers.PrefabManager.Instance.GetPrefab("sign");
            var signPiece = sign != null ? sign.GetComponent<Piece>() : null;
            if (signPiece != null)
                piece.Piece.m_icon = signPiece.m_icon;

            prefab.AddComponent<ContractBoard>();
            PieceUtil.RenderIcon(piece.Piece);
            Jotunn.Managers.PieceManager.Instance.AddPiece(piece);
        }

        internal static void ApplySettings()
        {
            // Pushes the current BoardRecipe value onto the already registered prefab, so a
            // changed config reaches the piece without rebuilding it.
            PieceUtil.ApplyRecipe(PrefabName, PackConfig.BoardRecipe.Value, null);
        }

        public string GetHoverName() => Loc.T("Доска контрактов", "Contract board");

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (!PackConfig.Enabled.Value || !PackConfig.ContractsEnabled.Value)
                return GetHoverName();

            var player = Player.m_localPlayer;
            // With no local player the count is 0, so no reward line is added. Otherwise only
            // pending rewards whose PlayerId matches this player are counted.
            var pending = player == null
                ? 0
                : ContractNet.ClientState.Pending.Count(r => r.PlayerId == player.GetPlayerID());
            var rewards = pending > 0
                ? "\n<color=#70d070>" + Loc.T($"Наград к получению: {pending}", $"Rewards to claim: {pending}") + "</color>"
                : "";
            // Localize turns the $KEY_Use token into the player's actual bound key.
            return Localization.instance.Localize(GetHoverName() + rewards
                + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("Открыть", "Open"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold-use, other humanoids and a fully disabled pack are refused silently. Only a
            // disabled contracts switch gets an on-screen message below.
            if (hold || user != Player.m_localPlayer || !PackConfig.Enabled.Value)
                return false;

            if (!PackConfig.ContractsEnabled.Value)
            {
                user.Message(MessageHud.MessageType.Center,
                    Loc.T("Доска контрактов выключена в настройках", "The contract board is disabled in the settings"));
                return false;
            }

            BoardWindow.Open();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
