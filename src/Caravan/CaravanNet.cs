/*
 * Carries the caravan merchant's traffic between the server and every client over the game's
 * routed RPC. The server broadcasts the caravan's phase and its offer. Each client keeps the
 * latest copy in static properties, shows a map pin, and pops a message when the phase changes.
 * When a player trades, the client removes the coins or goods first and sends a request. The
 * server answers with how many packs it granted, a bonus and a reply id; the client hands out
 * goods, refunds the ungranted part, and acknowledges the id so the reply is not resent. The key
 * string ties every message to one caravan visit, and Register must run once the routed RPC and
 * ZNet instances exist.
 */
using System;
using System.Collections.Generic;
using ValdeTra.Contracts;
using ValdeTra.Storage;
using UnityEngine;

namespace ValdeTra.Caravan
{
    /// <summary>
    /// One line of the stock the merchant offers, either to buy from him or to sell to him.
    /// </summary>
    internal sealed class OfferLine
    {
        /// <summary>
        /// Looked up in ObjectDB by ItemName and Knows to find the item's shared name, so it must
        /// be a real item prefab for trades to go through.
        /// </summary>
        public string Prefab;
        public int Tier;          // the tier of the item
        public int Pack;          // items per pack, trades are made in packs
        public int Price;         // in coins, per pack
        public int Left;          // packs still available
        /// <summary>
        /// Also indexes the rarity arrays below, with values past the end clamped to the last
        /// entry.
        /// </summary>
        public int Magic = -1;    // enchantment rarity, -1 plain

        /// <summary>
        /// The field order must match Read exactly; Magic is always written, so a reader that
        /// passes withMagic false would misread everything after the first line.
        /// </summary>
        internal void Write(ZPackage pkg)
        {
            pkg.Write(Prefab);
            pkg.Write(Tier);
            pkg.Write(Pack);
            pkg.Write(Price);
            pkg.Write(Left);
            pkg.Write(Magic);
        }

        /// <summary>
        /// With withMagic false only five ints and the string are read and Magic stays -1; every
        /// caller in this file passes true.
        /// </summary>
        internal static OfferLine Read(ZPackage pkg, bool withMagic = true)
            => new OfferLine { Prefab = pkg.ReadString(), Tier = pkg.ReadInt(), Pack = pkg.ReadInt(),
                Price = pkg.ReadInt(), Left = pkg.ReadInt(), Magic = withMagic ? pkg.ReadInt() : -1 };

        /// <summary>
        /// Empty for a plain line; a Magic of 9 is clamped to index 5, the last rarity name in both
        /// arrays.
        /// </summary>
        internal string RarityName => Magic >= 0
            ? Loc.T(RarityRu[UnityEngine.Mathf.Min(Magic, RarityRu.Length - 1)],
                    RarityEn[UnityEngine.Mathf.Min(Magic, RarityEn.Length - 1)]) : "";

        internal static readonly string[] RarityRu = { "Магический", "Редкий", "Эпический", "Легендарный", "Мифический", "Древний" };
        internal static readonly string[] RarityEn = { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };
        /// <summary>
        /// Parallel to the two name arrays, indexed by the same rarity value.
        /// </summary>
        internal static readonly string[] RarityColor = { "#9cd4ff", "#6f9cff", "#c77dff", "#ffb347", "#ff6f6f", "#e8e070" };
    }

    /// <summary>
    /// The merchant's stock for one visit: Goods are what he sells, Wants are what he buys, and
    /// Purse caps what he can pay out.
    /// </summary>
    internal sealed class CaravanOffer
    {
        public System.Collections.Generic.List<OfferLine> Goods = new System.Collections.Generic.List<OfferLine>();
        public System.Collections.Generic.List<OfferLine> Wants = new System.Collections.Generic.List<OfferLine>();
        /// <summary>What the merchant can pay out, -1 when there is no limit.</summary>
        public int Purse = -1;

