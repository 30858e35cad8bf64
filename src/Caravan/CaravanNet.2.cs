/*
 * Carries the caravan's routed RPCs between server and clients. The server broadcasts each phase
 * with a key, a position and the remaining seconds. Clients keep the latest state, announce phase
 * changes, keep one map pin and close the window when the caravan leaves. Offers reach one peer or
 * everyone, and clients answer which items their player knows. A trade takes the payment locally
 * first, then the server replies with how many packs it filled, and the client is given goods for
 * those and a refund for the rest. OfferRevision rises whenever the offer changes or is cleared.
 */
using UnityEngine;

namespace ValdeTra.Caravan
{
    /// <summary>
    /// The caravan on the wire. The server announces each phase, ships the stock and
    /// settles the trades; the client keeps what is shown on the merchant, on the map
    /// and in the window.
    /// </summary>
    internal static class CaravanNet
    {
        /// <summary>
        /// RPC names must match on every peer; the last three are registered on the server only.
        /// </summary>
        private const string StateRpc = "LC_CaravanState";
        private const string OfferRpc = "LC_CaravanOffer";
        private const string AskRpc = "LC_CaravanAsk";
        private const string KnownRpc = "LC_CaravanKnown";
        private const string OpenRpc = "LC_CaravanOpen";
        private const string TradeRpc = "LC_CaravanTrade";
        private const string TradedRpc = "LC_CaravanTraded";

        /// <summary>
        /// The single caravan pin this client shows; it is replaced on every state update.
        /// </summary>
        private static Minimap.PinData _pin;

        internal static State ClientState { get; private set; }
        internal static CaravanOffer ClientOffer { get; private set; }
        /// <summary>
        /// Incremented on every offer change or reset, so a reader can tell the offer it shows is
        /// out of date.
        /// </summary>
        internal static int OfferRevision { get; private set; }

        internal sealed class State
        {
            public string Key;
            public CaravanPhase Phase;
            public Vector3 Position;
            public float Seconds;        // until the next phase, from the server's clock
            public float ReceivedAt;     // the client's clock, to count it down between updates
            /// <summary>
            /// Example: Seconds 300 received at Time.time 100 gives 240 at time 160, and it stays
            /// at 0 once the time has run out.
            /// </summary>
            public float SecondsNow => Mathf.Max(0f, Seconds - (Time.time - ReceivedAt));
            public bool Trading => Phase == CaravanPhase.Here || Phase == CaravanPhase.Leaving;
        }

        internal static void Register()
        {
            var routed = ZRoutedRpc.instance;
            routed.Register<ZPackage>(StateRpc, RPC_State);
            routed.Register<ZPackage>(OfferRpc, RPC_Offer);
            routed.Register<ZPackage>(AskRpc, RPC_Ask);
            routed.Register<ZPackage>(TradedRpc, RPC_Traded);
            if (ZNet.instance.IsServer())
            {
                // these are handled on the server only
                routed.Register<ZPackage>(KnownRpc, RPC_Known);
                routed.Register<ZPackage>(OpenRpc, RPC_Open);
                routed.Register<ZPackage>(TradeRpc, RPC_Trade);
            }
            // Cleared when the RPCs are registered, so no state, offer or pin survives from
            // before.
            ClientState = null;
            ClientOffer = null;
            _pin = null;
        }

        // ------------------------------------------------------------------ the world

        internal static void BroadcastState(string key, CaravanPhase phase, Vector3 position, float seconds)
        {
            // The write order here must match the reads in RPC_State.
            var pkg = new ZPackage();
            pkg.Write(key);
            pkg.Write((int)phase);
            pkg.Write(position);
            pkg.Write(seconds);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, StateRpc, pkg);
        }

