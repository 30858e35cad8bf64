using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ValdeTra.UI;
using UnityEngine;

namespace ValdeTra.Tavern
{
    /// <summary>
    /// What travels between the server's saga and every screen that reads it. The clients keep a
    /// copy of the last hundred entries, so a wall can write the whole of it without asking again.
    /// </summary>
    [HarmonyPatch]
    internal static class SagaNet
    {
        /// <summary>
        /// Names the clients send to the server. Each handler registered under a name must match
        /// the sender's name exactly, or the call is never heard.
        /// </summary>
        const string HelloRpc = "LC_SagaHello";
        const string WearRpc = "LC_SagaWear";
        const string DrinkRpc = "LC_SagaDrink";
        const string HangoverRpc = "LC_SagaHangover";
        const string StatsRpc = "LC_SagaStats";
        const string NightKillRpc = "LC_SagaNightKill";

        /// <summary>
        /// Names the server sends to the clients.
        /// </summary>
        const string EntriesRpc = "LC_SagaEntries";
        const string PlayersRpc = "LC_SagaPlayers";
        const string TitleRpc = "LC_SagaTitle";

        /// <summary>What the walls read, and what the server keeps. Newest last.</summary>
        internal static readonly List<SagaEntry> Entries = [];

        /// <summary>Everyone the book knows, by id.</summary>
        internal static readonly Dictionary<long, SagaPlayer> Players = [];

        /// <summary>Who wears what, as last told. It is how a name comes to say who it is.</summary>
        static readonly Dictionary<long, string> Worn = [];

        internal static int TotalEntries { get; private set; }
        internal static int RaidsRepelled { get; private set; }
        internal static int LastBloodMoonDay { get; private set; } = -1;

        /// <summary>Goes up whenever the book changes.</summary>
        internal static int Revision { get; private set; }

        /// <summary>Everyone listens for the book; only the server listens for what players report.</summary>
        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            rpc.Register<ZPackage>(EntriesRpc, RPC_Entries);
            rpc.Register<ZPackage>(PlayersRpc, RPC_Players);
            rpc.Register<ZPackage>(TitleRpc, RPC_Title);
            // Player reports are acted on only by the server. A client that registered these would
            // have no saga to change.
            if (ZNet.instance.IsServer())
            {
                rpc.Register(HelloRpc, (long sender) => SagaServer.Instance?.OnHello(sender));
                rpc.Register<ZPackage>(WearRpc, RPC_Wear);
                rpc.Register<ZPackage>(DrinkRpc, RPC_Drink);
                rpc.Register<ZPackage>(HangoverRpc, RPC_Hangover);
                rpc.Register<ZPackage>(StatsRpc, RPC_Stats);
                rpc.Register<ZPackage>(NightKillRpc, RPC_NightKill);
            }
            // A fresh registration starts from an empty book. The Revision bump makes every wall
            // redraw, even when the book was already empty.
            Entries.Clear();
            Players.Clear();
            Worn.Clear();
            TotalEntries = 0;
            RaidsRepelled = 0;
            LastBloodMoonDay = -1;
            Revision++;
        }

        /// <summary>
        /// Null both when there is no local player and when the last player list the book received
        /// did not include her.
        /// </summary>
        internal static SagaPlayer Me =>
            Player.m_localPlayer != null && Players.TryGetValue(Player.m_localPlayer.GetPlayerID(), out var me)
                ? me : null;

        /// <summary>Who wears this out there, if the book was listening when she chose.</summary>
        internal static string WornId(long playerId) => Worn.TryGetValue(playerId, out var id) ? id : null;

        /// <summary>The name of the title she wears, where the book has heard of her wearing one.</summary>
        internal static string WornTitle(long playerId)
        {
            // With the pack or the tavern switched off, no one shows a title, even though Worn
            // still holds what was last received.
            if (!Shown || !Worn.TryGetValue(playerId, out var id)) return null;
            return SagaTitles.Get(id)?.Name();
        }

        /// <summary>Her name as the tavern has known it, with her title after it.</summary>
        internal static string WithTitle(long playerId, string name)
        {
            string title = WornTitle(playerId);
            // With no title, the name comes back unchanged. Otherwise the title follows a comma,
            // as in "name, title".
            return string.IsNullOrEmpty(title) ? name : $"{name}, {title}";
        }