        /// <summary>How many packs of a line can be traded, given what is in the purse.</summary>
        internal int Affordable(OfferLine line)
            => Purse >= 0 ? Mathf.Min(line.Left, Purse / Mathf.Max(1, line.Price)) : line.Left;

        /// <summary>
        /// Layout is goods count and lines, wants count and lines, then purse; Read must consume it
        /// in the same order.
        /// </summary>
        internal void Write(ZPackage pkg)
        {
            pkg.Write(Goods.Count);
            foreach (var l in Goods) l.Write(pkg);
            pkg.Write(Wants.Count);
            foreach (var l in Wants) l.Write(pkg);
            pkg.Write(Purse);
        }

        /// <summary>
        /// With withPurse false the purse is left at -1, so Affordable falls back to the line's
        /// Left count.
        /// </summary>
        internal static CaravanOffer Read(ZPackage pkg, bool withMagic = true, bool withPurse = true)
        {
            var o = new CaravanOffer();
            int goods = pkg.ReadInt(); for (int i = 0; i < goods; i++) o.Goods.Add(OfferLine.Read(pkg, withMagic));
            int wants = pkg.ReadInt(); for (int i = 0; i < wants; i++) o.Wants.Add(OfferLine.Read(pkg, withMagic));
            o.Purse = withPurse ? pkg.ReadInt() : -1;
            return o;
        }
    }

    /// <summary>
    /// Holds both sides of the protocol: the client handlers keep ClientState and ClientOffer, and
    /// the server handlers only unpack the package and pass it on to CaravanServer.
    /// </summary>
    internal static class CaravanNet
    {
        /// <summary>
        /// These names must be the same on server and clients, since routed RPCs are matched by
        /// name.
        /// </summary>
        private const string StateRpc = "LC_CaravanState";
        private const string OfferRpc = "LC_CaravanOffer";
        private const string AskRpc = "LC_CaravanAsk";
        private const string KnownRpc = "LC_CaravanKnown";
        private const string OpenRpc = "LC_CaravanOpen";
        private const string TradeRpc = "LC_CaravanTrade";
        private const string TradedRpc = "LC_CaravanTraded";

        // Trade ids already applied on this client. A resent reply carries the
        // same id, so it is recognised and not paid out twice.
        private static readonly HashSet<string> Received = new HashSet<string>();
        // The client confirms each trade reply by its id, so the server can stop
        // sending it again.
        private const string AckRpc = "LC_CaravanAck";
        /// <summary>
        /// Carries one bool saying whether this client's enchanting support is ready; remote
        /// clients send it once from Register.
        /// </summary>
        private const string HelloRpc = "LC_CaravanHello";

        // The caravan's map pin. Removed as soon as it is gone.
        private static Minimap.PinData _pin;

        // A packet that claims to be about the caravan has to come from the
        // server, or a client could put anyone's stall on its own screen or add
        // a map pin. Everything here goes through ZRoutedRpc, which arrives
        // stamped with the sending peer, so it can be checked.
        private static bool FromServer(long sender)
        {
            // Until the routed RPC instance exists no sender can be confirmed, so packets are
            // dropped.
            return ZRoutedRpc.instance != null
                && sender == ZRoutedRpc.instance.GetServerPeerID();
        }

        // Server side: the player id and the name of the peer that just spoke.
        // These come from the connection, never from a packet the client has
        // wrapped up itself.
        internal static (long Player, string Name) PlayerOf(long peer)
        {
            // A peer id equal to our own means the host player is talking to itself, so the local
            // player is used; with no local player the result is (0, "?").
            if (ZRoutedRpc.instance != null && peer == ZRoutedRpc.instance.m_id)
            {
                var local = Player.m_localPlayer;
                return local
                    ? (local.GetPlayerID(), local.GetPlayerName())
                    : (0L, "?");
            }

            // For a remote peer the player id is read from its character's ZDO and the name from
            // the peer info; if either is missing the result is (0, "?").
            var info = ZNet.instance != null ? ZNet.instance.GetPeer(peer) : null;
            var zdo = info != null && ZDOMan.instance != null
                ? ZDOMan.instance.GetZDO(info.m_characterID) : null;
            return zdo == null
                ? (0L, "?")
                : (zdo.GetLong(ZDOVars.s_playerID, 0L), info.m_playerName);
        }

