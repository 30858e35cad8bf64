/*
 * Runs at most one server-side invasion at a time, throttled to one step per second. While idle,
 * it rolls at intervals for a new invasion, gated by a cooldown that survives restarts, the player
 * count and a chance. Begin picks a storage table as the target base and a land start point.
 * Advance then walks the invasion through announcement, march, waiting at the base and fighting.
 * Creatures are spawned by a client peer through InvasionNet, and OnSpawned and OnKill report back
 * by key. End removes what is left, pays shared rewards if the raid was repelled, broadcasts the
 * outcome and stores the end time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Random = System.Random;
using Vector3 = UnityEngine.Vector3;
using ValdeTra.Contracts;
using ValdeTra.Legends;
using ValdeTra.Tavern;

namespace ValdeTra.Invasions;

/// <summary>
/// Start must run before ticks do real work, because it sets the save path and schedules the first
/// check. Instance gives other code access to the running invasion through Begin, Stop and Status.
/// </summary>
internal sealed class InvasionServer : MonoBehaviour
{
    private const float TickSeconds = 1f;
    private const float BroadcastSeconds = 3f;
    private const float WaitAtBaseSeconds = 600f;  // дошла, а вокруг - ни души
    private const float FightTimeoutSeconds = 900f; // бой завис
    // Кого считать присутствовавшим при бое.
    private const float ParticipantRadius = 120f;
    private const string StorageTablePrefab = "LC_StorageTable";
    private const float BystanderShare = 0.25f; // доля награды тому, кто был рядом, но сам не бил
    /// <summary>
    /// In the Fighting phase, a spawn that is not yet requested is asked of the nearest player
    /// within this flat distance of the invasion position.
    /// </summary>
    private const float RetryRadius = 200f;
    private const float SpawnSettleSeconds = 10f; // не считать бой выигранным сразу после появления бойцов
    /// <summary>
    /// This is the greatest flat distance NearPlayer allows between a spawn point and the player
    /// asked to spawn.
    /// </summary>
    private const float SpawnReach = 80f;
    /// <summary>
    /// A player may stand at most this far above or below the warband's ground point and still
    /// count as an interceptor.
    /// </summary>
    private const float MaxInterceptHeight = 25f;

    private static float InterceptRadius => PackConfig.InvasionInterceptRadius.Value;
    private static float BaseEdge => PackConfig.InvasionBaseRadius.Value;
    /// <summary>
    /// A defender within this flat distance of the base starts the fight during AtBase. For
    /// example, a base radius of 60 gives 150.
    /// </summary>
    private static float HomeRadius => BaseEdge + 90f;

    private readonly Random _random = new();

    /// <summary>
    /// Null means no invasion is under way. Advance and End are the only places that change it
    /// after Begin.
    /// </summary>
    private Invasion? _current;
    /// <summary>
    /// _nextTick, _nextBroadcast and _nextCheck are all Time.time deadlines. Setting _nextBroadcast
    /// to 0 forces a broadcast on the next tick.
    /// </summary>
    private float _nextTick;
    private float _nextBroadcast;
    private float _nextCheck;
    /// <summary>
    /// Stray invaders are removed once, on the first tick where Usable holds. Removing them in
    /// Start would be too early if the world is not ready then.
    /// </summary>
    private bool _cleaned;

    internal static InvasionServer? Instance { get; private set; }

    internal static void Start(ZNet znet)
    {
        // Destroy is deferred in Unity, so the old object's OnDestroy runs after Instance already
        // points at the new one.
        if (Instance != null) Destroy(Instance.gameObject);
        Instance = new GameObject("ValdeTra_InvasionServer").AddComponent<InvasionServer>();
        Instance._nextCheck = Time.time + PackConfig.InvasionCheckMinutes.Value * 60f;
        // Characters that are invalid in file names are dropped from the world name. For example,
        // "a/b" becomes "ab". The world UID keeps worlds with equal cleaned names apart.
        var world = string.Concat(znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
        Instance._savePath = Path.Combine(Paths.ConfigPath, "ValdeTra", "boards",
            $"invasions_{world}_{znet.GetWorldUID()}.bin");
        Instance.LoadLastEnd();
    }

    /// <summary>
    /// Кулдаун между вторжениями. Метку не обнуляет перезапуск сервера: это значение времени, лежит в файле
    /// рядом с доской.
    /// </summary>
    private bool CoolingDown => DateTime.UtcNow.Ticks - _lastEndTicks
                                < TimeSpan.FromHours(PackConfig.InvasionCooldownHours.Value).Ticks;

    /// <summary>
    /// Zero when no file exists, which makes CoolingDown false from the start.
    /// </summary>
    private long _lastEndTicks;
    private string _savePath = "";

    private void LoadLastEnd()
    {
        try
        {
            // The file holds a single long written by SaveLastEnd. On any read failure the file is
            // handed to Quarantine and the stamp stays zero.
            if (File.Exists(_savePath)) _lastEndTicks = new ZPackage(File.ReadAllBytes(_savePath)).ReadLong();
        }
        catch (Exception e) { Caravan.SafeFile.Quarantine(_savePath, "Invasions", e.Message); }
    }

    private void SaveLastEnd()
    {
        try
        {
            // The stamp is set before the write, so the in-memory cooldown applies even if writing
            // the file throws.
            _lastEndTicks = DateTime.UtcNow.Ticks;
            var pkg = new ZPackage();
            pkg.Write(_lastEndTicks);
            Caravan.SafeFile.WriteAtomic(_savePath, pkg.GetArray());
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Invasions: could not save {_savePath}: {e.Message}"); }
    }

    /// <summary>
    /// The identity check keeps a replaced instance's late OnDestroy from clearing the new
    /// Instance.
    /// </summary>
    private void OnDestroy() { if (Instance == this) Instance = null; }

    private static bool Usable =>
        PackConfig.Enabled.Value && PackConfig.InvasionsEnabled.Value
        && ZNet.instance != null && ZDOMan.instance is not null && WorldGenerator.instance is not null;

    private void Update()
    {
        // This throttles all work to one pass per TickSeconds. While Usable is false, nothing
        // advances.
        if (!Usable || Time.time < _nextTick) return;
        _nextTick = Time.time + TickSeconds;

        if (!_cleaned)
        {
            _cleaned = true;
            RemoveStrayInvaders();
        }

        if (_current == null)
        {
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + PackConfig.InvasionCheckMinutes.Value * 60f;
                // All three conditions must hold: cooldown over, enough players and a successful
                // chance roll. Failing any of them waits a full check interval.
                if (!CoolingDown && ZNet.instance.GetNrOfPlayers() >= PackConfig.InvasionMinPlayers.Value
                    && _random.NextDouble() < PackConfig.InvasionChance.Value)
                    Begin(null);
            }
            return;
        }

        // Advance can call End, which sets _current to null, hence the re-check before
        // broadcasting.
        Advance(_current);
        if (_current != null && Time.time >= _nextBroadcast)
        {
            _nextBroadcast = Time.time + BroadcastSeconds;
            InvasionNet.Broadcast(_current.Key, _current.Tier, _current.Phase, _current.Position,
                Eta(_current), Remaining(_current), _current.Total, _current.LegendId, _current.Base);
        }
    }

    /// <summary>Запуск вторжения. forcedTier - именно такой разряд, иначе высший разряд текущего мира.</summary>
    internal string Begin(int? forcedTier)
    {
        // Every outcome is returned as a localized message for the caller, including refusals.
        if (_current != null) return Loc.T("Вторжение уже идёт", "An invasion is already under way");

        var bases = AllBases();
        if (bases.Count == 0) return Loc.T("В мире нет ни одного стола склада — вторгаться некуда",
            "There is no storage table in the world — nothing to invade");

        // An explicit tier wins. Otherwise the top tier of the current world's contract generation
        // is asked of the catalog.
        Warband? wb = InvasionCatalog.ForTier(forcedTier ?? ContractGenerator.ForCurrentWorld(new Random()).TopTier);
        if (wb == null) return Loc.T("В invasions.yaml нет отрядов", "invasions.yaml has no warbands");
        LegendDef? legend = LegendFor(wb.Tier);

        var target = bases[_random.Next(bases.Count)];
        var start = StartPoint(target);
        // dir is the flat direction from the base toward the start. Edge is the point BaseEdge
        // along it. For example, base (0,0,0), start (1000,h,0) and BaseEdge 60 give Edge
        // (60,0,0).
        var dir = start - target;
        dir.y = 0;
        int players = Mathf.Max(1, ZNet.instance.GetNrOfPlayers());
        // Each player beyond the first adds InvasionSizePerPlayer. For example, 0.5 with 3 players
        // gives 2.
        float size = 1f + PackConfig.InvasionSizePerPlayer.Value * (players - 1);
        _current = new Invasion
        {
            Key = Guid.NewGuid().ToString("N"), Tier = wb.Tier,
            Base = target, Start = start, Edge = target + dir.normalized * BaseEdge,
            Position = start, Phase = InvasionPhase.Announced, PhaseSince = Time.time,
            SizeFactor = size,
            LegendId = legend?.Id,
            // Оценка для табло: точное число станет известно, когда бойцы появятся.
            Total = Mathf.RoundToInt(wb.Units.Sum(u => (u.Count.ElementAtOrDefault(0) + u.Count.ElementAtOrDefault(1)) / 2f) * size)
                    + (wb.Leader != null ? 1 : 0) + (legend != null ? 1 : 0),
        };
        // Forces an announcement on the first tick after starting.
        _nextBroadcast = 0;
        // The cooldown stamp is written at the start as well as at End. A restart during an
        // invasion therefore still counts it.
        SaveLastEnd();
        Plugin.Log.LogInfo($"Invasion: {wb.NameEn ?? wb.Name} (tier {wb.Tier}, ~{_current.Total}) on the base at {target:F0} from {start:F0}");
        return Loc.T($"Вторжение: «{wb.LocalName}» идёт на базу у {target:F0}", $"Invasion: \"{wb.LocalName}\" marches on the base at {target:F0}");
    }

    internal string Stop()
    {
        if (_current == null) return Loc.T("Вторжения нет", "No invasion under way");
        // Stopping counts as the warband leaving, so no reward is paid.
        End(_current, InvasionPhase.Left);
        return Loc.T("Вторжение остановлено", "Invasion stopped");
    }

    /// <summary>Убирает бойцов, оставшихся в мире от прежнего вторжения.</summary>
    private static void RemoveStrayInvaders()
    {
        // The set is every unit, leader and legend prefab in the catalogs, with missing names
        // dropped and duplicates removed.
        var prefabs = InvasionCatalog.All
            .SelectMany(w => w.Units.Select(u => u.Prefab).Append(w.Leader?.Prefab))
            .Concat(LegendCatalog.All.Select(l => l.Prefab))
            .Where(p => !string.IsNullOrEmpty(p))
            .Distinct();
        int removed = 0;
        foreach (var prefab in prefabs)
        {
            var zdos = new List<ZDO>();
            int index = 0;
            // The iterative call fills zdos in batches and returns true when done, so the empty
            // loop drains it.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zdos, ref index)) { }
            // Only creatures carrying a non-empty LC_Invader tag are removed. Ordinary creatures
            // of the same prefab stay.
            foreach (ZDO zdo in zdos.Where(z => !string.IsNullOrEmpty(z.GetString("LC_Invader", ""))))
            {
                // Ownership is claimed for this session before the object is destroyed.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                removed++;
            }
        }
        if (removed > 0) Plugin.Log.LogInfo($"Invasions: removed {removed} creatures left from an earlier invasion");
    }

    /// <summary>Командир самого высокого разряда, не выше запрошенного; из равных - случайный.</summary>
    private static LegendDef? LegendFor(int tier)
    {
        // Example: legend tiers 1, 3, 3, 5 with a request of 4 give a pool of 1, 3, 3. Best is 3,
        // and one of the two tier-3 legends is chosen at random.
        List<LegendDef> pool = LegendCatalog.All.Where(l => l.Tier <= tier).ToList();
        if (pool.Count == 0) return null;
        int best = pool.Max(l => l.Tier);
        List<LegendDef> ofRank = pool.Where(l => l.Tier == best).ToList();
        return ofRank[UnityEngine.Random.Range(0, ofRank.Count)];
    }

    private static List<Vector3> AllBases()
    {
        var zdos = new List<ZDO>();
        int index = 0;
        // Every storage table counts as a base, so tables near each other make that area more
        // likely to be picked.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(StorageTablePrefab, zdos, ref index)) { }
        return zdos.Select(z => z.GetPosition()).ToList();
    }

    /// <summary>Точка выхода отряда: суша на заданном расстоянии от базы, а если её нет - ближе к центру мира.</summary>
    private Vector3 StartPoint(Vector3 basePos)
    {
        // A fixed level of 30 is used when no zone system exists.
        float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        // The search tries rings at 100%, 80%, 60% and 40% of InvasionDistance, with 36 random
        // angles each. The first point that lies within 10000 of the world centre and more than 1
        // above water wins, at terrain height.
        foreach (float scale in new[] { 1f, 0.8f, 0.6f, 0.4f })
        {
            float distance = PackConfig.InvasionDistance.Value * scale;
            for (int i = 0; i < 36; i++)
            {
                float angle = (float)(_random.NextDouble() * Mathf.PI * 2d);
                Vector3 p = basePos + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                if (new Vector2(p.x, p.z).magnitude > 10000f) continue;
                float height = WorldGenerator.instance.GetHeight(p.x, p.z);
                if (height > waterLevel + 1f) return new Vector3(p.x, height, p.z);
            }
        }
        // The fallback steps toward the world centre at 40% of the distance, without a land check
        // and at the base's own height. A base exactly at the centre uses Vector3.forward instead.
        Vector3 inward = new Vector3(-basePos.x, 0f, -basePos.z).normalized;
        return basePos + (inward == Vector3.zero ? Vector3.forward : inward) * PackConfig.InvasionDistance.Value * 0.4f;
    }

    private void Advance(Invasion inv)
    {
        float inPhase = Time.time - inv.PhaseSince;
        switch (inv.Phase)
        {
            case InvasionPhase.Announced:
                if (inPhase >= PackConfig.InvasionPrepMinutes.Value * 60f) SetPhase(inv, InvasionPhase.Marching);
                break;
            case InvasionPhase.Marching:
            case InvasionPhase.Halfway:
            {
                // The march lasts at least 60 seconds, whatever the configuration says.
                float march = Mathf.Max(60f, PackConfig.InvasionMarchMinutes.Value * 60f);
                // Example: a 600-second march with 300 seconds elapsed gives progress 0.5, which
                // switches to Halfway.
                float progress = Mathf.Clamp01(MarchElapsed(inv) / march);
                inv.Position = Vector3.Lerp(inv.Start, inv.Edge, progress);
                // The phase is set directly instead of through SetPhase, so PhaseSince and
                // MarchStartedAt keep running. Only the broadcast is forced.
                if (inv.Phase == InvasionPhase.Marching && progress >= 0.5f)
                {
                    inv.Phase = InvasionPhase.Halfway;
                    _nextBroadcast = 0f;
                }
                // Interception is tested on every tick of the march. A visible player turns the
                // current position into the battlefield before the base is reached.
                long? peer = Interceptor(inv.Position);
                if (peer.HasValue) StartFight(inv, inv.Position, peer.Value);
                else if (progress >= 1f) SetPhase(inv, InvasionPhase.AtBase);
                break;
            }
            case InvasionPhase.AtBase:
            {
                inv.Position = inv.Edge;
                // The spawn point is the base edge, pulled to within SpawnReach of the defending
                // player.
                var defender = Closest(inv.Base, HomeRadius);
                if (defender.HasValue) StartFight(inv, NearPlayer(inv.Edge, defender.Value.Pos), defender.Value.Peer);
                else if (inPhase >= WaitAtBaseSeconds) End(inv, InvasionPhase.Left);
                break;
            }
            case InvasionPhase.Fighting:
                // The timeout counts from entering Fighting. Re-asking for a spawn does not reset
                // it.
                if (inPhase >= FightTimeoutSeconds)
                {
                    End(inv, InvasionPhase.Left);
                    break;
                }
                if (!inv.SpawnRequested)
                {
                    // If nobody is within RetryRadius, the request waits here until someone comes
                    // close or the timeout ends the invasion.
                    var near = Closest(inv.Position, RetryRadius);
                    if (near.HasValue) AskSpawn(inv, NearPlayer(inv.Position, near.Value.Pos), near.Value.Peer);
                }
                else
                {
                    // Anyone with a known player ID who stands within ParticipantRadius during the
                    // fight is remembered for the reward.
                    foreach (var (id, name) in PlayersNear(inv.Position, ParticipantRadius))
                        inv.Present[id] = name;
                    // Victory needs reported spawns, SpawnSettleSeconds since the last report and
                    // no creature left.
                    if (inv.Spawned.Count > 0 && Time.time - inv.SpawnedAt > SpawnSettleSeconds && Remaining(inv) == 0)
                        End(inv, InvasionPhase.Repelled);
                    else if (inv.Spawned.Count == 0 && Time.time - inv.SpawnAskedAt > 30f)
                        inv.SpawnRequested = false; // ответа нет - спросить снова
                }
                break;
        }
    }

    private static float MarchElapsed(Invasion inv) => Time.time - inv.MarchStartedAt;

    private void SetPhase(Invasion inv, InvasionPhase phase)
    {
        // Only entering Marching sets the march clock used by MarchElapsed and Eta.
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

    private static void AskSpawn(Invasion inv, Vector3 where, long peer)
    {
        // The position moves to the spawn point, so later retries and participant checks are
        // centred there.
        inv.Position = where;
        inv.SpawnRequested = true;
        inv.SpawnAskedAt = Time.time;
        InvasionNet.RequestSpawn(peer, inv.Key, inv.Tier, where, inv.Base, inv.SizeFactor, inv.LegendId);
    }

    /// <summary>Точка не дальше SpawnReach от игрока: тот, у кого спрашивают, должен держать эту зону.</summary>
    private static Vector3 NearPlayer(Vector3 point, Vector3 player)
    {
        Vector3 offset = point - player;
        offset.y = 0f;
        // Example: a point 200 from the player comes back 80 from the player along the same flat
        // direction, at the player's height.
        return offset.magnitude <= SpawnReach ? point : player + offset.normalized * SpawnReach;
    }

    private static (long Peer, Vector3 Pos)? Closest(Vector3 point, float radius)
    {
        // Players are filtered by flat distance but ordered by full 3D distance.
        var near = Players()
            .Where(p => Vector3.Distance(Flat(p.Pos), Flat(point)) <= radius)
            .OrderBy(p => Vector3.Distance(p.Pos, point))
            .ToList();
        if (near.Count == 0) return null;
        return (near[0].Peer, near[0].Pos);
    }

    internal void OnSpawned(string key, List<ZDOID> spawned)
    {
        // A report with another key belongs to an ended invasion and is ignored.
        if (_current == null || _current.Key != key) return;
        if (spawned.Count > 0) _current.SpawnedAt = Time.time;
        _current.Spawned.AddRange(spawned);
        // Total changes from the estimate to the count actually spawned, accumulated across
        // reports.
        _current.Total = _current.Spawned.Count;
        _nextBroadcast = 0f;
    }

    internal void OnKill(string key, List<(long, string)> killers)
    {
        if (_current == null || _current.Key != key) return;
        // A later report for the same id replaces the stored name.
        foreach (var (id, name) in killers) _current.Fighters[id] = name;
    }

    private static int Remaining(Invasion inv)
    {
        // Before any spawn, or outside Fighting, the count is the current Total. After that it
        // counts spawned objects that still exist.
        if (inv.Phase != InvasionPhase.Fighting || inv.Spawned.Count <= 0) return inv.Total;
        return inv.Spawned.Count(id => ZDOMan.instance.GetZDO(id) is not null);
    }

    private void End(Invasion inv, InvasionPhase outcome)
    {
        // Surviving spawned creatures are destroyed whatever the outcome.
        foreach (ZDOID id in inv.Spawned)
        {
            ZDO? zdo = ZDOMan.instance.GetZDO(id);
            if (zdo is null) continue;
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        if (outcome == InvasionPhase.Repelled && (inv.Fighters.Count > 0 || inv.Present.Count > 0))
        {
            Warband? wb = InvasionCatalog.ForTier(inv.Tier);
            float legendPoints = LegendCatalog.Get(inv.LegendId ?? "")?.Points ?? 0f;
            // Example: warband points 200, size 2, legend 50 and multiplier 1 give (200×2+50)×1 =
            // 450. A size below 1 counts as 1, and a missing warband counts as 100 points.
            float reward = ((wb?.Points ?? 100f) * Mathf.Max(1f, inv.SizeFactor) + legendPoints)
                           * PackConfig.InvasionRewardMultiplier.Value;
            // Each killer takes a full share. Someone only present takes BystanderShare if anyone
            // fought, and a full share otherwise.
            Dictionary<long, (string, float)> shares = inv.Fighters.ToDictionary(kv => kv.Key, kv => (kv.Value, 1f));
            foreach (var kv in inv.Present.Where(kv => !shares.ContainsKey(kv.Key)))
                shares[kv.Key] = (kv.Value, inv.Fighters.Count > 0 ? BystanderShare : 1f);
            ContractServer.Instance?.PayShared(
                Loc.Both("Вторжение отбито: " + wb?.Name, "Invasion repelled: " + (wb?.NameEn ?? wb?.Name)),
                inv.Tier, reward, wb?.RewardRarity, shares, false);
        }

        if (outcome == InvasionPhase.Repelled)
            TavernServer.Instance?.Celebrate(Loc.Both("Набег отбит", "The raid has been repelled"));

        // The phase is set to the outcome so the final broadcast carries it. Remaining 0 and ETA 0
        // are sent explicitly.
        inv.Phase = outcome;
        InvasionNet.Broadcast(inv.Key, inv.Tier, outcome, inv.Position, 0f, 0, inv.Total, inv.LegendId, inv.Base);
        Plugin.Log.LogInfo($"Invasion ended: {outcome}, fighters {inv.Fighters.Count}, "
                           + $"bystanders {inv.Present.Keys.Count(k => !inv.Fighters.ContainsKey(k))}");
        SaveLastEnd();
        _current = null;
        // The next roll waits a full interval, and CoolingDown also applies from the stamp just
        // saved.
        _nextCheck = Time.time + PackConfig.InvasionCheckMinutes.Value * 60f;
    }

    private float Eta(Invasion inv)
    {
        float march = Mathf.Max(60f, PackConfig.InvasionMarchMinutes.Value * 60f);
        switch (inv.Phase)
        {
            case InvasionPhase.Announced:
                // Example: 5 minutes of preparation with 2 elapsed and a 10-minute march give
                // 180+600 = 780 seconds.
                return PackConfig.InvasionPrepMinutes.Value * 60f - (Time.time - inv.PhaseSince) + march;
            case InvasionPhase.Marching:
            case InvasionPhase.Halfway:
                return Mathf.Max(0f, march - MarchElapsed(inv));
            default:
                return 0f;
        }
    }

    /// <summary>
    /// Only peers that report ready are included, at their reference position. The player ID comes
    /// from the character ZDO and is 0 when that is not found. On a non-dedicated host the local
    /// player is added under the routed RPC id.
    /// </summary>
    private static List<(long Peer, long PlayerId, string Name, Vector3 Pos)> Players()
    {
        var result = new List<(long Peer, long PlayerId, string Name, Vector3 Pos)>();
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(p => p.IsReady()))
        {
            ZDO? zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            long playerId = zdo is not null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            result.Add((peer.m_uid, playerId, peer.m_playerName, peer.m_refPos));
        }
        Player local = Player.m_localPlayer;
        if (!ZNet.instance.IsDedicated() && local != null)
            result.Add((ZRoutedRpc.instance.m_id, local.GetPlayerID(), local.GetPlayerName(), local.transform.position));
        return result;
    }

    /// <summary>Перехватчик: игрок в радиусе, не слишком выше или ниже отряда и видящий его поверх рельефа.</summary>
    private static long? Interceptor(Vector3 warband)
    {
        if (WorldGenerator.instance is null) return NearestPlayer(warband, InterceptRadius);
        float radius = InterceptRadius;
        // The warband is treated as standing 1.5 above the terrain at its position.
        warband.y = WorldGenerator.instance.GetHeight(warband.x, warband.z) + 1.5f;
        var seen = Players()
            .Where(p => Vector3.Distance(Flat(p.Pos), Flat(warband)) <= radius
                        && Mathf.Abs(p.Pos.y - warband.y) <= MaxInterceptHeight
                        && ClearSight(p.Pos + Vector3.up * 1.6f, warband))
            .OrderBy(p => Vector3.Distance(p.Pos, warband))
            .ToList();
        if (seen.Count == 0) return null;
        return seen[0].Peer;
    }

    private static bool ClearSight(Vector3 from, Vector3 to)
    {
        // Eleven interior points along the line are sampled. Terrain more than 2 above any of them
        // blocks the view.
        for (int i = 1; i < 12; i++)
        {
            Vector3 p = Vector3.Lerp(from, to, i / 12f);
            if (WorldGenerator.instance.GetHeight(p.x, p.z) > p.y + 2f) return false;
        }
        return true;
    }

    private static long? NearestPlayer(Vector3 point, float radius)
    {
        // This matches Closest but returns only the peer id.
        var near = Players()
            .Where(p => Vector3.Distance(Flat(p.Pos), Flat(point)) <= radius)
            .OrderBy(p => Vector3.Distance(p.Pos, point))
            .ToList();
        if (near.Count == 0) return null;
        return near[0].Peer;
    }

    private static IEnumerable<(long, string)> PlayersNear(Vector3 point, float radius) =>
        Players()
            .Where(p => p.PlayerId != 0L && Vector3.Distance(Flat(p.Pos), Flat(point)) <= radius)
            .Select(p => (p.PlayerId, p.Name));

    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    internal string Status()
    {
        if (_current == null) return Loc.T("Вторжения нет", "No invasion under way");
        Warband? wb = InvasionCatalog.ForTier(_current.Tier);
        // The ETA is shown in minutes, and Remaining is shown against Total.
        return Loc.T(
            $"«{wb?.LocalName}»: {_current.Phase}, у {_current.Position:F0}, осталось {Remaining(_current)}/{_current.Total}, до базы {Eta(_current) / 60f:0.0} мин",
            $"\"{wb?.LocalName}\": {_current.Phase}, at {_current.Position:F0}, {Remaining(_current)}/{_current.Total} left, {Eta(_current) / 60f:0.0} min to the base");
    }

    /// <summary>
    /// Holds one invasion's state, created by Begin and dropped by End.
    /// </summary>
    private sealed class Invasion
    {
        /// <summary>
        /// The key ties spawn and kill reports from clients to this invasion.
        /// </summary>
        public string Key = "";
        public int Tier;
        public Vector3 Base;
        public Vector3 Start;
        public Vector3 Edge;
        public Vector3 Position;
        public InvasionPhase Phase;
        public float PhaseSince;
        public float MarchStartedAt;
        public float SizeFactor;
        /// <summary>
        /// An estimate from Begin until OnSpawned replaces it with the real count.
        /// </summary>
        public int Total;
        /// <summary>
        /// Cleared after 30 seconds without any spawn report, so the next tick asks again.
        /// </summary>
        public bool SpawnRequested;
        public float SpawnAskedAt;
        public float SpawnedAt;
        public string? LegendId;
        /// <summary>
        /// The ids of spawned creatures, used to count the survivors and to remove them at the end.
        /// </summary>
        public List<ZDOID> Spawned = new();
        public readonly Dictionary<long, string> Fighters = new();
        /// <summary>
        /// Fighters come from OnKill reports, and Present from PlayersNear. An id in both lists is
        /// paid as a fighter.
        /// </summary>
        public readonly Dictionary<long, string> Present = new();
    }
}