        /// <summary>One player only, so a peer's own stock is not sent to everyone else too.</summary>
        internal static void SendOffer(long peer, string key, CaravanOffer offer)
        {
            var pkg = new ZPackage();
            pkg.Write(key);
            // Key first, then the offer, matching the reads in RPC_Offer.
            offer.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, OfferRpc, pkg);
        }

        internal static void BroadcastOffer(string key, CaravanOffer offer)
            => SendOffer(ZRoutedRpc.Everybody, key, offer);

        /// <summary>Asks every player which of these prefabs they know.</summary>
        internal static void Ask(string key, System.Collections.Generic.List<string> prefabs)
        {
            var pkg = new ZPackage();
            pkg.Write(key);
            // Names are sent in order; the reply carries one bool per name in the same order, so
            // the server matches answers by index.
            pkg.Write(prefabs.Count);
            foreach (var p in prefabs) pkg.Write(p);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, AskRpc, pkg);
        }

        private static void RPC_State(long sender, ZPackage pkg)
        {
            var state = new State
            {
                Key = pkg.ReadString(), Phase = (CaravanPhase)pkg.ReadInt(),
                Position = pkg.ReadVector3(), Seconds = pkg.ReadSingle(),
                ReceivedAt = Time.time
            };

            var before = ClientState;
            // Announced only to a player in the world, and only when the key or phase differs, so
            // an update that merely refreshes the time does not repeat the message.
            if (Player.m_localPlayer != null && (before == null || before.Key != state.Key || before.Phase != state.Phase))
                Announce(state);

            // The old pin is removed on every update, so at most one pin with a current label
            // exists.
            RemovePin();
            // Leaving clears the state and offer and bumps the revision, so an open window sees
            // the change before it is closed.
            if (state.Phase == CaravanPhase.Left)
            {
                ClientState = null;
                ClientOffer = null;
                OfferRevision++;
                CaravanWindow.CloseIfOpen();
                return;
            }

            ClientState = state;
            if (state.Trading && Minimap.instance != null)
            {
                // The label is built from the seconds at receipt; it is not counted down until the
                // next update.
                string label = Loc.T("Караван торговца, уедет через " + Minutes(state.Seconds),
                                     "Merchant caravan, leaves in " + Minutes(state.Seconds));
                _pin = Minimap.instance.AddPin(state.Position, Minimap.PinType.Icon3, label, false, false);
            }
        }

        /// <summary>Tells the local player that the caravan has entered a new phase.</summary>
        private static void Announce(State state)
        {
            var coin = Storage.StorageWindow.ItemIcon("Coins");
            string head;
            string body;
            switch (state.Phase)
            {
                case CaravanPhase.Announced:
                    head = Loc.T("Караван в пути", "A caravan is on its way");
                    body = Loc.T("Торговец с повозкой будет у базы через " + Minutes(state.Seconds) + ".",
                                 "A merchant with a cart reaches the base in " + Minutes(state.Seconds) + ".");
                    break;
                case CaravanPhase.Here:
                    head = Loc.T("Караван у базы", "The caravan is at the base");
                    UI.SoundFx.Play("caravan");
                    body = Loc.T("Торговец скупает излишки и продаёт редкий товар. Уедет через " + Minutes(state.Seconds) + "; он отмечен на карте.",
                                 "The merchant buys surplus goods and sells rare ones. Leaves in " + Minutes(state.Seconds) + "; marked on the map.");
                    break;
                case CaravanPhase.Leaving:
                    head = Loc.T("Караван скоро уедет", "The caravan leaves soon");
                    body = Loc.T("Торговец уедет через " + Minutes(state.Seconds) + ".",
                                 "The merchant leaves in " + Minutes(state.Seconds) + ".");
                    break;
                // Reached for Left and for any other phase.
                default:
                    head = Loc.T("Караван уехал", "The caravan has left");
                    int n = PackConfig.CaravanIntervalDays.Value;
                    body = Loc.T($"Торговец вернётся через {n} игровых дней.", $"The merchant comes back in {n} in-game days.");
                    break;
            }
            MessageHud.instance?.QueueUnlockMsg(coin, head, body);
        }

        internal static string Minutes(float seconds)
        {
            // Rounds up with a floor of 1 minute: 61 s gives 2, 0 s gives 1, 3600 s gives 60.
            int n = Mathf.Max(1, Mathf.CeilToInt(seconds / 60f));
            return Loc.T($"{n} мин", $"{n} min");
        }

        private static void RemovePin()
        {
            if (_pin != null && Minimap.instance != null) Minimap.instance.RemovePin(_pin);
            _pin = null;
        }

        private static void RPC_Offer(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            var offer = CaravanOffer.Read(pkg);
            // An offer for another caravan key is dropped; with no state yet, any offer is
            // accepted.
            if (ClientState != null && ClientState.Key != key) return;
            ClientOffer = offer;
            OfferRevision++;
        }

        private static void RPC_Ask(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            int count = pkg.ReadInt();
            var player = Player.m_localPlayer;
            // Without a local player no reply is sent at all.
            if (player == null) return;
            var pkgCopy = new ZPackage();
            pkgCopy.Write(key);
            pkgCopy.Write(count);
            for (int i = 0; i < count; i++)
            {
                string prefab = pkg.ReadString();
                pkgCopy.Write(Knows(player, prefab));
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), KnownRpc, pkgCopy);
        }

        /// <summary>
        /// Whether the player knows the item; a prefab that is no item counts as known.
        /// </summary>
        internal static bool Knows(Player player, string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // A name with no ItemDrop, or no prefab at all, counts as known, so it never blocks
            // anything.
            return drop == null || player.IsKnownMaterial(drop.m_itemData.m_shared.m_name);
        }

        internal static void RequestOffer(string key)
        {
            var pkg = new ZPackage();
            pkg.Write(key);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), OpenRpc, pkg);
        }

        /// <summary>Takes the payment from the player and sends the trade; the server answers with what was done.</summary>
        internal static bool Trade(bool buy, OfferLine line, int packs)
        {
            var player = Player.m_localPlayer;
            var state = ClientState;
            // The return value says only whether the request went out; the server's answer arrives
            // later in RPC_Traded.
            if (player == null || state == null || !state.Trading || packs <= 0) return false;

            var inv = player.GetInventory();
            // Payment is taken before the server answers. Buying removes Price × packs coins, e.g.
            // 25 × 3 = 75. Selling removes Pack × packs items, e.g. 10 × 2 = 20. Whatever the
            // server cannot fill comes back in RPC_Traded.
            if (buy)
            {
                string coin = ItemName("Coins");
                if (coin == null || inv.CountItems(coin) < line.Price * packs) return false;
                inv.RemoveItem(coin, line.Price * packs);
            }
            else
            {
                string have = ItemName(line.Prefab);
                if (have == null || inv.CountItems(have) < line.Pack * packs) return false;
                inv.RemoveItem(have, line.Pack * packs);
            }

            // The write order must match the reads in RPC_Trade.
            var pkg = new ZPackage();
            pkg.Write(state.Key);
            pkg.Write(buy);
            pkg.Write(line.Prefab);
            pkg.Write(packs);
            pkg.Write(line.Pack);
            pkg.Write(line.Price);
            pkg.Write(line.Magic);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), TradeRpc, pkg);
            return true;
        }

        internal static string ItemName(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // Null for anything that is not an item; Trade treats that as a failed trade.
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        private static void RPC_Traded(long sender, ZPackage pkg)
        {
            bool buy = pkg.ReadBool();
            string prefab = pkg.ReadString();
            int packs = pkg.ReadInt();
            int sold = pkg.ReadInt();       // packs the server could trade
            int pack = pkg.ReadInt();
            int price = pkg.ReadInt();
            int magic = pkg.ReadInt();      // -1 plain

            var player = Player.m_localPlayer;

            // short1 is the number of unfilled packs. Example of a buy: 3 packs asked, 2 sold,
            // pack 5, price 40 gives 10 items and 40 coins back. Example of a sale: 3 packs, 1
            // sold, pack 10, price 15 gives 15 coins and 20 items back.
            int short1 = packs - sold;
            if (buy)
            {
                // A magic value of 0 or more makes this an enchanted line, which is handed over by
                // pack count with that value instead of as sold × pack plain items.
                if (sold > 0 && magic >= 0) Contracts.ContractNet.GiveOrKeep(prefab, sold, magic);
                else if (sold > 0) Contracts.ContractNet.GiveOrKeep(prefab, sold * pack);
                if (short1 > 0) Contracts.ContractNet.GiveOrKeep("Coins", short1 * price);
            }
            else
            {
                if (sold > 0) Contracts.ContractNet.GiveOrKeep("Coins", sold * price);
                if (short1 > 0) Contracts.ContractNet.GiveOrKeep(prefab, short1 * pack);
            }

            if (player == null) return;
            // The message counts sold × pack; when nothing was sold it says the line is sold out
            // or no longer taken.
            string what = $"{Storage.ItemNames.Get(prefab)} ×{sold * pack}";
            if (sold > 0)
                player.Message(MessageHud.MessageType.Center,
                    buy ? Loc.T($"Куплено: {what} за {sold * price} монет", $"Bought: {what} for {sold * price} coins")
                        : Loc.T($"Продано: {what} за {sold * price} монет", $"Sold: {what} for {sold * price} coins"));
            else
                player.Message(MessageHud.MessageType.Center,
                    buy ? Loc.T("Этого товара больше нет", "That is sold out")
                        : Loc.T("Этого торговец больше не берёт", "The merchant takes no more of that"));
        }

        internal static void GiveEnchantedTo(Player player, string prefab, int count, int rarity)
        {
            GiveEnchanted(player, prefab, count, rarity);
        }

        /// <summary>Hands out enchanted copies of an item, dropping what does not fit.</summary>
        private static void GiveEnchanted(Player player, string prefab, int count, int rarity)
        {
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            // Each copy is built alone: stack 1, quality 1, full durability, the current world
            // level. A failed enchant still hands the item over plain, and a copy that does not
            // fit the inventory is dropped 1 m above the player.
            for (int i = 0; i < count; i++)
            {
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = go;
                item.m_stack = 1;
                item.m_quality = 1;
                item.m_durability = item.GetMaxDurability();
                item.m_worldLevel = (byte)Game.m_worldLevel;
                if (!ValdeTra.Legends.LegendLoot.Enchant(item, rarity))
                    Plugin.Log.LogWarning($"Caravan: {prefab} could not be enchanted, given plain");
                if (!player.GetInventory().AddItem(item))
                    ItemDrop.DropItem(item, 1, player.transform.position + Vector3.up, Quaternion.identity);
            }
        }

        // ------------------------------------------------------------------ the server

        private static void RPC_Known(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            int count = pkg.ReadInt();
            var known = new System.Collections.Generic.List<bool>(count);
            for (int i = 0; i < count; i++) known.Add(pkg.ReadBool());
            // Answers are dropped when no caravan server instance exists.
            CaravanServer.Instance?.OnKnown(key, known);
        }

        private static void RPC_Open(long sender, ZPackage pkg)
        {
            CaravanServer.Instance?.OnOpen(sender, pkg.ReadString());
        }

        private static void RPC_Trade(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            bool buy = pkg.ReadBool();
            string prefab = pkg.ReadString();
            int packs = pkg.ReadInt();
            int pack = pkg.ReadInt();
            int price = pkg.ReadInt();
            int magic = pkg.ReadInt();

            // With no server instance nothing is sold, so the client gets its whole payment back.
            int sold = CaravanServer.Instance?.OnTrade(key, buy, prefab, packs, pack, price, magic) ?? 0;

            // The reply echoes the request with sold inserted after packs, in the order RPC_Traded
            // reads. It goes only to the peer that traded.
            var reply = new ZPackage();
            reply.Write(buy);
            reply.Write(prefab);
            reply.Write(packs);
            reply.Write(sold);
            reply.Write(pack);
            reply.Write(price);
            reply.Write(magic);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, TradedRpc, reply);
        }
    }
}
