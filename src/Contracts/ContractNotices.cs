/*
 * Sends board pop-ups from the server and shows them on receivers. The sender packs a notice kind,
 * the target player IDs, a few contract fields and a text, and routes the packet either to one
 * peer or to everyone. Each receiver checks whether its local player is among the IDs, where an
 * empty list means everyone. It then queues an unlock-style message with an icon and, for
 * completions, a sound. Progress notices are not shown at once: they are stored per contract ID in
 * PendingProgress, which FlushProgress drains at most once per ProgressFlushSeconds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Contracts
{
    internal static class ContractNotices
    {
        internal const string NoticeRpc = "LC_ContractNotice"; // server -> player: board popup

        // Progress from every distant delivery arrives at once, only the latest figure has any use,
        // and the limit on messages on screen would otherwise swallow what may follow.
        private const float ProgressFlushSeconds = 1.5f;
        private static readonly Dictionary<int, string> PendingProgress = new Dictionary<int, string>();
        private static float _nextFlush;

        /// <summary>
        /// The field order is the order RPC_Notice reads. A null contract writes ID 0 and empty
        /// fields. A null player list writes zero IDs, which receivers take as addressed to
        /// everyone.
        /// </summary>
        internal static void Send(NoticeKind kind, IEnumerable<long> players, ActiveContract contract, string text)
        {
            if (ZRoutedRpc.instance == null) return;
            List<long> ids = players != null ? players.ToList() : new List<long>();
            ZPackage pkg = new ZPackage();
            pkg.Write((int)kind);
            pkg.Write(ids.Count);
            foreach (long id in ids) pkg.Write(id);
            pkg.Write(contract != null ? contract.Id : 0);
            pkg.Write(contract != null ? contract.Contract.Title ?? "" : "");
            pkg.Write(contract != null ? contract.Contract.Kind ?? "" : "");
            pkg.Write(contract != null ? contract.Contract.Targets?.FirstOrDefault() ?? "" : "");
            pkg.Write(text ?? "");
            // One recipient goes to its peer alone; everything else goes to all and is filtered by
            // player ID on the receiving side.
            long peer = ids.Count == 1 ? PeerOf(ids[0]) : 0;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, NoticeRpc, pkg);
        }

        // Player ID -> that player's peer, as seen by the server. In single player that is the host's
        // own peer, which lives only in ZRoutedRpc: ZNet has no ZNetPeer for it.
        private static long PeerOf(long playerId)
        {
            if (ZNet.instance == null || ZDOMan.instance == null) return 0;
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null &&
                Player.m_localPlayer.GetPlayerID() == playerId) return ZRoutedRpc.instance.m_id;
            // Other players are matched by the player ID stored on each peer's character ZDO. A
            // peer whose character ZDO is not loaded here is skipped.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null && zdo.GetLong(ZDOVars.s_playerID, 0L) == playerId) return peer.m_uid;
            }
            return 0;
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(NoticeRpc, RPC_Notice);
        }

        private static void RPC_Notice(long sender, ZPackage pkg)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;
            NoticeKind kind = (NoticeKind)pkg.ReadInt();
            int n = pkg.ReadInt();
            bool toMe = n == 0;
            // Every ID is read even after a match, so the reader stays aligned for the fields that
            // follow.
            for (int i = 0; i < n; i++) toMe |= pkg.ReadLong() == local.GetPlayerID();
            if (!toMe) return;
            int id = pkg.ReadInt();
            string title = pkg.ReadString();
            string kindName = pkg.ReadString();
            string target = pkg.ReadString();
            string progress = pkg.ReadString();

            // Progress is a running ticker: a popup for it would take a wide strip of the HUD and push
            // out what really matters.
            if (kind == NoticeKind.Progress)
            {
                // Keyed by contract ID, so notices without a contract share key 0.
                PendingProgress[id] = Loc.Render(title) + ": " + Loc.Render(progress);
                return;
            }

            // The icon is looked up from a throwaway Contract holding only the kind and first
            // target, the only two contract fields that were sent.
            Sprite icon = ContractIcons.For(new Contract { Kind = kindName, Targets = new List<string> { target } });
            string header;
            switch (kind)
            {
                case NoticeKind.Completed: header = Loc.T("Контракт выполнен", "Contract completed"); break;
                case NoticeKind.GroupCompleted: header = Loc.T("Групповой контракт выполнен", "Group contract completed"); break;
                case NoticeKind.ChainStep: header = Loc.T("Шаг цепочки выполнен", "Chain step completed"); break;
                case NoticeKind.ChainDone: header = Loc.T("Цепочка пройдена", "Chain completed"); break;
                case NoticeKind.Failed: header = Loc.T("Контракт провален", "Contract failed"); break;
                case NoticeKind.NewWeekly: header = Loc.T("Новый контракт недели", "New weekly contract"); break;
                case NoticeKind.NewRequest: header = Loc.T("Заявка базы на доске", "Base request on the board"); break;
                default: header = Loc.T("Доска контрактов", "Contract board"); break;
            }
            string body = string.IsNullOrEmpty(progress) ? Loc.Render(title) : Loc.Render(title) + "\n" + Loc.Render(progress);

            MessageHud.instance?.QueueUnlockMsg(icon, header, body);
            if (kind == NoticeKind.Completed || kind == NoticeKind.GroupCompleted ||
                kind == NoticeKind.ChainStep || kind == NoticeKind.ChainDone)
                UI.SoundFx.Play("contract");

            // A finished contract has nothing to report any more.
            PendingProgress.Remove(id);
        }

        // Called periodically: one progress line per contract, however many arrived since.
        internal static void FlushProgress()
        {
            // Without a local player, pending lines wait. The gate is set after each flush, so
            // everything queued in the meantime goes out together next time.
            if (PendingProgress.Count == 0 || Time.time < _nextFlush || Player.m_localPlayer == null) return;
            _nextFlush = Time.time + ProgressFlushSeconds;
            // One line per contract: two running on a base at once must not hide behind one message.
            foreach (string line in PendingProgress.Values)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, line);
            PendingProgress.Clear();
        }
    }
}
