/*
 * Carries the contract board between client and server over the game's routed RPCs. Each
 * client-to-server message (game events, board actions, hand-ins, request-table open and close) is
 * packed into a ZPackage and sent to the server peer. Messages coming back either replace the
 * client's copy of the board and bump a revision counter, or hand items to the local player. Items
 * that cannot be given yet are queued with the world and profile ids, and GiveOwed hands them out
 * later. Notices carry their recipient ids inside the payload, and progress notices are buffered
 * and flushed at intervals. RegisterRpcs dereferences both ZRoutedRpc.instance and ZNet.instance,
 * so it must run after both exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Contracts
{
    /// <summary>RPC plumbing for contracts. The server owns the board (Hugin's control); clients
    /// send actions and receive a serialized copy of their state.</summary>
    internal static class ContractNet
    {
        /// <summary>
        /// Sender and receiver look these names up by exact string, so each constant must match on
        /// both sides of the connection.
        /// </summary>
        internal const string EventRpc = "LC_ContractEvent";      // game event reported to the server
        internal const string ActionRpc = "LC_ContractAction";    // accept / decline / cancel / hand in
        internal const string StateRpc = "LC_ContractState";      // server -> client: board state
        internal const string RewardRpc = "LC_ContractReward";    // server -> client: rewards to hand out
        internal const string RequestRpc = "LC_RequestContracts"; // client -> server: requests from an opened request table
        internal const string HandBackRpc = "LC_ContractHandBack"; // server -> the abandoner: hand the materials back

        /// <summary>
        /// Resets the client board and registers the client handlers on every peer. The server
        /// handlers are added only when this peer is the server, so a hosting player registers both
        /// sets.
        /// </summary>
        internal static void RegisterRpcs()
        {
            // A fresh peer starts with an empty board. Old RPCs from a previous peer are simply
            // ignored because their ZRoutedRpc delegates are no longer registered here.
            ClientState = new BoardState();
            // The board is replaced even though it is empty, so the revision is bumped to let
            // anything comparing revisions see the change.
            ClientStateRevision++;
            var rpc = ZRoutedRpc.instance;
            rpc.Register<ZPackage>(StateRpc, RPC_State);
            rpc.Register<ZPackage>(RewardRpc, RPC_Reward);
            rpc.Register<string, int>(HandBackRpc, RPC_HandBack);
            ContractNotices.Register();
            if (ZNet.instance.IsServer())
            {
                rpc.Register<ZPackage>(EventRpc, ContractServer.RPC_Event);
                rpc.Register<ZPackage>(ActionRpc, ContractServer.RPC_Action);
                rpc.Register<ZPackage>(RequestRpc, ContractServer.RPC_Request);
            }
        }

        /// <summary>Cheap queued-RPC guard for startup timing.</summary>
        internal static bool Ready => ZRoutedRpc.instance != null && ZNet.instance != null &&
            Player.m_localPlayer != null;

        // ---------------------------------------------------------------- client -> server

        internal static void SendEvent(GameEvent e)
        {
            // Events are dropped rather than queued when there is no RPC instance, or when the mod
            // or contracts are switched off.
            if (ZRoutedRpc.instance == null || !PackConfig.Enabled.Value || !PackConfig.ContractsEnabled.Value) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), EventRpc, e.Write());
        }

        /// <summary>
        /// Package layout is action, player id, player name, contract id, text, and the server must
        /// read the fields in that order. The defaults cover actions that need no id or text, and a
        /// null text is sent as "".
        /// </summary>
        internal static void SendAction(BoardAction action, int id = 0, string text = "")
        {
            var player = Player.m_localPlayer;
            if (ZRoutedRpc.instance == null || player == null) return;
            var pkg = new ZPackage();
            pkg.Write((int)action);
            pkg.Write(player.GetPlayerID());
            pkg.Write(player.GetPlayerName());
            pkg.Write(id);
            pkg.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), ActionRpc, pkg);
        }

        // ---------------------------------------------------------------- the hand-in itself
        // Handed-over materials really leave the player's inventory before they are reported
        // to the server.

        internal static int HandInCount(ActiveContract c)
        {
            var player = Player.m_localPlayer;
            if (player == null) return 0;
            // Clamped at 0, so a contract already at or past its amount hands in nothing. Example:
            // Amount 50, Progress 30 and 12 matching items gives min(20, 12) = 12.
            int need = Mathf.Max(0, c.Contract.Amount - c.Progress);
            // Sums every stack whose drop prefab name is one of the contract's targets. Items
            // without a drop prefab are not counted.
            int have = player.GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab != null && c.Contract.Targets.Contains(i.m_dropPrefab.name)).Sum(i => i.m_stack);
            return Mathf.Min(need, have);
        }

        /// <summary>Removes the materials from the player's inventory and reports them to the
        /// server, which trusts only the net.</summary>
        internal static void HandIn(ActiveContract c)
        {
            var player = Player.m_localPlayer;
            // HandInCount already returns 0 without a player, so the early return below covers
            // both the missing player and nothing to give.
            int amount = HandInCount(c);
            if (player == null || amount <= 0) return;
            var inv = player.GetInventory();
            var report = new List<string>();
            // Targets are taken in list order until the amount is spent. Example: amount 20 with 8
            // of A and 15 of B removes 8 A and 12 B, and reports "A:8;B:12".
            foreach (string prefab in c.Contract.Targets)
            {
                // Only the first matching item is used, and only to learn its shared name.
                // Counting and removal then go by that name across all stacks.
                var item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
                if (item == null || amount <= 0) continue;
                string name = item.m_shared.m_name;
                int taken = Mathf.Min(amount, inv.CountItems(name));
                if (taken <= 0) continue;
                inv.RemoveItem(name, taken);
                report.Add(prefab + ":" + taken);
                amount -= taken;
            }
            // The server is only told about materials that actually left the inventory, and
            // nothing is sent when none did.
            if (report.Count > 0) SendAction(BoardAction.HandIn, c.Id, string.Join(";", report));
        }

        /// <summary>The base's Storage Table if it is within reach of this contract — its own
        /// one when the contract came from it, otherwise the closest; null when there is
        /// none. Checked on the client too, so the failure is shown before the trip.</summary>
        private static ValdeTra.Storage.StorageTable TableFor(ActiveContract c, Vector3 near)
        {
            // A null Source becomes "", which matches no key + "#" prefix, so only the distance
            // fallback can apply. The prefix branch returns the contract's own table with no
            // distance check. Only the fallback requires the position to lie within a table's
            // Radius, and it picks the closest such table.
            string source = c.Contract.Source ?? "";
            var tables = ValdeTra.Storage.StorageTable.Loaded.Where(t => t != null && t.IsValid).ToList();
            return tables.FirstOrDefault(t => source.StartsWith(t.Key + "#"))
                ?? tables.Where(t => Vector3.Distance(t.transform.position, near) <= t.Radius)
                    .OrderBy(t => Vector3.Distance(t.transform.position, near)).FirstOrDefault();
        }

        /// <summary>Gives back materials the server returned to this player, or keeps them for
        /// later when the player is not in the world.</summary>
        private static void RPC_HandBack(long sender, string prefab, int amount)
        {
            var player = Player.m_localPlayer;
            // Packets from any peer other than the server are ignored, and so are non-positive
            // amounts.
            if (!FromServer(sender) || amount <= 0) return;
            // GiveOrKeep, not Player.m_localPlayer: when this RPC runs on a fresh connection the
            // game can exist before the player has even been instantiated.
            GiveOrKeep(prefab, amount);
            // The items may already be queued in Owed, so the banner is skipped when no player
            // exists.
            if (player == null) return;
            player.Message(MessageHud.MessageType.Center,
                Loc.T($"Возвращено: {ValdeTra.Storage.ItemNames.Get(prefab)} ×{amount}",
                      $"Handed back: {ValdeTra.Storage.ItemNames.Get(prefab)} ×{amount}"));
        }

        /// <summary>Tells the server that a base's request catalog was opened with these lines.</summary>
        internal static void SendRequestOpened(string source, string title, string author, List<(string Prefab, int Amount)> lines)
        {
            // The leading bool tells the server this is an open message. SendRequestClosed writes
            // false and the source only. The close is not gated on ContractsEnabled, so it still
            // goes out after the option is turned off.
            if (ZRoutedRpc.instance == null || !PackConfig.ContractsEnabled.Value) return;
            var pkg = new ZPackage();
            pkg.Write(true);
            pkg.Write(source);
            pkg.Write(title ?? "");
            pkg.Write(author ?? "");
            pkg.Write(lines.Count);
            foreach (var (p, n) in lines) { pkg.Write(p); pkg.Write(n); }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RequestRpc, pkg);
        }

        internal static void SendRequestClosed(string source)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(false);
            pkg.Write(source);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RequestRpc, pkg);
        }

        /// <summary>
        /// Moves the materials into idle containers around the base's table first. Afterwards it
        /// removes from the player only what actually landed in a chest.
        /// </summary>
        internal static void HandInToBase(ActiveContract c)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var table = TableFor(c, player.transform.position);
            if (table == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("Подойдите к базе, которая просит ресурсы", "Go to the base that asked for the resources"));
                return;
            }

            // Containers currently in use are skipped, so an open chest is never written to.
            var containers = ValdeTra.Storage.StorageScanner.FindBaseContainers(table.transform.position, table.Radius).Where(ch => !ch.IsInUse()).ToList();
            var inv = player.GetInventory();
            // One budget is shared across all targets, as in HandIn.
            int amount = HandInCount(c);
            var report = new List<string>();
            foreach (string prefab in c.Contract.Targets)
            {
                // The prefab is looked up in ObjectDB rather than taken from the player's stack.
                // Unknown prefabs, or prefabs without an ItemDrop, are skipped.
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
                var drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (drop == null || amount <= 0) continue;
                string name = drop.m_itemData.m_shared.m_name;
                // A floor of 1 keeps the inner loop advancing even when a stack size of 0 is
                // configured.
                int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                int limit = Mathf.Min(amount, inv.CountItems(name));
                int moved = 0;
                foreach (var chest in containers)
                {
                    var target = chest.GetInventory();
                    // Adds at most one full stack per pass until the limit is reached or the chest
                    // refuses. Example: limit 120 with maxStack 50 adds 50, 50, then 20.
                    while (moved < limit)
                    {
                        int want = Mathf.Min(limit - moved, maxStack);
                        var one = NewItem(drop, itemPrefab, want);
                        if (!target.CanAddItem(one)) break;
                        // Ownership of the chest's net view is taken before its inventory is
                        // changed, when this peer does not already own it.
                        if (!chest.m_nview.IsOwner()) chest.m_nview.ClaimOwnership();
                        bool added = target.AddItem(one);
                        // On a failed add, only the part that went in is counted: want minus the
                        // leftover stack, clamped to the range 0..want. Example: want 50 with 14
                        // left over counts 36.
                        moved += added ? want : want - Mathf.Clamp(one.m_stack, 0, want);
                        if (!added) break;
                    }
                    // The next chest is tried only while this target still has units left to move.
                    if (moved >= limit) break;
                }
                if (moved > 0)
                {
                    // Removal comes after the move and takes exactly the moved count, by shared
                    // name.
                    inv.RemoveItem(name, moved);
                    report.Add(prefab + ":" + moved);
                    amount -= moved;
                }
            }
            // An empty report covers both a lack of chest space and a lack of materials, and in
            // either case the server is not contacted.
            if (report.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("В сундуках базы нет места", "There is no room in the base chests"));
                return;
            }
            // The leading "!" marks the report as a delivery into base chests, unlike the plain
            // report sent from HandIn.
            SendAction(BoardAction.HandIn, c.Id, "!" + string.Join(";", report));
        }

        /// <summary>True when a routed RPC came from the server peer.</summary>
        private static bool FromServer(long sender)
        {
            // Returns false once the RPC instance is gone, so late packets are rejected.
            return ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();
        }

        private static void RPC_State(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            // The whole client copy is replaced, never merged. The revision bump lets readers
            // notice the new state.
            ClientState = BoardState.Deserialize(pkg.ReadByteArray(), fromServer: false);
            ClientStateRevision++;
        }

        private static void RPC_Reward(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            var player = Player.m_localPlayer;
            // Package layout is title, coin count, line count, then one prefab/amount pair per
            // line. All pairs must be read in both branches below.
            string title = pkg.ReadString();
            int coins = pkg.ReadInt();
            int lines = pkg.ReadInt();
            if (player == null || player.IsDead())
            {
                // A player still loading in, or one who died on the way, gets it on
                // his next login instead of nothing at all.
                if (coins > 0) GiveOrKeep("Coins", coins);
                // C# evaluates arguments left to right, so ReadString runs before ReadInt and the
                // pairs stay aligned.
                for (int i = 0; i < lines; i++) GiveOrKeep(pkg.ReadString(), pkg.ReadInt());
                return;
            }
            var gotten = new List<string>();
            // Give returns false only for an unknown prefab, and in that case the line is left out
            // of the banner.
            if (coins > 0 && Give(player, "Coins", coins)) gotten.Add(Loc.T($"монеты ×{coins}", $"coins ×{coins}"));
            for (int i = 0; i < lines; i++)
            {
                string prefab = pkg.ReadString();
                int amount = pkg.ReadInt();
                if (Give(player, prefab, amount)) gotten.Add(ValdeTra.Storage.ItemNames.Get(prefab) + " ×" + amount);
            }
            // The banner is shown even when nothing was given, and then it carries only the title.
            player.Message(MessageHud.MessageType.Center, Loc.T("Награда: ", "Reward: ") + Loc.Render(title) + "\n" + string.Join(", ", gotten));
        }

        /// <summary>
        /// Replaced only by RegisterRpcs and RPC_State.
        /// </summary>
        internal static BoardState ClientState { get; private set; } = new BoardState();
        /// <summary>
        /// Incremented on every replacement of ClientState.
        /// </summary>
        internal static int ClientStateRevision { get; private set; }

        /// <summary>
        /// 0 when no world is loaded.
        /// </summary>
        private static long CurrentWorld => ZNet.World == null ? 0L : ZNet.World.m_uid;
        /// <summary>
        /// 0 when there is no game or profile. GiveOwed does nothing while this is 0.
        /// </summary>
        private static long CurrentProfileId => Game.instance != null && Game.instance.GetPlayerProfile() is var p && p != null ? p.GetPlayerID() : 0L;

        /// <summary>Items owed to a player who was dead or not yet in the world. Given on the
        /// next login, in the world and on the profile recorded next to the amount.</summary>
        private static readonly List<(string Prefab, int Amount, int Magic, long World, long ProfileId)> Owed = new List<(string, int, int, long, long)>();

        /// <summary>
        /// A magic value below 0 means a plain item, and 0 or more gives it through the caravan's
        /// enchanting path. A missing or dead player puts the entry in Owed instead.
        /// </summary>
        internal static void GiveOrKeep(string prefab, int amount, int magic = -1)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                // The ids recorded here are the ones GiveOwed later matches against.
                Owed.Add((prefab, amount, magic, CurrentWorld, CurrentProfileId));
                return;
            }
            GiveNow(player, prefab, amount, magic);
        }

        private static void GiveNow(Player player, string prefab, int amount, int magic)
        {
            if (magic >= 0)
            {
                ValdeTra.Caravan.CaravanNet.GiveEnchantedTo(player, prefab, amount, magic);
                return;
            }
            Give(player, prefab, amount);
        }

        /// <summary>
        /// Needs a living player, a ZNet instance and a nonzero profile id. Only entries for the
        /// current world and profile are taken, and all others stay queued.
        /// </summary>
        internal static void GiveOwed()
        {
            Player player = Player.m_localPlayer;
            if (Owed.Count == 0 || player == null || player.IsDead() || ZNet.instance == null) return;
            long world = CurrentWorld;
            long playerId = CurrentProfileId;
            if (playerId == 0) return;
            var mine = Owed.Where(o => o.World == world && o.ProfileId == playerId).ToList();
            if (mine.Count == 0) return;
            // Entries are removed before giving, so each one is handed out once even if its items
            // end up dropped on the ground.
            Owed.RemoveAll(o => o.World == world && o.ProfileId == playerId);
            foreach (var (prefab, amount, magic, _, _) in mine) GiveNow(player, prefab, amount, magic);
            player.Message(MessageHud.MessageType.Center, Loc.T("Получено то, что причиталось", "You received what you were owed"));
        }

        /// <summary>
        /// Splits the amount into stacks of at most maxStack. Example: 130 with maxStack 50 becomes
        /// 50, 50, 30. Returns true whenever the prefab exists, including when items had to be
        /// dropped.
        /// </summary>
        internal static bool Give(Player player, string prefab, int amount)
        {
            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            if (itemPrefab == null)
            {
                Plugin.Log.LogWarning("Reward: no item " + prefab);
                return false;
            }
            ItemDrop drop = itemPrefab.GetComponent<ItemDrop>();
            int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);

            Inventory inv = player.GetInventory();
            int left = amount;
            while (left > 0)
            {
                int stack = Mathf.Min(left, maxStack);
                // The remainder shrinks before the add is attempted, so the loop ends whatever the
                // inventory does.
                left -= stack;
                ItemDrop.ItemData item = NewItem(drop, itemPrefab, stack);
                if (!inv.CanAddItem(item) || !inv.AddItem(item))
                {
                    // Whatever did not fit is dropped one unit above the player instead of being
                    // lost.
                    if (item.m_stack > 0)
                        ItemDrop.DropItem(item, item.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
                }
            }
            return true;
        }

        /// <summary>
        /// Clones the template's item data and sets the prefab, the stack size, full durability and
        /// the current world level.
        /// </summary>
        internal static ItemDrop.ItemData NewItem(ItemDrop drop, GameObject itemPrefab, int stack)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = itemPrefab;
            item.m_stack = stack;
            item.m_durability = item.GetMaxDurability();
            item.m_worldLevel = (byte)Game.m_worldLevel;
            return item;
        }
    }

    /// <summary>What comes in from the server besides the board itself.</summary>
    internal static class ContractNotices
    {
        internal const string NoticeRpc = "LC_ContractNotice";

        /// <summary>
        /// Package layout is kind, recipient count, the ids, contract id, title, contract kind,
        /// first target, text. A null contract writes 0 and empty strings.
        /// </summary>
        internal static void Send(NoticeKind kind, IEnumerable<long> players, ActiveContract contract, string text)
        {
            if (ZRoutedRpc.instance == null) return;
            // the recipients travel with the message so that clients not involved ignore it —
            // with several peers the routed RPC itself cannot pick the recipient.
            var list = players == null ? new List<long>() : players.ToList();
            var pkg = new ZPackage();
            pkg.Write((int)kind);
            pkg.Write(list.Count);
            foreach (long p in list) pkg.Write(p);
            pkg.Write(contract != null ? contract.Id : 0);
            pkg.Write((contract != null ? contract.Contract.Title : null) ?? "");
            pkg.Write((contract != null ? contract.Contract.Kind : null) ?? "");
            pkg.Write((contract != null ? contract.Contract.Targets?.FirstOrDefault() : null) ?? "");
            pkg.Write(text ?? "");
            // A single recipient with a known peer gets a direct RPC. Otherwise the target is 0,
            // the routed RPC's everybody target, and receivers filter by the ids in the payload.
            // An empty list gives a count of 0, which every receiver treats as addressed to
            // itself.
            long peer = list.Count == 1 ? PeerOf(list[0]) : 0;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer != 0 ? peer : 0, NoticeRpc, pkg);
        }

        /// <summary>The network peer a player's character is currently attached to.</summary>
        private static long PeerOf(long playerId)
        {
            // A non-dedicated host's own player maps to its own routed id. Other players are found
            // through each peer's character ZDO, and 0 means not found.
            if (ZNet.instance == null || ZDOMan.instance == null) return 0;
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId)
                return ZRoutedRpc.instance.m_id;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null && zdo.GetLong(ZDOVars.s_playerID, 0) == playerId) return peer.m_uid;
            }
            return 0;
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(NoticeRpc, RPC_Notice);
        }

        private static void RPC_Notice(long sender, ZPackage pkg)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var kind = (NoticeKind)pkg.ReadInt();
            int count = pkg.ReadInt();
            bool mine = count == 0;
            // Every id is read even after a match, which keeps the read position aligned for the
            // fields that follow.
            for (int i = 0; i < count; i++) mine |= pkg.ReadLong() == player.GetPlayerID();
            if (!mine) return;
            int id = pkg.ReadInt();
            string title = pkg.ReadString();
            string kindOfTarget = pkg.ReadString();
            string target = pkg.ReadString();
            string text = pkg.ReadString();

            // Progress banners stack up: each new one takes the place of the last for its
            // contract, and the pending ones are shown together by FlushProgress. Other notices
            // go straight through, and drop the contract's waiting progress banner.
            if (kind == NoticeKind.Progress)
            {
                // Keyed by contract id, so only the latest progress line per contract waits for
                // the flush.
                pending[id] = Loc.Render(title) + ": " + Loc.Render(text);
                return;
            }
            // This throwaway contract exists only so the icon lookup can see the kind and first
            // target.
            var glyph = ContractIcons.For(new Contract { Kind = kindOfTarget, Targets = new List<string> { target } });
            // Kinds without a heading of their own fall back to the generic board heading.
            string heading = kind == NoticeKind.Completed ? Loc.T("Контракт выполнен", "Contract completed")
                : kind == NoticeKind.GroupCompleted ? Loc.T("Групповой контракт выполнен", "Group contract completed")
                : kind == NoticeKind.ChainStep ? Loc.T("Шаг цепочки выполнен", "Chain step completed")
                : kind == NoticeKind.ChainDone ? Loc.T("Цепочка пройдена", "Chain completed")
                : kind == NoticeKind.Failed ? Loc.T("Контракт провален", "Contract failed")
                : kind == NoticeKind.NewWeekly ? Loc.T("Новый контракт недели", "New weekly contract")
                : kind == NoticeKind.NewRequest ? Loc.T("Заявка базы на доске", "Base request on the board")
                : Loc.T("Доска контрактов", "Contract board");
            string body = string.IsNullOrEmpty(text) ? Loc.Render(title) : Loc.Render(title) + "\n" + Loc.Render(text);
            MessageHud.instance?.QueueUnlockMsg(glyph, heading, body);
            // completions get the fanfare
            if (kind == NoticeKind.Completed || kind == NoticeKind.GroupCompleted
                || kind == NoticeKind.ChainStep || kind == NoticeKind.ChainDone)
                ValdeTra.UI.SoundFx.Play("contract");
            // Drops any waiting progress line for this contract, so a stale progress line cannot
            // appear after this notice.
            pending.Remove(id);
        }

        // latest line shown per contract, flushed as one stacked message
        private static readonly Dictionary<int, string> pending = new Dictionary<int, string>();
        /// <summary>
        /// Minimum gap between two progress flushes.
        /// </summary>
        private const float ProgressFlushSeconds = 1.5f;

        private static float nextFlush;

        internal static void FlushProgress()
        {
            // Until the gap has passed, or while no player exists, the lines stay pending and are
            // not lost.
            if (pending.Count == 0 || Time.time < nextFlush || Player.m_localPlayer == null) return;
            nextFlush = Time.time + ProgressFlushSeconds;
            // Each contract's line becomes its own top-left message.
            foreach (string line in pending.Values)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, line);
            pending.Clear();
        }
    }

    /// <summary>Previews the procedural contracts the server could offer for the current
    /// world. The server's own board (and the caravan list) are never touched.</summary>
    internal sealed class ContractsCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name { get { return "lc_contracts"; } }
        public override string Help { get { return Loc.T(
            "Показать пример контрактов: lc_contracts [personal|group|weekly|chains] [количество]",
            "Preview contracts: lc_contracts [personal|group|weekly|chains] [count]"); } }

        internal static void Register()
        {
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new ContractsCommand());
        }

        public override void Run(string[] args)
        {
            var catalog = ContractCatalog.Current;
            if (catalog == null)
            { Print(Loc.T("Каталог не загружен — см. lc_catalog", "Catalog not loaded — see lc_catalog")); return; }
            // Unrecognised words fall through to the personal preview.
            string kind = args.Length > 0 ? args[0].ToLowerInvariant() : "personal";
            // Clamped to 1..20, and 6 when missing or not a number. Example: "group 50" previews
            // 20 and "group 0" previews 1.
            int count = args.Length > 1 && int.TryParse(args[1], out var n) ? Math.Max(1, Math.Min(n, 20)) : 6;
            // A fresh Random is created on every run, so repeated previews differ.
            var gen = ContractGenerator.ForCurrentWorld(new System.Random());
            var tiers = catalog.Tiers.Where(t => gen.UnlockedTiers.Contains(t.Id)).Select(t => t.LocalName);
            Print(Loc.T($"Открытые ступени: {string.Join(", ", tiers)}. Игроков онлайн: {gen.Online}",
                        $"Unlocked tiers: {string.Join(", ", tiers)}. Players online: {gen.Online}"));
            if (kind == "group")
                foreach (var c in gen.GenerateSet(ContractScope.Group, count)) PrintContract(c);
            else if (kind == "weekly")
            {
                var c = gen.GenerateWeekly();
                if (c == null) Print(Loc.T("Нет доступных контрактов недели", "No weekly contract available"));
                else PrintContract(c);
            }
            else if (kind == "chains")
            {
                // Prints every step of every available chain, and the count argument is ignored
                // here and for weekly.
                var chains = gen.AvailableChains();
                if (chains.Count == 0) Print(Loc.T("Нет доступных цепочек", "No chains available"));
                foreach (var chain in chains)
                    for (int i = 0; i < chain.Steps.Count; i++)
                        PrintContract(gen.GenerateChainStep(chain, i));
            }
            else
                foreach (var c in gen.GenerateSet(ContractScope.Personal, count)) PrintContract(c);
        }

        private static void PrintContract(Contract c)
        {
            if (c == null) return;
            string mats = string.Join(", ", c.Materials.Select(m => $"{m.Prefab}×{m.Amount}"));
            // The runestone chance is appended only when the contract has one.
            string runes = c.Runestone != null ? Loc.T(", шанс " + c.Runestone, ", chance of " + c.Runestone) : "";
            Print($"• {Loc.Render(c.Title)}  — {Loc.T(c.Coins + " монет", c.Coins + " coins")}, {mats}{runes}  ({c.TargetId}, {Loc.T("очков", "points")} {c.Points:0.#})");
        }

        private static void Print(string text)
        {
            // Always goes to the log, and to the console too when one exists.
            Console.instance?.Print(text);
            Plugin.Log.LogInfo(text);
        }
    }
}
