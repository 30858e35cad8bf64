/*
 * Carries altar state between the server and clients over routed RPCs. A client sends Hello after
 * registering, and the server answers through SendState with each god's favor, the favor needed,
 * the remaining blessing seconds, the top givers and, when asked, the gods file text. RPC_State
 * then replaces the Client snapshot and bumps Revision. Offer takes items from the local inventory
 * and sends them to the server, whose reply RPC_Offered reports the points gained. Blessed
 * broadcasts a blessing to everyone, and RPC_Blessed handles it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Altar
{
    /// <summary>
    /// Altar RPC: the server sends the current favor of all gods and, when needed, the gods file.
    /// A client requests HELLO once it has connected to the server.
    /// </summary>
    internal static class AltarNet
    {
        private const string StateRpc = "LC_AltarState";
        private const string HelloRpc = "LC_AltarHello";
        private const string OfferRpc = "LC_AltarOffer";
        private const string OfferedRpc = "LC_AltarOffered";
        private const string BlessedRpc = "LC_AltarBlessed";

        /// <summary>
        /// Increases on every Register and every received state, so a reader that remembers the
        /// last value can tell the Client snapshot was replaced.
        /// </summary>
        internal static int Revision { get; private set; }
        /// <summary>
        /// Client-side copy of the last state from the server, keyed by god id. RPC_State clears
        /// and refills it as a whole.
        /// </summary>
        internal static readonly Dictionary<string, GodState> Client = new Dictionary<string, GodState>();

        internal sealed class GodState
        {
            public float Favor, Needed, Remaining;
            /// <summary>
            /// Local Time.time when the state arrived; SecondsLeft subtracts the time since then
            /// from Remaining.
            /// </summary>
            public float ReceivedAt;
            /// <summary>
            /// Holds at most eight entries, highest first, with points rounded to whole numbers by
            /// SendState.
            /// </summary>
            public List<(string who, int points)> Givers = new List<(string, int)>();
        }

        internal static void Register()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            // Handlers for server replies and broadcasts are registered on every peer, including
            // the server, which also receives Everybody broadcasts.
            routed.Register<ZPackage>(StateRpc, RPC_State);
            routed.Register<ZPackage>(OfferedRpc, RPC_Offered);
            routed.Register<string, float>(BlessedRpc, RPC_Blessed);
            // Only the server answers Hello and credits offerings.
            if (ZNet.instance.IsServer())
            {
                routed.Register(HelloRpc, (long sender) => RPC_Hello(sender));
                routed.Register<ZPackage>(OfferRpc, RPC_Offer);
            }
            // Drops any snapshot from a previous session before new state arrives.
            Client.Clear();
            Revision++;
            Blessings.Ensure();
            // Sent after the handlers exist so the server's reply can be read. The server holds
            // the state itself and never asks.
            if (!ZNet.instance.IsServer()) { Hello(); }
        }

        /// <summary>
        /// Counts down locally between updates: Remaining 300 received at time 100 gives 240 at
        /// time 160. The value can fall below zero, and unknown gods give 0.
        /// </summary>
        internal static double SecondsLeft(string god)
            => Client.TryGetValue(god, out GodState state)
                ? state.Remaining - (Time.time - state.ReceivedAt) : 0;

        /// <summary>Gods currently blessing the group.</summary>
        internal static IEnumerable<God> ActiveGods()
            => AltarCatalog.Current.Gods.Where(g => SecondsLeft(g.Id) > 0);

        internal static void Hello()
            => ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.instance.GetServerPeerID(), HelloRpc);

        private static void RPC_State(long sender, ZPackage pkg)
        {
            // The read order must mirror SendState exactly. A non-empty text is the gods file and
            // goes to AltarCatalog.Receive before the god list is read.
            string text = pkg.ReadString();
            if (text.Length > 0) { AltarCatalog.Receive(text); }
            Client.Clear();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string god = pkg.ReadString();
                GodState state = new GodState
                {
                    Favor = pkg.ReadSingle(),
                    Needed = pkg.ReadSingle(),
                    Remaining = pkg.ReadSingle(),
                    ReceivedAt = Time.time
                };
                int g = pkg.ReadInt();
                // Each giver is a name followed by whole points.
                for (int k = 0; k < g; k++) { state.Givers.Add((pkg.ReadString(), pkg.ReadInt())); }
                Client[god] = state;
            }
            Revision++;
        }

        /// <summary>Sacrifice "count" of an item to the chosen god - removed from the inventory, the server credits it to favor.</summary>
        internal static bool Offer(God god, string prefab, int count)
        {
            Player player = Player.m_localPlayer;
            string itemName = ItemName(prefab);
            // A prefab with no in-game name cannot be removed from the inventory, so the offer
            // fails before anything is taken.
            if (player == null || itemName == null || count <= 0) { return false; }
            Inventory inventory = player.GetInventory();
            // Never offers more than the player carries: asking for 10 with 4 in the inventory
            // removes and sends 4.
            count = Mathf.Min(count, inventory.CountItems(itemName));
            if (count <= 0) { return false; }
            // Items leave the inventory before the server replies; a rejection arrives later in
            // RPC_Offered.
            inventory.RemoveItem(itemName, count);
            ZPackage pkg = new ZPackage();
            pkg.Write(god.Id);
            pkg.Write(prefab);
            pkg.Write(count);
            // The player name becomes the giver key on the server.
            pkg.Write(player.GetPlayerName());
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.instance.GetServerPeerID(), OfferRpc, pkg);
            return true;
        }

        /// <summary>In-game name of the item prefab - so the client removes exactly this item.</summary>
        internal static string ItemName(string prefab)
        {
            GameObject item = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            // Returns null when ObjectDB is not ready, the prefab is unknown or the prefab has no
            // ItemDrop.
            return item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name : null;
        }

        private static void RPC_Offered(long sender, ZPackage pkg)
        {
            string god = pkg.ReadString();
            string prefab = pkg.ReadString();
            int count = pkg.ReadInt();
            float points = pkg.ReadSingle();
            Player player = Player.m_localPlayer;
            // The prefab and count of a rejected offering go to Contracts.ContractNet.GiveOrKeep
            // before the player check, so this call runs even with no local player.
            if (points <= 0) { Contracts.ContractNet.GiveOrKeep(prefab, count); }
            if (player == null) { return; }
            God target = AltarCatalog.Current.Find(god);
            if (points <= 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("Бог не принял этот дар",
                          "The god did not accept this offering"));
                return;
            }
            // Points show at most one decimal: 12.5 appears as +12.5 and 12 as +12.
            player.Message(MessageHud.MessageType.Center,
                Loc.T($"{target?.LocalName} принимает дар: {Storage.ItemNames.Get(prefab)} ×{count} (+{points:0.#})",
                      $"{target?.LocalName} accepts the offering: {Storage.ItemNames.Get(prefab)} ×{count} (+{points:0.#})"));
        }

        private static void RPC_Blessed(long sender, string godId, float seconds)
        {
            God god = AltarCatalog.Current.Find(godId);
            if (god == null || Player.m_localPlayer == null) { return; }
            // The god's favour title makes her own blessing last longer.
            if (Tavern.SagaPerks.BlessingShare > 0f) Blessings.Lengthen(godId, seconds * (1f + Tavern.SagaPerks.BlessingShare));
            UI.SoundFx.Play("blessing");
            MessageHud.instance?.QueueUnlockMsg(
                Storage.StorageWindow.ItemIcon(god.Icon),
                Loc.T(god.LocalName + " благословляет вас", god.LocalName + " blesses you"),
                Loc.T($"На {Mathf.CeilToInt(seconds / 60f)} мин: {Blessings.Describe(god)}.",
                      $"For {Mathf.CeilToInt(seconds / 60f)} min: {Blessings.Describe(god)}."));
        }

        internal static void SendState(long peer, AltarServer server, bool withFile)
        {
            ZPackage pkg = new ZPackage();
            // An empty text tells RPC_State that no gods file follows.
            pkg.Write(withFile ? AltarCatalog.Text : "");
            List<God> gods = AltarCatalog.Current.Gods;
            pkg.Write(gods.Count);
            foreach (God god in gods)
            {
                // StateOf creates an empty entry for any god that has none yet, so every catalog
                // god is sent.
                AltarServer.State state = server.StateOf(god.Id);
                pkg.Write(god.Id);
                pkg.Write(state.Favor);
                // The same needed favor is written for every god.
                pkg.Write(server.Needed);
                pkg.Write(state.Remaining);
                // Only the eight largest givers are sent, so 12.6 and 3.4 points arrive as 13 and
                // 3.
                List<KeyValuePair<string, float>> top = state.Givers
                    .OrderByDescending(kv => kv.Value).Take(8).ToList();
                pkg.Write(top.Count);
                foreach (KeyValuePair<string, float> giver in top)
                {
                    pkg.Write(giver.Key);
                    pkg.Write(Mathf.RoundToInt(giver.Value));
                }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, StateRpc, pkg);
        }

        internal static void Blessed(string godId, float seconds)
            => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, BlessedRpc, godId, seconds);

        /// <summary>
        /// Ignored when no AltarServer is running.
        /// </summary>
        private static void RPC_Hello(long sender) => AltarServer.Instance?.OnHello(sender);

        private static void RPC_Offer(long sender, ZPackage pkg)
        {
            string god = pkg.ReadString();
            string prefab = pkg.ReadString();
            int count = pkg.ReadInt();
            string giver = pkg.ReadString();
            // With no running AltarServer the points are 0, and the client treats the offering as
            // rejected.
            float points = AltarServer.Instance?.OnOffer(god, prefab, count, giver) ?? 0;
            ZPackage answer = new ZPackage();
            // The reply echoes god, prefab and count so RPC_Offered can use them without keeping
            // any local record of the offer.
            answer.Write(god);
            answer.Write(prefab);
            answer.Write(count);
            answer.Write(points);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, OfferedRpc, answer);
        }
    }
}
