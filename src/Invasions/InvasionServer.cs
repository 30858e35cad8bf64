using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ValdeTra.Contracts;
using ValdeTra.Caravan;
using ValdeTra.Legends;
using ValdeTra.Tavern;
using UnityEngine;

namespace ValdeTra.Invasions
{
    /// <summary>
    /// Набеги на базы игроков. Работает на сервере: следит за столами склада и раз в
    /// интервал бросает кость. Если выпало — отряд объявляется, выходит издалека и идёт
    /// к краю одной из баз. Встретит игроков по пути или у базы — начинается бой; отбили —
    /// участники получают общую награду. Никого не дождался — уходит, базу не трогает.
    /// </summary>
    internal sealed class InvasionServer : MonoBehaviour
    {
        private const float TickSeconds = 1f;
        /// <summary>Что вторжение идёт и сколько осталось.</summary>
        private const float BroadcastSeconds = 3f;
        /// <summary>Сколько отряд ждёт у базы, пока его ловят.</summary>
        private const float WaitAtBaseSeconds = 600f;
        /// <summary>Сколько живёт драка. Застрявший отряд тоже чем-то кончается.</summary>
        private const float FightTimeoutSeconds = 900f;
        /// <summary>В каком радиусе от боя игрок считается участником.</summary>
        private const float ParticipantRadius = 120f;
        /// <summary>Стол склада: где он стоит, там и база.</summary>
        private const string StorageTablePrefab = "LC_StorageTable";
        /// <summary>Доля тем, кто оказался рядом, а не сражался.</summary>
        private const float BystanderShare = 0.25f;
        /// <summary>Сколькими процентами от набега можно довольствоваться, чтобы он считался отбитым.</summary>
        private const float StragglerShare = 0.1f;
        /// <summary>И сколько так можно быть, прежде чем его признают отбитым.</summary>
        private const float StragglerSeconds = 30f;
        private readonly System.Random _random = new System.Random();

        /// <summary>
        /// One raid in progress; at most one exists at a time.
        /// </summary>
        private sealed class Invasion
        {
            public string Key;
            public int Tier;
            /// <summary>Стол склада, на который идёт набег.</summary>
            public Vector3 Base;
            public Vector3 Start;
            /// <summary>Край базы на линии к точке выхода: здесь поход кончается.</summary>
            public Vector3 Edge;
            public Vector3 Position;
            public InvasionPhase Phase;
            public float PhaseSince;
            /// <summary>Когда отряд вышел в путь. По нему идёт поход, и он же показывает игрокам, сколько до базы.</summary>
            public float MarchStartedAt;
            public float SizeFactor;
            /// <summary>Сколько их было по объявлению. С этим числом судят, отбили или нет.</summary>
            public int Total;
            public bool SpawnRequested;
            /// <summary>
            /// Request number of the latest spawn ask; answers with any other number are treated as
            /// late.
            /// </summary>
            public int SpawnRequest;
            /// <summary>Ответил ли тот, кого просили. Иначе отряд остался бы без присмотра насовсем.</summary>
            public bool SpawnAnswered;
            public float SpawnAskedAt;
            /// <summary>Когда они оказались на линии огня. По нему смотрят, не пора ли считать отбитым.</summary>
            public float SpawnedAt;
            public List<ZDOID> Spawned = new List<ZDOID>();
            public readonly Dictionary<long, string> Fighters = new Dictionary<long, string>();
            /// <summary>Те, кто оказался рядом, но не сражался.</summary>
            public readonly Dictionary<long, string> Present = new Dictionary<long, string>();
            /// <summary>Когда осталась последняя горстка. Статистам в ней выдохнуться негде, и ждать их до упора — только зря держать набег.</summary>
            public float FewLeftSince;
            public string LegendId;
        }

        private Invasion _current;
        private float _nextTick;
        private float _nextBroadcast;
        private float _nextCheck;
        private int _lastRequest;
        private string _savePath;

        internal static InvasionServer Instance { get; private set; }

