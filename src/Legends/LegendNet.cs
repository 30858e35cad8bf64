/*
 * Carries legend events between the server and clients over routed RPCs, and keeps each client's
 * view of them: which legend roams, under what key, and the map pin for its area. The server sends
 * SpawnRpc to one chosen player, whose client spawns the legend and answers with SpawnedRpc. Kills
 * come back as KilledRpc, and the server broadcasts NoticeRpc for spawn, reminder, kill and
 * departure. Register must run once per session before any other call, since it wires the handlers
 * and wipes the state left from an earlier world. Every package is read in exactly the order its
 * sender wrote it.
 */
using System.Collections.Generic;
using ValdeTra.Contracts;
using ValdeTra.Tavern;
using ValdeTra.UI;
using UnityEngine;

namespace ValdeTra.Legends
{
    /// Сетевая часть легенд. Сервер решает, кто сейчас бродит; всем остальным он шлёт
    /// весточку и метку на карте. Кто вошёл позже, спрашивает текущую легенду через HelloRpc.
    internal static class LegendNet
    {
        /// <summary>
        /// RPC names shared by both sides; server and client must agree on them for any handler to
        /// fire.
        /// </summary>
        internal const string SpawnRpc = "LC_LegendSpawn", SpawnedRpc = "LC_LegendSpawned",
            NoticeRpc = "LC_LegendNotice", KilledRpc = "LC_LegendKilled", HelloRpc = "LC_LegendHello";

        /// <summary>
        /// ZdoKey holds the per-spawn key on the ZDOs of the legend and its minions, and
        /// LegendServer matches it before removing anything.
        /// </summary>
        internal const string ZdoLegend = "LC_Legend", ZdoKey = "LC_LegendKey";
        // Кто сейчас бродит: и запомнено входящим, и помечено на карте.
        internal static string CurrentLegendId { get; private set; }
        /// <summary>
        /// Prefers the local-language name from the catalog, and falls back to the name received in
        /// the last notice when this client's catalog lacks the id.
        /// </summary>
        internal static string CurrentLegendName =>
            CurrentLegendId == null ? null : LegendCatalog.Get(CurrentLegendId)?.LocalName ?? _currentName;
        /// <summary>
        /// Clears the current legend only when the key matches, so a notice about an older spawn
        /// cannot wipe a newer one.
        /// </summary>
        private static void Forget(string key)
        {
            if (key != _currentKey) return;
            CurrentLegendId = null;
            _currentKey = null;
            _currentName = null;
        }

        /// <summary>
        /// Map pins keyed by spawn key, so each notice replaces or removes exactly its own pin.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> Pins = new();
        // Тревога видна дальше, чем крики от логова, но не на другом краю мира:
        // кто далеко, тот узнает с метки на карте.
        private const float BannerRange = 300f;
        /// <summary>
        /// _currentName keeps the name from the notice for the fallback in CurrentLegendName.
        /// </summary>
        private static string _currentKey, _currentName;

        /// <summary>
        /// Spawn requests are registered on every peer but acted on only when they come from the
        /// server peer. Spawned, Killed and Hello are handled only on the server, which runs
        /// LegendServer.
        /// </summary>
        internal static void Register()
        {
            var routed = ZRoutedRpc.instance;
            routed.Register<ZPackage>(SpawnRpc, (sender, pkg) =>
            {
                if (sender == ZRoutedRpc.instance.GetServerPeerID()) LegendSpawner.Spawn(pkg.ReadString(), pkg.ReadString());
            });
            routed.Register<ZPackage>(NoticeRpc, RPC_Notice);
            if (ZNet.instance.IsServer())
            {
                routed.Register<ZPackage>(SpawnedRpc, RPC_Spawned);
                routed.Register<ZPackage>(KilledRpc, RPC_Killed);
                routed.Register(HelloRpc, sender => LegendServer.Instance?.SendCurrentTo(sender));
            }

            // Reset after registering, so a client entering another world starts without old pins
            // or a stale current legend.
            Pins.Clear();
            CurrentLegendId = null;
            _currentKey = null;
            _currentName = null;
        }

