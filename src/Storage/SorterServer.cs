/*
 * Runs the server side of sorting storage. It indexes storage tables and their extension pieces,
 * sorts the contents of sorter chests into nearby marked chests, routes single stacks sent by
 * players, hands out items on request, re-sorts whole tables and applies players' chest and
 * category changes. A sector scan spread over frames feeds RebuildTables, and Update drives the
 * sorter check, watcher notices, lock holds and memo saving. Jobs that write chest contents follow
 * one order: plan on cached counts, BeginLock the chosen chests, wait LockDelay, reload and
 * re-check them, write, then EndLock in a finally block. The _busy counts and the _busyTables and
 * _held sets are shared by all jobs, so one job skips what another is rewriting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeTra.Caravan;
using UnityEngine;

namespace ValdeTra.Storage
{
    /// <summary>
    /// Only one live instance, reached through Instance. Start replaces any previous one, and all
    /// state lives in its fields, so a restart keeps nothing but the saved route memos.
    /// </summary>
    internal sealed class SorterServer : MonoBehaviour
    {
        /// <summary>
        /// Set by Start. OnDestroy clears it only if it still points to the component being
        /// destroyed.
        /// </summary>
        internal static SorterServer Instance { get; private set; }

        /// <summary>
        /// Pause after a finished sector scan before the next one starts.
        /// </summary>
        private const float ScanSeconds = 10f;
        /// <summary>
        /// Interval between CheckSorters passes; Poke can pull the next pass forward to within a
        /// second.
        /// </summary>
        private const float CheckSeconds = 5f;
        /// <summary>
        /// Seconds a job waits between BeginLock and reloading its chests, so contents are read
        /// only after the lock has been out that long.
        /// </summary>
        private const float LockDelay = 1.5f;
        /// <summary>
        /// Lock duration sent by most jobs' BeginLock; the re-sort uses 30 seconds instead.
        /// </summary>
        private const float LockSeconds = 6f;
        /// <summary>
        /// An unchanged sorter with leftover work is retried at most this often unless it is poked.
        /// </summary>
        private const float RetrySeconds = 60f;
        /// <summary>
        /// Sector lists scanned per frame; a world with more sectors than this is scanned over
        /// several frames.
        /// </summary>
        private const int SectorsPerFrame = 4000;
        /// <summary>
        /// Largest distance from a player to a table for category changes, takes and re-sorts;
        /// routing measures it to the sorter instead.
        /// </summary>
        private const float NearTable = 20f;
        /// <summary>
        /// Largest distance from a player to a chest they mark or unmark.
        /// </summary>
        private const float NearChest = 10f;
        /// <summary>
        /// Chests a re-sort loads before it yields to the next frame.
        /// </summary>
        private const int LoadsPerFrame = 6;
        /// <summary>
        /// A take is capped at this many full stacks of the item before the weight cap applies.
        /// </summary>
        private const int MaxTakeStacks = 40;
        /// <summary>
        /// The most free weight a player's claim is trusted with.
        /// </summary>
        private const float MaxClaimedWeight = 2000f;
        /// <summary>
        /// A held object is released after this long even if some nearby peer never reports its new
        /// revision.
        /// </summary>
        private const float HoldMaxSeconds = 5f;
        /// <summary>
        /// Once every nearby peer has the held revision, the hold lasts this much longer before
        /// release.
        /// </summary>
        private const float SettleSeconds = 1f;
        /// <summary>
        /// Attempts a re-sort makes when chests change between load and write; after the last one
        /// it gives up and reports Busy.
        /// </summary>
        private const int ResortAttempts = 3;
        private float _nextScan;
        private float _nextCheck;
        /// <summary>
        /// Stable hash of the storage table prefab, set in Awake and matched against each scanned
        /// object's prefab.
        /// </summary>
        private int _tableHash;
        /// <summary>
        /// A watcher registration lasts this long unless OnWatch or OnHello renews it.
        /// </summary>
        private const float WatchSeconds = 150f;
        private const float NotifySeconds = 0.5f;
        /// <summary>
        /// Changes are collected and announced at most twice a second.
        /// </summary>
        private float _nextNotify;
        private float _nextHoldCheck;
        /// <summary>
        /// Most answered route memos kept per player; PruneMemos forgets the oldest beyond this.
        /// </summary>
        private const int RouteMemoMax = 200;
        /// <summary>
        /// How long a routing queue waits on a busy table before answering every waiting request
        /// with Busy; the wait restarts after each finished round.
        /// </summary>
        private const float RouteWaitSeconds = 20f;
        /// <summary>
        /// Largest serialized stack a routing request may carry; larger data is not loaded and the
        /// request fails.
        /// </summary>
        private const int MaxRouteBytes = 16384;
        /// <summary>
        /// Routing budget per player: up to 60 requests in a burst, refilled at RoutePerSecond by
        /// Spend.
        /// </summary>
        private const float RouteBurst = 60f;
        private const float RoutePerSecond = 10f;
        /// <summary>
        /// Most request ids read from one confirm package.
        /// </summary>
        private const int MaxConfirms = 500;
        /// <summary>
        /// Saving waits this long after the first unsaved memo change, so later changes join the
        /// same write.
        /// </summary>
        private const float MemoSaveSeconds = 0.5f;
        /// <summary>
        /// Leading int of the memo file; any other value quarantines the file at load.
        /// </summary>
        private const int MemoFileVersion = 1;
        /// <summary>
        /// Increasing counter stamped on each memo, so pruning and saving can order memos oldest
        /// first.
        /// </summary>
        private long _memoOrder = 0;
        /// <summary>
        /// World file path for route memos; an empty path disables saving.
        /// </summary>
        private string _memoPath;
        private bool _memosDirty;
        private float _nextMemoSave;
        /// <summary>
        /// How many chests one take of a single item variant may lock.
        /// </summary>
        private const int MaxSignatureChests = 16;

        /// <summary>
        /// Tables from the last scan by id, with level, radius, sorter and chest lists; tables
        /// missing from a scan are dropped.
        /// </summary>
        private readonly Dictionary<ZDOID, TableInfo> _tables = new Dictionary<ZDOID, TableInfo>();
        /// <summary>
        /// Retry state per sorter, keyed by the sorter's id, created by CheckSorters or Poke.
        /// </summary>
        private readonly Dictionary<ZDOID, SorterState> _sorters = new Dictionary<ZDOID, SorterState>();
        /// <summary>
        /// World time at which an auto-tagged chest was first seen empty; removed whenever the
        /// chest is seen non-empty, untagged or manually tagged.
        /// </summary>
        private readonly Dictionary<ZDOID, double> _emptySince = new Dictionary<ZDOID, double>();
        /// <summary>
        /// Time.time from which a table may be re-sorted again.
        /// </summary>
        private readonly Dictionary<ZDOID, float> _resortReady = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Lock count per chest or sorter; an entry means some job has it locked. BeginLock adds
        /// one, EndLock takes one away and unlocks at zero.
        /// </summary>
        private readonly Dictionary<ZDOID, int> _busy = new Dictionary<ZDOID, int>();
        /// <summary>
        /// Tables with a sort, routing round or re-sort running; these jobs exclude each other on
        /// the same table.
        /// </summary>
        private readonly HashSet<ZDOID> _busyTables = new HashSet<ZDOID>();
        /// <summary>
        /// Chests claimed by a running re-sort; other jobs skip them until the re-sort's finally
        /// removes them.
        /// </summary>
        private readonly HashSet<ZDOID> _held = new HashSet<ZDOID>();
        /// <summary>
        /// Next sector index to scan, or -1 between scans while waiting for _nextScan.
        /// </summary>
        private int _scanIndex = -1;
        /// <summary>
        /// Tables found by the scan in progress, read by RebuildTables when the scan completes.
        /// </summary>
        private readonly List<ZDO> _scanTables = new List<ZDO>();
        /// <summary>
        /// Extension pieces found by the scan, indexed by extension number 2 to 5; slots 0 and 1
        /// stay empty.
        /// </summary>
        private readonly List<ZDO>[] _scanExtensions =
        {
            new List<ZDO>(), new List<ZDO>(), new List<ZDO>(), new List<ZDO>(), new List<ZDO>(), new List<ZDO>(),
        };
        /// <summary>
        /// Prefab hashes of the extension pieces at the same indices, filled by Awake.
        /// </summary>
        private readonly int[] _extensionHashes = new int[6];
        /// <summary>
        /// Peer to watched table and expiry time; a peer here gets a change notice when its table
        /// changes.
        /// </summary>
        private readonly Dictionary<long, (ZDOID, float)> _watchers = new Dictionary<long, (ZDOID, float)>();
        /// <summary>
        /// Tables whose chests changed since the last notice round.
        /// </summary>
        private readonly HashSet<ZDOID> _changed = new HashSet<ZDOID>();
        /// <summary>
        /// DataRevision of each locked object when its count went from zero to one; EndLock
        /// compares it to choose between unlocking and holding.
        /// </summary>
        private readonly Dictionary<ZDOID, uint> _lockedRevision = new Dictionary<ZDOID, uint>();
        /// <summary>
        /// Objects whose contents changed under a lock; they stay locked for peers until the new
        /// revision has reached them, as CheckHolds decides.
        /// </summary>
        private readonly Dictionary<ZDOID, Hold> _holds = new Dictionary<ZDOID, Hold>();
        /// <summary>
        /// Answers to routing requests by player id and request id; a memo without Reply marks a
        /// request still being handled.
        /// </summary>
        private readonly Dictionary<long, Dictionary<long, RouteMemo>> _routeMemos = new Dictionary<long, Dictionary<long, RouteMemo>>();
        /// <summary>
        /// Routing requests waiting per table, drained in batches by that table's RouteJob.
        /// </summary>
        private readonly Dictionary<ZDOID, List<RouteRequest>> _routeQueue = new Dictionary<ZDOID, List<RouteRequest>>();
        /// <summary>
        /// Tables with a RouteJob running, so OnRoute starts at most one per table.
        /// </summary>
        private readonly HashSet<ZDOID> _routing = new HashSet<ZDOID>();
        /// <summary>
        /// Per player budget and time of its last update for the Spend token bucket.
        /// </summary>
        private readonly Dictionary<long, (float, float)> _routeBudget = new Dictionary<long, (float, float)>();

        /// <summary>
        /// Creates the server component. The old instance is destroyed and ZdoChests reset first;
        /// AddComponent runs Awake at once, so the prefab hashes are set before the memos load.
        /// </summary>
        internal static void Start()
        {
            if (Instance != null)
            {
                Destroy(Instance.gameObject);
            }
            ZdoChests.Reset();
            Instance = new GameObject("ValdeTra_SorterServer").AddComponent<SorterServer>();
            Instance.LoadMemos(ItemOverrides.WorldPath(ZNet.instance, "storage_routes"));
        }

        /// <summary>
        /// Flushes unsaved route memos, then clears Instance unless a newer component already holds
        /// it.
        /// </summary>
        private void OnDestroy()
        {
            if (_memosDirty)
            {
                SaveMemos();
            }
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Fills _tableHash and _extensionHashes at indices 2 to 5 for the scan.
        /// </summary>
        private void Awake()
        {
            _tableHash = "LC_StorageTable".GetStableHashCode();
            for (int i = 2; i <= 5; i++)
            {
                _extensionHashes[i] = StoragePieces.ExtensionPrefab(i).GetStableHashCode();
            }
        }

        /// <summary>
        /// Each frame: advance the scan, run CheckSorters every CheckSeconds, send change notices
        /// at most every NotifySeconds, release holds and save memos when due. Nothing runs while
        /// the network objects are missing or the pack is disabled.
        /// </summary>
        private void Update()
        {
            if (ZDOMan.instance == null || ZNet.instance == null || !PackConfig.Enabled.Value)
            {
                return;
            }
            ScanStep();
            if (Time.time >= _nextCheck)
            {
                // The next check is scheduled before the pass, so a pass that throws still waits
                // CheckSeconds before the next try.
                _nextCheck = Time.time + CheckSeconds;
                try { CheckSorters(); }
                catch (Exception e) { Plugin.Log.LogError($"Sorting chest: check failed: {e}"); }
            }
            if (_changed.Count > 0 && Time.time >= _nextNotify)
            {
                NotifyWatchers();
            }
            CheckHolds();
            if (_memosDirty && Time.time >= _nextMemoSave)
            {
                SaveMemos();
            }
        }

        /// <summary>
        /// ZDOID.None unregisters the peer; any other id replaces its previous watch with a fresh
        /// WatchSeconds lease.
        /// </summary>
        internal void OnWatch(long peer, ZDOID tableId)
        {
            if (tableId == ZDOID.None)
            {
                _watchers.Remove(peer);
                return;
            }
            _watchers[peer] = (tableId, Time.time + WatchSeconds);
        }

        /// <summary>
        /// Queues a change notice for the table; a null table or one without an object is ignored.
        /// </summary>
        private void Changed(TableInfo table)
        {
            if (table !=null && table.Zdo !=null)
            {
                _changed.Add(table.Zdo.m_uid);
            }
        }

        /// <summary>
        /// Drops expired or disconnected watchers and notifies each remaining one whose table is in
        /// _changed. Keys are copied first because entries are removed inside the loop.
        /// </summary>
        private void NotifyWatchers()
        {
            _nextNotify = Time.time + NotifySeconds;
            foreach (long peer in _watchers.Keys.ToList())
            {
                var (tableId, expires) = _watchers[peer];
                if (Time.time > expires || !Connected(peer))
                {
                    _watchers.Remove(peer);
                    continue;
                }
                if (_changed.Contains(tableId))
                {
                    SorterNet.SendChanged(peer, tableId);
                }
            }
            // Changes to tables nobody watches are discarded here as well.
            _changed.Clear();
        }

        /// <summary>
        /// Scans the world's sector lists SectorsPerFrame at a time, collecting tables and
        /// extension pieces. After the last sector it schedules the next scan and rebuilds the
        /// index. Example: 10000 sectors take three calls, covering 4000, 4000 and 2000.
        /// </summary>
        private void ScanStep()
        {
            // A new scan starts only when the previous one is finished and ScanSeconds have
            // passed; the result lists are cleared at that point.
            if (_scanIndex < 0)
            {
                if (Time.time < _nextScan)
                {
                    return;
                }
                _scanIndex = 0;
                _scanTables.Clear();
                foreach (var list in _scanExtensions)
                {
                    list.Clear();
                }
            }
            var sectors = ZDOMan.instance.m_objectsBySector;
            int end = Mathf.Min(sectors.Length, _scanIndex + SectorsPerFrame);
            for (int i = _scanIndex; i < end; i++)
            {
                var list = sectors[i];
                if (list == null)
                {
                    continue;
                }
                foreach (ZDO zdo in list)
                {
                    int hash = zdo.GetPrefab();
                    if (hash == _tableHash)
                    {
                        _scanTables.Add(zdo);
                    }
                    else
                    {
                        // An object matching neither a table nor an extension piece is ignored.
                        for (int p = 2; p <= 5; p++)
                        {
                            if (hash == _extensionHashes[p])
                            {
                                _scanExtensions[p].Add(zdo);
                            }
                        }
                    }
                }
            }
            _scanIndex = end;
            if (_scanIndex < sectors.Length)
            {
                return;
            }
            // The next scan is scheduled before the rebuild, so an exception in the rebuild
            // doesn't stop later scans.
            _scanIndex = -1;
            _nextScan = Time.time + ScanSeconds;
            try { RebuildTables(); }
            catch (Exception e) { Plugin.Log.LogError($"Sorting chest: index failed: {e}"); }
        }

        /// <summary>
        /// Turns the scan result into _tables. A table's level is 1 plus the number of extension
        /// kinds 2 to 5 with a valid piece within ExtensionRange, and the nearest piece of kind 5
        /// becomes its sorter. Example: kinds 2, 3 and 5 in range give level 4. Chest lists are
        /// refreshed only for levels that have a sorter.
        /// </summary>
        private void RebuildTables()
        {
            float extRange = PackConfig.ExtensionRange.Value;
            var seen = new HashSet<ZDOID>();
            foreach (ZDO zdo in _scanTables)
            {
                if (!zdo.IsValid())
                {
                    continue;
                }
                seen.Add(zdo.m_uid);
                // Existing TableInfo objects are reused, so their chest lists and access cache
                // survive between scans.
                if (!_tables.TryGetValue(zdo.m_uid, out var table))
                {
                    _tables[zdo.m_uid] = table = new TableInfo();
                }
                table.Zdo = zdo;
                Vector3 pos = zdo.GetPosition();
                int level = 1;
                for (int p = 2; p <= 5; p++)
                {
                    ZDO best = null;
                    // Starting at the range means a piece farther than ExtensionRange never
                    // qualifies; on equal distance the later piece wins.
                    float bestDistance = extRange;
                    foreach (ZDO ext in _scanExtensions[p])
                    {
                        float d = Vector3.Distance(ext.GetPosition(), pos);
                        if (ext.IsValid() && d <= bestDistance)
                        {
                            bestDistance = d;
                            best = ext;
                        }
                    }
                    if (best != null)
                    {
                        level += 1;
                        if (p == 5)
                        {
                            table.Sorter = best;
                        }
                    }
                }
                // Kept within the levels StorageLevels defines.
                table.Level = Mathf.Clamp(level, 1, StorageLevels.MaxLevel);
                table.Radius = StorageLevels.Radius(table.Level);
                // A level without a sorter drops any sorter set by earlier scans.
                if (!StorageLevels.HasSorter(table.Level))
                {
                    table.Sorter = null;
                }
                if (StorageLevels.HasSorter(table.Level))
                {
                    RefreshChests(table);
                }
            }
            // Tables not seen this scan are removed; the keys are copied to a list first because
            // the dictionary is modified.
            foreach (ZDOID id in _tables.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                _tables.Remove(id);
            }
        }

        /// <summary>
        /// Replaces the table's chest lists with the base chests within its radius and the subset
        /// marked as store. The per-player access cache is cleared too, so access is asked again
        /// after each refresh. ChestsAt is stamped for ChestsOf.
        /// </summary>
        private static void RefreshChests(TableInfo table)
        {
            table.Chests.Clear();
            table.Storage.Clear();
            table.Access.Clear();
            ZdoChests.Near(table.Zdo.GetPosition(), table.Radius, table.Chests, ZdoChests.IsBaseChest);
            foreach (ZDO chest in table.Chests)
            {
                if (StoreKeys.IsStore(chest))
                {
                    table.Storage.Add(chest);
                }
            }
            table.ChestsAt = Time.time;
        }

        /// <summary>
        /// Returns a chest list no older than ten seconds, refreshing a stale one; the initial
        /// ChestsAt of -100 forces the first refresh.
        /// </summary>
        private static List<ZDO> ChestsOf(TableInfo table)
        {
            if (Time.time - table.ChestsAt > 10f)
            {
                RefreshChests(table);
            }
            return table.Chests;
        }

        /// <summary>
        /// Nearest table with a sorter and a valid object whose radius covers the point, or null; a
        /// point inside several radii goes to the nearest table.
        /// </summary>
        private TableInfo SorterTableAt(Vector3 point)
        {
            TableInfo best = null;
            float bestDistance = float.MaxValue;
            foreach (TableInfo table in _tables.Values)
            {
                if (table.Sorter == null || !table.Zdo.IsValid())
                {
                    continue;
                }
                float d = Vector3.Distance(table.Zdo.GetPosition(), point);
                if (d <= table.Radius && d < bestDistance)
                {
                    bestDistance = d;
                    best = table;
                }
            }
            return best;
        }

        /// <summary>
        /// The table only if it still has a sorter and a valid object; callers treat null as no
        /// table.
        /// </summary>
        private TableInfo SorterTable(ZDOID tableId)
        {
            return _tables.TryGetValue(tableId, out var table)
                && table.Sorter != null && table.Zdo.IsValid() ? table : null;
        }

        /// <summary>
        /// Localized one-line summary of the index; storage chests are counted only on tables with
        /// a sorter.
        /// </summary>
        internal string Status()
        {
            int withSorter = _tables.Values.Count(t => t.Sorter != null);
            int storage = _tables.Values.Where(t => t.Sorter != null).Sum(t => t.Storage.Count);
            return Loc.T(
                $"Столов склада: {_tables.Count}, с распределителем: {withSorter}, складских сундуков: {storage}, занято заданиями: {_busy.Count}",
                $"Storage tables: {_tables.Count}, with a sorter: {withSorter}, storage chests: {storage}, chests busy in jobs: {_busy.Count}");
        }

        /// <summary>
        /// For each live sorter table, first releases auto-tagged storage chests that stayed empty
        /// long enough, then starts a SortJob when the sorter has stacks or a sort note and it has
        /// changed, been poked or waited RetrySeconds.
        /// </summary>
        private void CheckSorters()
        {
            // Release timing uses the network's world time in seconds, unlike the Time.time used
            // elsewhere.
            double time = ZNet.instance.GetTimeSeconds();
            // Example: a setting of 30 minutes gives 1800 seconds.
            double releaseSeconds = PackConfig.AutoCategoryReleaseMinutes.Value * 60.0;
            foreach (TableInfo table in _tables.Values)
            {
                if (table.Sorter == null || !table.Zdo.IsValid() || !table.Sorter.IsValid())
                {
                    continue;
                }

                List<ZDOID> due = null;
                foreach (ZDO chest in table.Storage)
                {
                    // Chests gone, without an auto tag, or with a manual tag are not release
                    // candidates, and their timers reset.
                    if (!chest.IsValid() || chest.GetString(StoreKeys.Auto, "") == ""
                        || chest.GetString(StoreKeys.Manual, "") != "")
                    {
                        _emptySince.Remove(chest.m_uid);
                    }
                    else if (ZdoChests.CountsOf(chest).Stacks > 0)
                    {
                        _emptySince.Remove(chest.m_uid);
                    }
                    else
                    {
                        // The first empty sighting starts the timer at the current world time.
                        if (!_emptySince.TryGetValue(chest.m_uid, out double since))
                        {
                            _emptySince[chest.m_uid] = since = time;
                        }
                        // Chests in use or locked by a job wait for a later pass while their timer
                        // keeps running.
                        if (time - since >= releaseSeconds && !ZdoChests.InUse(chest)
                            && !Busy(chest.m_uid))
                        {
                            (due ??= new List<ZDOID>()).Add(chest.m_uid);
                        }
                    }
                }
                if (due != null)
                {
                    // One ReleaseJob per table per pass handles all of its due chests.
                    StartCoroutine(ReleaseJob(due));
                }

                ZDO sorter = table.Sorter;
                // A sort or any other job on this sorter owns it: locking
                // it here would fail the job's BeginLock, and the job's
                // EndLock would unlock what this tick claimed.
                if (_busyTables.Contains(table.Zdo.m_uid) || Busy(sorter.m_uid) || ZdoChests.InUse(sorter))
                {
                    continue;
                }
                if (!_sorters.TryGetValue(sorter.m_uid, out var state))
                {
                    _sorters[sorter.m_uid] = state = new SorterState();
                }
                // Pending work: stacks in the sorter, or a note whose last
                // sort couldn't finish.
                bool pending = ZdoChests.CountsOf(sorter).Stacks > 0;
                bool retrying = sorter.GetString(StoreKeys.SortNote, "") != "";
                if (!pending && !retrying)
                {
                    continue;
                }
                // A sort stores the sorter's revision when it finishes or finds nothing to do, so
                // an equal revision means nothing changed since.
                bool unchanged = state.LastRevision == sorter.DataRevision;
                // Example: an unchanged, unpoked sorter last tried 30 seconds ago is skipped; from
                // 60 seconds on it is tried again.
                if (unchanged && !state.Poked && Time.time - state.LastTry < RetrySeconds)
                {
                    continue;
                }
                StartCoroutine(SortJob(table.Zdo.m_uid, sorter.m_uid, state));
            }
        }

        /// <summary>
        /// Schedules one sorter to be checked again in under a second,
        /// for work that appeared without the sorter's revision changing.
        /// The pass it triggers can still decide there is nothing to do.
        /// </summary>
        internal void Poke(ZDOID sorterId)
        {
            if (!_sorters.TryGetValue(sorterId, out var state))
            {
                _sorters[sorterId] = state = new SorterState();
            }
            state.Poked = true;
            _nextCheck = Mathf.Min(_nextCheck, Time.time + 1f);
        }

        /// <summary>
        /// Pokes the table's sorter, if the table has one.
        /// </summary>
        private void PokeAll(TableInfo table)
        {
            if (table != null && table.Sorter != null)
            {
                Poke(table.Sorter.m_uid);
            }
        }

        /// <summary>
        /// Adds one lock to each id, recording the object's revision on the first lock (0 if the
        /// object is gone), and sends the lock with its duration. Each job pairs this with an
        /// EndLock on the same list in a finally block.
        /// </summary>
        private void BeginLock(List<ZDOID> ids, float seconds)
        {
            foreach (ZDOID id in ids)
            {
                _busy.TryGetValue(id, out int count);
                _busy[id] = count + 1;
                if (count == 0)
                {
                    _lockedRevision[id] = Fetch(id)?.DataRevision ?? 0;
                }
            }
            SorterNet.SendLock(ids, seconds, null);
        }

        /// <summary>
        /// Takes one lock from each id. At zero, an object whose revision still matches the one
        /// recorded at BeginLock and that has no hold is unlocked; a changed or already held object
        /// gets a hold on its current revision and a lock lasting HoldMaxSeconds plus two seconds.
        /// The list is cleared, so a second call does nothing.
        /// </summary>
        private void EndLock(List<ZDOID> ids)
        {
            if (ids.Count == 0)
            {
                return;
            }
            var free = new List<ZDOID>();
            var held = new List<ZDOID>();
            foreach (ZDOID id in ids)
            {
                // Ids with no lock count are skipped.
                if (!_busy.TryGetValue(id, out int count))
                {
                    continue;
                }
                if (count > 1)
                {
                    _busy[id] = count - 1;
                    continue;
                }
                _busy.Remove(id);
                _lockedRevision.TryGetValue(id, out uint before);
                _lockedRevision.Remove(id);
                ZDO zdo = Fetch(id);
                // A missing object is unlocked, since there is no revision to wait for.
                if (zdo == null || (zdo.DataRevision == before && !_holds.ContainsKey(id)))
                {
                    _holds.Remove(id);
                    free.Add(id);
                }
                else
                {
                    _holds[id] = new Hold { Revision = zdo.DataRevision, Since = Time.time };
                    held.Add(id);
                }
            }
            // Free and held ids are sent in separate calls; either list may be empty.
            SorterNet.SendLock(free, 0f, null);
            SorterNet.SendLock(held, HoldMaxSeconds + 2f, HeldRevision);
            ids.Clear();
        }

        /// <summary>
        /// Revision a held object waits on, or 0 when it has no hold; passed to SendLock as the
        /// per-id revision.
        /// </summary>
        private uint HeldRevision(ZDOID id)
        {
            return _holds.TryGetValue(id, out var hold) ? hold.Revision : 0;
        }

        /// <summary>
        /// At most every 0.2 seconds, releases holds whose object is gone, whose HoldMaxSeconds ran
        /// out, or whose revision reached every nearby peer at least SettleSeconds ago. Holds on
        /// ids a job has locked again are left for that job's EndLock. Example: delivery seen 2
        /// seconds into the hold means release at the first check from 3 seconds on.
        /// </summary>
        private void CheckHolds()
        {
            if (_holds.Count == 0 || Time.time < _nextHoldCheck)
            {
                return;
            }
            _nextHoldCheck = Time.time + 0.2f;
            List<ZDOID> free = null;
            foreach (var pair in _holds)
            {
                if (Busy(pair.Key))
                {
                    continue;
                }
                Hold hold = pair.Value;
                ZDO zdo = Fetch(pair.Key);
                bool done = zdo == null || Time.time - hold.Since >= HoldMaxSeconds;
                if (!done)
                {
                    // Delivery time is recorded once; later checks only measure the settle time
                    // from it.
                    if (hold.DeliveredAt < 0 && Delivered(zdo, hold.Revision))
                    {
                        hold.DeliveredAt = Time.time;
                    }
                    done = hold.DeliveredAt >= 0 && Time.time - hold.DeliveredAt >= SettleSeconds;
                }
                if (done)
                {
                    (free ??= new List<ZDOID>()).Add(pair.Key);
                }
            }
            if (free == null)
            {
                return;
            }
            // Revisions are captured before the holds are removed, because HeldRevision reads
            // _holds and would give 0 afterwards.
            Dictionary<ZDOID, uint> revisions = free.ToDictionary(id => id, HeldRevision);
            foreach (ZDOID id in free)
            {
                _holds.Remove(id);
            }
            SorterNet.SendLock(free, 0f, id => revisions[id]);
        }

        /// <summary>
        /// "The world has seen the chest's revision" is settled from the
        /// server's own peer records.
        /// </summary>
        private static bool Delivered(ZDO zdo, uint revision)
        {
            // Only peers whose active area contains the chest are asked. A peer with no record of
            // the object, or with it at the revision or later, counts as delivered, and one peer
            // behind is enough to return false.
            Vector3 pos = zdo.GetPosition();
            foreach (ZDOMan.ZDOPeer peer in ZDOMan.instance.m_peers)
            {
                if (peer.m_peer == null || !ZNetScene.InActiveArea(pos, peer.m_peer.GetRefPos()))
                {
                    continue;
                }
                if (peer.m_zdos.TryGetValue(zdo.m_uid, out ZDOMan.ZDOPeer.PeerZDOInfo info)
                    && info.m_dataRevision < revision)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True while any job holds a lock count on the id.
        /// </summary>
        private bool Busy(ZDOID id)
        {
            return _busy.ContainsKey(id);
        }

        /// <summary>
        /// Current object for the id, or null when the manager or the object is gone.
        /// </summary>
        private static ZDO Fetch(ZDOID id)
        {
            return ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
        }

        /// <summary>
        /// True only if the object is valid and is still the one the manager returns for its id, so
        /// a removed and replaced object counts as dead.
        /// </summary>
        private static bool Alive(ZDO zdo)
        {
            return zdo != null && zdo.IsValid() && Fetch(zdo.m_uid) == zdo;
        }

        /// <summary>
        /// Loads a chest's inventory for writing together with its grid size, position, revision
        /// and tags. Returns null when the prefab has no chest info or loading fails; tags naming
        /// unknown categories are reduced by Known.
        /// </summary>
        private static Chest LoadChest(ZDO zdo)
        {
            ZdoChests.ChestInfo info = ZdoChests.Info(zdo.GetPrefab());
            Inventory inventory = info == null ? null : ZdoChests.LoadForWrite(zdo);
            if (inventory == null)
            {
                return null;
            }
            return new Chest
            {
                Zdo = zdo,
                Inv = inventory,
                Width = info.Width,
                Height = info.Height,
                Pos = zdo.GetPosition(),
                Revision = zdo.DataRevision,
                Manual = Known(zdo.GetString(StoreKeys.Manual, "")),
                Auto = Known(zdo.GetString(StoreKeys.Auto, "")),
            };
        }

        /// <summary>
        /// Writes the chest's auto tag and clears a manual tag that no longer names a known
        /// category.
        /// </summary>
        private static void WriteAuto(Chest chest)
        {
            chest.Zdo.Set(StoreKeys.Auto, chest.Auto);
            string manual = chest.Zdo.GetString(StoreKeys.Manual, "");
            if (manual != "" && Known(manual) == "")
            {
                chest.Zdo.Set(StoreKeys.Manual, "");
            }
        }

        /// <summary>
        /// Unknown categories are only dropped once categories are known at
        /// all - clearing a stamp before that would be a mistake, not tidying.
        /// </summary>
        private static string Known(string id)
        {
            // Example: once categories are loaded, an id that doesn't exist becomes an empty
            // string; null becomes an empty string in every case.
            return !string.IsNullOrEmpty(id) && StorageCategories.All.Count > 0 && !StorageCategories.Exists(id)
                ? "" : id ?? "";
        }

        /// <summary>
        /// Moves as much of the item as fits from one inventory into another and returns the amount
        /// moved. Stackable items first top up same-type stacks below the maximum, then fill free
        /// slots row by row. Example: maximum 50, a target stack of 30 and an incoming 40 move 20
        /// onto it and 20 into a free slot, returning 40.
        /// </summary>
        private static int Place(Inventory from, ItemDrop.ItemData item, Inventory to, int width, int height)
        {
            int before = item.m_stack;
            // The maximum stack size comes from StackLimits rather than the item's own data.
            int maximumStack = StackLimits.Of(item);

            if (maximumStack > 1)
            {
                // Targets are copied to the scratch list because moving changes the target's item
                // list.
                PlaceTemp.Clear();
                PlaceTemp.AddRange(to.GetAllItems());
                foreach (ItemDrop.ItemData target in PlaceTemp)
                {
                    if (item.m_stack <= 0)
                    {
                        break;
                    }
                    // The item itself is skipped in case source and target are the same inventory.
                    if (target == item || !target.IsSameType(item) || target.m_stack >= maximumStack)
                    {
                        continue;
                    }
                    int movable = Mathf.Min(item.m_stack, maximumStack - target.m_stack);
                    StackLimits.Move(to, from, item, movable, target.m_gridPos.x, target.m_gridPos.y, maximumStack);
                }
                PlaceTemp.Clear();
            }

            while (item.m_stack > 0 && FreeSlot(to, width, height, out int x, out int y))
            {
                int stack = item.m_stack;
                to.MoveItemToThis(from, item, stack, x, y);
                // No progress means the move was refused; the loop stops instead of repeating the
                // same slot.
                if (item.m_stack == stack)
                {
                    break;
                }
            }

            // Clamped so a negative remainder never counts as more than was moved.
            return before - Mathf.Max(0, item.m_stack);
        }

        /// <summary>
        /// Scratch list reused by Place, cleared before and after each use.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> PlaceTemp = new List<ItemDrop.ItemData>();

        /// <summary>
        /// First empty cell in row-major order within the given grid, or -1 and -1 with false when
        /// the grid is full.
        /// </summary>
        private static bool FreeSlot(Inventory inventory, int width, int height, out int x, out int y)
        {
            for (y = 0; y < height; y++)
            {
                for (x = 0; x < width; x++)
                {
                    if (inventory.GetItemAt(x, y) == null)
                    {
                        return true;
                    }
                }
            }
            x = y = -1;
            return false;
        }

        /// <summary>
        /// True if any item in the inventory has the given scanner key.
        /// </summary>
        private static bool Holds(Inventory inventory, string key)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (StorageScanner.Key(item) == key)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sorts every sorter stack, top row first and left to right, into the loaded chests and
        /// tallies what stayed behind by key. The item list is copied because moves change the
        /// sorter's items.
        /// </summary>
        private static void Distribute(Inventory sorter, Vector3 sorterPos, List<Chest> chests, Dictionary<string, int> left)
        {
            foreach (ItemDrop.ItemData item in sorter.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList())
            {
                DistributeOne(sorter, item, sorterPos, chests, null);
                if (item.m_stack > 0)
                {
                    string key = StorageScanner.Key(item);
                    left.TryGetValue(key, out int have);
                    left[key] = have + item.m_stack;
                }
            }
        }

        /// <summary>
        /// Places one stack in three passes: chests already holding that key (chests of the item's
        /// category first, then nearest the sorter), then other chests of its category by distance,
        /// then empty chests claimed for the category through PickEmpty. Each chest that receives
        /// items is marked changed and, when placed is given, recorded with the amount.
        /// </summary>
        private static void DistributeOne(Inventory from, ItemDrop.ItemData item, Vector3 sorterPos, List<Chest> chests, List<(Chest, int)> placed)
        {
            string key = StorageScanner.Key(item);
            string category = StorageCategories.Of(item);
            foreach (Chest chest in chests.OrderBy(c => c.Category == category ? 0 : 1).ThenBy(c => (c.Pos - sorterPos).sqrMagnitude))
            {
                if (item.m_stack <= 0)
                {
                    break;
                }
                if (Holds(chest.Inv, key))
                {
                    Moved(chest, Place(from, item, chest.Inv, chest.Width, chest.Height), placed);
                }
            }
            foreach (Chest chest in chests.Where(c => c.Category == category).OrderBy(c => (c.Pos - sorterPos).sqrMagnitude))
            {
                if (item.m_stack <= 0)
                {
                    break;
                }
                Moved(chest, Place(from, item, chest.Inv, chest.Width, chest.Height), placed);
            }
            // Each claimed chest takes the category as its auto tag before placing; a placement of
            // zero ends the loop.
            while (item.m_stack > 0)
            {
                Chest chest = PickEmpty(chests, category, sorterPos);
                if (chest == null)
                {
                    break;
                }
                chest.Auto = category;
                chest.AutoChanged = true;
                int moved = Place(from, item, chest.Inv, chest.Width, chest.Height);
                if (moved <= 0)
                {
                    break;
                }
                Moved(chest, moved, placed);
            }
        }

        /// <summary>
        /// Marks the chest changed and records the amount for routing replies; zero or negative
        /// amounts record nothing.
        /// </summary>
        private static void Moved(Chest chest, int amount, List<(Chest, int)> placed)
        {
            if (amount <= 0)
            {
                return;
            }
            chest.Changed = true;
            placed?.Add((chest, amount));
        }

        /// <summary>
        /// An empty chest for a category: free ones first, then the one
        /// nearest the category's other chests (or the sorter, if it has none).
        /// </summary>
        private static Chest PickEmpty(List<Chest> chests, string category, Vector3 from)
        {
            Chest best = null;
            int bestEmpty = int.MaxValue;
            float bestDistance = float.MaxValue;
            bool have = chests.Any(c => c.Category == category);
            foreach (Chest chest in chests)
            {
                // Manually tagged and non-empty chests are never claimed; an empty chest with
                // another auto category can be.
                if (!string.IsNullOrEmpty(chest.Manual) || chest.Inv.NrOfItems() > 0)
                {
                    continue;
                }
                int empty = EmptyTier(chest.Category, chests.Count(c => c != chest && c.Category == chest.Category));
                float distance = have ? chests.Where(c => c.Category == category).Min(c => (c.Pos - chest.Pos).sqrMagnitude) : (chest.Pos - from).sqrMagnitude;
                // The lower tier wins first, and distance only decides between chests of the same
                // tier.
                if (empty < bestEmpty || (empty == bestEmpty && distance < bestDistance))
                {
                    bestEmpty = empty;
                    bestDistance = distance;
                    best = chest;
                }
            }
            return best;
        }

        /// <summary>
        /// 0 for a free chest, 1 for a chest whose category has another
        /// chest, 2 for the only chest of its category.
        /// </summary>
        private static int EmptyTier(string category, int others)
        {
            // An empty or null category counts as free whatever the number of other chests.
            if (string.IsNullOrEmpty(category))
            {
                return 0;
            }
            return others > 0 ? 1 : 2;
        }

        /// <summary>
        /// Sort note for leftovers: the four keys with most items left, as key:count joined by
        /// commas, largest first. Example: A with 120 and B with 30 give A:120,B:30; no leftovers
        /// give an empty note.
        /// </summary>
        private static string Note(Dictionary<string, int> left)
        {
            return string.Join(",", left.OrderByDescending(p => p.Value).Take(4).Select(p => $"{p.Key}:{p.Value}"));
        }

        /// <summary>
        /// Planning snapshot of the table's usable storage chests from cached counts, without
        /// loading inventories. Chests gone, unmarked, in use, locked, claimed by a re-sort, of
        /// unknown type, or holding prefabs the item database can't resolve are left out.
        /// </summary>
        private List<Spot> Spots(TableInfo table)
        {
            List<Spot> spots = new List<Spot>();
            foreach (ZDO chest in table.Storage)
            {
                if (!chest.IsValid() || !StoreKeys.IsStore(chest) || ZdoChests.InUse(chest) || Busy(chest.m_uid) || _held.Contains(chest.m_uid))
                {
                    continue;
                }
                ZdoChests.ChestInfo info = ZdoChests.Info(chest.GetPrefab());
                ZdoChests.CountCache counts = info == null ? null : ZdoChests.CountsOf(chest);
                if (counts == null || !AllKnown(counts))
                {
                    continue;
                }
                string manual = Known(chest.GetString(StoreKeys.Manual, ""));
                Spot spot = new Spot
                {
                    Zdo = chest,
                    Pos = chest.GetPosition(),
                    Slots = info.Width * info.Height,
                    Stacks = counts.Stacks,
                    Category = manual != "" ? manual : Known(chest.GetString(StoreKeys.Auto, "")),
                    Manual = manual != "",
                };
                // Kind keys are prefab hash, world level and quality, with item count and stack
                // count as values, as Fit reads them.
                foreach (KeyValuePair<ValueTuple<int, int, int>, ValueTuple<int, int>> kind in counts.Kinds)
                {
                    spot.Kinds[kind.Key] = kind.Value;
                    spot.Prefabs.Add(kind.Key.Item1);
                }
                spots.Add(spot);
            }
            return spots;
        }

        /// <summary>
        /// False when the item database is missing or any prefab hash in the counts doesn't resolve
        /// to an item.
        /// </summary>
        private static bool AllKnown(ZdoChests.CountCache counts)
        {
            if (ObjectDB.instance == null)
            {
                return false;
            }
            foreach (int hash in counts.ByPrefab.Keys)
            {
                if (ObjectDB.instance.GetItemPrefab(hash) == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs DistributeOne's three passes against Spot snapshots instead of inventories and
        /// returns how much of the stack would stay in the sorter. Spots it fills are marked
        /// Touched and their counts updated, so later items in the same plan see the reduced room.
        /// </summary>
        private static int PlanOne(ItemDrop.ItemData item, Vector3 sorterPos, List<Spot> spots)
        {
            int left = item.m_stack;
            int hash = StorageScanner.Key(item).GetStableHashCode();
            string category = StorageCategories.Of(item);
            foreach (Spot spot in spots.OrderBy(s => s.Category == category ? 0 : 1).ThenBy(s => (s.Pos - sorterPos).sqrMagnitude))
            {
                if (left <= 0)
                {
                    break;
                }
                if (spot.Prefabs.Contains(hash))
                {
                    left -= Fit(spot, item, hash, left);
                }
            }
            foreach (Spot spot in spots.Where(s => s.Category == category).OrderBy(s => (s.Pos - sorterPos).sqrMagnitude))
            {
                if (left <= 0)
                {
                    break;
                }
                left -= Fit(spot, item, hash, left);
            }
            while (left > 0)
            {
                Spot empty = PickEmptySpot(spots, category, sorterPos);
                if (empty == null)
                {
                    break;
                }
                // The claimed spot takes the category, so later items of that category find it in
                // the second pass.
                empty.Category = category;
                int room = Fit(empty, item, hash, left);
                if (room <= 0)
                {
                    break;
                }
                left -= room;
            }
            return Mathf.Max(0, left);
        }

        /// <summary>
        /// Plans fitting up to amount of the item into the spot and returns how much fits.
        /// Stackable items first fill room in kinds with the same hash and world level, and the
        /// same quality only when the item has quality levels; when the spot still has a free slot,
        /// the rest is planned there as a new stack. Example: maximum 50 and a kind holding 70 in
        /// two stacks leave room for 30.
        /// </summary>
        private static int Fit(Spot spot, ItemDrop.ItemData item, int hash, int amount)
        {
            int maximumStack = StackLimits.Of(item);
            bool hasQuality = item.m_shared.m_maxQuality > 1;
            int fitted = 0;
            if (maximumStack > 1)
            {
                foreach (ValueTuple<int, int, int> kind in spot.Kinds.Keys.ToList())
                {
                    if (fitted >= amount)
                    {
                        break;
                    }
                    if (kind.Item1 != hash || kind.Item2 != item.m_worldLevel || (hasQuality && kind.Item3 != item.m_quality))
                    {
                        continue;
                    }
                    var (count, stacks) = spot.Kinds[kind];
                    int room = Mathf.Min(amount - fitted, Mathf.Max(0, stacks * maximumStack - count));
                    if (room > 0)
                    {
                        spot.Kinds[kind] = (count + room, stacks);
                        fitted += room;
                    }
                }
            }
            var key = (hash, item.m_worldLevel, item.m_quality);
            while (fitted < amount && spot.Stacks < spot.Slots)
            {
                int rest = amount - fitted;
                spot.Kinds.TryGetValue(key, out var existing);
                spot.Kinds[key] = (existing.Item1 + rest, existing.Item2 + 1);
                spot.Stacks++;
                fitted += rest;
            }
            // Touched spots are the ones a job locks and loads; the hash is added so the first
            // pass treats the spot as holding the item.
            if (fitted > 0)
            {
                spot.Touched = true;
                spot.Prefabs.Add(hash);
            }
            return fitted;
        }

        /// <summary>
        /// Same choice as PickEmpty, made over planning spots instead of loaded chests.
        /// </summary>
        private static Spot PickEmptySpot(List<Spot> spots, string category, Vector3 from)
        {
            Spot best = null;
            int bestEmpty = int.MaxValue;
            float bestDistance = float.MaxValue;
            bool have = spots.Any(s => s.Category == category);
            foreach (Spot spot in spots)
            {
                if (spot.Manual || spot.Stacks > 0)
                {
                    continue;
                }
                int empty = EmptyTier(spot.Category, spots.Count(s => s != spot && s.Category == spot.Category));
                float distance = have ? spots.Where(s => s.Category == category).Min(s => (s.Pos - spot.Pos).sqrMagnitude) : (spot.Pos - from).sqrMagnitude;
                if (empty < bestEmpty || (empty == bestEmpty && distance < bestDistance))
                {
                    bestEmpty = empty;
                    bestDistance = distance;
                    best = spot;
                }
            }
            return best;
        }

        /// <summary>
        /// Loads inventories for the planned chest ids, skipping ones gone, in use, no longer
        /// marked or claimed by a re-sort, and ones that fail to load.
        /// </summary>
        private List<Chest> LoadTouched(List<ZDOID> touched)
        {
            var chests = new List<Chest>();
            foreach (ZDOID id in touched)
            {
                ZDO zdo = Fetch(id);
                if (zdo == null || ZdoChests.InUse(zdo) || !StoreKeys.IsStore(zdo) || _held.Contains(id))
                {
                    continue;
                }
                Chest chest = LoadChest(zdo);
                if (chest != null)
                {
                    chests.Add(chest);
                }
            }
            return chests;
        }

        /// <summary>
        /// Sorts one sorter's contents. It plans on cached counts and, when nothing would move and
        /// the note is unchanged, stores the revision and stops; otherwise it locks the sorter and
        /// touched chests, waits, reloads and distributes for real, writes the sorter and every
        /// changed chest together, and stores a fresh note. The table stays in _busyTables for the
        /// whole job.
        /// </summary>
        private IEnumerator SortJob(ZDOID tableId, ZDOID sorterId, SorterState state)
        {
            _busyTables.Add(tableId);
            var locked = new List<ZDOID>();
            try
            {
                // Cleared at the start, so a poke that arrives during the job triggers another
                // pass.
                state.Poked = false;
                state.LastTry = Time.time;
                TableInfo table = SorterTable(tableId);
                ZDO sorter = Fetch(sorterId);
                if (table == null || sorter == null || ZdoChests.InUse(sorter))
                {
                    yield break;
                }
                Inventory planned = ZdoChests.LoadForWrite(sorter);
                if (planned == null)
                {
                    // An unreadable sorter is stored as seen, so it waits for a revision change, a
                    // poke or RetrySeconds.
                    state.LastRevision = sorter.DataRevision;
                    yield break;
                }
                List<Spot> spots = Spots(table);
                var left = new Dictionary<string, int>();
                Vector3 sorterPos = sorter.GetPosition();
                // Items are planned in the same row-major order Distribute uses.
                foreach (ItemDrop.ItemData item in planned.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                {
                    int rest = PlanOne(item, sorterPos, spots);
                    if (rest > 0)
                    {
                        string key = StorageScanner.Key(item);
                        left.TryGetValue(key, out int have);
                        left[key] = have + rest;
                    }
                }
                List<ZDOID> touched = spots.Where(s => s.Touched).Select(s => s.Zdo.m_uid).ToList();
                // Nothing would move and the leftovers give the same note, so writing would change
                // nothing.
                if (touched.Count == 0 && sorter.GetString(StoreKeys.SortNote, "") == Note(left))
                {
                    state.LastRevision = sorter.DataRevision;
                    yield break;
                }
                locked.Add(sorterId);
                locked.AddRange(touched);
                BeginLock(locked, LockSeconds);
                yield return new WaitForSeconds(LockDelay);

                // Fetched again after the wait, because the object or its contents may have
                // changed meanwhile.
                sorter = Fetch(sorterId);
                if (sorter == null || ZdoChests.InUse(sorter) || _held.Contains(sorterId))
                {
                    yield break;
                }
                List<Chest> chests = LoadTouched(touched);
                Inventory inventory = ZdoChests.LoadForWrite(sorter);
                if (inventory == null)
                {
                    yield break;
                }
                // Leftovers are tallied again from the real distribution, which may differ from
                // the plan.
                left.Clear();
                Distribute(inventory, sorter.GetPosition(), chests, left);
                // If the sorter or any changed chest was removed or replaced during distribution,
                // nothing is written.
                if (!Alive(sorter) || chests.Any(c => c.Changed && !Alive(c.Zdo)))
                {
                    yield break;
                }
                // All bytes are serialized before the first write, so an exception while
                // serializing leaves every object as it was.
                var writes = chests.Where(c => c.Changed).Select(c => (Chest: c, Bytes: ZdoChests.Bytes(c.Inv))).ToList();
                if (writes.Count > 0)
                {
                    // The sorter is written only when some chest received items.
                    sorter.Set(ZDOVars.s_items, ZdoChests.Bytes(inventory));
                    foreach (var (chest, bytes) in writes)
                    {
                        chest.Zdo.Set(ZDOVars.s_items, bytes);
                        if (chest.AutoChanged)
                        {
                            WriteAuto(chest);
                        }
                    }
                    Changed(table);
                }
                // The note is written even when nothing moved; CheckSorters treats a non-empty
                // note as pending work.
                sorter.Set(StoreKeys.SortNote, Note(left));
                state.LastRevision = sorter.DataRevision;
            }
            finally
            {
                EndLock(locked);
                _busyTables.Remove(tableId);
            }
        }

        /// <summary>
        /// Position of the player behind a peer: the local player for the server's own peer,
        /// otherwise the peer's character object or, if that is missing, the peer's reference
        /// position. False when no player or peer is found.
        /// </summary>
        private static bool PlayerAt(long peer, out Vector3 position)
        {
            position = Vector3.zero;
            if (ZRoutedRpc.instance != null && peer == ZRoutedRpc.instance.m_id)
            {
                Player local = Player.m_localPlayer;
                if (local == null)
                {
                    return false;
                }
                position = local.transform.position;
                return true;
            }
            ZNetPeer netPeer = ZNet.instance != null ? ZNet.instance.GetPeer(peer) : null;
            if (netPeer == null)
            {
                return false;
            }
            ZDO character = ZDOMan.instance.GetZDO(netPeer.m_characterID);
            position = character != null ? character.GetPosition() : netPeer.GetRefPos();
            return true;
        }

        /// <summary>
        /// Player id for a peer from CaravanNet; callers treat 0 as unknown and ignore the request.
        /// </summary>
        private static long PlayerIdOf(long peer)
        {
            return CaravanNet.PlayerOf(peer).Item1;
        }

        /// <summary>
        /// True for the server's own peer or any peer still in the network's peer list.
        /// </summary>
        private static bool Connected(long peer)
        {
            return (ZRoutedRpc.instance != null && peer == ZRoutedRpc.instance.m_id)
                || (ZNet.instance != null && ZNet.instance.GetPeer(peer) != null);
        }

        /// <summary>
        /// Answers a panel opening: registers the peer as a watcher and replies with the seconds
        /// left on the table's re-sort cooldown, 0 when there is none or the table has no sorter.
        /// ZDOID.None gets a plain reply and is not registered.
        /// </summary>
        internal void OnHello(long peer, ZDOID tableId)
        {
            if (tableId == ZDOID.None)
            {
                SorterNet.SendInfo(peer, tableId, 0f);
                return;
            }
            OnWatch(peer, tableId);
            TableInfo table = SorterTable(tableId);
            float cooldown = 0f;
            if (table != null && _resortReady.TryGetValue(tableId, out float ready))
            {
                cooldown = Mathf.Max(0f, ready - Time.time);
            }
            SorterNet.SendInfo(peer, tableId, cooldown);
        }

        /// <summary>
        /// Toggles a base chest's store mark for a player within NearChest of it, when the chest
        /// lies in a sorter table's radius and the player may access it. The write goes through
        /// WriteJob, which waits for other jobs' locks.
        /// </summary>
        internal void OnMark(long peer, ZDOID chestId)
        {
            long playerId = PlayerIdOf(peer);
            ZDO chest = Fetch(chestId);
            if (playerId == 0 || chest == null || !ZdoChests.IsBaseChest(chest))
            {
                return;
            }
            if (!PlayerAt(peer, out Vector3 at) || Vector3.Distance(at, chest.GetPosition()) > NearChest)
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.TooFar, 0);
                return;
            }
            TableInfo table = SorterTableAt(chest.GetPosition());
            if (table == null)
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.NoTable, 0);
                return;
            }
            if (!ZdoChests.CanAccess(chest, playerId))
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.NoAccess, 0);
                return;
            }
            StartCoroutine(WriteJob(peer, chestId, table, zdo =>
            {
                // Read inside the job after the lock, so the toggle uses the chest's state at
                // write time; unmarking also clears both tags.
                bool store = !StoreKeys.IsStore(zdo);
                zdo.Set(StoreKeys.Store, store);
                if (!store)
                {
                    zdo.Set(StoreKeys.Manual, "");
                    zdo.Set(StoreKeys.Auto, "");
                }
                return store ? SorterNet.Msg.Marked : SorterNet.Msg.Unmarked;
            }));
        }

        /// <summary>
        /// Sets a manual category on a store chest and clears its auto tag; an empty category
        /// removes the manual tag. Unknown categories are ignored without a reply, and the player
        /// must be within NearTable of the covering table.
        /// </summary>
        internal void OnCategory(long peer, ZDOID chestId, string category)
        {
            long playerId = PlayerIdOf(peer);
            ZDO chest = Fetch(chestId);
            if (playerId == 0 || chest == null || !StoreKeys.IsStore(chest) || !ZdoChests.IsBaseChest(chest))
            {
                return;
            }
            category = category ?? "";
            if (category != "" && !StorageCategories.Exists(category))
            {
                return;
            }
            TableInfo table = SorterTableAt(chest.GetPosition());
            if (table == null)
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.NoTable, 0);
                return;
            }
            if (!PlayerAt(peer, out Vector3 at) || Vector3.Distance(at, table.Zdo.GetPosition()) > NearTable)
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.TooFar, 0);
                return;
            }
            if (!ZdoChests.CanAccess(chest, playerId))
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.NoAccess, 0);
                return;
            }
            StartCoroutine(WriteJob(peer, chestId, table, zdo =>
            {
                zdo.Set(StoreKeys.Manual, category);
                zdo.Set(StoreKeys.Auto, "");
                return SorterNet.Msg.CategorySet;
            }));
        }

        /// <summary>
        /// Sets or clears the category override for one item prefab, for a player within the
        /// table's radius. A request equal to the current override is answered without writing; a
        /// stored change is logged, sent to all peers as a delta, and every sorter is poked, since
        /// any of them may now sort that item differently.
        /// </summary>
        internal void OnItemCategory(long peer, ZDOID tableId, string prefab, string category)
        {
            var (playerId, playerName) = CaravanNet.PlayerOf(peer);
            TableInfo table = SorterTable(tableId);
            if (playerId == 0 || table == null || string.IsNullOrEmpty(prefab))
            {
                return;
            }
            category = category ?? "";
            if (category != "" && !StorageCategories.Exists(category))
            {
                return;
            }
            GameObject prefabObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (prefabObject == null || prefabObject.GetComponent<ItemDrop>() == null)
            {
                return;
            }
            if (!PlayerAt(peer, out Vector3 at) || Vector3.Distance(at, table.Zdo.GetPosition()) > table.Radius)
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.TooFar, 0);
                return;
            }
            // The same reply serves an unchanged override and a stored one.
            SorterNet.Msg done = category == "" ? SorterNet.Msg.ItemCategoryAuto : SorterNet.Msg.ItemCategorySet;
            if ((StorageCategories.OverrideOf(prefab) ?? "") == category)
            {
                SorterNet.SendMsg(peer, done, 0);
                return;
            }
            // False from Set means the override couldn't be stored; the player is told
            // ItemCategoryFull.
            if (!ItemOverrides.Set(prefab, category))
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.ItemCategoryFull, 0);
                return;
            }
            Plugin.Log.LogInfo($"Storage: {playerName} ({playerId}) set the category of {prefab} to {(category == "" ? "auto" : category)}");
            SorterNet.SendItemDelta(prefab, category);
            SorterNet.SendMsg(peer, done, 0);
            foreach (TableInfo other in _tables.Values)
            {
                PokeAll(other);
            }
        }

        /// <summary>
        /// Creates, renames, re-icons or deletes a custom category for a player within the table's
        /// radius. Every op but Create must name an existing custom category, and new names must
        /// clean up and not clash with others. Delete reports how many item overrides fell back to
        /// auto and clears the id from chests in the background. The result is broadcast as a
        /// delta, null for a delete.
        /// </summary>
        internal void OnCustomCategory(long peer, ZDOID tableId, SorterNet.CustomOp op, string id, string name, string icon)
        {
            var (playerId, playerName) = CaravanNet.PlayerOf(peer);
            TableInfo table = SorterTable(tableId);
            if (playerId == 0 || table == null)
            {
                return;
            }
            if (!PlayerAt(peer, out Vector3 at) || Vector3.Distance(at, table.Zdo.GetPosition()) > table.Radius)
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.TooFar, 0);
                return;
            }
            if (op != SorterNet.CustomOp.Create && !StorageCategories.Custom.Any(c => c.Id == id))
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.CustomUnknown, 0);
                return;
            }
            if (op == SorterNet.CustomOp.Create || op == SorterNet.CustomOp.Rename)
            {
                name = ItemOverrides.CleanName(name);
                if (name == null)
                {
                    SorterNet.SendMsg(peer, SorterNet.Msg.CustomBadName, ItemOverrides.MaxNameLength);
                    return;
                }
                // On a rename the category's own id is left out of the clash check, so it may keep
                // its name.
                if (ItemOverrides.NameTaken(name, op == SorterNet.CustomOp.Rename ? id : null))
                {
                    SorterNet.SendMsg(peer, SorterNet.Msg.CustomNameTaken, 0);
                    return;
                }
            }
            // An icon that isn't an item prefab with icons is refused without a reply.
            if ((op == SorterNet.CustomOp.Create || op == SorterNet.CustomOp.Icon) && !IsItemWithIcon(icon))
            {
                return;
            }
            SorterNet.Msg reply;
            int count = 0;
            switch (op)
            {
                case SorterNet.CustomOp.Create:
                    id = ItemOverrides.Create(name, icon);
                    if (id == null)
                    {
                        SorterNet.SendMsg(peer, SorterNet.Msg.CustomLimit, ItemOverrides.MaxCustom);
                        return;
                    }
                    Plugin.Log.LogInfo($"Storage: {playerName} ({playerId}) created the category {id} \"{name}\" ({icon})");
                    reply = SorterNet.Msg.CustomCreated;
                    break;
                case SorterNet.CustomOp.Rename:
                    ItemOverrides.Rename(id, name);
                    Plugin.Log.LogInfo($"Storage: {playerName} ({playerId}) renamed the category {id} to \"{name}\"");
                    reply = SorterNet.Msg.CustomRenamed;
                    break;
                case SorterNet.CustomOp.Icon:
                    ItemOverrides.SetIcon(id, icon);
                    Plugin.Log.LogInfo($"Storage: {playerName} ({playerId}) set the icon of the category {id} to {icon}");
                    reply = SorterNet.Msg.CustomIconSet;
                    break;
                case SorterNet.CustomOp.Delete:
                    count = ItemOverrides.Delete(id);
                    Plugin.Log.LogInfo($"Storage: {playerName} ({playerId}) deleted the category {id}; {count} items back to auto");
                    StartCoroutine(ClearCategoryJob(id));
                    reply = SorterNet.Msg.CustomDeleted;
                    break;
                default:
                    return;
            }
            SorterNet.SendCustomDelta(id, op == SorterNet.CustomOp.Delete ? null : StorageCategories.Custom.FirstOrDefault(c => c.Id == id));
            SorterNet.SendMsg(peer, reply, count);
        }

        /// <summary>
        /// True for an item prefab name whose item has at least one icon.
        /// </summary>
        private static bool IsItemWithIcon(string prefab)
        {
            GameObject prefabObject = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab) ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length != 0;
        }

        /// <summary>
        /// Handles one stack a player sends into a sorter. Request ids are remembered per player: a
        /// repeat with a stored reply gets that reply again, and a repeat still in progress is
        /// dropped. New requests pass Spend, reserve a memo, check table and distance, load the
        /// stack, then join the table's routing queue; each failure after the memo is reserved is
        /// answered through Reply.
        /// </summary>
        internal void OnRoute(long peer, ZPackage pkg)
        {
            long requestId = pkg.ReadLong();
            ZDOID sorterId = pkg.ReadZDOID();
            byte[] bytes = pkg.ReadByteArray();
            // The stack size at the end of the package is optional and reads as 0 when absent.
            int stackSize = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;
            long playerId = PlayerIdOf(peer);
            if (playerId == 0)
            {
                return;
            }
            if (_routeMemos.TryGetValue(playerId, out var memos) && memos.TryGetValue(requestId, out var memo))
            {
                if (memo.Reply != null)
                {
                    SorterNet.SendRouted(peer, new ZPackage(memo.Reply));
                }
                return;
            }
            if (!Spend(playerId))
            {
                return;
            }
            if (memos == null)
            {
                _routeMemos[playerId] = memos = new Dictionary<long, RouteMemo>();
            }
            var request = new RouteRequest { Peer = peer, PlayerId = playerId, Id = requestId };
            // An empty memo marks the request as in flight before any reply.
            memos[requestId] = new RouteMemo();
            ZDO sorter = Fetch(sorterId);
            TableInfo table = sorter != null && ZdoChests.IsSorter(sorter)
                ? _tables.Values.FirstOrDefault(t => t.Sorter != null && t.Sorter.m_uid == sorterId && t.Zdo.IsValid())
                : null;
            if (table == null)
            {
                Reply(request, SorterNet.Msg.NoTable);
                return;
            }
            if (!PlayerAt(peer, out Vector3 at) || Vector3.Distance(at, sorter.GetPosition()) > NearTable)
            {
                Reply(request, SorterNet.Msg.TooFar);
                return;
            }
            // Scratch 8 by 4 inventory the sent stack is loaded into; placed items are moved out
            // of it.
            request.Source = new Inventory("route", null, 8, 4);
            // Oversized or unreadable data leaves the scratch inventory empty, so the request
            // fails below.
            if (bytes != null && bytes.Length <= MaxRouteBytes)
            {
                try
                {
                    StackLimits.Load(request.Source, bytes);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Sorting chest: a stack sent by {playerId} could not be read: {e.Message}");
                }
            }
            else
            {
                Plugin.Log.LogWarning($"Sorting chest: a stack sent by {playerId} is too big ({(bytes != null ? bytes.Length : 0)} bytes), refused");
            }
            // Exactly one item is accepted; zero or several items fail the request.
            request.Item = request.Source.NrOfItems() == 1 ? request.Source.GetAllItems()[0] : null;
            if (request.Item == null)
            {
                Reply(request, SorterNet.Msg.Failed);
                return;
            }
            // Passes the stack size the client reported for this item to StackLimits.
            StackLimits.Learn(request.Item, stackSize);
            request.SorterPos = sorter.GetPosition();
            ZDOID tableId = table.Zdo.m_uid;
            if (!_routeQueue.TryGetValue(tableId, out var queue))
            {
                _routeQueue[tableId] = queue = new List<RouteRequest>();
            }
            queue.Add(request);
            // Add returns true only when no RouteJob runs for the table, so at most one is
            // started.
            if (_routing.Add(tableId))
            {
                StartCoroutine(RouteJob(tableId));
            }
        }

        /// <summary>
        /// Token bucket per player: refills RoutePerSecond tokens per second up to RouteBurst and
        /// spends one per request. Example: a player who used all 60 has 3.5 after 0.35 seconds,
        /// spends one and keeps 2.5. Below one token the request is refused, but the refill is
        /// still stored.
        /// </summary>
        private bool Spend(long playerId)
        {
            float now = Time.time;
            float budget;
            float at;
            if (_routeBudget.TryGetValue(playerId, out var stored))
            {
                (budget, at) = stored;
            }
            else
            {
                budget = RouteBurst;
                at = now;
            }
            budget = Mathf.Min(RouteBurst, budget + (now - at) * RoutePerSecond);
            if (budget < 1f)
            {
                _routeBudget[playerId] = (budget, now);
                return false;
            }
            _routeBudget[playerId] = (budget - 1f, now);
            return true;
        }

        /// <summary>
        /// Removes confirmed answers from the player's memos, leaving in-flight memos and unknown
        /// ids. At most MaxConfirms ids are read, and the player's entry goes once it is empty.
        /// </summary>
        internal void OnConfirm(long peer, ZPackage pkg)
        {
            long playerId = PlayerIdOf(peer);
            int count = pkg.ReadInt();
            if (playerId == 0 || count <= 0 || !_routeMemos.TryGetValue(playerId, out var memos))
            {
                return;
            }
            for (int i = 0; i < Mathf.Min(count, MaxConfirms); i++)
            {
                long id = pkg.ReadLong();
                if (memos.TryGetValue(id, out var memo) && memo.Reply != null && memos.Remove(id))
                {
                    MemosChanged();
                }
            }
            if (memos.Count == 0)
            {
                _routeMemos.Remove(playerId);
            }
        }

        /// <summary>
        /// Keeps at most RouteMemoMax answered memos for a player by dropping the lowest Order
        /// values; in-flight memos are neither counted nor dropped. Example: 205 answered memos
        /// lose the oldest 5.
        /// </summary>
        private static void PruneMemos(long playerId, Dictionary<long, RouteMemo> memos)
        {
            int answered = memos.Count(p => p.Value.Reply != null);
            if (answered <= RouteMemoMax)
            {
                return;
            }
            List<long> oldest = memos.Where(p => p.Value.Reply != null)
                .OrderBy(p => p.Value.Order)
                .Take(answered - RouteMemoMax)
                .Select(p => p.Key)
                .ToList();
            foreach (long id in oldest)
            {
                memos.Remove(id);
            }
            Plugin.Log.LogWarning($"Sorting chest: player {playerId} has more than {RouteMemoMax} routing answers unconfirmed; the {oldest.Count} oldest were forgotten");
        }

        /// <summary>
        /// Serializes the answer as request id, status and placement count, then chest id, chest
        /// category and amount per placement. It stores the answer as the request's memo with the
        /// next Order, prunes, schedules a save and sends it if the peer is still connected; a
        /// player who missed it gets it again by resending the same request id.
        /// </summary>
        private void Reply(RouteRequest request, SorterNet.Msg status)
        {
            var pkg = new ZPackage();
            pkg.Write(request.Id);
            pkg.Write((int)status);
            pkg.Write(request.Placed.Count);
            foreach (var (chest, amount) in request.Placed)
            {
                pkg.Write(chest.Zdo.m_uid);
                // Category at reply time, which includes one just claimed by this placement.
                pkg.Write(chest.Category ?? "");
                pkg.Write(amount);
            }
            byte[] bytes = pkg.GetArray();
            if (!_routeMemos.TryGetValue(request.PlayerId, out var memos))
            {
                _routeMemos[request.PlayerId] = memos = new Dictionary<long, RouteMemo>();
            }
            memos[request.Id] = new RouteMemo { Order = ++_memoOrder, Reply = bytes };
            PruneMemos(request.PlayerId, memos);
            MemosChanged();
            if (Connected(request.Peer))
            {
                SorterNet.SendRouted(request.Peer, new ZPackage(bytes));
            }
        }

        /// <summary>
        /// Marks memos unsaved; only the first change since the last save sets the save time, so a
        /// steady stream of changes still saves every MemoSaveSeconds.
        /// </summary>
        private void MemosChanged()
        {
            if (!_memosDirty)
            {
                _nextMemoSave = Time.time + MemoSaveSeconds;
            }
            _memosDirty = true;
        }

        /// <summary>
        /// Reads the memo file: version, player count, then per player its id, memo count and pairs
        /// of request id and reply bytes. Order is renumbered in file order. A wrong version or a
        /// read error quarantines the file and starts with no memos, as does a missing file.
        /// </summary>
        private void LoadMemos(string path)
        {
            _memoPath = path;
            _routeMemos.Clear();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }
            try
            {
                var pkg = new ZPackage(File.ReadAllBytes(path));
                int version = pkg.ReadInt();
                if (version != MemoFileVersion)
                {
                    SafeFile.Quarantine(path, "Sorting chest", $"unknown save version {version}");
                    return;
                }
                int players = pkg.ReadInt();
                int total = 0;
                for (int i = 0; i < players; i++)
                {
                    long playerId = pkg.ReadLong();
                    int count = pkg.ReadInt();
                    var memos = new Dictionary<long, RouteMemo>();
                    for (int j = 0; j < count; j++)
                    {
                        long id = pkg.ReadLong();
                        memos[id] = new RouteMemo { Order = ++_memoOrder, Reply = pkg.ReadByteArray() };
                    }
                    if (memos.Count > 0)
                    {
                        _routeMemos[playerId] = memos;
                    }
                    total += memos.Count;
                }
                if (total > 0)
                {
                    Plugin.Log.LogInfo($"Sorting chest: {total} answers to stacks sent by players are kept until they confirm them");
                }
            }
            catch (Exception e)
            {
                SafeFile.Quarantine(path, "Sorting chest", e.Message);
                _routeMemos.Clear();
            }
        }

        /// <summary>
        /// Writes answered memos only, oldest first per player, so a later load keeps their order;
        /// in-flight memos are not saved. The dirty flag is cleared first, so a failed write is
        /// tried again only after the next change.
        /// </summary>
        private void SaveMemos()
        {
            _memosDirty = false;
            if (string.IsNullOrEmpty(_memoPath))
            {
                return;
            }
            try
            {
                var pkg = new ZPackage();
                pkg.Write(MemoFileVersion);
                var players = _routeMemos.Where(p => p.Value.Values.Any(m => m.Reply != null)).ToList();
                pkg.Write(players.Count);
                foreach (var player in players)
                {
                    var answered = player.Value.Where(m => m.Value.Reply != null).OrderBy(m => m.Value.Order).ToList();
                    pkg.Write(player.Key);
                    pkg.Write(answered.Count);
                    foreach (var memo in answered)
                    {
                        pkg.Write(memo.Key);
                        pkg.Write(memo.Value.Reply);
                    }
                }
                SafeFile.WriteAtomic(_memoPath, pkg.GetArray());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Sorting chest: could not save {_memoPath}: {e.Message}");
            }
        }

        /// <summary>
        /// Drains one table's routing queue. While another job holds the table it polls every half
        /// second and, after RouteWaitSeconds, answers everything with Busy; otherwise it takes the
        /// whole queue as a batch and runs a RouteRound. The finally frees the table's routing
        /// slot, so the next OnRoute starts a new job.
        /// </summary>
        private IEnumerator RouteJob(ZDOID tableId)
        {
            try
            {
                float giveUp = Time.time + RouteWaitSeconds;
                while (_routeQueue.TryGetValue(tableId, out var queue) && queue.Count > 0)
                {
                    if (_busyTables.Contains(tableId))
                    {
                        if (Time.time > giveUp)
                        {
                            foreach (RouteRequest request in queue)
                            {
                                Reply(request, SorterNet.Msg.Busy);
                            }
                            queue.Clear();
                            yield break;
                        }
                        yield return new WaitForSeconds(0.5f);
                        continue;
                    }
                    // Requests arriving during a round wait in the queue for the next batch.
                    List<RouteRequest> batch = queue.ToList();
                    queue.Clear();
                    // The round is stepped by hand, so an exception inside it is logged and ends
                    // only that round, not the job.
                    IEnumerator round = RouteRound(tableId, batch);
                    while (true)
                    {
                        bool more;
                        try
                        {
                            more = round.MoveNext();
                        }
                        catch (Exception e)
                        {
                            Plugin.Log.LogError($"Sorting chest: a routing round failed: {e}");
                            more = false;
                        }
                        if (!more)
                        {
                            break;
                        }
                        yield return round.Current;
                    }
                    // Each finished round restarts the busy-wait allowance.
                    giveUp = Time.time + RouteWaitSeconds;
                }
            }
            finally
            {
                _routing.Remove(tableId);
                _routeQueue.Remove(tableId);
            }
        }

        /// <summary>
        /// Plans and writes one batch: plans on a snapshot, locks the touched chests, waits
        /// LockDelay, then distributes and writes. The finally answers every request in the batch;
        /// if nothing was written, placements are discarded and the request reports Failed.
        /// </summary>
        private IEnumerator RouteRound(ZDOID tableId, List<RouteRequest> batch)
        {
            _busyTables.Add(tableId);
            var locked = new List<ZDOID>();
            bool written = false;
            try
            {
                TableInfo table = SorterTable(tableId);
                List<ZDOID> touched = table != null ? PlanRound(table, batch) : null;
                if (table == null || touched == null)
                {
                    foreach (RouteRequest request in batch)
                    {
                        request.Status = table == null ? SorterNet.Msg.NoTable : SorterNet.Msg.Failed;
                    }
                }
                // With no chest to touch there is nothing to lock; the finally still replies with
                // each request's current status.
                if (touched == null || touched.Count == 0)
                {
                    yield break;
                }
                locked.AddRange(touched);
                bool isLocked = false;
                try
                {
                    BeginLock(locked, LockSeconds);
                    isLocked = true;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Sorting chest: could not lock chests for routing: {e}");
                }
                if (!isLocked)
                {
                    foreach (RouteRequest request in batch)
                    {
                        request.Status = SorterNet.Msg.Failed;
                    }
                    yield break;
                }
                yield return new WaitForSeconds(LockDelay);
                written = WriteRound(table, touched, batch);
            }
            finally
            {
                _busyTables.Remove(tableId);
                try
                {
                    EndLock(locked);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Sorting chest: could not unlock chests after routing: {e}");
                }
                foreach (RouteRequest request in batch)
                {
                    // Placements from an unwritten round didn't happen in the world, so they are
                    // not reported.
                    if (!written && request.Placed.Count > 0)
                    {
                        request.Placed.Clear();
                        request.Status = SorterNet.Msg.Failed;
                    }
                    try
                    {
                        Reply(request, request.Status);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError($"Sorting chest: could not answer a routed stack: {e}");
                    }
                }
            }
        }

        /// <summary>
        /// Plans every request of the batch on one shared snapshot, so later requests see room used
        /// by earlier ones; returns touched chest ids, or null if planning threw.
        /// </summary>
        private List<ZDOID> PlanRound(TableInfo table, List<RouteRequest> batch)
        {
            try
            {
                List<Spot> spots = Spots(table);
                foreach (RouteRequest request in batch)
                {
                    PlanOne(request.Item, request.SorterPos, spots);
                }
                return spots.Where(s => s.Touched).Select(s => s.Zdo.m_uid).ToList();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Sorting chest: could not plan routing: {e}");
                return null;
            }
        }

        /// <summary>
        /// Distributes each request's stack into the touched chests still alive and writes every
        /// changed chest. Returns true once all writes are done, false if an exception came first.
        /// </summary>
        private bool WriteRound(TableInfo table, List<ZDOID> touched, List<RouteRequest> batch)
        {
            bool written = false;
            try
            {
                List<Chest> chests = LoadTouched(touched).Where(c => Alive(c.Zdo)).ToList();
                foreach (RouteRequest request in batch)
                {
                    DistributeOne(request.Source, request.Item, request.SorterPos, chests, request.Placed);
                }
                var writes = chests.Where(c => c.Changed).Select(c => (Chest: c, Bytes: ZdoChests.Bytes(c.Inv))).ToList();
                foreach (var (chest, bytes) in writes)
                {
                    chest.Zdo.Set(ZDOVars.s_items, bytes);
                    if (chest.AutoChanged)
                    {
                        WriteAuto(chest);
                    }
                }
                written = true;
                if (writes.Count > 0)
                {
                    Changed(table);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Sorting chest: routing failed{(written ? " after the chests were written" : ", nothing written")}: {e}");
            }
            return written;
        }

        /// <summary>
        /// Applies a small change to one chest under lock. It waits up to ten seconds for other
        /// jobs' locks and answers Busy if the chest is still locked or in use; then it locks,
        /// waits LockDelay, re-checks and runs apply, sending its message. Afterwards the table's
        /// chest lists are refreshed, watchers notified and the sorter poked.
        /// </summary>
        private IEnumerator WriteJob(long peer, ZDOID chestId, TableInfo table, Func<ZDO, SorterNet.Msg> apply)
        {
            float giveUp = Time.time + 10f;
            while (Busy(chestId) && Time.time < giveUp)
            {
                yield return new WaitForSeconds(0.5f);
            }
            ZDO zdo = Fetch(chestId);
            if (Busy(chestId) || (zdo != null && ZdoChests.InUse(zdo)))
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.Busy, 0);
                yield break;
            }
            var locked = new List<ZDOID> { chestId };
            try
            {
                BeginLock(locked, LockSeconds);
                yield return new WaitForSeconds(LockDelay);
                ZDO chest = Fetch(chestId);
                if (chest == null)
                {
                    yield break;
                }
                if (ZdoChests.InUse(chest) || _held.Contains(chestId))
                {
                    SorterNet.SendMsg(peer, SorterNet.Msg.Busy, 0);
                    yield break;
                }
                SorterNet.SendMsg(peer, apply(chest), 0);
            }
            finally
            {
                EndLock(locked);
            }
            // The refresh picks up a changed mark and runs whether or not apply ran.
            if (table.Zdo.IsValid())
            {
                RefreshChests(table);
            }
            Changed(table);
            PokeAll(table);
        }

        /// <summary>
        /// Client request to check a sorter soon; ignored unless the id is a sorter.
        /// </summary>
        internal void OnSortPoke(long peer, ZDOID sorterId)
        {
            ZDO sorter = Fetch(sorterId);
            if (sorter != null && ZdoChests.IsSorter(sorter))
            {
                Poke(sorterId);
            }
        }

        /// <summary>
        /// Validates a take request and clamps the amount to MaxTakeStacks full stacks and, for
        /// items with weight, to the claimed free weight clamped to 0 to MaxClaimedWeight. Example:
        /// weight 2 and a claim of 300 allow 150. Zero after clamping answers TooHeavy.
        /// </summary>
        internal void OnTake(long peer, ZDOID tableId, string prefab, int amount, float freeWeight, ItemSignature signature = null)
        {
            long playerId = PlayerIdOf(peer);
            TableInfo table = SorterTable(tableId);
            if (playerId == 0 || table == null || string.IsNullOrEmpty(prefab) || amount <= 0)
            {
                return;
            }
            if (!PlayerAt(peer, out Vector3 at) || Vector3.Distance(at, table.Zdo.GetPosition()) > NearTable)
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.TooFar, 0);
                return;
            }
            GameObject prefabObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            amount = Mathf.Min(amount, StackLimits.Of(drop.m_itemData) * MaxTakeStacks);
            if (shared.m_weight > 0f)
            {
                amount = Mathf.Min(amount, Mathf.FloorToInt(Mathf.Clamp(freeWeight, 0f, MaxClaimedWeight) / shared.m_weight));
            }
            if (amount <= 0)
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.TooHeavy, 0);
                return;
            }
            StartCoroutine(TakeJob(peer, playerId, table, prefab, amount, signature));
        }

        /// <summary>
        /// Takes items from the table's chests for a player. Sources are accessible chests holding
        /// the prefab, nearest first, and the amount is cut by ReserveLimit. Without a signature,
        /// chests are locked until their counts cover the amount; with one, up to
        /// MaxSignatureChests chests holding that exact kind are locked. After the wait, items are
        /// removed and sent, or Busy or InstanceGone is answered when nothing was given.
        /// </summary>
        private IEnumerator TakeJob(long peer, long playerId, TableInfo table, string prefab, int amount, ItemSignature signature)
        {
            int hash = prefab.GetStableHashCode();
            Vector3 center = table.Zdo.GetPosition();
            List<ZDO> sources = ChestsOf(table)
                .Where(z => z.IsValid() && ZdoChests.CountsOf(z).ByPrefab.ContainsKey(hash) && !ZdoChests.InUse(z) && !Busy(z.m_uid) && CanAccess(table, z, playerId))
                .OrderBy(z => (z.GetPosition() - center).sqrMagnitude)
                .ToList();
            int stored = sources.Sum(z => ZdoChests.CountsOf(z).ByPrefab[hash]);
            int allowed = Mathf.Min(stored, ReserveLimit(playerId, prefab, hash, sources));
            // True only when reservations, not the stored count, cut the amount; it is sent along
            // with the items.
            bool limited = allowed < Mathf.Min(stored, amount);
            amount = Mathf.Min(amount, allowed);
            if (amount <= 0)
            {
                // Zero allowed with items in store means reservations hold all of them.
                SorterNet.SendMsg(peer, stored > 0 ? SorterNet.Msg.Reserved : SorterNet.Msg.NothingToTake, 0);
                yield break;
            }
            var locked = new List<ZDOID>();
            var given = new List<ItemDrop.ItemData>();
            try
            {
                int found = 0;
                // Kind key as in the count cache: prefab hash, world level, quality.
                var kind = signature == null ? default((int, int, int)) : (hash, signature.WorldLevel, signature.Quality);
                foreach (ZDO chest in sources)
                {
                    if (signature != null && !ZdoChests.CountsOf(chest).Kinds.ContainsKey(kind))
                    {
                        continue;
                    }
                    if (signature != null && locked.Count >= MaxSignatureChests)
                    {
                        break;
                    }
                    locked.Add(chest.m_uid);
                    found += ZdoChests.CountsOf(chest).ByPrefab[hash];
                    if (signature == null && found >= amount)
                    {
                        break;
                    }
                }
                BeginLock(locked, LockSeconds);
                yield return new WaitForSeconds(LockDelay);
                // A player who left during the wait gets nothing, and nothing is removed.
                if (!Connected(peer))
                {
                    yield break;
                }
                TakeFrom(locked, prefab, amount, signature, given);
            }
            finally
            {
                EndLock(locked);
            }
            if (given.Count == 0)
            {
                SorterNet.SendMsg(peer, signature != null ? SorterNet.Msg.InstanceGone : SorterNet.Msg.Busy, 0);
            }
            else
            {
                Changed(table);
                SorterNet.SendGive(peer, prefab, given, limited);
            }
        }

        /// <summary>
        /// Removes up to amount matching items from the locked chests in order and collects them in
        /// given, merging copies that stack and carry no custom data. Chest bytes are serialized
        /// before any write; if anything throws, given is cleared and the player gets nothing.
        /// </summary>
        private void TakeFrom(List<ZDOID> locked, string prefab, int amount, ItemSignature signature, List<ItemDrop.ItemData> given)
        {
            try
            {
                var writes = new List<(ZDO, byte[])>();
                int left = amount;
                foreach (ZDOID id in locked)
                {
                    ZDO zdo = Fetch(id);
                    // Chests that vanished, got opened or were claimed by a re-sort during the
                    // wait are skipped.
                    if (zdo == null || ZdoChests.InUse(zdo) || _held.Contains(id) || left <= 0)
                    {
                        continue;
                    }
                    Inventory inventory = ZdoChests.LoadForWrite(zdo);
                    if (inventory == null)
                    {
                        continue;
                    }
                    int taken = 0;
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
                    {
                        if (left <= 0)
                        {
                            break;
                        }
                        if (StorageScanner.Key(item) != prefab || (signature != null && !signature.Matches(item)))
                        {
                            continue;
                        }
                        int n = Mathf.Min(item.m_stack, left);
                        inventory.RemoveItem(item, n);
                        left -= n;
                        taken += n;
                        // Merges only while the merged stack stays within the item's own maximum
                        // stack size.
                        ItemDrop.ItemData merged = given.FirstOrDefault(g => g.IsSameType(item) && g.m_customData.Count == 0
                            && item.m_customData.Count == 0 && g.m_stack + n <= g.m_shared.m_maxStackSize);
                        if (merged != null)
                        {
                            merged.m_stack += n;
                        }
                        else
                        {
                            // The copy handed out carries the taken count and is unequipped.
                            ItemDrop.ItemData copy = item.Clone();
                            copy.m_stack = n;
                            copy.m_equipped = false;
                            given.Add(copy);
                        }
                    }
                    if (taken > 0)
                    {
                        writes.Add((zdo, ZdoChests.Bytes(inventory)));
                    }
                }
                foreach (var (target, bytes) in writes)
                {
                    target.Set(ZDOVars.s_items, bytes);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Sorting chest: taking {prefab} failed, nothing taken: {e}");
                given.Clear();
            }
        }

        /// <summary>
        /// Access check cached per chest and player for this table; RefreshChests clears the cache.
        /// </summary>
        private static bool CanAccess(TableInfo table, ZDO chest, long playerId)
        {
            var key = (chest.m_uid, playerId);
            if (!table.Access.TryGetValue(key, out bool allowed))
            {
                table.Access[key] = allowed = ZdoChests.CanAccess(chest, playerId);
            }
            return allowed;
        }

        /// <summary>
        /// Most of an item a player may take, given other players' active reservations. For each
        /// reserve-level table whose radius covers any source chest, reserved counts from others'
        /// active requests are subtracted from the stock the player can access there, and the
        /// smallest result wins. Example: 100 accessible and 30 reserved allow 70. With reserves
        /// off or nothing reserved there is no limit.
        /// </summary>
        private int ReserveLimit(long playerId, string prefab, int hash, List<ZDO> sources)
        {
            int limit = int.MaxValue;
            if (!PackConfig.ReserveEnabled.Value)
            {
                return limit;
            }
            foreach (TableInfo table in _tables.Values)
            {
                if (!StorageLevels.HasReserve(table.Level) || !table.Zdo.IsValid())
                {
                    continue;
                }
                Vector3 at = table.Zdo.GetPosition();
                if (!sources.Any(z => Vector3.Distance(z.GetPosition(), at) <= table.Radius))
                {
                    continue;
                }
                TableData data = TableData.Deserialize(table.Zdo.GetByteArray("LC_StorageTableData", null), table.Zdo.m_uid.ToString());
                int reserved = 0;
                foreach (BaseRequest request in data.Requests)
                {
                    // A player's own requests don't hold items back from them.
                    if (request.AuthorId == playerId || !StorageTable.IsReserveActive(request))
                    {
                        continue;
                    }
                    foreach (RequestLine line in request.Lines)
                    {
                        if (line.Prefab == prefab)
                        {
                            reserved += line.Reserved;
                        }
                    }
                }
                if (reserved <= 0)
                {
                    continue;
                }
                int available = 0;
                foreach (ZDO chest in ChestsOf(table))
                {
                    if (chest.IsValid() && ZdoChests.CountsOf(chest).ByPrefab.TryGetValue(hash, out int count) && CanAccess(table, chest, playerId))
                    {
                        available += count;
                    }
                }
                limit = Mathf.Min(limit, Mathf.Max(0, available - reserved));
            }
            return limit;
        }

        /// <summary>
        /// Starts a re-sort for a player near the table, refusing during the cooldown (reporting
        /// whole seconds left) or while another job runs. The cooldown starts before the job, and
        /// ResortJob lifts it again when nothing moved.
        /// </summary>
        internal void OnResort(long peer, ZDOID tableId)
        {
            long playerId = PlayerIdOf(peer);
            TableInfo table = SorterTable(tableId);
            if (playerId == 0 || table == null)
            {
                return;
            }
            if (!PlayerAt(peer, out Vector3 at) || Vector3.Distance(at, table.Zdo.GetPosition()) > NearTable)
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.TooFar, 0);
                return;
            }
            if (_resortReady.TryGetValue(tableId, out float ready) && Time.time < ready)
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.Cooldown, Mathf.CeilToInt(ready - Time.time));
                return;
            }
            if (_busyTables.Contains(tableId))
            {
                SorterNet.SendMsg(peer, SorterNet.Msg.Busy, 0);
                return;
            }
            _resortReady[tableId] = Time.time + PackConfig.ResortCooldownMinutes.Value * 60f;
            StartCoroutine(ResortJob(peer, tableId));
        }

        /// <summary>
        /// Re-packs all storage chests of a table by category. It claims each free storage chest in
        /// _held, locks it for 30 seconds, waits, loads the chests a few per frame and runs
        /// Consolidate. If chests changed since loading it relocks and tries again, up to
        /// ResortAttempts; writes happen only after a full consolidation succeeded on unchanged
        /// chests. The finally releases claims and locks, clears the cooldown when nothing happened
        /// and reports the result.
        /// </summary>
        private IEnumerator ResortJob(long peer, ZDOID tableId)
        {
            _busyTables.Add(tableId);
            var locked = new List<ZDOID>();
            var held = new List<ZDOID>();
            int moved = 0;
            bool failed = false;
            bool busy = false;
            try
            {
                TableInfo table = SorterTable(tableId);
                if (table == null)
                {
                    yield break;
                }
                // Fresh chest lists, since the re-sort covers every storage chest in range.
                RefreshChests(table);
                foreach (ZDO chest in table.Storage)
                {
                    if (chest.IsValid() && !ZdoChests.InUse(chest) && !Busy(chest.m_uid) && !_held.Contains(chest.m_uid))
                    {
                        locked.Add(chest.m_uid);
                    }
                }
                if (locked.Count == 0)
                {
                    yield break;
                }
                held.AddRange(locked);
                foreach (ZDOID id in held)
                {
                    _held.Add(id);
                }
                BeginLock(locked, 30f);
                yield return new WaitForSeconds(LockDelay);
                for (int attempt = 1; ; attempt++)
                {
                    var chests = new List<Chest>();
                    int loads = 0;
                    foreach (ZDOID id in held)
                    {
                        ZDO zdo = Fetch(id);
                        if (zdo != null && !ZdoChests.InUse(zdo) && StoreKeys.IsStore(zdo))
                        {
                            Chest chest = LoadChest(zdo);
                            if (chest != null)
                            {
                                chests.Add(chest);
                            }
                        }
                        // Yields every LoadsPerFrame chests to spread loading over frames.
                        if (++loads % LoadsPerFrame == 0)
                        {
                            yield return null;
                        }
                    }
                    moved = Consolidate(chests, table.Zdo.GetPosition(), out failed);
                    if (failed)
                    {
                        Plugin.Log.LogWarning("Sorting chest: re-sort found no room for everything, nothing was changed");
                        break;
                    }
                    // A chest replaced, rewritten or opened since loading invalidates the layout;
                    // every chest is reloaded on the next attempt.
                    if (chests.Any(c => !Alive(c.Zdo) || c.Zdo.DataRevision != c.Revision || ZdoChests.InUse(c.Zdo)))
                    {
                        if (attempt >= ResortAttempts)
                        {
                            Plugin.Log.LogWarning("Sorting chest: the storage chests kept changing during re-sort, nothing was changed");
                            busy = true;
                            break;
                        }
                        // Renews the 30-second lock before the next attempt.
                        SorterNet.SendLock(locked, 30f, null);
                        continue;
                    }
                    // Target bytes are computed for every changed chest before any write.
                    Dictionary<Chest, byte[]> writes = chests.Where(c => c.Changed).ToDictionary(c => c, c => ZdoChests.Bytes(c.Target));
                    foreach (Chest chest in chests)
                    {
                        if (writes.TryGetValue(chest, out byte[] bytes))
                        {
                            chest.Zdo.Set(ZDOVars.s_items, bytes);
                        }
                        if (chest.AutoChanged)
                        {
                            WriteAuto(chest);
                        }
                    }
                    break;
                }
                Changed(table);
                PokeAll(table);
            }
            finally
            {
                foreach (ZDOID id in held)
                {
                    _held.Remove(id);
                }
                EndLock(locked);
                _busyTables.Remove(tableId);
                // A re-sort that moved nothing or gave up doesn't cost the cooldown.
                if (busy || failed || moved == 0)
                {
                    _resortReady.Remove(tableId);
                }
                SorterNet.SendMsg(peer, failed ? SorterNet.Msg.Failed : busy ? SorterNet.Msg.Busy : SorterNet.Msg.Resorted, moved);
            }
        }

        /// <summary>
        /// Computes a new layout for all chests into each chest's Target, leaving Inv as the
        /// source. Categories go largest first; each fills its tagged chests, manual ones first,
        /// then those already holding most of it, and claims empty untagged chests when they run
        /// out. Items that still don't fit go to their own chest or any other, and anything left
        /// sets failed. Returns how many items ended in a different chest.
        /// </summary>
        private static int Consolidate(List<Chest> chests, Vector3 center, out bool failed)
        {
            failed = false;
            foreach (Chest chest in chests)
            {
                chest.Target = new Inventory(chest.Inv.GetName(), null, chest.Width, chest.Inv.GetHeight());
            }
            var items = new List<(ItemDrop.ItemData Item, Chest From, string Category, string Key)>();
            foreach (Chest chest in chests)
            {
                foreach (ItemDrop.ItemData item in chest.Inv.GetAllItems())
                {
                    items.Add((item, chest, StorageCategories.Of(item), StorageScanner.Key(item)));
                }
            }
            // Item counts per category, used to drop auto tags of categories that have no items
            // left.
            Dictionary<string, int> counts = items.GroupBy(x => x.Category).ToDictionary(g => g.Key, g => g.Count());
            foreach (Chest chest in chests)
            {
                if (string.IsNullOrEmpty(chest.Manual) && !string.IsNullOrEmpty(chest.Auto) && !counts.ContainsKey(chest.Auto))
                {
                    chest.Auto = "";
                    chest.AutoChanged = true;
                }
            }
            var movedItems = new HashSet<ItemDrop.ItemData>();
            foreach (var group in items.GroupBy(x => x.Category).OrderByDescending(g => g.Count()))
            {
                string category = group.Key;
                List<Chest> order = chests.Where(c => c.Category == category)
                    .OrderBy(c => string.IsNullOrEmpty(c.Manual) ? 1 : 0)
                    .ThenByDescending(c => group.Count(x => x.From == c))
                    .ToList();
                // Items of one key stay together, larger stacks first.
                foreach (var entry in group.OrderBy(x => x.Key).ThenByDescending(x => x.Item.m_stack))
                {
                    ItemDrop.ItemData item = entry.Item;
                    foreach (Chest chest in order)
                    {
                        if (item.m_stack <= 0)
                        {
                            break;
                        }
                        Track(entry.From, chest, Place(entry.From.Inv, item, chest.Target, chest.Width, chest.Height), item, movedItems);
                    }
                    while (item.m_stack > 0)
                    {
                        // Spare chests are untagged ones still empty in the new layout, nearest
                        // the category's first chest, or the table when it has none.
                        Chest spare = chests.Where(c => string.IsNullOrEmpty(c.Category) && c.Target.NrOfItems() == 0)
                            .OrderBy(c => (c.Pos - (order.Count > 0 ? order[0].Pos : center)).sqrMagnitude)
                            .FirstOrDefault();
                        if (spare == null)
                        {
                            break;
                        }
                        spare.Auto = category;
                        spare.AutoChanged = true;
                        order.Add(spare);
                        Track(entry.From, spare, Place(entry.From.Inv, item, spare.Target, spare.Width, spare.Height), item, movedItems);
                    }
                }
            }
            // Fallback pass: leftovers of any category go to their own chest first, then to any
            // chest with room.
            foreach (var entry in items)
            {
                ItemDrop.ItemData item = entry.Item;
                if (item.m_stack <= 0)
                {
                    continue;
                }
                foreach (Chest chest in new[] { entry.From }.Concat(chests.Where(c => c != entry.From)))
                {
                    if (item.m_stack <= 0)
                    {
                        break;
                    }
                    Track(entry.From, chest, Place(entry.From.Inv, item, chest.Target, chest.Width, chest.Target.GetHeight()), item, movedItems);
                }
                if (item.m_stack > 0)
                {
                    failed = true;
                }
            }
            foreach (Chest chest in chests)
            {
                // A chest without a manual tag that ends up empty loses its auto tag.
                if (string.IsNullOrEmpty(chest.Manual) && !string.IsNullOrEmpty(chest.Auto) && chest.Target.NrOfItems() == 0)
                {
                    chest.Auto = "";
                }
                // AutoChanged and Changed are recomputed against what the object stores, so
                // unchanged chests aren't written.
                chest.AutoChanged = chest.Auto != chest.Zdo.GetString(StoreKeys.Auto, "")
                    || (chest.Manual == "" && chest.Zdo.GetString(StoreKeys.Manual, "") != "");
                chest.Changed = !SameBytes(chest.Inv, chest.Target, chest.Zdo);
            }
            return movedItems.Count;
        }

        /// <summary>
        /// Counts an item as moved when some of it lands in a chest other than its own; the set
        /// counts a split item once.
        /// </summary>
        private static void Track(Chest from, Chest to, int placed, ItemDrop.ItemData item, HashSet<ItemDrop.ItemData> movedItems)
        {
            if (placed > 0 && from != to)
            {
                movedItems.Add(item);
            }
        }

        /// <summary>
        /// True when serializing target gives exactly the bytes stored on the object; when nothing
        /// is stored, only an empty target matches. The source inventory is not read.
        /// </summary>
        private static bool SameBytes(Inventory source, Inventory target, ZDO zdo)
        {
            var pkg = new ZPackage();
            target.Save(pkg);
            byte[] stored = zdo.GetByteArray(ZDOVars.s_items, null);
            byte[] bytes = pkg.GetArray();
            if (stored == null)
            {
                return target.NrOfItems() == 0;
            }
            return stored.Length == bytes.Length && stored.SequenceEqual(bytes);
        }

        /// <summary>
        /// After a custom category is deleted, clears its id from the manual and auto tags of
        /// storage chests on sorter tables, under lock. Chests in use or locked when found are
        /// skipped. Affected tables are notified and their sorters poked.
        /// </summary>
        private IEnumerator ClearCategoryJob(string id)
        {
            var chests = new List<ZDOID>();
            var tables = new List<TableInfo>();
            foreach (TableInfo table in _tables.Values)
            {
                if (table.Sorter == null)
                {
                    continue;
                }
                bool found = false;
                foreach (ZDO chest in table.Storage)
                {
                    if (!chest.IsValid() || ZdoChests.InUse(chest) || Busy(chest.m_uid) || chests.Contains(chest.m_uid))
                    {
                        continue;
                    }
                    if (chest.GetString(StoreKeys.Manual, "") == id || chest.GetString(StoreKeys.Auto, "") == id)
                    {
                        chests.Add(chest.m_uid);
                        found = true;
                    }
                }
                if (found)
                {
                    tables.Add(table);
                }
            }
            if (chests.Count == 0)
            {
                yield break;
            }
            var locked = new List<ZDOID>(chests);
            try
            {
                BeginLock(locked, LockSeconds);
                yield return new WaitForSeconds(LockDelay);
                foreach (ZDOID chestId in chests)
                {
                    ZDO zdo = Fetch(chestId);
                    if (zdo == null || ZdoChests.InUse(zdo) || _held.Contains(chestId))
                    {
                        continue;
                    }
                    if (zdo.GetString(StoreKeys.Manual, "") == id)
                    {
                        zdo.Set(StoreKeys.Manual, "");
                    }
                    if (zdo.GetString(StoreKeys.Auto, "") == id)
                    {
                        zdo.Set(StoreKeys.Auto, "");
                    }
                }
            }
            finally
            {
                EndLock(locked);
            }
            foreach (TableInfo table in tables)
            {
                Changed(table);
                PokeAll(table);
            }
        }

        /// <summary>
        /// Clears the auto tag of chests that stayed empty past the release time, checking
        /// emptiness again after the lock wait so a chest filled meanwhile keeps its tag.
        /// </summary>
        private IEnumerator ReleaseJob(List<ZDOID> ids)
        {
            var locked = new List<ZDOID>(ids);
            try
            {
                BeginLock(locked, LockSeconds);
                yield return new WaitForSeconds(LockDelay);
                foreach (ZDOID id in ids)
                {
                    ZDO zdo = Fetch(id);
                    if (zdo != null && !ZdoChests.InUse(zdo) && !_held.Contains(id) && ZdoChests.CountsOf(zdo).Stacks <= 0)
                    {
                        zdo.Set(StoreKeys.Auto, "");
                        _emptySince.Remove(id);
                    }
                }
            }
            finally
            {
                EndLock(locked);
            }
        }

        /// <summary>
        /// Index entry for one storage table, updated on each scan.
        /// </summary>
        private sealed class TableInfo
        {
            public ZDO Zdo;
            /// <summary>
            /// 1 plus the number of extension kinds found near the table.
            /// </summary>
            public int Level;
            public float Radius;
            /// <summary>
            /// Nearest kind-5 extension; null when there is none or the level has no sorter.
            /// </summary>
            public ZDO Sorter;
            /// <summary>
            /// Base chests within Radius.
            /// </summary>
            public readonly List<ZDO> Chests = new List<ZDO>();
            /// <summary>
            /// The subset of Chests marked as store.
            /// </summary>
            public readonly List<ZDO> Storage = new List<ZDO>();
            /// <summary>
            /// Time.time of the last RefreshChests; -100 makes the first ChestsOf refresh.
            /// </summary>
            public float ChestsAt = -100f;
            public readonly Dictionary<(ZDOID, long), bool> Access = new Dictionary<(ZDOID, long), bool>();
        }

        /// <summary>
        /// Retry bookkeeping for one sorter, read by CheckSorters and updated by SortJob and Poke.
        /// </summary>
        private sealed class SorterState
        {
            public bool Poked;
            public uint LastRevision = uint.MaxValue;
            /// <summary>
            /// At -100 the recency test in CheckSorters passes on the first check whatever the
            /// revision.
            /// </summary>
            public float LastTry = -100f;
        }

        /// <summary>
        /// A lock kept after its job ended, until peers have the written revision.
        /// </summary>
        private sealed class Hold
        {
            public uint Revision;
            public float Since;
            /// <summary>
            /// -1 until Delivered first succeeds.
            /// </summary>
            public float DeliveredAt = -1f;
        }

        /// <summary>
        /// A loaded chest inside a job: Inv holds current contents, Target the re-sort layout, and
        /// the flags tell which parts to write.
        /// </summary>
        private sealed class Chest
        {
            public ZDO Zdo;
            public Inventory Inv;
            public Inventory Target;
            public int Width;
            public int Height;
            public Vector3 Pos;
            /// <summary>
            /// Revision at load, compared by ResortJob before writing.
            /// </summary>
            public uint Revision;
            public string Manual;
            public string Auto;
            public bool Changed;
            public bool AutoChanged;

            /// <summary>
            /// Manual wins; Auto applies only when Manual is empty.
            /// </summary>
            public string Category => string.IsNullOrEmpty(Manual) ? Auto : Manual;
        }

        /// <summary>
        /// Planning view of a chest from cached counts; Fit and PickEmptySpot change it in memory
        /// only.
        /// </summary>
        private sealed class Spot
        {
            public ZDO Zdo;
            public Vector3 Pos;
            public int Slots;
            public int Stacks;
            public string Category;
            public bool Manual;
            public bool Touched;
            public readonly HashSet<int> Prefabs = new HashSet<int>();
            /// <summary>
            /// Prefab hash, world level and quality mapped to item count and stack count.
            /// </summary>
            public readonly Dictionary<(int, int, int), (int, int)> Kinds = new Dictionary<(int, int, int), (int, int)>();
        }

        /// <summary>
        /// One stack sent for routing, with the state its reply is built from.
        /// </summary>
        private sealed class RouteRequest
        {
            public long Peer;
            public long PlayerId;
            public long Id;
            public Inventory Source;
            public ItemDrop.ItemData Item;
            public Vector3 SorterPos;
            public SorterNet.Msg Status;
            /// <summary>
            /// Chests and amounts placed, reported in the reply.
            /// </summary>
            public readonly List<(Chest, int)> Placed = new List<(Chest, int)>();
        }

        /// <summary>
        /// Stored answer to a routing request; Reply stays null while the request is in flight.
        /// </summary>
        private sealed class RouteMemo
        {
            public long Order;
            public byte[] Reply;
        }
    }
}
