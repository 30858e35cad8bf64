/*
 * Runs one legend creature per world. On a timer the server picks one ready player who stands in a
 * biome with an eligible legend and asks only that peer to spawn it. The spawn report arrives
 * under a one-off key, and the server then records the legend, saves it to a per-world file and
 * broadcasts a notice that clients turn into a map pin and messages. A kill report with per-player
 * damage pays shared rewards, and running out of lifetime destroys the key-tagged objects instead.
 * LegendNet holds the wire formats and the client pin table, and LegendServer holds the state,
 * which exists only where LegendServer.Start has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using ValdeTra.Caravan;
using ValdeTra.Tavern;
using ValdeTra.UI;
using UnityEngine;

namespace ValdeTra.Legends
{
    // Сетевые сообщения. Клиент→сервер — появление, смерть и подключение,
    // сервер→один клиент — заявка на появление, сервер→все — оповещения.
    internal static class LegendNet
    {
        /// <summary>
        /// Routed RPCs are matched by these names, so every peer must use the same strings.
        /// </summary>
        internal const string SpawnRpc = "LC_LegendSpawn"; // (legendId, key)
        internal const string SpawnedRpc = "LC_LegendSpawned";
        internal const string NoticeRpc = "LC_LegendNotice";
        internal const string KilledRpc = "LC_LegendKilled";
        internal const string HelloRpc = "LC_LegendHello";

        // На объекте создания и убийства: оттуда его проверяет сервер.
        internal const string ZdoLegend = "LC_Legend";
        /// <summary>
        /// RemoveAll destroys an object only when this field equals the legend's spawn key.
        /// </summary>
        internal const string ZdoKey = "LC_LegendKey";

        /// <summary>
        /// The Spawned banner appears only within this many metres plus the area radius, so a
        /// radius of 200 shows it up to 500 m from the area centre.
        /// </summary>
        private const float BannerRange = 300f;

        /// <summary>
        /// Spawn and notice handlers are registered on every peer. Spawned, killed and hello
        /// handlers are registered only on the server, because they feed LegendServer.Instance.
        /// Pins.Clear only forgets pin entries kept from an earlier session.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            rpc.Register<ZPackage>(SpawnRpc, (_, pkg) =>
                LegendSpawner.Spawn(pkg.ReadString(), pkg.ReadString()));
            rpc.Register<ZPackage>(NoticeRpc, RPC_Notice);
            if (ZNet.instance.IsServer())
            {
                rpc.Register<ZPackage>(SpawnedRpc, RPC_Spawned);
                rpc.Register<ZPackage>(KilledRpc, RPC_Killed);
                // The sender id is passed on, so the Reminder goes only to the peer that said
                // hello.
                rpc.Register(HelloRpc, (_) => LegendServer.Instance?.SendCurrentTo(_));
            }
            Pins.Clear();
        }

        /// <summary>
        /// Asks the server to resend the current legend. It does nothing while the routed RPC
        /// system is absent.
        /// </summary>
        internal static void SendHello()
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), HelloRpc);
        }

        /// <summary>
        /// The field order here (key, ok, id with null sent as empty, position, zdo) must match the
        /// reads in RPC_Spawned.
        /// </summary>
        internal static void ReportSpawned(string key, bool ok, string id, Vector3 position, ZDOID zdo)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(key); pkg.Write(ok); pkg.Write(id ?? "");
            pkg.Write(position); pkg.Write(zdo);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), SpawnedRpc, pkg);
        }

        /// <summary>
        /// Writes a count, then that many triples of peer id, name (null sent as empty) and damage.
        /// RPC_Killed reads them back in that order.
        /// </summary>
        internal static void ReportKilled(string key, Dictionary<long, (string name, float damage)> damagers)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(key); pkg.Write(damagers.Count);
            foreach (KeyValuePair<long, (string name, float damage)> d in damagers)
            {
                pkg.Write(d.Key); pkg.Write(d.Value.name ?? ""); pkg.Write(d.Value.damage);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), KilledRpc, pkg);
        }

        /// <summary>
        /// The sender is not checked; the package is decoded and passed to the server instance if
        /// there is one.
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

        /// <summary>
        /// Rebuilds the damage table from the count, so a count of 2 reads two id/name/damage
        /// triples. A repeated id would keep the later pair.
        /// </summary>
        private static void RPC_Killed(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            int count = pkg.ReadInt();
            Dictionary<long, (string name, float damage)> damagers = new Dictionary<long, (string name, float damage)>();
            for (int i = 0; i < count; i++)
                damagers[pkg.ReadLong()] = (pkg.ReadString(), pkg.ReadSingle());
            LegendServer.Instance?.OnKilled(key, damagers);
        }

        /// <summary>
        /// A target of 0 broadcasts to everybody, and any other value goes to that one peer. The
        /// legend must not be null, because its Id is written directly.
        /// </summary>
        internal static void Announce(LegendNotice kind, LegendDef legend, string key, Vector3 area, float radius,
            string text, long target = 0)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((int)kind);
            pkg.Write(legend.Id); pkg.Write(legend.Name ?? ""); pkg.Write(legend.Epithet ?? ""); pkg.Write(legend.Prefab ?? "");
            pkg.Write(key);
            pkg.Write(area); pkg.Write(radius);
            pkg.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(target == 0 ? ZRoutedRpc.Everybody : target, NoticeRpc, pkg);
        }

        private static void RPC_Notice(long sender, ZPackage pkg)
        {
            // The reads below mirror the write order in Announce exactly.
            LegendNotice kind = (LegendNotice)pkg.ReadInt();
            string id = pkg.ReadString();
            string name = pkg.ReadString();
            string epithet = pkg.ReadString();
            string prefab = pkg.ReadString();
            string key = pkg.ReadString();
            Vector3 area = pkg.ReadVector3();
            float radius = pkg.ReadSingle();
            // The text comes from Loc.Both on the server and is rendered locally here.
            string extra = Loc.Render(pkg.ReadString());

            // Известная клиенту легенда показывается на его языке.
            LegendDef def = LegendCatalog.Get(id);
            if (def != null)
            {
                name = def.LocalName;
                epithet = def.LocalEpithet;
            }
            // The icon is taken as if for a kill contract that targets the legend prefab.
            Sprite icon = Contracts.ContractIcons.For(new Contracts.Contract { Kind = "kill", Targets = new System.Collections.Generic.List<string> { prefab } });

            switch (kind)
            {
                case LegendNotice.Spawned:
                case LegendNotice.Reminder:
                    // Spawned and Reminder both place the pin. Only Spawned queues the message and
                    // banner, so a reconnecting player just gets the pin back.
                    AddPin(key, area, radius, name);
                    if (kind == LegendNotice.Spawned)
                    {
                        MessageHud.instance?.QueueUnlockMsg(icon, Loc.T("Появилась легенда: ", "A legend appeared: ") + name,
                            epithet + "\n" + BiomeName(area) + " — " + Loc.T("область отмечена на карте", "the area is marked on the map"));
                        Player p = Player.m_localPlayer;
                        // The banner is skipped when no local player exists.
                        if (p != null && Vector3.Distance(p.transform.position, area) <= BannerRange + radius)
                            Banner.Show(Loc.T("ПОЯВИЛАСЬ ЛЕГЕНДА", "A LEGEND APPEARS"), name, BannerStyle.Threat, BannerSound.Legend);
                    }
                    break;
                // Killed shows its banner to everyone, with no distance check.
                case LegendNotice.Killed:
                    RemovePin(key);
                    MessageHud.instance?.QueueUnlockMsg(icon, Loc.T("Легенда повержена: ", "Legend slain: ") + name, extra);
                    Banner.Show(Loc.T("ЛЕГЕНДА ПОВЕРЖЕНА", "LEGEND SLAIN"), name, BannerStyle.Triumph, BannerSound.Fanfare);
                    break;
                // Gone only removes the pin and queues a message, with no banner.
                case LegendNotice.Gone:
                    RemovePin(key);
                    MessageHud.instance?.QueueUnlockMsg(icon, Loc.T("Легенда ушла: ", "Legend gone: ") + name, extra);
                    break;
            }
        }

        /// <summary>
        /// Falls back to "somewhere in the world" when no world generator exists or the biome value
        /// matches none of the single cases below.
        /// </summary>
        private static string BiomeName(Vector3 point)
        {
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Heightmap.Biome.None;
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return Loc.T("Луга", "Meadows");
                case Heightmap.Biome.BlackForest: return Loc.T("Чёрный лес", "Black Forest");
                case Heightmap.Biome.Swamp: return Loc.T("Болото", "Swamp");
                case Heightmap.Biome.Mountain: return Loc.T("Горы", "Mountains");
                case Heightmap.Biome.Plains: return Loc.T("Равнины", "Plains");
                case Heightmap.Biome.Mistlands: return Loc.T("Туманные земли", "Mistlands");
                case Heightmap.Biome.AshLands: return Loc.T("Пепельные земли", "Ashlands");
                case Heightmap.Biome.DeepNorth: return Loc.T("Глубокий север", "Deep North");
                default: return Loc.T("Где-то в мире", "Somewhere in the world");
            }
        }

        /// <summary>
        /// Pins are keyed by the legend's spawn key, so a repeated Spawned or Reminder replaces the
        /// pin instead of stacking one.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> Pins = new Dictionary<string, Minimap.PinData>();

        /// <summary>
        /// Removes any earlier pin for the key first. m_worldSize is a diameter, so a radius of 150
        /// draws a 300 m area.
        /// </summary>
        private static void AddPin(string key, Vector3 area, float radius, string name)
        {
            if (Minimap.instance == null) return;
            RemovePin(key);
            Minimap.PinData pin = Minimap.instance.AddPin(area, Minimap.PinType.EventArea,
                Loc.T("Легенда: ", "Legend: ") + name, false, false, 0, default(Splatform.PlatformUserID));
            if (pin != null)
            {
                pin.m_worldSize = radius * 2f;
                Pins[key] = pin;
            }
        }

        /// <summary>
        /// The dictionary entry is dropped even when the minimap is absent and no map pin could be
        /// removed.
        /// </summary>
        private static void RemovePin(string key)
        {
            if (Minimap.instance != null && Pins.TryGetValue(key, out Minimap.PinData pin))
                Minimap.instance.RemovePin(pin);
            Pins.Remove(key);
        }
    }

    // Один мир — одна легенда (плюс её сопровождение). Состояние
    // хранится в сейве, потому что смерть легенды накидывает награду
    // участникам: серверу деваться некуда.
    internal sealed class LegendServer : MonoBehaviour
    {
        /// <summary>
        /// There is only one server instance; Start replaces any earlier one.
        /// </summary>
        internal static LegendServer Instance { get; private set; }

        /// <summary>
        /// Invalid filename characters are stripped from the world name, and the world UID is
        /// added, so two worlds with the same name keep separate files. The first spawn roll comes
        /// 60 s after Load.
        /// </summary>
        internal static void Start(ZNet znet)
        {
            if (Instance != null)
                UnityEngine.Object.Destroy(Instance.gameObject);
            Instance = new GameObject("ValdeTra_LegendServer").AddComponent<LegendServer>();
            string world = string.Concat(znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            Instance._savePath = Path.Combine(BepInEx.Paths.ConfigPath, "ValdeTra",
                "boards", $"legends_{world}_{znet.GetWorldUID()}.bin");
            Instance.Load();
            Instance._nextCheck = Time.time + 60f;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// A null _active means no legend roams. A non-null _pendingKey means a spawn request is
        /// still waiting for its answer.
        /// </summary>
        private Active _active;
        private string _pendingKey;
        private float _pendingSince;
        private float _nextCheck;
        private readonly System.Random _random = new System.Random();

        /// <summary>
        /// The day counts as 0 while EnvMan is missing.
        /// </summary>
        private static int Day => EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0;

        /// <summary>
        /// RetryLate runs before the enabled checks, so late-spawn cleanup continues even with
        /// legends switched off.
        /// </summary>
        private void Update()
        {
            if (ZNet.instance != null && ZDOMan.instance != null)
                RetryLate();
            if (!PackConfig.Enabled.Value || !PackConfig.LegendsEnabled.Value ||
                ZNet.instance == null || EnvMan.instance == null)
                return;

            // With a lifetime of 3 days, a legend spawned on day 10 is sent away on day 13.
            if (_active != null && Day - _active.SpawnDay >= PackConfig.LegendLifetimeDays.Value)
                SendAway();

            // An unanswered request is dropped after 30 s. An answer that arrives later is handled
            // as late in OnSpawned.
            if (_pendingKey != null && Time.time - _pendingSince > 30f)
                _pendingKey = null; // ответ не дошёл

            if (Time.time < _nextCheck)
                return;
            _nextCheck = Time.time + PackConfig.LegendCheckMinutes.Value * 60f;

            // The chance roll happens once per check interval, and only when there is neither a
            // legend nor a pending request.
            if (_active == null && _pendingKey == null && _random.NextDouble() < PackConfig.LegendSpawnChance.Value)
                TrySpawn(null, null);
        }

        // Заявку шлют одному-единственному участнику, иначе вызовут несколько
        // легенд разных биомов сразу.
        internal string TrySpawn(string forcedId, long? forcedPeer, bool ignoreProgress = false)
        {
            // Returns a readable status line rather than throwing, for both failure and success.
            if (_active != null) return Loc.T("Уже бродит легенда: ", "A legend already roams: ") + (LegendCatalog.Get(_active.Id)?.LocalName ?? _active.Id);
            if (_pendingKey != null) return Loc.T("Легенда уже появляется", "A legend is already appearing");

            List<(long peer, Vector3 pos)> candidates = Candidates();
            // With a forced peer that is not among the ready candidates, the list becomes empty
            // and the method reports no players.
            if (forcedPeer.HasValue)
                candidates = candidates.Where(p => p.peer == forcedPeer.Value).ToList();
            if (candidates.Count == 0) return Loc.T("Нет игроков", "No players");

            // Tiers unlocked for this world limit normal picks. The new Random only builds the
            // generator.
            IReadOnlyCollection<int> unlocked = Contracts.ContractGenerator.ForCurrentWorld(new System.Random()).UnlockedTiers;
            // Candidates are tried in shuffled order until one stands in a biome that has an
            // eligible legend.
            foreach ((long peer, Vector3 pos) in candidates.OrderBy(_ => _random.Next()))
            {
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(pos);
                // A forced id ignores both biome and tier, while ignoreProgress ignores only the
                // tier check.
                List<LegendDef> here = LegendCatalog.All
                    .Where(l => forcedId != null ? l.Id == forcedId : l.BiomeValue == biome)
                    .Where(l => forcedId != null || ignoreProgress || unlocked.Contains(l.Tier)).ToList();
                if (here.Count == 0) continue;

                LegendDef legend = here[_random.Next(here.Count)];
                // A fresh key marks this request. OnSpawned accepts only a reply carrying it.
                _pendingKey = Guid.NewGuid().ToString("N");
                _pendingSince = Time.time;
                ZPackage pkg = new ZPackage();
                pkg.Write(legend.Id);
                pkg.Write(_pendingKey);
                // The request goes to exactly this one peer.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, LegendNet.SpawnRpc, pkg);
                return Loc.T($"Призываю «{legend.LocalName}» к игроку", $"Summoning \"{legend.LocalName}\" near a player");
            }

            return forcedId == null
                ? Loc.T("Ни один игрок не стоит в биоме с доступной легендой", "No player stands in a biome with an available legend")
                : Loc.T($"Нет легенды «{forcedId}»", $"No legend \"{forcedId}\"");
        }

        /// <summary>
        /// Lists ready peers with their reference positions. A non-dedicated host adds its own
        /// player under its routed RPC id.
        /// </summary>
        private static List<(long peer, Vector3 pos)> Candidates()
        {
            List<(long peer, Vector3 pos)> result = ZNet.instance.GetPeers()
                .Where(p => p.IsReady())
                .Select(p => (p.m_uid, p.m_refPos)).ToList();
            // На недедикейтед-сервере локальный игрок тоже участник — со своим id.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                result.Add((ZRoutedRpc.instance.m_id, Player.m_localPlayer.transform.position));
            return result;
        }

        /// <summary>
        /// A successful reply with a stale key has its objects removed at once and is queued for
        /// repeated removal. A stale failure is simply ignored.
        /// </summary>
        internal void OnSpawned(string key, bool ok, string id, Vector3 position, ZDOID zdo)
        {
            if (key != _pendingKey)
            {
                // Запоздавший ответ: заявка уже сброшена. Убрать, иначе бродят дубликаты.
                if (ok)
                {
                    RemoveAll(LegendCatalog.Get(id), key, zdo);
                    _late.Add((key, id, zdo, Time.time));
                    Plugin.Log.LogInfo($"Legends: removing {id} that appeared too late");
                }
                return;
            }
            _pendingKey = null;
            // The pending key is cleared even on failure, so the next check can try again.
            if (!ok) return; // не нашлось места, попробуем в следующий раз

            LegendDef legend = LegendCatalog.Get(id);
            if (legend == null) return;

            float area = PackConfig.LegendAreaRadius.Value;
            // The marked area is shifted up to 0.6 of the radius from the spawn point. With a
            // radius of 100 the creature stays within 60 m of the centre, inside the circle but
            // not at its centre.
            Vector2 shift = UnityEngine.Random.insideUnitCircle * area * 0.6f;
            _active = new Active { Key = key, Id = id, Zdo = zdo, Area = position + new Vector3(shift.x, 0, shift.y), SpawnDay = Day };
            // The state is saved before the broadcast, so a crash after announcing cannot lose the
            // legend.
            Save();
            LegendNet.Announce(LegendNotice.Spawned, legend, _active.Key, _active.Area, area, "");
        }

        /// <summary>
        /// Kill reports for another key, or arriving after the legend was sent away, are ignored.
        /// The state is cleared and saved before any reward is paid.
        /// </summary>
        internal void OnKilled(string key, Dictionary<long, (string name, float damage)> damagers)
        {
            if (_active == null || _active.Key != key) return;
            LegendDef legend = LegendCatalog.Get(_active.Id);
            _active = null;
            Save();

            if (legend == null) return;
            // With no damagers, nobody is paid and the notice says no player did it.
            if (damagers.Count == 0)
            {
                LegendNet.Announce(LegendNotice.Killed, legend, key, Vector3.zero, 0f, Loc.Both("Легенда пала, но не от рук игроков", "The legend has fallen, but not by any player's hand"));
                return;
            }

            Contracts.ContractServer.Instance?.PayShared(Loc.Both("Легенда: " + legend.Name, "Legend: " + (legend.NameEn ?? legend.Name)), legend.Tier, legend.Points, legend.RewardRarity, damagers, true);
            // Only the top three by damage are named, so damages of 500, 300, 200 and 50 list the
            // first three players.
            string killers = string.Join(", ", damagers.OrderByDescending(d => d.Value.damage).Take(3).Select(d => d.Value.name));
            LegendNet.Announce(LegendNotice.Killed, legend, key, Vector3.zero, 0f,
                Loc.Both($"Её одолели: {killers}. Награда ждёт у доски контрактов", $"Slain by: {killers}. Rewards are waiting at the contract board"));
            TavernServer.Instance?.Celebrate(Loc.Both("Повержена легенда: " + legend.Name, "A legend has fallen: " + (legend.NameEn ?? legend.Name)));
        }

        /// <summary>
        /// The state is cleared and saved first, then the tagged objects are destroyed. Nothing is
        /// announced when the definition is unknown.
        /// </summary>
        private void SendAway()
        {
            Active gone = _active;
            _active = null;
            Save();
            LegendDef legend = LegendCatalog.Get(gone.Id);
            RemoveAll(legend, gone.Key, gone.Zdo);
            if (legend != null)
                LegendNet.Announce(LegendNotice.Gone, legend, gone.Key, Vector3.zero, 0f, Loc.Both("Никто не вышел на бой — она ушла", "Nobody came to fight — it has gone"));
        }

        // Опоздавшие легенды убираются повторно раз в несколько секунд,
        // пока о них не забудем.
        private const float LateRetrySeconds = 5f;
        /// <summary>
        /// Retrying every 5 s for 60 s gives about twelve removal attempts for each late spawn.
        /// </summary>
        private const float LateForgetSeconds = 60f;
        private readonly List<(string key, string id, ZDOID zdo, float seen)> _late =
            new List<(string key, string id, ZDOID zdo, float seen)>();

        private float _nextLateRetry;

        /// <summary>
        /// Iterates over a copy, so removal failures are logged without stopping the loop. Entries
        /// are forgotten after the time limit whether or not they were removed.
        /// </summary>
        private void RetryLate()
        {
            if (_late.Count == 0 || Time.time < _nextLateRetry)
                return;
            _nextLateRetry = Time.time + LateRetrySeconds;
            foreach ((string key, string id, ZDOID zdo, float seen) in _late.ToList())
            {
                try { RemoveAll(LegendCatalog.Get(id), key, zdo); }
                catch (Exception e) { Plugin.Log.LogWarning($"Legends: could not remove late {id}: {e.Message}"); }
            }
            _late.RemoveAll(l => Time.time - l.seen > LateForgetSeconds);
        }

        // Только по нашей метке: ZDOID могли перенумеровать при подключении,
        // слепая ссылка ведёт в чужой объект или в пустоту.
        private static void RemoveAll(LegendDef legend, string key, ZDOID id)
        {
            // Searches the legend prefab and its minions. With an unknown definition, only the
            // ZDOID hint is checked.
            List<string> prefabs = new List<string>();
            if (legend != null)
            {
                prefabs.Add(legend.Prefab);
                prefabs.AddRange(legend.Minions);
            }
            // `id` нужен только как подсказка, а не как слепая ссылка.
            foreach (ZDO victim in prefabs.Where(p => !string.IsNullOrEmpty(p))
                .Distinct()
                .SelectMany(p => WithKey(p, key))
                .Append(ZDOMan.instance.GetZDO(id))
                .Where(z => z != null && z.GetString(LegendNet.ZdoKey, "") == key)
                .Distinct()
                .ToList())
            {
                // Ownership is taken before DestroyZDO.
                victim.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(victim);
            }
        }

        /// <summary>
        /// Calls the iterative search until it reports completion, then keeps only the ZDOs that
        /// carry the key.
        /// </summary>
        private static List<ZDO> WithKey(string prefab, string key)
        {
            List<ZDO> found = new List<ZDO>();
            if (string.IsNullOrEmpty(prefab) || ZDOMan.instance == null) return found;
            int sector = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref sector)) { }
            return found.Where(z => z.GetString(LegendNet.ZdoKey, "") == key).ToList();
        }

        // Подключение

        internal string Status()
        {
            // The status line reports either a roaming legend, one still appearing, or none.
            if (_active == null)
                return _pendingKey == null ? Loc.T("Живых легенд нет", "No legend is alive") : Loc.T("Легенда появляется...", "A legend is appearing...");
            LegendDef legend = LegendCatalog.Get(_active.Id);
            // With a lifetime of 5, a spawn on day 8 and today being day 10, this gives 3 days
            // left. The value can go negative before Update sends the legend away.
            int left = PackConfig.LegendLifetimeDays.Value - (Day - _active.SpawnDay);
            return Loc.T($"Бродит «{legend?.LocalName ?? _active.Id}» около {_active.Area:F0}, уйдёт через {left} дн.", $"\"{legend?.LocalName ?? _active.Id}\" roams near {_active.Area:F0}, leaves in {left} days");
        }

        /// <summary>
        /// Does nothing when no legend roams or its definition is unknown.
        /// </summary>
        internal void SendCurrentTo(long peer)
        {
            if (_active == null) return;
            LegendDef legend = LegendCatalog.Get(_active.Id);
            if (legend != null)
                LegendNet.Announce(LegendNotice.Reminder, legend, _active.Key, _active.Area,
                    PackConfig.LegendAreaRadius.Value, "", peer);
        }

        /// <summary>
        /// This is the saved record of the roaming legend. Key ties together pins, object tags and
        /// kill reports.
        /// </summary>
        private sealed class Active
        {
            public string Key;
            public string Id;
            public ZDOID Zdo;
            public Vector3 Area;
            public int SpawnDay;
        }

        // Сохранение

        private string _savePath;

        /// <summary>
        /// Writes format version 1, a presence flag, and then the fields in the order Load reads
        /// them. A failed write is logged, not thrown.
        /// </summary>
        private void Save()
        {
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(_active != null);
                if (_active != null)
                {
                    pkg.Write(_active.Key); pkg.Write(_active.Id); pkg.Write(_active.Zdo);
                    pkg.Write(_active.Area); pkg.Write(_active.SpawnDay);
                }
                SafeFile.WriteAtomic(_savePath, pkg.GetArray());
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Legends: not saved: {e.Message}");
            }
        }

        /// <summary>
        /// A missing file leaves no legend. An unknown version or a read error moves the file to
        /// quarantine and starts with no legend.
        /// </summary>
        private void Load()
        {
            if (!File.Exists(_savePath))
                return;
            try
            {
                ZPackage pkg = new ZPackage(File.ReadAllBytes(_savePath));
                int version = pkg.ReadInt();
                if (version != 1)
                {
                    SafeFile.Quarantine(_savePath, "Legends", $"unknown save version {version}");
                    return;
                }
                if (!pkg.ReadBool())
                    return;
                _active = new Active { Key = pkg.ReadString(), Id = pkg.ReadString(), Zdo = pkg.ReadZDOID(), Area = pkg.ReadVector3(), SpawnDay = pkg.ReadInt() };
            }
            catch (Exception e)
            {
                _active = null;
                SafeFile.Quarantine(_savePath, "Legends", e.Message);
            }
        }
    }
}