        /// <summary>
        /// Null until the first state arrives and again after the Left phase; replaced on each
        /// state broadcast.
        /// </summary>
        internal static State ClientState { get; private set; }
        internal static CaravanOffer ClientOffer { get; private set; }

        // Counts how many times ClientOffer was filled in. The panel that asks
        // how much of each line is ready has to redraw once the answer lands.
        internal static int OfferRevision { get; private set; }

        /// <summary>
        /// Handlers that clients need are registered on every machine, because the host also plays;
        /// the server-only ones are registered only when this instance is the server.
        /// </summary>
        internal static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            rpc.Register<ZPackage>(StateRpc, RPC_State);
            rpc.Register<ZPackage>(OfferRpc, RPC_Offer);
            rpc.Register<ZPackage>(AskRpc, RPC_Ask);
            rpc.Register<ZPackage>(TradedRpc, RPC_Traded);

            if (ZNet.instance.IsServer())
            {
                rpc.Register<ZPackage>(KnownRpc, RPC_Known);
                rpc.Register<ZPackage>(OpenRpc, RPC_Open);
                rpc.Register<ZPackage>(TradeRpc, RPC_Trade);
                rpc.Register<string>(AckRpc, RPC_Ack);
                rpc.Register<bool>(HelloRpc, RPC_Hello);
            }

            // Forgets whatever an earlier world session left; the old pin reference is dropped
            // rather than removed from the map.
            ClientState = null;
            ClientOffer = null;
            _pin = null;