        static bool Shown => PackConfig.Enabled.Value && Tavern.Enabled;

        /// <summary>The slayers of the realm's own kings, at most one each, most recent first. The
        /// saga keeps every one that ever happened, so what the hall asks for is computed here.</summary>
        internal static List<SagaEntry> SlainLegends(int max) =>
            [.. Entries
                .Where(e => e.Kind == SagaKind.LegendSlain && !string.IsNullOrEmpty(e.Id))
                .Reverse()
                .GroupBy(e => e.Id)
                .Select(g => g.First())
                .Take(max)];

        // ----- asking -----

        /// <summary>Asks the server for the whole book.</summary>
        internal static void Hello()
        {
            // Before the network is up there is no one to ask.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), HelloRpc);
        }

        /// <summary>Her choice of title, sent to the server as text.</summary>
        internal static void Wear(string choice)
        {
            Player me = Player.m_localPlayer;
            if (me == null || ZRoutedRpc.instance == null) return;
            ZPackage pkg = new();
            pkg.Write(me.GetPlayerID());
            // A null choice is sent as an empty string, so the server's ReadString always finds a
            // string to read.
            pkg.Write(choice ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), WearRpc, pkg);
        }

        internal static void ReportDrink(string meadId)
        {
            ZPackage pkg = Mine();
            if (pkg == null) return;
            pkg.Write(meadId ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), DrinkRpc, pkg);
        }

        internal static void ReportHangover()
        {
            ZPackage pkg = Mine();
            if (pkg != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), HangoverRpc, pkg);
        }

        /// <summary>Tells the server she took a creature at night.</summary>
        internal static void ReportNightKill()
        {
            ZPackage pkg = Mine();
            if (pkg != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), NightKillRpc, pkg);
        }

        /// <summary>Pieces built, trees felled and deaths, as her profile counts them.</summary>
        internal static void ReportStats()
        {
            var stats = Game.instance?.GetPlayerProfile()?.m_playerStats;

            // This local function reads stats[0]. It is only called after the null and length
            // check below.
            int Stat(PlayerStatType type) =>
                stats[0].m_stats.TryGetValue(type, out float v) ? Mathf.Max(0, Mathf.FloorToInt(v)) : 0;

            if (stats == null || stats.Length == 0) return;
            ZPackage pkg = Mine();
            if (pkg == null) return;
            pkg.Write(Stat(PlayerStatType.Builds));
            pkg.Write(Stat(PlayerStatType.Tree));
            pkg.Write(Stat(PlayerStatType.Deaths));
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), StatsRpc, pkg);
        }

        /// <summary>
        /// Every report starts with the player's id and then her name. The server handlers read
        /// them in that order before anything else. Null means nothing is sent, including when the
        /// tavern is off.
        /// </summary>
        private static ZPackage Mine()
        {
            Player me = Player.m_localPlayer;
            if (me == null || ZRoutedRpc.instance == null || !Tavern.Enabled) return null;
            ZPackage pkg = new();
            pkg.Write(me.GetPlayerID());
            pkg.Write(me.GetPlayerName());
            return pkg;
        }

        // ----- receiving -----

        private static void RPC_Entries(long sender, ZPackage pkg)
        {
            // Replace drops the local copy before the entries are appended. Otherwise they are
            // added after what is already held.
            bool replace = pkg.ReadBool();
            int count = pkg.ReadInt();
            if (replace) Entries.Clear();
            for (int i = 0; i < count; i++) Entries.Add(SagaEntry.Read(pkg));
            // Only the newest hundred are kept. With 95 held and 10 appended, the first 5 are
            // dropped.
            if (Entries.Count > SagaServer.SentEntries) Entries.RemoveRange(0, Entries.Count - SagaServer.SentEntries);
            Revision++;
        }

        private static void RPC_Players(long sender, ZPackage pkg)
        {
            // The read order must match the write order in SendPlayers.
            TotalEntries = pkg.ReadInt();
            RaidsRepelled = pkg.ReadInt();
            LastBloodMoonDay = pkg.ReadInt();
            int count = pkg.ReadInt();
            // Every player list fully replaces the players and their titles. Someone left out of
            // the list loses both.
            Players.Clear();
            Worn.Clear();
            for (int i = 0; i < count; i++)
            {
                var p = SagaPlayer.Read(pkg, out string worn);
                Players[p.Id] = p;
                if (!string.IsNullOrEmpty(worn)) Worn[p.Id] = worn;
            }
            Revision++;
        }

        /// <summary>Someone took a title: the banner where she can see it, and a line in the chat.</summary>
        private static void RPC_Title(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            string name = pkg.ReadString();
            SagaTitle title = SagaTitles.Get(pkg.ReadString());
            Player me = Player.m_localPlayer;
            // An unknown title id, a screen without a player, or hidden titles all end here
            // without a banner or a chat line.
            if (title == null || me == null || !Shown) return;

            // Only the player who earned the title gets the banner and the hint. Everyone gets the
            // chat line.
            if (me.GetPlayerID() == id)
            {
                // The perk text is shown only while perks are switched on.
                string perk = title.Perk != null && SagaPerks.Enabled ? title.Perk() : null;
                SoundFx.Play("title");
                Banner.Show(Loc.T("НОВЫЙ ТИТУЛ", "NEW TITLE"),
                    perk != null ? $"{title.Name()}. {perk}" : title.Name(), BannerStyle.Triumph, BannerSound.None);
                me.Message(MessageHud.MessageType.TopLeft, Loc.T("Титул можно выбрать у стены саги", "You can pick the title you wear at the saga wall"));
            }

            Chat.instance?.AddString(Loc.T("Сага", "Saga"),
                Loc.T(name + " получает титул «" + title.Name() + "»!", name + " earns the title \"" + title.Name() + "\"!"),
                global::Talker.Type.Normal);
        }

        /// <summary>Her title after her name, wherever the game asks for it.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
        [HarmonyPostfix]
        static void TitleInName(Player __instance, ref string __result)
        {
            try
            {
                // Skips the work while no one wears a title. Also skips players whose network view
                // is gone.
                if (Worn.Count == 0 || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                __result = WithTitle(__instance.GetPlayerID(), __result);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Saga: title in a name failed: {ex.Message}");
            }
        }

        /// <summary>A creature she finished off at night is told to the server, which counts it
        /// only under a risen blood moon.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        [HarmonyPrefix]
        static void NightKill(Character __instance)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || __instance is Player || !EnvMan.IsNight()) return;
                if (__instance.m_lastHit?.GetAttacker() == me) ReportNightKill();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Saga: night kill not reported: {ex.Message}");
            }
        }

        private static void RPC_Wear(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            string choice = pkg.ReadString();
            // The sender's peer id travels along with the id the package claims.
            SagaServer.Instance?.OnWear(sender, id, choice);
        }

        private static void RPC_Drink(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            string name = pkg.ReadString();
            // The mead id is optional. A package that ends after the name gives an empty id.
            string meadId = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
            SagaServer.Instance?.OnDrink(sender, id, name, meadId);
        }

        private static void RPC_Hangover(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            string name = pkg.ReadString();
            SagaServer.Instance?.OnHangover(sender, id, name);
        }

        private static void RPC_NightKill(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            string name = pkg.ReadString();
            SagaServer.Instance?.OnNightKill(sender, id, name);
        }

        private static void RPC_Stats(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            string name = pkg.ReadString();
            int builds = pkg.ReadInt();
            int trees = pkg.ReadInt();
            int deaths = pkg.ReadInt();
            SagaServer.Instance?.OnStats(sender, id, name, builds, trees, deaths);
        }

        /// <summary>
        /// The write order must match RPC_Players.
        /// </summary>
        internal static void SendPlayers(long peer, int totalEntries, int raidsRepelled,
            int lastBloodMoonDay, ICollection<SagaPlayer> players)
        {
            ZPackage pkg = new();
            pkg.Write(totalEntries);
            pkg.Write(raidsRepelled);
            pkg.Write(lastBloodMoonDay);
            pkg.Write(players.Count);
            foreach (var p in players) p.Write(pkg);
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, PlayersRpc, pkg);
        }

        internal static void SendEntries(long peer, bool replace, IList<SagaEntry> entries)
        {
            ZPackage pkg = new();
            pkg.Write(replace);
            pkg.Write(entries.Count);
            foreach (SagaEntry e in entries) e.Write(pkg);
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, EntriesRpc, pkg);
        }

        internal static void NewTitle(long playerId, string name, string titleId)
        {
            ZPackage pkg = new();
            pkg.Write(playerId);
            pkg.Write(name ?? "");
            pkg.Write(titleId);
            // Peer 0 is ZRoutedRpc's "everybody" target, so the news reaches every peer.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0, TitleRpc, pkg);
        }
    }

    /// <summary>What a saga entry is called in the walls that write it.</summary>
    internal static class SagaText
    {
        /// <summary>One line of the saga, with the day in front of it.</summary>
        internal static string Line(SagaEntry e) =>
            Loc.T($"День {e.Day} — {Text(e)}", $"Day {e.Day} — {Text(e)}");

        /// <summary>What happened, with everyone who took part, by name.</summary>
        internal static string Text(SagaEntry e)
        {
            string who = People(e);
            string what = Name(e);
            // A kind not listed here shows as "…".
            return e.Kind switch
            {
                SagaKind.BloodMoon => e.People.Count > 0
                    ? Loc.T($"Пережита кровавая луна. Рассвет встретили: {who}.",
                          $"A blood moon was survived. Those who saw the dawn: {who}.")
                    : Loc.T("Пережита кровавая луна.", "A blood moon was survived."),
                SagaKind.RaidRepelled => Loc.T($"Набег отбит: {what}. Защитники: {who}.",
                                             $"A raid was repelled: {what}. Defenders: {who}."),
                SagaKind.RaidFailed => Loc.T($"Набег не отбит: {what}. Враги ушли непобеждёнными.",
                                           $"A raid was not repelled: {what}. The enemy left unbeaten."),
                SagaKind.LegendSlain => e.People.Count > 0
                    ? Loc.T($"Повержена легенда: {what}. Победители: {who}.",
                          $"A legend was slain: {what}. Victors: {who}.")
                    : Loc.T($"Повержена легенда: {what}, но не рукой героя.",
                          $"A legend was slain: {what}, though by no hero's hand."),
                SagaKind.LegendLeft => Loc.T($"Легенда ушла непобеждённой: {what}.",
                                           $"A legend left unbeaten: {what}."),
                SagaKind.Boss => Loc.T($"Повержен босс: {what}. Рядом были: {who}.",
                                     $"A boss was felled: {what}. Present: {who}."),
                SagaKind.Feast => e.Solo
                    ? Loc.T($"Пир с Сигрун: {who}.", $"A feast with Sigrun: {who}.")
                    : Loc.T($"Пир на {e.Number} гостей: {who}.", $"A feast of {e.Number} guests: {who}."),
                SagaKind.Celebration => Loc.T($"Праздник в таверне: {Loc.Render(e.Text)}.",
                                            $"A celebration at the tavern: {Loc.Render(e.Text)}."),
                _ => "…",
            };
        }

        /// <summary>Who took part, by their names as the saga reads them.</summary>
        internal static string People(SagaEntry e) =>
            e.People.Count > 0 ? string.Join(", ", e.People.Select(p => p.Item2)) : Loc.T("никто", "nobody");

        /// <summary>
        /// What a legend is named and what a slain boss was named, from the book where the mod has
        /// one, and from the game where it has not: a boss the mod never saw has no name of its own
        /// for us, but the game's prefab still does.
        /// </summary>
        internal static string Name(SagaEntry e)
        {
            // A legend missing from the catalogue falls through to the names stored in the entry.
            if (e.Kind is SagaKind.LegendSlain or SagaKind.LegendLeft)
            {
                Legends.LegendDef l = Legends.LegendCatalog.Get(e.Id);
                if (l != null) return l.LocalName;
            }
            else if (e.Kind == SagaKind.Boss)
            {
                // When the prefab, its Character or the localization is missing, the raw id is
                // shown instead.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(e.Id) : null;
                Character c = prefab != null ? prefab.GetComponent<Character>() : null;
                if (c != null && Localization.instance != null) return Localization.instance.Localize(c.m_name);
                return e.Id;
            }
            // Every other kind uses the names stored with the entry, in the current language.
            return Loc.Pick(Loc.Both(e.NameRu, e.NameEn));
        }
    }
}