        /// <summary>
        /// Asks the server to resend the current legend. The server answers with a Reminder notice
        /// to this peer only, which is how a player who joins later gets the pin.
        /// </summary>
        internal static void SendHello()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), HelloRpc);
        }

        /// <summary>
        /// Sent by the client that tried the spawn; the key lets the server tell its pending
        /// request from a stale one. Fields go in the order RPC_Spawned reads them, and a null id
        /// is sent as an empty string.
        /// </summary>
        internal static void ReportSpawned(string key, bool ok, string id, Vector3 position, ZDOID zdo)
        {
            ZPackage pkg = new();
            pkg.Write(key); pkg.Write(ok); pkg.Write(id ?? ""); pkg.Write(position); pkg.Write(zdo);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), SpawnedRpc, pkg);
        }

        /// <summary>
        /// Packs the damagers as a count followed by id, name and score triples; RPC_Killed
        /// rebuilds the dictionary from the same layout.
        /// </summary>
        internal static void ReportKilled(string key, Dictionary<long, (string name, float score)> damagers)
        {
            ZPackage pkg = new();
            pkg.Write(key);
            pkg.Write(damagers.Count);
            foreach (KeyValuePair<long, (string name, float score)> d in damagers)
            {
                pkg.Write(d.Key);
                pkg.Write(d.Value.name ?? "");
                pkg.Write(d.Value.score);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), KilledRpc, pkg);
        }

        /// <summary>
        /// Reads the ReportSpawned fields in the same order and hands them to the server instance,
        /// if one is running.
        /// </summary>
        private static void RPC_Spawned(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            bool ok = pkg.ReadBool();
            string id = pkg.ReadString();
            Vector3 position = pkg.ReadVector3();
            ZDOID zdo = pkg.ReadZDOID();
            LegendServer.Instance?.OnSpawned(key, ok, id, position, zdo);
        }

        private static void RPC_Killed(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            int count = pkg.ReadInt();
            Dictionary<long, (string name, float score)> damagers = new();
            for (int i = 0; i < count; i++)
                damagers[pkg.ReadLong()] = (pkg.ReadString(), pkg.ReadSingle());
            LegendServer.Instance?.OnKilled(key, damagers);
        }

        /// <summary>
        /// A target of 0 broadcasts to everyone, while a peer id sends only to that peer, as
        /// SendCurrentTo does for reminders. The field order here is the order RPC_Notice reads.
        /// </summary>
        internal static void Announce(LegendNotice kind, LegendDef legend, string key, Vector3 area,
            float radius, string text, long target = 0)
        {
            ZPackage pkg = new();
            pkg.Write((int)kind);
            pkg.Write(legend.Id);
            pkg.Write(legend.Name ?? "");
            pkg.Write(legend.Epithet ?? "");
            pkg.Write(legend.Prefab ?? "");
            pkg.Write(key);
            pkg.Write(area);
            pkg.Write(radius);
            pkg.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(target == 0 ? ZRoutedRpc.Everybody : target, NoticeRpc, pkg);
        }

        private static void RPC_Notice(long sender, ZPackage pkg)
        {
            LegendNotice kind = (LegendNotice)pkg.ReadInt();
            string id = pkg.ReadString();
            string name = pkg.ReadString();
            string epithet = pkg.ReadString();
            string prefab = pkg.ReadString();
            string key = pkg.ReadString();
            Vector3 area = pkg.ReadVector3();
            float radius = pkg.ReadSingle();
            // The server sends text built for both languages, and it is rendered here for this
            // client.
            string text = Loc.Render(pkg.ReadString());

            // Имя берём из библиотеки, чтобы язык менялся по каждому клиенту, а не по серверному.
            LegendDef local = LegendCatalog.Get(id);
            if (local != null) { name = local.LocalName; epithet = local.LocalEpithet; }

            // A throwaway kill contract for the legend's prefab, built only so the notice shows
            // the same icon a kill contract for it would.
            Sprite icon = ContractIcons.For(new Contract
                { Kind = "kill", Targets = new List<string> { prefab } });
            switch (kind)
            {
                case LegendNotice.Spawned:
                case LegendNotice.Reminder:
                    // Spawned and Reminder both pin the area and record the legend, but only
                    // Spawned shows messages, so a reminder on join stays silent.
                    AddPin(key, area, radius, name);
                    CurrentLegendId = id;
                    _currentKey = key;
                    _currentName = name;
                    if (kind == LegendNotice.Spawned)
                    {
                        MessageHud.instance?.QueueUnlockMsg(icon, Loc.T("Появилась легенда: ", "A legend appeared: ") + name,
                            epithet + "\n" + BiomeName(area) + " — " + Loc.T("область отмечена на карте", "the area is marked on the map"));
                        Player me = Player.m_localPlayer;
                        // The banner shows only near the area: with a radius of 100, a player
                        // within 400 m of the centre sees it, while farther players rely on the
                        // message and the pin.
                        if (me != null && Vector3.Distance(me.transform.position, area) <= BannerRange + radius)
                            Banner.Show(Loc.T("ПОЯВИЛАСЬ ЛЕГЕНДА", "A LEGEND APPEARS"), name,
                                BannerStyle.Threat, BannerSound.Legend);
                    }

                    break;
                // Killed shows its banner to everyone whatever the distance; Gone only queues a
                // message.
                case LegendNotice.Killed:
                    RemovePin(key);
                    Forget(key);
                    MessageHud.instance?.QueueUnlockMsg(icon,
                        Loc.T("Легенда повержена: ", "Legend slain: ") + name, text);
                    Banner.Show(Loc.T("ЛЕГЕНДА ПОВЕРЖЕНА", "LEGEND SLAIN"), name,
                        BannerStyle.Triumph, BannerSound.Fanfare);
                    break;
                case LegendNotice.Gone:
                    RemovePin(key);
                    Forget(key);
                    MessageHud.instance?.QueueUnlockMsg(icon,
                        Loc.T("Легенда ушла: ", "Legend gone: ") + name, text);
                    break;
            }
        }

        /// <summary>
        /// Any biome not listed, or a missing world generator, falls through to the generic text.
        /// </summary>
        private static string BiomeName(Vector3 point)
        {
            Heightmap.Biome biome = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(point)
                : Heightmap.Biome.None;
            return biome switch
            {
                Heightmap.Biome.Meadows => Loc.T("Луга", "Meadows"),
                Heightmap.Biome.BlackForest => Loc.T("Чёрный лес", "Black Forest"),
                Heightmap.Biome.Swamp => Loc.T("Болото", "Swamp"),
                Heightmap.Biome.Mountain => Loc.T("Горы", "Mountains"),
                Heightmap.Biome.Plains => Loc.T("Равнины", "Plains"),
                Heightmap.Biome.Mistlands => Loc.T("Туманные земли", "Mistlands"),
                Heightmap.Biome.AshLands => Loc.T("Пепельные земли", "Ashlands"),
                Heightmap.Biome.DeepNorth => Loc.T("Глубокий север", "Deep North"),
                _ => Loc.T("Где-то в мире", "Somewhere in the world"),
            };
        }

        /// <summary>
        /// Removing first keeps one pin per key when a reminder repeats a spawn notice. The pin's
        /// world size is the diameter, so a radius of 100 draws a 200 m circle.
        /// </summary>
        private static void AddPin(string key, Vector3 area, float radius, string name)
        {
            if (Minimap.instance == null) return;
            RemovePin(key);
            Minimap.PinData pin = Minimap.instance.AddPin(area, Minimap.PinType.EventArea,
                Loc.T("Легенда: ", "Legend: ") + name, false, false, 0, default);
            if (pin != null)
            {
                pin.m_worldSize = radius * 2f;
                Pins[key] = pin;
            }
        }

        /// <summary>
        /// The entry is dropped even without a minimap, so the dictionary never keeps a key whose
        /// legend has already ended.
        /// </summary>
        private static void RemovePin(string key)
        {
            if (Minimap.instance != null && Pins.TryGetValue(key, out Minimap.PinData pin))
                Minimap.instance.RemovePin(pin);
            Pins.Remove(key);
        }
    }
}