            // Only a remote client sends Hello; the host sends none.
            if (!ZNet.instance.IsServer())
            {
                // Tell the server whether Epic Loot is ready on this client.
                rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), HelloRpc,
                    Legends.LegendLoot.EpicLootReady);
            }
        }

        /// <summary>
        /// Seconds is the time left when sent; the client stamps ReceivedAt on arrival so
        /// SecondsNow can count down without further packets.
        /// </summary>
        internal static void BroadcastState(string key, CaravanPhase phase, Vector3 position, float seconds)
        {
            var package = new ZPackage();
            package.Write(key);
            package.Write((int)phase);
            package.Write(position);
            package.Write(seconds);

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, StateRpc, package);
        }

        /// <summary>
        /// The key goes first so RPC_Offer can drop an offer that belongs to a different caravan.
        /// </summary>
        internal static void SendOffer(long peer, string key, CaravanOffer offer)
        {
            var package = new ZPackage();
            package.Write(key);
            offer.Write(package);

            ZRoutedRpc.instance.InvokeRoutedRPC(peer, OfferRpc, package);
        }

        // Everyone receives world RPCs, including whoever is on the server,
        // which is what feeds the client's own window there.
        internal static void BroadcastOffer(string key, CaravanOffer offer)
        {
            SendOffer(ZRoutedRpc.Everybody, key, offer);
        }

        /// <summary>
        /// Sent to everybody; each client with a local player answers through the Known RPC with
        /// one bool per prefab, in the same order.
        /// </summary>
        internal static void Ask(string key, List<string> prefabs)
        {
            var package = new ZPackage();
            package.Write(key);
            package.Write(prefabs.Count);
            foreach (var prefab in prefabs)
            {
                package.Write(prefab);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, AskRpc, package);
        }

        /// <summary>
        /// Each state packet replaces the previous one outright.
        /// </summary>
        private static void RPC_State(long sender, ZPackage package)
        {
            if (!FromServer(sender))
            {
                return;
            }

            var state = new State
            {
                Key = package.ReadString(),
                Phase = (CaravanPhase)package.ReadInt(),
                Position = package.ReadVector3(),
                Seconds = package.ReadSingle(),
                ReceivedAt = Time.time,
            };

            var before = ClientState;
            if (Player.m_localPlayer)
            {
                // Announces only when the key or phase changes, so a resend of the same phase only
                // moves the timer and the pin, and only when a local player exists to see it.
                if (before == null || before.Key != state.Key || before.Phase != state.Phase)
                {
                    Announce(state);
                }
            }

            // The old pin always goes first, so each update redraws it with the new position and
            // the time left; the label's time is fixed when it is drawn.
            RemovePin();

            // Clearing the offer and bumping the revision makes open panels redraw empty before
            // the window is closed.
            if (state.Phase == CaravanPhase.Left)
            {
                ClientState = null;
                ClientOffer = null;
                OfferRevision++;
                CaravanWindow.CloseIfOpen();
                return;
            }

            ClientState = state;

            // A pin is drawn only while the merchant trades, that is in the Here or Leaving phase.
            if (state.Trading && Minimap.instance)
            {
                var label = Loc.T(
                    "Караван торговца, уедет через " + Minutes(state.Seconds),
                    "Merchant caravan, leaves in " + Minutes(state.Seconds));
                _pin = Minimap.instance.AddPin(state.Position, Minimap.PinType.Icon3, label,
                    false, false, 0L, default(Splatform.PlatformUserID));
            }
        }

        private static void Announce(State state)
        {
            var icon = StorageWindow.ItemIcon("Coins");
            string head;
            string text;

            // The default branch covers Left and any other phase value, and reads the interval
            // from config each time.
            switch (state.Phase)
            {
                case CaravanPhase.Announced:
                    head = Loc.T("Караван в пути", "A caravan is on its way");
                    text = Loc.T(
                        $"Торговец с повозкой будет у базы через {Minutes(state.Seconds)}.",
                        $"A merchant with a cart reaches the base in {Minutes(state.Seconds)}.");
                    break;
                case CaravanPhase.Here:
                    head = Loc.T("Караван у базы", "The caravan is at the base");
                    UI.SoundFx.Play("caravan");
                    text = Loc.T(
                        $"Торговец скупает излишки и продаёт редкий товар. Уедет через {Minutes(state.Seconds)}; он отмечен на карте.",
                        $"The merchant buys surplus goods and sells rare ones. Leaves in {Minutes(state.Seconds)}; marked on the map.");
                    break;
                case CaravanPhase.Leaving:
                    head = Loc.T("Караван скоро уедет", "The caravan leaves soon");
                    text = Loc.T(
                        $"Торговец уедет через {Minutes(state.Seconds)}.",
                        $"The merchant leaves in {Minutes(state.Seconds)}.");
                    break;
                default:
                    head = Loc.T("Караван уехал", "The caravan has left");
                    var days = PackConfig.CaravanIntervalDays.Value;
                    text = Loc.T(
                        $"Торговец вернётся через {days} игровых дней.",
                        $"The merchant comes back in {days} in-game days.");
                    break;
            }

            // With no message HUD the announcement is skipped.
            MessageHud.instance?.QueueUnlockMsg(icon, head, text);
        }

        /// <summary>
        /// Rounds up and never shows less than one: 61 s gives 2, 30 s gives 1, and 0 s also gives
        /// 1.
        /// </summary>
        internal static string Minutes(float seconds)
        {
            var minutes = Mathf.Max(1, Mathf.CeilToInt(seconds / 60f));
            return Loc.T($"{minutes} мин", $"{minutes} min");
        }

        private static void RemovePin()
        {
            // The reference is cleared even when the minimap is gone, so a later world never
            // removes a stale pin.
            if (_pin != null && Minimap.instance != null)
            {
                Minimap.instance.RemovePin(_pin);
            }
            _pin = null;
        }

        private static void RPC_Offer(long sender, ZPackage package)
        {
            if (!FromServer(sender))
            {
                return;
            }

            var key = package.ReadString();
            var offer = CaravanOffer.Read(package, withMagic: true, withPurse: true);

            // An offer that arrives before any state is accepted; once a state is known, only an
            // offer with the same key replaces ClientOffer.
            if (ClientState != null && ClientState.Key != key)
            {
                return;
            }

            ClientOffer = offer;
            OfferRevision++;
        }

        /// <summary>
        /// The reply echoes the key and count, then one bool per prefab; the server's Known handler
        /// rejects a count larger than the bytes that follow.
        /// </summary>
        private static void RPC_Ask(long sender, ZPackage package)
        {
            if (!FromServer(sender))
            {
                return;
            }

            var key = package.ReadString();
            var count = package.ReadInt();

            var player = Player.m_localPlayer;
            // With no local player there is nobody to check, so no answer is sent.
            if (player == null)
            {
                return;
            }

            var reply = new ZPackage();
            reply.Write(key);
            reply.Write(count);
            for (var i = 0; i < count; i++)
            {
                // Prefab names are read from the incoming package one at a time as the answers are
                // written, so the order is kept.
                reply.Write(Knows(player, package.ReadString()));
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), KnownRpc, reply);
        }

        /// <summary>
        /// Counts as known when the prefab is not in ObjectDB or has no ItemDrop; only a real item
        /// whose material the player has not met gives false.
        /// </summary>
        internal static bool Knows(Player player, string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop == null || player.IsKnownMaterial(drop.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// The server answers through OnOpen, and the offer comes back as an Offer RPC to this
        /// peer.
        /// </summary>
        internal static void RequestOffer(string key)
        {
            var package = new ZPackage();
            package.Write(key);

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), OpenRpc, package);
        }

        // Returns false without sending anything when it is plainly impossible,
        // so the button can say nothing was done rather than taking the coins.
        internal static bool Trade(bool buy, OfferLine line, int packs)
        {
            var player = Player.m_localPlayer;
            var state = ClientState;
            if (player == null || state == null || !state.Trading || packs <= 0)
            {
                return false;
            }
            // An enchanted line can be bought only while LegendLoot reports it is ready.
            if (buy && line.Magic >= 0 && !Legends.LegendLoot.EpicLootReady)
            {
                return false;
            }

            var inventory = player.GetInventory();
            if (buy)
            {
                // Without a Coins prefab there is no way to count the purse, so the trade is
                // refused.
                var coins = ItemName("Coins");
                if (coins == null || inventory.CountItems(coins, -1, false) < line.Price * packs)
                {
                    return false;
                }
                inventory.RemoveItem(coins, line.Price * packs, -1, false);
            }
            else
            {
                var item = ItemName(line.Prefab);
                if (item == null || inventory.CountItems(item, -1, false) < line.Pack * packs)
                {
                    return false;
                }
                inventory.RemoveItem(item, line.Pack * packs, -1, false);
            }

            // The field order must match RPC_Trade; pack and price are this client's copy of the
            // line, and the server decides how many packs to grant.
            var package = new ZPackage();
            package.Write(state.Key);
            package.Write(buy);
            package.Write(line.Prefab);
            package.Write(packs);
            package.Write(line.Pack);
            package.Write(line.Price);
            package.Write(line.Magic);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), TradeRpc, package);
            return true;
        }

        /// <summary>
        /// Returns the shared name that Inventory counts and removes by, or null when the prefab or
        /// its ItemDrop is missing.
        /// </summary>
        internal static string ItemName(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        /// <summary>
        /// Applies the server's verdict: it gives what was granted and refunds what was not, then
        /// tells the player.
        /// </summary>
        private static void RPC_Traded(long sender, ZPackage package)
        {
            if (!FromServer(sender))
            {
                return;
            }

            var buy = package.ReadBool();
            var prefab = package.ReadString();
            var asked = package.ReadInt();
            var granted = package.ReadInt();
            var pack = package.ReadInt();
            var price = package.ReadInt();
            var rarity = package.ReadInt();
            // The friend-of-the-caravan bonus in coins; older replies lack it.
            var friend = package.GetPos() < package.Size() ? package.ReadInt() : 0;
            // The id of this trade; empty in older replies.
            var id = package.GetPos() < package.Size() ? package.ReadString() : "";
            // The ack goes out before the duplicate check, so a resent copy is acknowledged as
            // well and the server can stop resending.
            if (id.Length > 0)
            {
                // Received or not, the server can stop sending it again.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, AckRpc, id);

                if (!Received.Add(id))
                {
                    return;
                }
            }

            // May be null; goods and refunds still go through GiveOrKeep, and only the message at
            // the end needs the player.
            var player = Player.m_localPlayer;

            if (friend > 0)
            {
                ContractNet.GiveOrKeep("Coins", friend, -1);
            }

            // When buying 3 packs of 5 at 20 with 1 granted, 5 items arrive and 40 coins come
            // back; when selling the same, 20 coins arrive and 10 items come back.
            var notGranted = asked - granted;
            if (buy)
            {
                // Enchanted items count one per granted pack and are not multiplied by the pack
                // size.
                if (granted > 0 && rarity >= 0)
                {
                    ContractNet.GiveOrKeep(prefab, granted, rarity);
                }
                else if (granted > 0)
                {
                    ContractNet.GiveOrKeep(prefab, granted * pack, -1);
                }
                if (notGranted > 0)
                {
                    ContractNet.GiveOrKeep("Coins", notGranted * price, -1);
                }
            }
            else
            {
                if (granted > 0)
                {
                    ContractNet.GiveOrKeep("Coins", granted * price, -1);
                }
                if (notGranted > 0)
                {
                    ContractNet.GiveOrKeep(prefab, notGranted * pack, -1);
                }
            }

            // Without a local player only the on-screen message is skipped; the items were already
            // handled above.
            if (!player)
            {
                return;
            }

            var name = ItemNames.Get(prefab);
            // Granted times pack, even for an enchanted line, where fewer items were actually
            // given.
            var amount = granted * pack;
            var bonus = friend > 0
                ? Loc.T($" (+{friend} — другу каравана)",
                    $" (+{friend} for a friend of the caravan)")
                : "";
            if (granted > 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    buy
                        ? Loc.T($"Куплено: {name} ×{amount} за {granted * price} монет", $"Bought: {name} ×{amount} for {granted * price} coins") + bonus
                        : Loc.T($"Продано: {name} ×{amount} за {granted * price} монет", $"Sold: {name} ×{amount} for {granted * price} coins") + bonus);
            }
            else
            {
                player.Message(MessageHud.MessageType.Center,
                    buy
                        ? Loc.T("Этого товара больше нет", "That is sold out")
                        : Loc.T("Этого торговец больше не берёт", "The merchant takes no more of that"));
            }
        }

        internal static void GiveEnchantedTo(Player player, string prefab, int count, int rarity)
        {
            GiveEnchanted(player, prefab, count, rarity);
        }

        // Each item is enchanted on its own on this client; one that cannot be
        // enchanted is given plain.
        private static void GiveEnchanted(Player player, string prefab, int count, int rarity)
        {
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return;
            }

            for (var i = 0; i < count; i++)
            {
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = go;
                item.m_stack = 1;
                item.m_quality = 1;
                item.m_durability = item.GetMaxDurability();
                item.m_worldLevel = (byte)Game.m_worldLevel;

                if (!Legends.LegendLoot.Enchant(item, rarity))
                {
                    Plugin.Log.LogWarning($"Caravan: {prefab} could not be enchanted, given plain");
                }

                if (!player.GetInventory().AddItem(item))
                {
                    ItemDrop.DropItem(item, 1, player.transform.position + Vector3.up, Quaternion.identity);
                }
            }
        }

        private static void RPC_Known(long sender, ZPackage package)
        {
            var key = package.ReadString();
            var count = package.ReadInt();
            // Each answer is one byte, so the count cannot exceed what is left.
            if (count < 0 || count > package.Size() - package.GetPos())
            {
                return;
            }
            var known = new List<bool>(count);
            for (var i = 0; i < count; i++)
            {
                known.Add(package.ReadBool());
            }

            // The answers are handed over by caravan key, in the order the prefabs were asked.
            CaravanServer.Instance?.OnKnown(key, known);
        }

        private static void RPC_Open(long sender, ZPackage package)
        {
            // The requesting peer is passed along so the server can reply to that peer alone.
            CaravanServer.Instance?.OnOpen(sender, package.ReadString());
        }

        /// <summary>
        /// Reads in the order Trade writes; with no CaravanServer the trade grants 0, so the client
        /// gets everything back.
        /// </summary>
        private static void RPC_Trade(long sender, ZPackage package)
        {
            var key = package.ReadString();
            var buy = package.ReadBool();
            var prefab = package.ReadString();
            var packs = package.ReadInt();
            var pack = package.ReadInt();
            var price = package.ReadInt();
            var magic = package.ReadInt();

            var server = CaravanServer.Instance;
            var granted = server?.OnTrade(sender, key, buy, prefab, packs, pack, price, magic) ?? 0;

            // The perk bonus is worked out before the reply, which carries it.
            var friend = 0;
            // The saga credit and the friend bonus apply only to a trade that granted something,
            // and the bonus is worked out from granted times price.
            if (granted > 0)
            {
                Tavern.SagaServer.Instance?.Traded(sender);
                friend = Tavern.SagaPerks.CaravanBonus(sender, granted * price);
            }

            // The order must match RPC_Traded: buy, prefab, asked, granted, pack, price, rarity,
            // bonus, id.
            var reply = new ZPackage();
            reply.Write(buy);
            reply.Write(prefab);
            reply.Write(packs);
            reply.Write(granted);
            reply.Write(pack);
            reply.Write(price);
            reply.Write(magic);
            reply.Write(friend);

            // Each reply gets an id and is kept until the client acknowledges it.
            var id = Guid.NewGuid().ToString("N");
            reply.Write(id);
            // The stored bytes are what SendResult resends until OnAck receives this id.
            server?.KeepResult(sender, id, reply.GetArray());

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, TradedRpc, reply);
        }

        // A stored answer, sent again because the trade could not be confirmed.
        internal static void SendResult(long peer, byte[] reply)
        {
            // The stored bytes carry the same id, so a client that already applied the trade only
            // acknowledges it again.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, TradedRpc, new ZPackage(reply));
        }

        private static void RPC_Ack(long sender, string id)
        {
            CaravanServer.Instance?.OnAck(id);
        }

        private static void RPC_Hello(long sender, bool epicLoot)
        {
            CaravanServer.Instance?.OnHello(sender, epicLoot);
        }

        /// <summary>
        /// The client's copy of the last state broadcast, with its arrival time.
        /// </summary>
        internal sealed class State
        {
            public string Key;
            public CaravanPhase Phase;
            public Vector3 Position;
            public float Seconds;
            public float ReceivedAt;

            /// <summary>
            /// Counts down from the broadcast value: Seconds 300 received 100 s ago gives 200, and
            /// it stops at 0.
            /// </summary>
            public float SecondsNow => Mathf.Max(0f, Seconds - (Time.time - ReceivedAt));

            public bool Trading => Phase == CaravanPhase.Here || Phase == CaravanPhase.Leaving;
        }
    }
}