        internal static void Start(ZNet znet)
        {
            if (Instance != null) Destroy(Instance.gameObject);
            GameObject go = new GameObject("ValdeTra_InvasionServer");
            Instance = go.AddComponent<InvasionServer>();
            // Первая проверка — через обычный интервал, а не сразу: только что
            // загрузился мир, игроки ещё подключаются, и набег обрушится в ту же минуту.
            Instance._nextCheck = Time.time + PackConfig.InvasionCheckMinutes.Value * 60f;
            // Когда был последний набег, держится в файле мира: иначе рестарт сервера сбрасывал
            // отсчёт, и новый напал бы сразу после того, как они выхлебались.
            string world = string.Concat(znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            // The world UID in the file name keeps two worlds with the same name apart. Invalid
            // file name characters were stripped from the name just above.
            Instance._savePath = Path.Combine(Paths.ConfigPath, "ValdeTra", "boards",
                string.Format("invasions_{0}_{1}.bin", world, znet.GetWorldUID()));
            Instance.LoadLastEnd();
            Instance.StartCoroutine(Instance.WatchBases());
        }

        private long _lastEndTicks;

        private bool CoolingDown
        {
            // Ticks are 100 ns UTC units, so the cooldown holds across restarts and
            // clock-independent frame time. With no saved end, _lastEndTicks is 0 and the
            // difference is huge, so nothing is cooling down.
            get { return DateTime.UtcNow.Ticks - _lastEndTicks < TimeSpan.FromHours(PackConfig.InvasionCooldownHours.Value).Ticks; }
        }

        private void LoadLastEnd()
        {
            try
            {
                // A missing file leaves _lastEndTicks at 0, and so does a quarantined corrupt one,
                // so neither blocks the first raid.
                if (File.Exists(_savePath))
                    _lastEndTicks = new ZPackage(File.ReadAllBytes(_savePath)).ReadLong();
            }
            catch (Exception e) { SafeFile.Quarantine(_savePath, "Invasions", e.Message); }
        }

        private void SaveLastEnd()
        {
            try
            {
                // The in-memory time is set before the write. A failed write still keeps the
                // cooldown for this session.
                _lastEndTicks = DateTime.UtcNow.Ticks;
                ZPackage pkg = new ZPackage();
                pkg.Write(_lastEndTicks);
                SafeFile.WriteAtomic(_savePath, pkg.GetArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Invasions: could not save " + _savePath + ": " + e.Message); }
        }

        private void OnDestroy()
        {
            // Unity's Destroy is deferred to the end of the frame. So when Start replaces the
            // server, the old component's OnDestroy runs after Instance already points to the new
            // one. This check keeps the old one from clearing it.
            if (Instance == this) Instance = null;
        }

        private static bool Usable
        {
            get
            {
                return PackConfig.Enabled.Value && PackConfig.InvasionsEnabled.Value
                    && ZNet.instance != null && ZDOMan.instance != null && WorldGenerator.instance != null;
            }
        }

        private void Update()
        {
            if (!Usable || Time.time < _nextTick) return;
            _nextTick = Time.time + TickSeconds;
            // Stray cleanup runs once per session on the first usable tick, when ZDOMan is known
            // to exist.
            if (!_cleaned)
            {
                _cleaned = true;
                StartCoroutine(RemoveStrayInvaders());
            }
            RemoveOrphans();

            // Новый набег — только когда нет текущего, кулдаун прошёл, игроков хватает и выпала кость.
            if (_current == null)
            {
                if (Time.time >= _nextCheck)
                {
                    // The interval restarts whether or not the roll succeeds, so the chance is
                    // rolled once per interval.
                    _nextCheck = Time.time + PackConfig.InvasionCheckMinutes.Value * 60f;
                    if (!CoolingDown && ZNet.instance.GetNrOfPlayers() >= PackConfig.InvasionMinPlayers.Value
                        && _random.NextDouble() < PackConfig.InvasionChance.Value) Begin();
                }
                return;
            }

            Advance(_current);
            // _current is checked again because Advance may have ended the raid.
            if (_current != null && Time.time >= _nextBroadcast)
            {
                _nextBroadcast = Time.time + BroadcastSeconds;
                InvasionNet.Broadcast(_current.Key, _current.Tier, _current.Phase, _current.Position, Eta(_current), Remaining(_current), _current.Total, _current.LegendId, _current.Base);
            }
        }

        internal string Begin(int? forcedTier = null)
        {
            if (_current != null) return Loc.T("Вторжение уже идёт", "An invasion is already under way");
            List<Vector3> bases = _bases;
            if (bases == null) return Loc.T("Ещё ищу базы в мире — попробуйте через минуту", "Still looking for bases in the world — try again in a minute");
            // Нет ни одного стола склада — значит никакой «наш» мир: те, кто сейчас шли, дошли
            // бы и выхлебались впустую, а объявление вторжения только посеяло бы ложную тревогу.
            if (bases.Count == 0) return Loc.T("В мире нет ни одного стола склада — вторгаться некуда", "There is no storage table in the world — nothing to invade");
            Warband pack = InvasionCatalog.ForTier(forcedTier ?? ContractGenerator.ForCurrentWorld(new System.Random(), null).TopTier);
            if (pack == null) return Loc.T("В invasions.yaml нет отрядов", "invasions.yaml has no warbands");
            LegendDef legend = LegendFor(pack.Tier);
            // На каждого кроме первого прибавка размера. SizeFactor растёт — растёт и награда,
            // оно уже есть в стоимости набега; отдельной выгоды здесь нет, иначе дважды.
            int players = Mathf.Max(1, ZNet.instance.GetNrOfPlayers());
            Vector3 baseHere = bases[_random.Next(bases.Count)];
            Vector3 fromHere = StartPoint(baseHere);
            // The direction is flattened so Edge sits BaseEdge from the base horizontally, on the
            // line toward the start.
            Vector3 waveDir = fromHere - baseHere; waveDir.y = 0f;
            // Total example: a unit with Count [2,4] averages 3, so two such units give 6. With
            // two players and a per-player size of 0.5 this becomes 6 × 1.5 = 9, plus 1 for a
            // warband leader and 1 for a legend, 11 in all. A missing Count entry counts as 0, so
            // [4] averages 2.
            _current = new Invasion
            {
                Key = Guid.NewGuid().ToString("N"),
                Tier = pack.Tier,
                Base = baseHere,
                Start = fromHere,
                Edge = baseHere + waveDir.normalized * BaseEdge,
                Position = fromHere,
                Phase = InvasionPhase.Announced,
                PhaseSince = Time.time,
                SizeFactor = 1f + PackConfig.InvasionSizePerPlayer.Value * (players - 1),
                LegendId = legend == null ? null : legend.Id,
                Total = Mathf.RoundToInt(pack.Units.Sum(u => (u.Count.ElementAtOrDefault(0) + u.Count.ElementAtOrDefault(1)) / 2f) * (1f + PackConfig.InvasionSizePerPlayer.Value * (players - 1)))
                    + (pack.Leader != null ? 1 : 0) + (legend != null ? 1 : 0)
            };
            _nextBroadcast = 0f;
            // Сохраняется сразу: началось вторжение — кулдаун уже отсчитывается, даже если сервер рестартанёт до конца драки.
            SaveLastEnd();
            Plugin.Log.LogInfo(string.Format("Invasion: {0} (tier {1}, ~{2}) on the base at {3:F0} from {4:F0}",
                pack.NameEn ?? pack.Name, pack.Tier, _current.Total, baseHere, fromHere));
            return Loc.T(string.Format("Вторжение: «{0}» идёт на базу у {1:F0}", pack.LocalName, baseHere),
                string.Format("Invasion: \"{0}\" marches on the base at {1:F0}", pack.LocalName, baseHere));
        }

        internal string Stop()
        {
            if (_current == null) return Loc.T("Вторжения нет", "No invasion under way");
            End(_current, InvasionPhase.Left);
            return Loc.T("Вторжение остановлено", "Invasion stopped");
        }

        /// <summary>Остатки прошлых набегов уже убраны.</summary>
        private bool _cleaned;

        private IEnumerator RemoveStrayInvaders()
        {
            // Legend prefabs are included because a legend can lead any warband. Null prefabs are
            // dropped, and Distinct keeps each prefab from being scanned twice.
            List<string> prefabs = InvasionCatalog.All.SelectMany(w => w.Units.Select(u => u.Prefab).Append(w.Leader == null ? null : w.Leader.Prefab))
                .Concat(LegendCatalog.All.Select(l => l.Prefab))
                .Where(p => !string.IsNullOrEmpty(p)).Distinct().ToList();
            int removed = 0;
            List<ZDO> found = new List<ZDO>();
            foreach (string prefab in prefabs)
            {
                found.Clear();
                // The iterative scan returns false until it has walked every ZDO, yielding a frame
                // between chunks. If ZDOMan disappears mid-scan, the coroutine stops.
                int index = 0;
                while (ZDOMan.instance != null && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref index)) yield return null;
                if (ZDOMan.instance == null) yield break;
                foreach (ZDO zdo in found)
                {
                    string key = zdo.GetString(InvasionNet.ZdoInvader, "");
                    // Only creatures tagged with an invasion key are removed, and never those of
                    // the raid under way.
                    if (string.IsNullOrEmpty(key) || (_current != null && key == _current.Key)) continue;
                    // За пределами зоны их не хватятся, а они висели бы в мире вечно. Владелец
                    // по умолчанию — сервер, и никто другой такие объекты «своими» не считает.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                    removed++;
                }
            }
            if (removed > 0) Plugin.Log.LogInfo("Invasions: removed " + removed + " creatures left from an earlier invasion");
        }

        /// <summary>Легенда сильнейшего тира, не выше тира отряда; при равных — случайная.</summary>
        private static LegendDef LegendFor(int tier)
        {
            // No legend at or below the tier gives null, and Total then gets no extra one.
            List<LegendDef> fits = LegendCatalog.All.Where(l => l.Tier <= tier).ToList();
            if (fits.Count == 0) return null;
            int best = fits.Max(l => l.Tier);
            List<LegendDef> top = fits.Where(l => l.Tier == best).ToList();
            // The integer Range excludes the upper bound, so every index in top is reachable.
            return top[UnityEngine.Random.Range(0, top.Count)];
        }

        // ---- Базы, к которым может идти набег -----------------------------------

        /// <summary>Точки, где стоят столы склада. Обновляются раз в BasesRefreshSeconds.</summary>
        private List<Vector3> _bases;
        private const float BasesRefreshSeconds = 120f;
        private const float RetryRadius = 200f;
        private const float SpawnSettleSeconds = 10f;
        private const float SpawnReach = 80f;
        private const float OrphanRetrySeconds = 5f;
        private const float OrphanForgetSeconds = 60f;

        private IEnumerator WatchBases()
        {
            List<ZDO> found = new List<ZDO>();
            while (true)
            {
                if (ZDOMan.instance != null)
                {
                    found.Clear();
                    int index = 0;
                    while (ZDOMan.instance != null && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(StorageTablePrefab, found, ref index)) yield return null;
                    // The list is replaced only after a full scan, so Begin never sees a partial
                    // set. Until the first scan ends it stays null, Begin refuses, and the loop
                    // retries every second instead of every BasesRefreshSeconds.
                    if (ZDOMan.instance != null) _bases = found.Select(z => z.GetPosition()).ToList();
                }
                yield return new WaitForSeconds(_bases == null ? 1f : BasesRefreshSeconds);
            }
        }

        /// <summary>Как далеко от базы набег ждёт игроков.</summary>
        private static float HomeRadius
        {
            get { return BaseEdge + 90f; }
        }

        /// <summary>Край, отсчитанный от базы.</summary>
        private static float BaseEdge
        {
            get { return PackConfig.InvasionBaseRadius.Value; }
        }

        /// <summary>С какого расстояния до базы считать, что набег ловят за нею.</summary>
        private static float InterceptRadius
        {
            get
            {
                return PackConfig.InvasionInterceptRadius.Value;
            }
        }

        private Vector3 StartPoint(Vector3 basePos)
        {
            // Without a ZoneSystem the water level falls back to 30.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Thirty-six random bearings at full InvasionDistance, then at 80, 60 and 40 percent.
            // The first spot inside the world and more than 1 m above water wins.
            foreach (float scale in new[] { 1f, 0.8f, 0.6f, 0.4f })
            {
                float range = PackConfig.InvasionDistance.Value * scale;
                for (int attempt = 0; attempt < 36; attempt++)
                {
                    float bearing = (float)(_random.NextDouble() * Mathf.PI * 2.0);
                    Vector3 spot = basePos + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * range;
                    // This measures from the world origin, not from the base.
                    if (new Vector2(spot.x, spot.z).magnitude > 10000f) continue; // за 10 км мир кончается.
                    float height = WorldGenerator.instance.GetHeight(spot.x, spot.z);
                    if (height > water + 1f) return new Vector3(spot.x, height, spot.z);
                }
            }
            // If every attempt failed, the point lies 40 percent of the distance from the base
            // toward the world centre. A base exactly at the centre uses forward.
            Vector3 away = new Vector3(-basePos.x, 0f, -basePos.z).normalized;
            return basePos + (away == Vector3.zero ? Vector3.forward : away) * PackConfig.InvasionDistance.Value * 0.4f;
        }

        private void Advance(Invasion inv)
        {
            float elapsed = Time.time - inv.PhaseSince;
            switch (inv.Phase)
            {
                case InvasionPhase.Announced:
                    if (elapsed >= PackConfig.InvasionPrepMinutes.Value * 60f) SetPhase(inv, InvasionPhase.Marching);
                    break;

                case InvasionPhase.Marching:
                case InvasionPhase.Halfway:
                    // Поход тянется ровно MarchMinutes, дальше от базы или ближе: он один на всех
                    // и для всех одинаков, иначе игроки к нему не приспособиться.
                    float total = Mathf.Max(60f, PackConfig.InvasionMarchMinutes.Value * 60f);
                    // Example: MarchMinutes 10 gives 600 s, and after 300 s part is 0.5 and
                    // Halfway begins. The 60 s floor also keeps the division away from zero.
                    float part = Mathf.Clamp01(MarchElapsed(inv) / total);
                    inv.Position = Vector3.Lerp(inv.Start, inv.Edge, part);
                    // На полпути — отдельная фаза, о ней сразу сообщается игрокам.
                    if (inv.Phase == InvasionPhase.Marching && part >= 0.5f) { inv.Phase = InvasionPhase.Halfway; _nextBroadcast = 0f; }
                    // Interception is checked before arrival, so a player in sight on the last
                    // tick still starts the fight on the road.
                    long? interceptor = Interceptor(inv.Position);
                    if (interceptor != null) StartFight(inv, inv.Position, interceptor.Value);
                    else if (part >= 1f) SetPhase(inv, InvasionPhase.AtBase);
                    break;

                case InvasionPhase.AtBase:
                    inv.Position = inv.Edge;
                    // Бой начинает не тот, кто просто рядом с краем, а тот, кто стоит
                    // у той базы, куда шёл набег.
                    var waiting = Closest(inv.Base, HomeRadius);
                    // The fight is placed at the edge, but pulled within SpawnReach of the waiting
                    // player.
                    if (waiting != null) StartFight(inv, NearPlayer(inv.Edge, waiting.Value.pos), waiting.Value.peer);
                    else if (elapsed >= WaitAtBaseSeconds) End(inv, InvasionPhase.Left);
                    break;

                case InvasionPhase.Fighting:
                    // A timed-out fight ends as Left, so no reward is paid.
                    if (elapsed >= FightTimeoutSeconds) { End(inv, InvasionPhase.Left); break; }
                    // Clearing SpawnRequested after StragglerSeconds without creatures brings the
                    // fight back here. The closest player within RetryRadius is then asked again
                    // under a new request number. With no one in range, the fight waits for
                    // someone until FightTimeoutSeconds.
                    if (!inv.SpawnRequested)
                    {
                        // Тот, кто подходил, мог отойти за край: догоняет другой, и
                        // он не терялся — просто ждали его возвращения.
                        var next = Closest(inv.Position, RetryRadius);
                        if (next != null) AskSpawn(inv, NearPlayer(inv.Position, next.Value.pos), next.Value.peer);
                        break;
                    }
                    // Участники копятся всё время боя.
                    foreach ((long peer, string name) in PlayersNear(inv.Position, ParticipantRadius))
                        inv.Present[peer] = name;
                    // Никого не осталось — отбит. Осталась горстка без вожака дольше
                    // StragglerSeconds — тоже отбит.
                    if (inv.Spawned.Count > 0 && Time.time - inv.SpawnedAt > SpawnSettleSeconds)
                    {
                        // Creatures are judged only SpawnSettleSeconds after they appeared. Alive
                        // counts only ZDOs the server already holds, so an earlier count could
                        // read zero and end the raid as repelled at once.
                        bool leaderAlive;
                        // Straggler threshold example: 20 spawned gives RoundToInt(2) = 2, so two
                        // or fewer without the leader start the clock. With 4 spawned,
                        // RoundToInt(0.4) = 0 is lifted to 1. A living leader or a larger count
                        // resets FewLeftSince to 0, which means "clock not running".
                        int alive = Alive(inv, out leaderAlive);
                        if (alive == 0) End(inv, InvasionPhase.Repelled);
                        else if (leaderAlive || alive > Mathf.Max(1, Mathf.RoundToInt(inv.Spawned.Count * StragglerShare))) inv.FewLeftSince = 0f;
                        else if (inv.FewLeftSince <= 0f) inv.FewLeftSince = Time.time;
                        else if (Time.time - inv.FewLeftSince >= StragglerSeconds) End(inv, InvasionPhase.Repelled);
                    }
                    else if (inv.Spawned.Count == 0 && Time.time - inv.SpawnAskedAt > StragglerSeconds)
                    {
                        // Никто не ответил — спросить снова, у того, кто окажется рядом.
                        inv.SpawnRequested = false;
                    }
                    break;
            }
        }

        /// <summary>С той поры, как отряд пошёл — а не с той, как его заметили.</summary>
        private static float MarchElapsed(Invasion inv)
        {
            return Time.time - inv.MarchStartedAt;
        }

        /// <summary>Меняет фазу; при выходе в путь запоминает время.</summary>
        private void SetPhase(Invasion inv, InvasionPhase phase)
        {
            // Only entering Marching sets the march clock. Halfway is assigned directly rather
            // than through SetPhase, so PhaseSince and MarchStartedAt keep running across it.
            if (phase == InvasionPhase.Marching) inv.MarchStartedAt = Time.time;
            inv.Phase = phase;
            inv.PhaseSince = Time.time;
            _nextBroadcast = 0f;
        }

        private void StartFight(Invasion inv, Vector3 where, long peer)
        {
            SetPhase(inv, InvasionPhase.Fighting);
            AskSpawn(inv, where, peer);
        }

        private void AskSpawn(Invasion inv, Vector3 where, long peer)
        {
            inv.Position = where; // там, куда сел отряд: он дальше не ходит.
            inv.SpawnRequested = true;
            // Every ask gets a new number. An answer to an earlier ask that arrives after a re-ask
            // fails the match in OnSpawned and is removed.
            inv.SpawnRequest = ++_lastRequest;
            inv.SpawnAnswered = false;
            inv.SpawnAskedAt = Time.time;
            InvasionNet.RequestSpawn(peer, inv.Key, inv.SpawnRequest, inv.Tier, where, inv.Base, inv.SizeFactor, inv.LegendId);
        }

        /// <summary>Точка спавна, но не дальше SpawnReach от игрока.</summary>
        private static Vector3 NearPlayer(Vector3 point, Vector3 player)
        {
            Vector3 flat = point - player;
            flat.y = 0f;
            // Example: the point lies 200 m flat from the player, so the result is 80 m from the
            // player toward the point, at the player's height. A point within 80 m is used
            // unchanged.
            return flat.magnitude <= SpawnReach ? point : player + flat.normalized * SpawnReach;
        }

        /// <summary>Ближайший игрок к координатам в этом радиусе.</summary>
        private static (long peer, Vector3 pos)? Closest(Vector3 point, float radius)
        {
            // Players are filtered by flat distance but ordered by full 3D distance.
            List<(long peer, long id, string name, Vector3 pos)> players = Players()
                .Where(p => Vector3.Distance(Flat(p.pos), Flat(point)) <= radius)
                .OrderBy(p => Vector3.Distance(p.pos, point)).ToList();
            return players.Count > 0 ? ((long peer, Vector3 pos)?)(players[0].peer, players[0].pos) : null;
        }

        internal void OnSpawned(string key, int request, List<ZDOID> spawned)
        {
            // An answer counts only if it matches the current invasion key and the latest request
            // number, and nothing has answered yet. Any other answer has spawned creatures that no
            // invasion tracks, so they go to the orphan queue. An empty answer has nothing to
            // remove and is dropped.
            if (_current == null || _current.Key != key || _current.SpawnRequest != request || _current.SpawnAnswered)
            {
                if (spawned.Count == 0) return;
                // Ответ не на текущий запрос: вести этих существ некому, иначе
                // они остались бы в мире без хозяина насовсем — их убирают.
                foreach (ZDOID z in spawned) _orphans.Add((z, Time.time));
                Plugin.Log.LogInfo("Invasions: removing " + spawned.Count + " creatures that appeared too late");
                return;
            }
            _current.SpawnAnswered = true;
            if (spawned.Count > 0) _current.SpawnedAt = Time.time;
            _current.Spawned.AddRange(spawned);
            // The total becomes the number that actually spawned, so later remaining counts
            // compare against real creatures.
            _current.Total = _current.Spawned.Count; // честное число: кто реально вышел, столько и считается
            _nextBroadcast = 0f;
        }

        private readonly List<(ZDOID, float)> _orphans = new List<(ZDOID, float)>();
        private float _nextOrphanRetry;

        /// <summary>
        /// Убирает существ, пришедших на устаревший запрос, как только их ZDO дошёл до
        /// сервера. Кого за OrphanForgetSeconds так и не нашли — забываются.
        /// </summary>
        private void RemoveOrphans()
        {
            if (_orphans.Count == 0 || Time.time < _nextOrphanRetry) return;
            _nextOrphanRetry = Time.time + OrphanRetrySeconds;
            // Walking backwards keeps indices valid across RemoveAt.
            for (int i = _orphans.Count - 1; i >= 0; i--)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(_orphans[i].Item1);
                // A ZDO that has not reached the server yet is retried every OrphanRetrySeconds
                // until OrphanForgetSeconds pass.
                if (zdo != null && !string.IsNullOrEmpty(zdo.GetString(InvasionNet.ZdoInvader, "")))
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                    _orphans.RemoveAt(i);
                }
                else if (Time.time - _orphans[i].Item2 > OrphanForgetSeconds) _orphans.RemoveAt(i);
            }
        }

