/*
 * Runs the client side of the contract board and registers the board's RPCs on both sides. It
 * sends gameplay events, player actions and base request books to the server peer, and it applies
 * the state, reward and hand-back messages the server returns. A hand-in first takes the items out
 * of the local inventory, or moves them into a base's chests, and only then tells the server, as a
 * prefab:count list of what actually left. Rewards and hand-backs that arrive while there is no
 * living local player are queued in the shared Owed list. That list is saved to disk per world and
 * profile, and GiveOwed delivers it later. ClientState and ClientStateRevision are the shared
 * state the board view reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeTra.Caravan;
using ValdeTra.Storage;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValdeTra.Contracts
{
    // Contract board network layer. Server (or single-player host) is authoritative for board state.
    // Clients send events and actions; the server validates, updates the board, checks contract and chain
    // completion, and sends a personal state snapshot back, plus reward snapshots on completion.
    internal static class ContractNet
    {
        /// <summary>
        /// These names must match on every peer. The handlers for EventRpc, ActionRpc and
        /// RequestRpc exist only where ZNet reports a server, so packets sent under those names are
        /// answered only there.
        /// </summary>
        internal const string EventRpc = "LC_ContractEvent";     // server -> server: a gameplay event
        internal const string ActionRpc = "LC_ContractAction";   // client -> server: a player action
        internal const string StateRpc = "LC_ContractState";     // server -> client: board snapshot
        internal const string RewardRpc = "LC_ContractReward";   // server -> client: reward
        internal const string RequestRpc = "LC_RequestContracts"; // client -> server: a base request book
        internal const string HandBackRpc = "LC_ContractHandBack"; // server -> client: items handed back

        // Increments every time ClientState changes, so the board view knows when to redraw.
        internal static int ClientStateRevision { get; private set; }

        /// <summary>
        /// Dereferences ZRoutedRpc.instance and ZNet.instance without checks, so it must run after
        /// both exist. It resets ClientState to an empty board and bumps the revision, so a view
        /// left from an earlier session redraws. Client handlers are registered on every peer and
        /// server handlers only on the server, so a listen host handles both directions.
        /// </summary>
        internal static void RegisterRpcs()
        {
            ClientState = new BoardState();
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

        /// <summary>
        /// True only when the routed RPC layer, the network and a local player all exist.
        /// </summary>
        internal static bool Ready =>
            ZRoutedRpc.instance != null && ZNet.instance != null && Player.m_localPlayer != null;

        // -------------------------------------------------------------- client -> server

        internal static void SendEvent(GameEvent e)
        {
            // Events are dropped silently before networking exists or while the pack or its
            // contracts are switched off in config.
            if (ZRoutedRpc.instance == null || !PackConfig.Enabled.Value ||
                !PackConfig.ContractsEnabled.Value) return;
            // The body is whatever GameEvent.Write produces, routed to the server peer, which on a
            // host is the local peer itself.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), EventRpc, e.Write());
        }

        internal static void SendAction(BoardAction action, int id = 0, string text = "")
        {
            Player p = Player.m_localPlayer;
            if (ZRoutedRpc.instance == null || p == null) return;
            // A dead player cannot claim a contract.
            if (action == BoardAction.Claim && p.IsDead()) return;
            // The field order here (action, player ID, name, id, text) is the wire layout the
            // server reads back, so both sides must change together. A null text is sent as an
            // empty one.
            ZPackage pkg = new ZPackage();
            pkg.Write((int)action);
            pkg.Write(p.GetPlayerID());
            pkg.Write(p.GetPlayerName());
            pkg.Write(id);
            pkg.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), ActionRpc, pkg);
        }

        // How much of a contract the carried items can cover right now: what is still owed, but never
        // more than the player carries. Counted by item prefab across stacks.
        internal static int HandInCount(ActiveContract c)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return 0;
            // Worked: with Amount 50 and Progress 45, 5 is owed; carrying 12 matching items gives
            // 5, and carrying 3 gives 3. A Progress above Amount clamps to 0.
            int stillOwed = Mathf.Max(0, c.Contract.Amount - c.Progress);
            // Any item whose drop prefab name is among the targets counts, so stacks of several
            // target prefabs add into one total.
            int carried = p.GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab != null && c.Contract.Targets.Contains(i.m_dropPrefab.name))
                .Sum(i => i.m_stack);
            return Mathf.Min(stillOwed, carried);
        }

        // Removes the contribution from the carried items and reports it to the server.
        internal static void HandIn(ActiveContract c)
        {
            Player p = Player.m_localPlayer;
            // HandInCount already caps the amount at what is owed and what is carried. A zero
            // result, or no player, sends nothing.
            int amount = HandInCount(c);
            if (p == null || amount <= 0) return;
            Inventory inv = p.GetInventory();
            List<string> taken = new List<string>();
            foreach (string prefab in c.Contract.Targets)
            {
                // Finds any stack of this prefab only to learn its shared item name, because
                // CountItems and RemoveItem are called with that name rather than with the prefab.
                ItemDrop.ItemData any = inv.GetAllItems().FirstOrDefault(i =>
                    i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
                if (any == null || amount <= 0) continue;
                string item = any.m_shared.m_name;
                // Takes from each target in turn until the total is spent. Worked: with amount 5
                // and two targets holding 3 and 10, the first gives 3 and the second gives 2.
                int n = Mathf.Min(amount, inv.CountItems(item));
                if (n <= 0) continue;
                inv.RemoveItem(item, n);
                // Each entry is prefab:count, later joined with ';'. The items have already left
                // the inventory by the time the server reads the list.
                taken.Add(prefab + ":" + n);
                amount -= n;
            }
            if (taken.Count > 0) SendAction(BoardAction.HandIn, c.Id, string.Join(";", taken));
        }

        // Moves the contribution from the inventory into the containers of the base the contract belongs
        // to. The list of items that went in is handed to the server as a text.
        internal static void HandInToBase(ActiveContract c)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Without a matching base table nothing moves, and the player is sent to the base
            // instead.
            StorageTable table = TableFor(c, p.transform.position);
            if (table == null)
            {
                p.Message(MessageHud.MessageType.Center, Loc.T(
                    "Подойдите к базе, которая просит ресурсы", "Go to the base that asked for the resources"));
                return;
            }
            // Only chests around the table are used, and only if each has a valid network view, is
            // not open, is not marked in use, is not locked, and has loaded contents that match
            // the ZDO's latest data revision.
            List<Container> containers = StorageScanner.FindBaseContainers(table.transform.position, table.Radius)
                .Where(ch => ch.m_nview != null && ch.m_nview.IsValid() && !ch.IsInUse() &&
                             !ZdoChests.InUse(ch.m_nview.GetZDO()) && !StorageLocks.IsLocked(ch) && Fresh(ch))
                .ToList();
            Inventory mine = p.GetInventory();
            int amount = HandInCount(c);
            List<string> taken = new List<string>();
            foreach (string prefab in c.Contract.Targets)
            {
                // The item name and maximum stack come from the ObjectDB prefab, not from the
                // carried stacks. A target prefab that has no ItemDrop is skipped.
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (drop == null || amount <= 0) continue;
                string item = drop.m_itemData.m_shared.m_name;
                int stackSize = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                // need is capped both by what the contract still takes across all targets (amount)
                // and by how many of this item the player carries.
                int need = Mathf.Min(amount, mine.CountItems(item));
                int placed = 0;
                foreach (Container ch in containers)
                {
                    Inventory inv = ch.GetInventory();
                    while (placed < need)
                    {
                        // Adds fresh copies of at most one stack each and moves to the next chest
                        // when one is full. Worked: need 120 with a stack size of 50 tries 50, 50,
                        // then 20.
                        int n = Mathf.Min(need - placed, stackSize);
                        ItemDrop.ItemData copy = NewItem(drop, itemPrefab, n);
                        if (!inv.CanAddItem(copy)) break;
                        if (!ch.m_nview.IsOwner())
                        {
                            // Another client may own the chest: make sure it is not in use, not locked
                            // and still current before taking it over.
                            if (ZdoChests.InUse(ch.m_nview.GetZDO()) || StorageLocks.IsLocked(ch) || !Fresh(ch)) break;
                            // Ownership is claimed only after CanAddItem succeeds, so a chest that
                            // is already full stays with its owner.
                            ch.m_nview.ClaimOwnership();
                        }
                        bool whole = inv.AddItem(copy);
                        // After a partial add, the code treats copy.m_stack as the part left over,
                        // so placed grows by n minus that remainder, clamped to 0..n. A partial
                        // add also ends the use of this chest.
                        placed += whole ? n : (n - Mathf.Clamp(copy.m_stack, 0, n));
                        if (!whole) break;
                    }
                    if (placed >= need) break;
                }
                if (placed > 0)
                {
                    // Removes from the player only the count that actually went into chests, so
                    // when the base runs out of room the rest stays carried.
                    mine.RemoveItem(item, placed);
                    taken.Add(prefab + ":" + placed);
                    amount -= placed;
                }
            }
            // When no target was placed, nothing was removed from the inventory and no action is
            // sent.
            if (taken.Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, Loc.T("В сундуках базы нет места", "There is no room in the base chests"));
                return;
            }
            // '!' tells the server not to take anything from its own inventory: the items are gone already.
            SendAction(BoardAction.HandIn, c.Id, "!" + string.Join(";", taken));
        }

        /// <summary>
        /// Reloads the chest from its ZDO and checks that the loaded revision equals the ZDO's data
        /// revision. A load that throws counts as stale, so that chest is left out.
        /// </summary>
        private static bool Fresh(Container chest)
        {
            try { chest.Load(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Contracts: could not reload a base chest: " + e.Message);
                return false;
            }
            return chest.m_lastRevision == chest.m_nview.GetZDO().DataRevision;
        }

        // The base the contract was posted for: its table by key (the source names it), otherwise the
        // nearest one whose radius holds the given point.
        private static StorageTable TableFor(ActiveContract c, Vector3 near)
        {
            // A source starting with a table's key followed by '#' picks that table. Worked:
            // source "north#3" picks the table keyed "north". A null source, or one that matches
            // no key, falls through to the closest loaded table whose radius covers the point. The
            // result is null when no table qualifies.
            string source = c.Contract.Source ?? "";
            List<StorageTable> tables = StorageTable.Loaded.Where(t => t != null && t.IsValid).ToList();
            return tables.FirstOrDefault(t => source.StartsWith(t.Key + "#"))
                ?? tables.Where(t => Vector3.Distance(t.transform.position, near) <= t.Radius)
                    .OrderBy(t => Vector3.Distance(t.transform.position, near)).FirstOrDefault();
        }

        /// <summary>
        /// Amounts of zero or less are ignored. Delivery goes through GiveOrKeep, so a missing or
        /// dead player gets the items queued. The message is shown only when a player object
        /// exists.
        /// </summary>
        private static void RPC_HandBack(long sender, string prefab, int amount)
        {
            Player p = Player.m_localPlayer;
            if (amount <= 0) return;
            GiveOrKeep(prefab, amount); // kept until the next login when the player is absent
            if (p == null) return;
            p.Message(MessageHud.MessageType.Center, Loc.T(
                "Возвращено: " + ItemNames.Get(prefab) + " ×" + amount,
                "Handed back: " + ItemNames.Get(prefab) + " ×" + amount));
        }

        // ------------------------------------------- base request books (client -> server)

        // A base request book was opened (or changed): send its lines to the server.
        internal static void SendRequestOpened(string source, string title, string author,
            List<(string prefab, int amount)> lines)
        {
            if (ZRoutedRpc.instance == null || !PackConfig.ContractsEnabled.Value) return;
            ZPackage pkg = new ZPackage();
            // The leading bool tells the server which layout follows. true means source, title,
            // author, a count, then that many prefab/amount pairs. SendRequestClosed writes false
            // and the source only.
            pkg.Write(true);
            pkg.Write(source);
            pkg.Write(title ?? "");
            pkg.Write(author ?? "");
            pkg.Write(lines.Count);
            foreach ((string prefab, int amount) in lines)
            {
                pkg.Write(prefab);
                pkg.Write(amount);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RequestRpc, pkg);
        }

        internal static void SendRequestClosed(string source)
        {
            // Unlike opening, closing is sent regardless of the contracts switch.
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(false);
            pkg.Write(source);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RequestRpc, pkg);
        }

        // -------------------------------------------------------------- server -> client

        private static void RPC_State(long sender, ZPackage pkg)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return; // no board UI headless
            // The shared board arrives as one byte array, and ReadOwn then reads this player's
            // personal part from the rest of the packet. The whole state is replaced, never
            // merged, and the revision bump makes the view redraw.
            BoardState state = BoardState.Deserialize(pkg.ReadByteArray());
            state.ReadOwn(pkg);
            ClientState = state;
            ClientStateRevision++;
        }

        private static void RPC_Reward(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            // Layout: title, coin count, item count, then that many prefab/amount pairs. All of it
            // must be read in this order.
            string title = pkg.ReadString();
            int coins = pkg.ReadInt();
            int n = pkg.ReadInt();
            if (p == null || p.IsDead())
            {
                // No living player to receive it: keep the reward until they log in.
                if (coins > 0) GiveOrKeep("Coins", coins);
                // The pairs are still read in order even though nothing is shown. GiveOrKeep,
                // finding no living player, queues each one.
                for (int i = 0; i < n; i++) GiveOrKeep(pkg.ReadString(), pkg.ReadInt());
                return;
            }
            List<string> parts = new List<string>();
            // Only items that Give accepted appear in the message. Give returns false only for an
            // unknown prefab.
            if (coins > 0 && Give(p, "Coins", coins)) parts.Add(Loc.T("монеты ×" + coins, "coins ×" + coins));
            for (int i = 0; i < n; i++)
            {
                string prefab = pkg.ReadString();
                int amount = pkg.ReadInt();
                if (Give(p, prefab, amount)) parts.Add(ItemNames.Get(prefab) + " ×" + amount);
            }
            p.Message(MessageHud.MessageType.Center,
                Loc.T("Награда: ", "Reward: ") + Loc.Render(title) + "\n" + string.Join(", ", parts));
        }

        // -------------------------------------------------- anything earned while not on the screen

        // Rewards that arrive while the player is absent or dead are kept on disk per world and profile.
        private static string OwedPath(long world, long playerId) =>
            DataFiles.PathOf("owed/" + world + "_" + playerId + ".txt");

        /// <summary>
        /// Each line holds prefab, amount and magic separated by tabs. Lines with another field
        /// count, unparsable numbers or an amount of zero or less are skipped. The pair is marked
        /// loaded before the file is read, so a failed read is not retried this session.
        /// </summary>
        private static void LoadOwed(long world, long playerId)
        {
            // once per pair of world and profile identity per session
            if (playerId == 0 || !OwedLoaded.Add((world, playerId))) return;
            string path = OwedPath(world, playerId);
            try
            {
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] p = line.Split('\t');
                    if (p.Length == 3 && int.TryParse(p[1], out int a) && int.TryParse(p[2], out int m) && a > 0)
                        Owed.Add((p[0], a, m, world, playerId));
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Contract board: could not read " + path + ": " + e.Message); }
        }

        /// <summary>
        /// Rewrites the whole file from the in-memory entries of this world and profile, and
        /// deletes the file once none remain. Disk matches memory only because every queued add and
        /// every delivery removal is followed by this save.
        /// </summary>
        private static void SaveOwed(long world, long playerId)
        {
            if (playerId == 0) return; // not tied to a profile yet: keep in memory only
            string path = OwedPath(world, playerId);
            try
            {
                List<string> all = Owed.Where(o => o.world == world && o.player == playerId)
                    .Select(o => o.prefab + "\t" + o.amount + "\t" + o.magic).ToList();
                if (all.Count == 0) { if (File.Exists(path)) File.Delete(path); }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllLines(path, all);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Contract board: could not save what is owed to " + path + ": " + e.Message); }
        }

        /// <summary>
        /// 0 when no world is loaded.
        /// </summary>
        private static long CurrentWorld => ZNet.World != null ? ZNet.World.m_uid : 0L;

        /// <summary>
        /// 0 when no game or profile is available. LoadOwed, SaveOwed and GiveOwed treat 0 as not
        /// yet tied to a profile and keep such entries in memory only.
        /// </summary>
        private static long CurrentProfileId
        {
            get
            {
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                return profile != null ? profile.GetPlayerID() : 0L;
            }
        }

        /// <summary>
        /// With no living local player, the item is appended to Owed under the current world and
        /// profile. Loading first matters: SaveOwed rewrites the file from memory, so entries that
        /// were still only on disk would otherwise be lost.
        /// </summary>
        internal static void GiveOrKeep(string prefab, int amount, int magic = -1)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead())
            {
                long world = CurrentWorld;
                long pid = CurrentProfileId;
                LoadOwed(world, pid);
                Owed.Add((prefab, amount, magic, world, pid));
                SaveOwed(world, pid);
                return;
            }
            GiveNow(p, prefab, amount, magic);
        }

        // -1: a normal item; otherwise an enchanted one with that effect.
        private static void GiveNow(Player player, string prefab, int amount, int magic)
        {
            // Any negative magic value, not just -1, goes to the plain Give path.
            if (magic >= 0) { CaravanNet.GiveEnchantedTo(player, prefab, amount, magic); return; }
            Give(player, prefab, amount);
        }

        /// <summary>
        /// Entries for this world and profile are taken out and the file is saved before anything
        /// is handed over, so a second call does not deliver them again. Entries for other worlds
        /// or profiles stay in memory and on disk.
        /// </summary>
        internal static void GiveOwed()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || ZNet.instance == null) return;
            long world = CurrentWorld;
            long pid = CurrentProfileId;
            if (pid == 0) return; // profile not available yet, keep in memory and try again at the next log on
            LoadOwed(world, pid);
            if (Owed.Count == 0) return;
            List<(string prefab, int amount, int magic, long world, long player)> mine =
                Owed.Where(o => o.world == world && o.player == pid).ToList();
            if (mine.Count == 0) return;
            Owed.RemoveAll(o => o.world == world && o.player == pid);
            SaveOwed(world, pid);
            foreach ((string prefab, int amount, int magic, _, _) in mine)
                GiveNow(p, prefab, amount, magic);
            p.Message(MessageHud.MessageType.Center, Loc.T("Получено то, что причиталось", "You received what you were owed"));
        }

        // -------------------------------------------------------------- shared helpers

        // One copy per stack: AddItem neither copies nor clamps a stack, so a copy reused would
        // arrive changed.
        internal static ItemDrop.ItemData NewItem(ItemDrop drop, GameObject itemPrefab, int stack)
        {
            // Starts from a clone of the prefab's template item, sets the requested stack, resets
            // durability to maximum and stamps the current world level.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = itemPrefab;
            data.m_stack = stack;
            data.m_durability = data.GetMaxDurability();
            data.m_worldLevel = (byte)Game.m_worldLevel;
            return data;
        }

        internal static bool Give(Player player, string prefab, int amount)
        {
            // An unknown prefab is logged and returns false. Otherwise the result is true, even
            // when some or all of the items fell to the ground.
            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            if (itemPrefab == null) { Plugin.Log.LogWarning("Reward: no item " + prefab); return false; }
            ItemDrop drop = itemPrefab.GetComponent<ItemDrop>();
            // Added in stacks of at most the maximum size; what does not fit is dropped at the player's feet.
            int stackSize = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            Inventory inv = player.GetInventory();
            int remaining = amount;
            while (remaining > 0)
            {
                // Worked: amount 130 with a maximum stack of 50 makes stacks of 50, 50 and 30.
                int n = Mathf.Min(remaining, stackSize);
                remaining -= n;
                ItemDrop.ItemData data = NewItem(drop, itemPrefab, n);
                // A stack that cannot be added, or is only partly added, has its leftover m_stack
                // dropped just above the player's position.
                if (!inv.CanAddItem(data) || !inv.AddItem(data))
                    if (data.m_stack > 0) ItemDrop.DropItem(data, data.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
            }
            return true;
        }

        // What is owed, read from disk at first need: closing the game or travel between worlds does not escape it.
        private static readonly List<(string prefab, int amount, int magic, long world, long player)> Owed =
            new List<(string, int, int, long, long)>();
        // World and profile identities already read from disk, per session.
        private static readonly HashSet<(long world, long player)> OwedLoaded =
            new HashSet<(long world, long player)>();

        /// <summary>
        /// The last snapshot received by RPC_State. It starts empty and is reset on registration,
        /// and ClientStateRevision changes with every replacement.
        /// </summary>
        internal static BoardState ClientState { get; private set; } = new BoardState();
    }
}
