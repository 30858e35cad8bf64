/*
 * Carries the storage sorter's traffic between clients and the server over routed RPCs. A Harmony
 * postfix on Game.Start clears the per-world caches and then registers handlers. Every peer
 * registers the receivers for server replies: info, gives, messages, locks, overrides, deltas,
 * changed tables, routed splits and category answers. Only the server also registers the request
 * handlers, which pass work to SorterServer while the pack is enabled. Client helpers pack
 * requests for the server peer, and server helpers pack replies for one peer or for everybody;
 * incoming replies count only when sent by the server peer, and most of them bump Revision. On a
 * client, a prefab's category comes from a shared override first, then from the server's answer,
 * and otherwise from a local guess while the question waits in a queue for AskCategories.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Storage
{
    // Storage sorter: RPC between server and clients (sorters tick only on the server)
    [HarmonyPatch]
    internal static class SorterNet
    {
        /// <summary>
        /// Each name is registered on the receiving side and invoked on the sending side, so a
        /// renamed constant must reach server and clients together or those calls find no handler.
        /// </summary>
        private const string HelloRpc = "LC_SorterHello";
        private const string InfoRpc = "LC_SorterInfo";
        private const string MarkRpc = "LC_SorterMark";
        private const string CategoryRpc = "LC_SorterCategory";
        private const string SortRpc = "LC_SorterSort";
        private const string TakeRpc = "LC_SorterTake";
        private const string ResortRpc = "LC_SorterResort";
        private const string GiveRpc = "LC_SorterGive";
        private const string MsgRpc = "LC_SorterMsg";
        private const string LockRpc = "LC_StoreLock";
        private const string ItemCategoryRpc = "LC_SorterItemCat";
        private const string OverridesRpc = "LC_SorterOverrides";
        private const string CustomRpc = "LC_SorterCustomCat";
        private const string ChangedRpc = "LC_SorterChanged";
        private const string WatchRpc = "LC_SorterWatch";
        private const string RouteRpc = "LC_SorterRoute";
        private const string RoutedRpc = "LC_SorterRouted";
        private const string ConfirmRpc = "LC_SorterConfirm";
        private const string CatsRpc = "LC_SorterItemCats";
        private const string CatsAnswerRpc = "LC_SorterItemCatsAns";
        private const string DeltaRpc = "LC_SorterOverrideDelta";

        /// <summary>
        /// Sent as an int inside the custom category packet; the server handler casts the int back
        /// to this enum as it is.
        /// </summary>
        internal enum CustomOp
        {
            Create = 1,
            Rename,
            Icon,
            Delete
        }

        /// <summary>
        /// Codes travel as an int with MsgRpc and are turned into text by MsgText on the receiver.
        /// Every value after Marked is implicit, so inserting a member shifts all later codes
        /// between peers with different builds.
        /// </summary>
        internal enum Msg
        {
            Ok = 0,
            Marked = 1,
            Unmarked,
            NoAccess,
            TooFar,
            NoTable,
            CategorySet,
            Busy,
            Resorted,
            Cooldown,
            NothingToTake,
            Reserved,
            TooHeavy,
            Failed,
            ItemCategorySet,
            ItemCategoryAuto,
            ItemCategoryFull,
            CustomCreated,
            CustomRenamed,
            CustomIconSet,
            CustomDeleted,
            CustomLimit,
            CustomBadName,
            CustomNameTaken,
            CustomUnknown,
            NoRoom,
            InstanceGone
        }

        /// <summary>
        /// The built-in list the server sent in RPC_Info, or the locally known
        /// StorageCategories.All until that arrives or after the reset at game start.
        /// </summary>
        internal static List<StorageCategory> BuiltIn => _categories ?? StorageCategories.All;

        /// <summary>
        /// Builds a new list on every read, built-ins first and custom categories after them, so a
        /// caller can change the result without touching the shared lists.
        /// </summary>
        internal static List<StorageCategory> Categories
        {
            get
            {
                List<StorageCategory> all = new List<StorageCategory>(BuiltIn);
                all.AddRange(StorageCategories.Custom);
                return all;
            }
        }
        /// <summary>
        /// Counter bumped whenever category data, chest contents or a server message arrives; a
        /// reader compares it with a value it stored earlier to notice a change.
        /// </summary>
        internal static int Revision { get; private set; }

        /// <summary>
        /// Every cache is cleared before anything else, so nothing learned in a previous world
        /// survives; registration is then skipped if the routed RPC layer or ZNet does not exist
        /// yet.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start"), HarmonyPostfix]
        private static void OnGameStart()
        {
            _categories = null;
            ResortReadyAt.Clear();
            ServerCategories.Clear();
            Asked.Clear();
            ToAsk.Clear();
            // Back to -1, the value meaning no rules generation has been seen, so the first
            // generation received resets the answer cache unless it is -1 itself.
            _rulesGeneration = -1;
            StorageLocks.Clear();
            StorageCategories.SetOverrides(null);
            StorageCategories.SetCustom(null);
            // Bumped after the reset so anything holding an older revision reloads from the
            // emptied state.
            Revision++;
            SorterRealtime.Ensure();
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null || ZNet.instance == null)
                return;
            // Receivers for server replies are registered on every peer, the server included;
            // handlers that check IsServer ignore the packet there, because the server's own data
            // decides.
            routed.Register<ZPackage>(InfoRpc, RPC_Info);
            routed.Register<ZPackage>(GiveRpc, RPC_Give);
            routed.Register<int, int>(MsgRpc, RPC_Msg);
            routed.Register<ZPackage>(LockRpc, RPC_Lock);
            routed.Register<ZPackage>(OverridesRpc, RPC_Overrides);
            routed.Register<ZDOID>(ChangedRpc, RPC_Changed);
            // Routed splits go straight to SorterRealtime, and only when the server sent them.
            routed.Register<ZPackage>(RoutedRpc, (sender, pkg) => { if (FromServer(sender)) SorterRealtime.OnRouted(pkg); });
            routed.Register<ZPackage>(CatsAnswerRpc, RPC_ItemCategories);
            routed.Register<ZPackage>(DeltaRpc, RPC_Delta);
            // Everything below is registered only on the server, so clients have no handler for
            // request names.
            if (!ZNet.instance.IsServer())
                return;
            ItemOverrides.Start(ZNet.instance);
            SorterServer.Start();
            // Fields are read in the same order CustomCategory writes them: table, op, id, name,
            // icon.
            routed.Register<ZPackage>(CustomRpc, (peer, pkg) =>
            {
                SorterServer instance = Server();
                if (instance == null)
                    return;
                ZDOID table = pkg.ReadZDOID();
                CustomOp op = (CustomOp)pkg.ReadInt();
                string id = pkg.ReadString();
                string name = pkg.ReadString();
                string icon = pkg.ReadString();
                instance.OnCustomCategory(peer, table, op, id, name, icon);
            });
            // Server() is looked up on every call, so turning PackConfig.Enabled off drops later
            // requests without any reply.
            routed.Register<ZPackage>(RouteRpc, (peer, pkg) => Server()?.OnRoute(peer, pkg));
            routed.Register<ZPackage>(ConfirmRpc, (peer, pkg) => Server()?.OnConfirm(peer, pkg));
            routed.Register<ZPackage>(CatsRpc, (peer, pkg) =>
            {
                if (Server() != null)
                    AnswerItemCategories(peer, pkg);
            });
            routed.Register<ZDOID>(WatchRpc, (peer, id) => Server()?.OnWatch(peer, id));
            routed.Register<ZDOID>(HelloRpc, (peer, id) => Server()?.OnHello(peer, id));
            routed.Register<ZDOID>(MarkRpc, (peer, id) => Server()?.OnMark(peer, id));
            routed.Register<ZDOID, string>(CategoryRpc, (peer, id, category) => Server()?.OnCategory(peer, id, category));
            routed.Register<ZDOID>(SortRpc, (peer, id) => Server()?.OnSortPoke(peer, id));
            routed.Register<ZDOID>(ResortRpc, (peer, id) => Server()?.OnResort(peer, id));
            routed.Register<ZDOID, string, string>(ItemCategoryRpc, (peer, id, prefab, category) => Server()?.OnItemCategory(peer, id, prefab, category));
            // Field order matches what Take writes: table, prefab, amount, free weight, then the
            // optional flag and signature.
            routed.Register<ZPackage>(TakeRpc, (peer, pkg) =>
            {
                SorterServer instance = Server();
                if (instance == null)
                    return;
                ZDOID table = pkg.ReadZDOID();
                string prefab = pkg.ReadString();
                int amount = pkg.ReadInt();
                float freeWeight = pkg.ReadSingle();
                /* Signature attached by newer clients: older clients without it still work */
                ItemSignature signature = pkg.GetPos() < pkg.Size() && pkg.ReadBool() ? ItemSignature.Read(pkg) : null;
                instance.OnTake(peer, table, prefab, amount, freeWeight, signature);
            });
        }

        /// <summary>
        /// Null while the pack is disabled in config, which turns every request handler into a
        /// no-op.
        /// </summary>
        private static SorterServer Server()
        {
            return PackConfig.Enabled.Value ? SorterServer.Instance : null;
        }

        /// <summary>
        /// Needs ZRoutedRpc.instance to exist; each caller checks that before reading it.
        /// </summary>
        private static long ServerPeer => ZRoutedRpc.instance.GetServerPeerID();

        /// <summary>
        /// Used as the gate on incoming replies: only the server peer's packets may change
        /// categories, items, locks or messages here.
        /// </summary>
        private static bool FromServer(long sender)
        {
            return ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();
        }

        internal static void Hello(StorageTable table)
        {
            // Nothing is sent for a missing or invalid table; otherwise its ZDO id goes to the
            // server under HelloRpc.
            if (ZRoutedRpc.instance != null && table != null && table.IsValid)
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, HelloRpc, table.ZdoId);
        }

        /// <summary>Hello without a storage table.</summary>
        internal static void Greet()
        {
            // Same RPC name as Hello, with ZDOID.None in place of a table id.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, HelloRpc, ZDOID.None);
        }

        internal static void Watch(ZDOID table)
        {
            // No validity check on the id: whatever ZDOID the caller gives, ZDOID.None included,
            // is sent.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, WatchRpc, table);
        }

        /* Own category: the request goes to the server, the category list is synced for the whole world */
        internal static void CustomCategory(StorageTable table, CustomOp op, string id, string name = "", string icon = "")
        {
            // Nothing is sent without the RPC layer or a valid table; null id, name or icon go as
            // empty strings, so the server reads the five fields in step.
            if (ZRoutedRpc.instance == null || table == null || !table.IsValid)
                return;
            ZPackage pkg = new ZPackage();
            pkg.Write(table.ZdoId);
            pkg.Write((int)op);
            pkg.Write(id ?? "");
            pkg.Write(name ?? "");
            pkg.Write(icon ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, CustomRpc, pkg);
        }

        /* Menu distributor: the SERVER decides where things go, so the client sends its request and the server answers with the split */
        internal static bool Route(ZPackage pkg)
        {
            // False only when there is no RPC layer; true means the package was sent, not that the
            // server accepted it. The split comes back under RoutedRpc.
            if (ZRoutedRpc.instance == null)
                return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, RouteRpc, pkg);
            return true;
        }

        /// <summary>
        /// Writes the count, then each id as a long; for ids {5, 9} the packet is 2, 5, 9. An empty
        /// collection sends nothing and returns false.
        /// </summary>
        internal static bool Confirm(ICollection<long> ids)
        {
            if (ZRoutedRpc.instance == null || ids.Count == 0)
                return false;
            ZPackage pkg = new ZPackage();
            pkg.Write(ids.Count);
            foreach (long id in ids)
                pkg.Write(id);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, ConfirmRpc, pkg);
            return true;
        }

        /// <summary>
        /// Null until the server's built-in list arrives in RPC_Info, and set back to null at game
        /// start.
        /// </summary>
        private static List<StorageCategory> _categories;
        private static int _rulesGeneration = -1;
        /// <summary>
        /// Per table, the Time.time at which a re-sort becomes possible, set from the wait the
        /// server sent.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> ResortReadyAt = new Dictionary<ZDOID, float>();

        /* What the SERVER decides for a prefab, learned per request. Until the answer arrives the local guess is used */
        private static readonly Dictionary<string, string> ServerCategories = new Dictionary<string, string>();
        /* "Asked once": no answer comes back for a prefab the server does not know, so without this the question
           would be sent every time */
        private static readonly HashSet<string> Asked = new HashSet<string>();
        /// <summary>
        /// Prefabs waiting for the next AskCategories; each enters only when it is first added to
        /// Asked, so once per reset of Asked.
        /// </summary>
        private static readonly List<string> ToAsk = new List<string>();

        /* On the server there are no hints: what the shared config says IS the decision */
        internal static string CategoryOf(string prefab)
        {
            string over = StorageCategories.OverrideOf(prefab);
            // An override naming a category that does not exist is ignored and falls through to
            // the next rule.
            if (over != null && StorageCategories.Exists(over))
                return over;
            if (ZNet.instance == null || ZNet.instance.IsServer())
                return StorageCategories.Of(prefab);
            if (ServerCategories.TryGetValue(prefab, out string decided))
                return decided;
            if (Asked.Add(prefab))
                ToAsk.Add(prefab);
            return StorageCategories.Of(prefab);
        }

        /* Everything asked so far leaves in packets of at most MaxCategoryQuestions names */
        internal static void AskCategories()
        {
            // With no RPC layer the queue is kept and sent on a later call.
            if (ToAsk.Count == 0 || ZRoutedRpc.instance == null)
                return;
            // The queue is split into packets of MaxCategoryQuestions names; 2500 queued names
            // leave as packets of 1000, 1000 and 500.
            for (int start = 0; start < ToAsk.Count; start += MaxCategoryQuestions)
            {
                int n = Mathf.Min(MaxCategoryQuestions, ToAsk.Count - start);
                ZPackage pkg = new ZPackage();
                pkg.Write(n);
                for (int i = start; i < start + n; i++)
                    pkg.Write(ToAsk[i]);
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, CatsRpc, pkg);
            }
            // Cleared only after sending; the names stay in Asked, so they are not queued again
            // until NewRules or RPC_Info clears them.
            ToAsk.Clear();
        }

        /* A name is a prefab id handed over by a client's own packet: how many or how long the names are is not trusted,
           and a request for something that does not exist gets no answer */
        private const int MaxCategoryQuestions = 1000;

        /// <summary>
        /// Answers a client's batch of prefab names to that peer alone, one pair per name that
        /// passes the checks, preceded by the rules generation and the pair count.
        /// </summary>
        private static void AnswerItemCategories(long peer, ZPackage pkg)
        {
            // The claimed count is capped, so a packet claiming 5000 names has only its first 1000
            // read.
            int n = Mathf.Min(pkg.ReadInt(), MaxCategoryQuestions);
            List<(string, string)> answer = new List<(string, string)>();
            for (int i = 0; i < n; i++)
            {
                string prefab = pkg.ReadString();
                // Empty names, names longer than 128 characters and names with no item prefab in
                // ObjectDB are skipped and get no answer.
                if (string.IsNullOrEmpty(prefab) || prefab.Length > 128
                    || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(prefab) == null)
                    continue;
                // BaseOf rather than the override: clients receive overrides separately, and
                // CategoryOf checks them before any server answer.
                answer.Add((prefab, StorageCategories.BaseOf(prefab)));
            }
            ZPackage reply = new ZPackage();
            /* the rules generation goes along: the asker forgets older answers when it changes */
            reply.Write(StorageCategories.Generation);
            reply.Write(answer.Count);
            foreach ((string prefab, string category) in answer)
            {
                reply.Write(prefab);
                reply.Write(category ?? "");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, CatsAnswerRpc, reply);
        }

        /// <summary>
        /// Ignored on the server itself. A changed generation clears the cache before the new
        /// answers are stored; answers for a known prefab overwrite the old value.
        /// </summary>
        private static void RPC_ItemCategories(long sender, ZPackage pkg)
        {
            if (!FromServer(sender) || ZNet.instance == null || ZNet.instance.IsServer())
                return;
            NewRules(pkg.ReadInt());
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string prefab = pkg.ReadString();
                ServerCategories[prefab] = pkg.ReadString();
            }
            Revision++;
        }

        /* The server's rules changed: what it said is forgotten and asked anew */
        private static void NewRules(int generation)
        {
            if (generation == _rulesGeneration)
                return;
            _rulesGeneration = generation;
            ServerCategories.Clear();
            Asked.Clear();
        }

        internal static void Mark(Container chest)
        {
            // Nothing is sent for a chest without a valid net view; the chest is identified by its
            // ZDO uid.
            if (ZRoutedRpc.instance != null && chest != null && chest.m_nview != null && chest.m_nview.IsValid())
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, MarkRpc, chest.m_nview.GetZDO().m_uid);
        }

        internal static void SetCategory(ZDOID chest, string category)
        {
            // A null category is sent as an empty string.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, CategoryRpc, chest, category ?? "");
        }

        internal static void Poke(ZDOID sorter)
        {
            // Sends the sorter's id under SortRpc; only the RPC layer is checked.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, SortRpc, sorter);
        }

        internal static void SetItemCategory(StorageTable table, string prefab, string category)
        {
            // An empty prefab or invalid table sends nothing; a null category goes as an empty
            // string.
            if (ZRoutedRpc.instance != null && table != null && table.IsValid && !string.IsNullOrEmpty(prefab))
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, ItemCategoryRpc, table.ZdoId, prefab, category ?? "");
        }

        internal static void Resort(StorageTable table)
        {
            // Nothing is sent for a missing or invalid table.
            if (ZRoutedRpc.instance != null && table != null && table.IsValid)
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, ResortRpc, table.ZdoId);
        }

        /// <summary>
        /// The amount is capped by carry weight before sending. With max 300 and 250 carried, free
        /// weight is 50; at 4 per item, floor(50 / 4) is 12, so a request for 20 becomes 12. An
        /// unknown prefab or zero weight leaves the amount as asked.
        /// </summary>
        internal static void Take(StorageTable table, string prefab, int amount, ItemSignature signature = null)
        {
            Player player = Player.m_localPlayer;
            if (ZRoutedRpc.instance == null || player == null || table == null || !table.IsValid || amount <= 0)
                return;
            /* free carry weight of the player right now goes along to the server... */
            float freeWeight = Mathf.Max(0f, player.GetMaxCarryWeight() - player.GetInventory().GetTotalWeight());
            /* ...and no more is asked for than the player can carry */
            GameObject prefabObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop item = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
            float stackWeight = item != null ? item.m_itemData.m_shared.m_weight : 0f;
            // A weight of zero or less skips the cap, which also avoids dividing by zero.
            if (stackWeight > 0f)
                amount = Mathf.Min(amount, Mathf.FloorToInt(freeWeight / stackWeight));
            // Reached here only when the cap left nothing; the message is shown locally and
            // nothing goes to the server.
            if (amount <= 0)
            {
                player.Message(MessageHud.MessageType.Center, MsgText(Msg.TooHeavy, 0));
                return;
            }
            // Field order must match the TakeRpc handler's reads.
            ZPackage withWeight = new ZPackage();
            withWeight.Write(table.ZdoId);
            withWeight.Write(prefab);
            withWeight.Write(amount);
            withWeight.Write(freeWeight);
            /* signature of the exact instance wanted, if any */
            withWeight.Write(signature != null);
            signature?.Write(withWeight);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, TakeRpc, withWeight);
        }

        /// <summary>
        /// Seconds left before a re-sort; 0 for an unknown table or a time already past. Ready at
        /// 100 with Time.time 70 gives 30.
        /// </summary>
        internal static float ResortWait(StorageTable table)
        {
            return table != null && ResortReadyAt.TryGetValue(table.ZdoId, out float at)
                ? Mathf.Max(0f, at - Time.time)
                : 0f;
        }

        /// <summary>
        /// Writes table, wait, rules generation, then the built-in list with four strings per
        /// category, the order RPC_Info reads. Overrides and custom categories follow in a second
        /// packet to the same peer.
        /// </summary>
        internal static void SendInfo(long peer, ZDOID table, float resortWait)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(table);
            pkg.Write(resortWait);
            pkg.Write(StorageCategories.Generation);
            List<StorageCategory> cats = StorageCategories.All;
            pkg.Write(cats.Count);
            foreach (StorageCategory c in cats)
            {
                pkg.Write(c.Id ?? "");
                pkg.Write(c.Name ?? "");
                pkg.Write(c.NameEn ?? "");
                pkg.Write(c.Icon ?? "");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, InfoRpc, pkg);
            SendOverrides(peer);
        }

        /// <summary>
        /// The whole override map as prefab and category pairs, then custom categories as id, name
        /// and icon with no English name, the order RPC_Overrides reads.
        /// </summary>
        internal static void SendOverrides(long peer)
        {
            ZPackage pkg = new ZPackage();
            IReadOnlyDictionary<string, string> map = StorageCategories.OverrideMap;
            pkg.Write(map.Count);
            foreach (KeyValuePair<string, string> pair in map)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            List<StorageCategory> custom = StorageCategories.Custom;
            pkg.Write(custom.Count);
            foreach (StorageCategory c in custom)
            {
                pkg.Write(c.Id);
                pkg.Write(c.Name ?? "");
                pkg.Write(c.Icon ?? "");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, OverridesRpc, pkg);
        }

        /* One change goes as a small delta instead of the whole map, broadcast to everybody */
        internal static void SendItemDelta(string prefab, string category)
        {
            // Sent to every peer; RPC_Delta reads kind, prefab, category.
            if (ZRoutedRpc.instance == null)
                return;
            ZPackage pkg = new ZPackage();
            pkg.Write((int)Delta.Item);
            pkg.Write(prefab ?? "");
            pkg.Write(category ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, DeltaRpc, pkg);
        }

        /// <summary>
        /// A null category sends a delete carrying only the id; otherwise name and icon follow the
        /// id.
        /// </summary>
        internal static void SendCustomDelta(string id, StorageCategory category)
        {
            if (ZRoutedRpc.instance == null)
                return;
            ZPackage pkg = new ZPackage();
            pkg.Write(category != null ? (int)Delta.CustomSet : (int)Delta.CustomDelete);
            pkg.Write(id ?? "");
            if (category != null)
            {
                pkg.Write(category.Name ?? "");
                pkg.Write(category.Icon ?? "");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, DeltaRpc, pkg);
        }

        /// <summary>
        /// Values start at 1; RPC_Delta returns on any other value without bumping Revision.
        /// </summary>
        private enum Delta { Item = 1, CustomSet, CustomDelete }

        internal static void SendChanged(long peer, ZDOID table)
        {
            // This and the two senders below do nothing when there is no RPC layer.
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, ChangedRpc, table);
        }

        internal static void SendRouted(long peer, ZPackage pkg)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, RoutedRpc, pkg);
        }

        internal static void SendMsg(long peer, Msg msg, int number = 0)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, MsgRpc, (int)msg, number);
        }

        /// <summary>
        /// Packs the items as a saved inventory eight cells wide.
        /// </summary>
        internal static void SendGive(long peer, string prefab, List<ItemDrop.ItemData> items, bool limited)
        {
            /* The items go as a saved inventory, so their whole state (quality, durability, custom data) travels with them */
            Inventory inv = new Inventory("give", null, 8, Mathf.Max(1, (items.Count + 7) / 8));
            for (int i = 0; i < items.Count; i++)
            {
                // Sets the grid position on the caller's own item objects; item 9 lands at (1, 1).
                items[i].m_gridPos = new Vector2i(i % 8, i / 8);
                // Added to m_inventory directly, at the computed positions, rather than through
                // AddItem.
                inv.m_inventory.Add(items[i]);
            }
            ZPackage stacks = new ZPackage();
            inv.Save(stacks);
            ZPackage pkg = new ZPackage();
            pkg.Write(prefab);
            pkg.Write(limited);
            // Sent as prefab, limited flag, then the saved bytes, the order RPC_Give reads.
            pkg.Write(stacks.GetArray());
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, GiveRpc, pkg);
        }

        /// <summary>
        /// Broadcast to every peer. Without revisionOf each chest gets revision 0, which RPC_Lock
        /// does not count as lifted.
        /// </summary>
        internal static void SendLock(List<ZDOID> chests, float seconds, Func<ZDOID, uint> revisionOf = null)
        {
            if (ZRoutedRpc.instance == null || chests.Count == 0)
                return;
            ZPackage pkg = new ZPackage();
            pkg.Write(seconds);
            pkg.Write(chests.Count);
            foreach (ZDOID id in chests)
            {
                pkg.Write(id);
                pkg.Write(revisionOf != null ? revisionOf(id) : 0u);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, LockRpc, pkg);
        }

        /// <summary>
        /// Reads table, wait, generation and the built-in list in SendInfo's order, and replaces
        /// the built-in list as a whole.
        /// </summary>
        private static void RPC_Info(long sender, ZPackage pkg)
        {
            if (!FromServer(sender))
                return;
            ZDOID table = pkg.ReadZDOID();
            // Turns the wait in seconds into a local Time.time deadline for ResortWait.
            ResortReadyAt[table] = Time.time + pkg.ReadSingle();
            NewRules(pkg.ReadInt());
            // Prefabs asked but never answered are forgotten, so the next CategoryOf asks again;
            // answered prefabs stay marked.
            Asked.RemoveWhere(prefab => !ServerCategories.ContainsKey(prefab));
            int n = pkg.ReadInt();
            List<StorageCategory> cats = new List<StorageCategory>();
            for (int i = 0; i < n; i++)
                cats.Add(new StorageCategory { Id = pkg.ReadString(), Name = pkg.ReadString(), NameEn = pkg.ReadString(), Icon = pkg.ReadString() });
            _categories = cats;
            Revision++;
        }

        /// <summary>
        /// Ignored on the server, whose config is the source. Map and custom list are rebuilt
        /// whole, so anything missing from the packet disappears locally.
        /// </summary>
        private static void RPC_Overrides(long sender, ZPackage pkg)
        {
            if (!FromServer(sender) || ZNet.instance == null || ZNet.instance.IsServer())
                return;
            int n = pkg.ReadInt();
            Dictionary<string, string> map = new Dictionary<string, string>();
            for (int i = 0; i < n; i++)
            {
                string prefab = pkg.ReadString();
                map[prefab] = pkg.ReadString();
            }
            List<StorageCategory> custom = new List<StorageCategory>();
            int m = pkg.ReadInt();
            for (int i = 0; i < m; i++)
                custom.Add(StorageCategories.NewCustom(pkg.ReadString(), pkg.ReadString(), pkg.ReadString()));
            StorageCategories.SetOverrides(map);
            StorageCategories.SetCustom(custom);
            Revision++;
        }

        private static void RPC_Delta(long sender, ZPackage pkg)
        {
            // Ignored on the server for the same reason as full overrides.
            if (!FromServer(sender) || ZNet.instance == null || ZNet.instance.IsServer())
                return;
            // The kind decides what follows the id: a category for Item, name and icon for
            // CustomSet, nothing for CustomDelete.
            Delta kind = (Delta)pkg.ReadInt();
            string id = pkg.ReadString();
            switch (kind)
            {
                case Delta.Item:
                    StorageCategories.SetOverride(id, pkg.ReadString());
                    break;
                case Delta.CustomSet:
                    StorageCategories.PutCustom(StorageCategories.NewCustom(id, pkg.ReadString(), pkg.ReadString()));
                    break;
                case Delta.CustomDelete:
                    StorageCategories.RemoveCustom(id);
                    break;
                default:
                    return;
            }
            Revision++;
        }

        private static void RPC_Changed(long sender, ZDOID table)
        {
            // Only the server may report a changed table to the storage window.
            if (FromServer(sender))
                StorageWindow.TableChanged(table);
        }

        /// <summary>
        /// Every listed chest gets the same lock time with its own revision.
        /// </summary>
        private static void RPC_Lock(long sender, ZPackage pkg)
        {
            if (!FromServer(sender))
                return;
            float seconds = pkg.ReadSingle();
            int n = pkg.ReadInt();
            bool lifted = false;
            for (int i = 0; i < n; i++)
            {
                ZDOID id = pkg.ReadZDOID();
                uint revision = pkg.ReadUInt();
                StorageLocks.Set(id, seconds, revision);
                // Any nonzero revision marks the batch as lifted.
                lifted |= revision != 0;
            }
            /* windows on locked chests are closed (a dedicated server has no windows) */
            if ((seconds > 0f || lifted) && ZNet.instance != null && !ZNet.instance.IsDedicated())
                StorageLocks.CloseLocked();
        }

        private static void RPC_Msg(long sender, int code, int number)
        {
            // Ignored on a dedicated server, which has no player to show text to.
            if (!FromServer(sender) || ZNet.instance == null || ZNet.instance.IsDedicated())
                return;
            Msg msg = (Msg)code;
            // Any message bumps Revision so open windows reload.
            Revision++;
            if (msg == Msg.InstanceGone)
                StorageWindow.InstanceGone();
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, MsgText(msg, number));
        }

        /// <summary>
        /// Loc.T picks between the two texts. number is stacks moved for Resorted, seconds for
        /// Cooldown, items set back for CustomDeleted, the limit for CustomLimit and the maximum
        /// length for CustomBadName; Ok, Failed and unknown codes get the default text.
        /// </summary>
        internal static string MsgText(Msg msg, int number)
        {
            switch (msg)
            {
                case Msg.Marked:
                    return Loc.T("Теперь это складской сундук: распределитель будет класть сюда", "This is now a storage chest: the sorter will put things here");
                case Msg.Unmarked:
                    return Loc.T("Пометка «складской сундук» снята", "No longer a storage chest");
                case Msg.NoAccess:
                    return Loc.T("Нет доступа к этому сундуку", "You have no access to this chest");
                case Msg.TooFar:
                    return Loc.T("Слишком далеко", "Too far away");
                case Msg.NoTable:
                    return Loc.T("Рядом нет стола склада 5-го уровня", "No level 5 storage table around");
                case Msg.CategorySet:
                    return Loc.T("Категория сундука изменена", "Chest category changed");
                case Msg.Busy:
                    return Loc.T("Сундуки сейчас заняты, попробуйте ещё раз", "The chests are busy right now, try again");
                case Msg.Resorted:
                    return Loc.T("Склад приведён в порядок, перенесено стопок: " + number, "Storage tidied up, stacks moved: " + number);
                case Msg.Cooldown:
                    // Seconds become whole minutes rounded up: 61 shows as 2 min, 60 as 1.
                    return Loc.T("Переразложить можно через " + Mathf.CeilToInt(number / 60f) + " мин", "Re-sort is available in " + Mathf.CeilToInt(number / 60f) + " min");
                case Msg.NothingToTake:
                    return Loc.T("В доступных сундуках этого нет", "None of it in the chests you can use");
                case Msg.Reserved:
                    return Loc.T("Всё, что есть, в резерве под чужие заявки", "All of it is reserved for other players' requests");
                case Msg.TooHeavy:
                    return Loc.T("Слишком тяжело: столько не унести", "Too heavy: you can't carry that much");
                case Msg.ItemCategorySet:
                    return Loc.T(
                        "Категория предмета изменена для всего мира: новые вещи пойдут туда сразу, уже разложенные переедут при «Переразложить»",
                        "Item category changed for the whole world: new items go there right away, ones already stored move on the next Re-sort");
                case Msg.ItemCategoryAuto:
                    return Loc.T(
                        "Предмету возвращена автоматическая категория; уже разложенные переедут при «Переразложить»",
                        "The item is back to its automatic category; ones already stored move on the next Re-sort");
                case Msg.ItemCategoryFull:
                    return Loc.T(
                        "Слишком много предметов с выбранной категорией, сначала верните некоторые в «Авто»",
                        "Too many items have a chosen category; set some back to \"Auto\" first");
                case Msg.CustomCreated:
                    return Loc.T("Категория создана для всего мира", "Category created for the whole world");
                case Msg.CustomRenamed:
                    return Loc.T("Категория переименована", "Category renamed");
                case Msg.CustomIconSet:
                    return Loc.T("Значок категории изменён", "Category icon changed");
                case Msg.CustomDeleted:
                    return Loc.T("Категория удалена; её сундуки снова «авто», предметов вернулось в «Авто»: " + number, "Category deleted; its chests are \"auto\" again, items back to \"Auto\": " + number);
                case Msg.CustomLimit:
                    return Loc.T("В мире уже " + number + " своих категорий — больше нельзя", "The world already has " + number + " custom categories, no more allowed");
                case Msg.CustomBadName:
                    return Loc.T("Название: от 1 до " + number + " символов", "Name: 1 to " + number + " characters");
                case Msg.CustomNameTaken:
                    return Loc.T("Категория с таким названием уже есть", "A category with this name already exists");
                case Msg.CustomUnknown:
                    return Loc.T("Такой своей категории нет (встроенные из игры не меняются)", "No such custom category (built-in ones can't be changed in game)");
                case Msg.NoRoom:
                    return Loc.T("Нет места в складских сундуках — пометьте ещё сундуки", "No room in the storage chests: mark more chests");
                case Msg.InstanceGone:
                    return Loc.T("Этого экземпляра в сундуках уже нет — обновите окно", "That exact item is no longer in the chests: refresh the window");
                default:
                    return Loc.T("Не получилось: в сундуках не хватило места, ничего не изменено", "It did not work: not enough room in the chests, nothing was changed");
            }
        }

        private static void RPC_Give(long sender, ZPackage pkg)
        {
            // Only the server may hand out items.
            if (!FromServer(sender))
                return;
            string prefab = pkg.ReadString();
            bool limited = pkg.ReadBool();
            byte[] stacks = pkg.ReadByteArray();
            /* the stacks come as they were in the chest: amount, quality, durability and other state */
            Inventory bag = new Inventory("give", null, 8, 256);
            StackLimits.Load(bag, stacks);
            Player player = Player.m_localPlayer;
            int given = 0;
            foreach (ItemDrop.ItemData data in bag.GetAllItems())
            {
                // Counted before the living-player check, so kept items count in the total too.
                given += data.m_stack;
                if (player == null || player.IsDead())
                {
                    /* no living player to hand the items to: they are kept instead */
                    ValdeTra.Contracts.ContractNet.GiveOrKeep(StorageScanner.Key(data), data.m_stack);
                    continue;
                }
                // A clone goes into the player's inventory, not the object from the temporary bag.
                ItemDrop.ItemData own = data.Clone();
                // What does not fit is dropped one unit in front of the player and one up.
                if (!player.GetInventory().AddItem(own) && own.m_stack > 0)
                    ItemDrop.DropItem(own, own.m_stack,
                        player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
            }
            // Called with the full total even when the player is missing or dead and the items
            // were kept.
            ValdeTra.Contracts.ContractTracking.Withdrawn(player, prefab, given);
            /* the chests changed: open windows refresh */
            Revision++;
            StorageWindow.AfterTake(prefab, given);
            // Without a local player no text is shown; a dead player still gets the message.
            if (player == null)
                return;
            string text = Loc.T(
                "Получено: " + ItemNames.Get(prefab) + " ×" + given,
                "Received: " + ItemNames.Get(prefab) + " ×" + given);
            if (limited)
                text += Loc.T("\n(остальное в резерве под чужие заявки)", "\n(the rest is reserved for other players' requests)");
            player.Message(MessageHud.MessageType.Center, text);
        }
    }
}