        /// <summary>Кто убивал существ набега: они идут в бойцы.</summary>
        internal void OnKill(string key, List<(long peer, string name)> killers)
        {
            if (_current == null || _current.Key != key) return;
            foreach ((long peer, string name) in killers) _current.Fighters[peer] = name;
        }

        private static int Remaining(Invasion inv)
        {
            // During a fight with creatures out, the live count is shown; otherwise the announced
            // or spawned total.
            return inv.Phase == InvasionPhase.Fighting && inv.Spawned.Count > 0 ? Alive(inv, out _) : inv.Total;
        }

        private static int Alive(Invasion inv, out bool leaderAlive)
        {
            int alive = 0;
            leaderAlive = false;
            foreach (ZDOID zdo in inv.Spawned)
                if (ZDOMan.instance.GetZDO(zdo) is ZDO z) { alive++; if (z.GetBool(InvasionNet.ZdoLeader, false)) leaderAlive = true; }
            return alive;
        }

        /// <summary>
        /// Конец набега. Оставшиеся существа исчезают, иначе они оставались бы в мире
        /// навсегда. Если отбит — бойцы и те, кто был рядом, делят награду.
        /// </summary>
        private void End(Invasion inv, InvasionPhase outcome)
        {
            foreach (ZDOID zdo in inv.Spawned)
                if (ZDOMan.instance.GetZDO(zdo) is ZDO z) { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
            // With neither fighters nor bystanders there is no one to pay.
            if (outcome == InvasionPhase.Repelled && (inv.Fighters.Count > 0 || inv.Present.Count > 0))
            {
                Warband pack = InvasionCatalog.ForTier(inv.Tier);
                LegendDef legend = LegendCatalog.Get(inv.LegendId ?? "");
                // Example: 100 points, SizeFactor 1.5, legend 50 and multiplier 1 give (150 + 50)
                // × 1 = 200. A missing warband counts as 100 points.
                float value = ((pack?.Points ?? 100f) * Mathf.Max(1f, inv.SizeFactor) + (legend?.Points ?? 0f))
                    * PackConfig.InvasionRewardMultiplier.Value;
                // Fighters take a full share. Bystanders take BystanderShare only if someone
                // fought; otherwise everyone present shares equally.
                var shares = inv.Fighters.ToDictionary(kv => kv.Key, kv => (kv.Value, 1f));
                foreach (var kv in inv.Present.Where(kv => !shares.ContainsKey(kv.Key)))
                    shares[kv.Key] = (kv.Value, inv.Fighters.Count > 0 ? BystanderShare : 1f);
                ContractServer.Instance?.PayShared(Loc.Both("Вторжение отбито: " + pack?.Name, "Invasion repelled: " + (pack?.NameEn ?? pack?.Name)),
                    inv.Tier, value, pack?.RewardRarity, shares, false);
            }
            // В сагу: отбитый набег — с участниками; неудача — только если отряд
            // дошёл до базы или до боя.
            Warband tierPack = InvasionCatalog.ForTier(inv.Tier);
            // inv.Phase is read here before it is overwritten with the outcome below. A failure is
            // recorded only when the band reached the base or a fight, not when it left from
            // Announced or Marching.
            if (outcome == InvasionPhase.Repelled)
                SagaServer.Instance?.RaidRepelled(inv.Tier, tierPack?.Name,
                    tierPack?.NameEn ?? tierPack?.Name,
                    inv.Fighters.Concat(inv.Present)
                        .Select(kv => (kv.Key, kv.Value)));
            else if (inv.Phase == InvasionPhase.AtBase || inv.Phase == InvasionPhase.Fighting)
                SagaServer.Instance?.RaidFailed(inv.Tier, tierPack?.Name,
                    tierPack?.NameEn ?? tierPack?.Name);

            if (outcome == InvasionPhase.Repelled)
                TavernServer.Instance?.Celebrate(Loc.Both("Набег отбит", "The raid has been repelled"));
            // Set before the broadcast so clients receive the outcome as the phase.
            inv.Phase = outcome;
            InvasionNet.Broadcast(inv.Key, inv.Tier, outcome, inv.Position, 0f, 0, inv.Total, inv.LegendId, inv.Base);
            Plugin.Log.LogInfo(string.Format("Invasion ended: {0}, fighters {1}, bystanders {2}", outcome, inv.Fighters.Count,
                inv.Present.Keys.Count(k => !inv.Fighters.ContainsKey(k))));
            // Saved at both start and end, so the cooldown runs from the end of the last raid as
            // well as covering a restart mid-raid.
            SaveLastEnd();
            _current = null;
            // The next roll waits a full interval after a raid ends.
            _nextCheck = Time.time + PackConfig.InvasionCheckMinutes.Value * 60f;
        }

        /// <summary>Сколько секунд осталось до прихода отряда к базе.</summary>
        private float Eta(Invasion inv)
        {
            float total = Mathf.Max(60f, PackConfig.InvasionMarchMinutes.Value * 60f);
            switch (inv.Phase)
            {
                // During Announced the ETA is the rest of the preparation plus the whole march.
                // Example: 5 minutes prep and 10 of march, 2 minutes in, gives 180 + 600 = 780 s.
                case InvasionPhase.Announced: return PackConfig.InvasionPrepMinutes.Value * 60f - (Time.time - inv.PhaseSince) + total;
                case InvasionPhase.Marching:
                case InvasionPhase.Halfway: return Mathf.Max(0f, total - MarchElapsed(inv));
                default: return 0f;
            }
        }

        /// <summary>Всех, кто сейчас в игре, с их позицией.</summary>
        private static List<(long peer, long id, string name, Vector3 pos)> Players()
        {
            List<(long peer, long id, string name, Vector3 pos)> result = new List<(long peer, long id, string name, Vector3 pos)>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(p => p.IsReady()))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                long id = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0) : 0;
                result.Add((peer.m_uid, id, peer.m_playerName, peer.m_refPos));
            }
            // Игрок на своём сервере — не peer, его добавляют отдельно.
            Player local = Player.m_localPlayer;
            // A listen-server host is keyed by the routed RPC id, since it has no peer entry.
            if (!ZNet.instance.IsDedicated() && local != null) result.Add((ZRoutedRpc.instance.m_id, local.GetPlayerID(), local.GetPlayerName(), local.transform.position));
            return result;
        }

        // ---- Засада: набег встанет, если дойдёт до игрока -----------------------

        /// <summary>Насколько выше или ниже отряда может быть игрок, чтобы его перехватить.</summary>
        private const float MaxInterceptHeight = 25f;

        /// <summary>Ближайший игрок в радиусе перехвата, который видит отряд.</summary>
        private static long? Interceptor(Vector3 warband)
        {
            if (WorldGenerator.instance == null) return NearestPlayer(warband, InterceptRadius);
            float radius = PackConfig.InvasionInterceptRadius.Value;
            // The band is put 1.5 m above terrain, and the player's eye is taken 1.6 m above their
            // position.
            warband.y = WorldGenerator.instance.GetHeight(warband.x, warband.z) + 1.5f;
            List<(long peer, long id, string name, Vector3 pos)> near = Players()
                .Where(p => Vector3.Distance(Flat(p.pos), Flat(warband)) <= radius
                    && Mathf.Abs(p.pos.y - warband.y) <= MaxInterceptHeight
                    && ClearSight(p.pos + Vector3.up * 1.6f, warband))
                .OrderBy(p => Vector3.Distance(p.pos, warband)).ToList();
            return near.Count > 0 ? (long?)near[0].peer : null;
        }

        private static bool ClearSight(Vector3 from, Vector3 to)
        {
            // Eleven interior points are sampled. Sight is blocked where generated terrain rises
            // more than 2 m above the line.
            const int steps = 12;
            for (int i = 1; i < steps; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, i / (float)steps);
                if (WorldGenerator.instance.GetHeight(p.x, p.z) > p.y + 2f) return false;
            }
            return true;
        }

        /// <summary>Тот, кто рядом с набегом, если такой вообще есть.</summary>
        private static long? NearestPlayer(Vector3 point, float radius)
        {
            List<(long peer, long id, string name, Vector3 pos)> near = Players()
                .Where(p => Vector3.Distance(Flat(p.pos), Flat(point)) <= radius)
                .OrderBy(p => Vector3.Distance(p.pos, point)).ToList();
            return near.Count > 0 ? (long?)near[0].peer : null;
        }

        /// <summary>Все игроки в радиусе, у кого уже есть персонаж, — для заслуги.</summary>
        private static IEnumerable<(long peer, string name)> PlayersNear(Vector3 point, float radius)
        {
            // A zero id means the character ZDO is not yet known, so such players get no credit.
            return Players().Where(p => p.id != 0 && Vector3.Distance(Flat(p.pos), Flat(point)) <= radius)
                .Select(p => (p.id, p.name));
        }

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        /// <summary>Сводка для консоли: вторжения же никак иначе не видно во время боя.</summary>
        internal string Status()
        {
            if (_current == null) return Loc.T("Вторжения нет", "No invasion under way");
            Warband pack = InvasionCatalog.ForTier(_current.Tier);
            return Loc.T(string.Format("«{0}»: {1}, у {2:F0}, осталось {3}/{4}, до базы {5:0.0} мин",
                pack?.LocalName, _current.Phase, _current.Position, Remaining(_current), _current.Total, Eta(_current) / 60f),
                string.Format("\"{0}\": {1}, at {2:F0}, {3}/{4} left, {5:0.0} min to the base",
                pack?.LocalName, _current.Phase, _current.Position, Remaining(_current), _current.Total, Eta(_current) / 60f));
        }
    }
}
