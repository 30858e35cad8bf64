/*
 * Keeps the whole contract board on the world host in one BoardState, loaded from a per-world file
 * when Start is called and written back whenever it is dirty. Update drives three timers: a
 * five-second Tick that expires, refreshes and refills contracts; a short delayed Broadcast that
 * sends every client the shared board plus its own player block; and the periodic Save. Clients
 * reach it through three routed RPC entry points (actions, storage-table requests and game
 * events), and each one is checked against the sender's character before it changes anything.
 * Events flow through Matches and ModifierAllows into progress, completion goes through Complete,
 * and every payout ends in Pay, which queues a PendingReward that the player claims later with a
 * Claim action. Changed marks the state dirty and schedules a broadcast, while SaveSoon only pulls
 * the next disk write forward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ValdeTra.Contracts
{
    /// <summary>
    /// Runs on the world host and is the only place where progress is kept. Events from
    /// clients are believed only for the sender's own character, or for players who are online.
    /// </summary>
    internal sealed class ContractServer : MonoBehaviour
    {
        /// <summary>
        /// Update runs Tick at most once per this many seconds of Time.time, so expiry, refresh and
        /// board generation can lag by up to five seconds.
        /// </summary>
        private const float TickSeconds = 5f;
        /// <summary>
        /// Changed waits this long before broadcasting, so a burst of changes inside the window
        /// goes out to the clients as one broadcast.
        /// </summary>
        private const float BroadcastDelay = 1.5f;
        /// <summary>
        /// Normal interval between saves while the state is dirty. SaveSoon can shorten it.
        /// </summary>
        private const float SaveSeconds = 30f;
        private const float SaveSoonSeconds = 1.5f;
        /// <summary>
        /// ExpirePending removes unclaimed rewards once they are older than this many days.
        /// </summary>
        private const int PendingKeepDays = 30;
        /// <summary>
        /// ModifierId written onto a running chain step after a catalog upgrade. ExpireStaleChains
        /// looks for this value to find those steps.
        /// </summary>
        internal const string StaleChain = "stale_chain";
        internal const int StaleChainDays = 3;
        /// <summary>
        /// A stale chain step whose CreatedDay still holds this value has not started its countdown
        /// yet. The first tick after load replaces it with the current day.
        /// </summary>
        private const int StaleUnset = int.MinValue;
        /// <summary>
        /// Separator between a chain id and a saved step number in CompletedChains. For example,
        /// "c@2" means chain "c" should resume at step 2, while a bare "c" means the chain is
        /// finished.
        /// </summary>
        internal const string ResumeMark = "@";
        /// <summary>
        /// How many material units one runestone is worth when it is converted to coins. Both Pay
        /// and the claim path use it.
        /// </summary>
        internal const int RuneMaterials = 5;

        /// <summary>
        /// The only copy of board progress. Load may replace it, and Save and Broadcast serialize
        /// it.
        /// </summary>
        private BoardState _state = new BoardState();
        private readonly System.Random _random = new System.Random();
        private string _savePath;
        /// <summary>
        /// Set whenever the state must reach disk. Only a successful Save clears it.
        /// </summary>
        private bool _dirty;
        private float _nextTick;
        private float _nextSave;
        /// <summary>
        /// A negative value means no broadcast is scheduled. Changed sets it, and Update resets it
        /// to -1 before broadcasting.
        /// </summary>
        private float _broadcastAt = -1f;
        /// <summary>
        /// Last player id resolved for each peer uid. PlayerIdOf falls back to it while the peer's
        /// character ZDO cannot be read.
        /// </summary>
        private readonly Dictionary<long, long> _peerPlayers = new Dictionary<long, long>();
        /// <summary>
        /// Hello actions that arrived before the sender's character could be resolved. RetryHellos
        /// replays or discards them on later ticks.
        /// </summary>
        private readonly Dictionary<long, (long playerId, string name)> _helloRetry =
            new Dictionary<long, (long playerId, string name)>();
        /// <summary>
        /// Time of the last "ignored" warning for each peer. Drop uses it to log at most one line
        /// per peer per minute.
        /// </summary>
        private readonly Dictionary<long, float> _dropLogged = new Dictionary<long, float>();

        internal static ContractServer Instance { get; private set; }

        /// <summary>
        /// Any instance already running is destroyed before the new host object is created and
        /// registered, and the board for this world is then loaded into the new instance.
        /// </summary>
        internal static void Start(ZNet znet)
        {
            if (Instance != null) Destroy(Instance.gameObject);
            var host = new GameObject("ValdeTra_ContractServer");
            Instance = host.AddComponent<ContractServer>();
            Instance.Load(znet);
        }

        private void Load(ZNet znet)
        {
            // Removes characters that are not allowed in file names from the world name. The world
            // UID is also part of the file name, so two worlds with the same name get separate
            // files.
            var world = string.Concat(znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            _savePath = Path.Combine(Paths.ConfigPath, "ValdeTra", "boards",
                $"{world}_{znet.GetWorldUID()}.bin");
            if (File.Exists(_savePath))
            {
                // If reading fails, the board starts empty and the unreadable file is first copied
                // aside with a timestamp suffix. The next Save replaces _savePath, so this copy is
                // the only one left of the old data.
                try { _state = BoardState.Deserialize(File.ReadAllBytes(_savePath), true); }
                catch (Exception e)
                {
                    _state = new BoardState();
                    var moved = _savePath + ".bad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    try { File.Copy(_savePath, moved, overwrite: true); }
                    catch (Exception copy) { moved = "(not copied: " + copy.Message + ")"; }
                    Plugin.Log.LogError($"Contract board: could not read {_savePath}: {e.Message}. " +
                                        $"Starting with an empty board; the file was kept as {moved}");
                }
            }
            else if (ContractCatalog.Current != null)
            {
                // A new board is stamped with the current catalog version, so PurgeRemovedTargets
                // does not treat it as an upgraded board.
                _state.CatalogVersion = ContractCatalog.Current.Version;
            }
            // Order matters here. Purging can turn chain steps stale or clear chains, and the
            // overrun check then works on what is left against the current catalog. Both calls may
            // set _dirty, but neither broadcasts.
            PurgeRemovedTargets();
            CompleteOverrunChains();
            Plugin.Log.LogInfo($"Contract board: world {world}, {_state.Group.Count} group contracts, {_state.Players.Count} players");
        }

        /// <summary>
        /// Drops contracts whose target is no longer in the catalog. After a catalog upgrade,
        /// contracts nobody has started are dropped too and running chain steps become stale.
        /// </summary>
        private void PurgeRemovedTargets()
        {
            // Without a loaded catalog nothing can be checked, so the saved contracts stay
            // untouched.
            if (ContractCatalog.Current == null) return;
            int version = ContractCatalog.Current.Version;
            if (_state.CatalogVersion == BoardState.UnknownCatalog)
                _state.CatalogVersion = ContractCatalog.UpgradedThisLaunch ? 0 : version;
            // Computed before the stored version is overwritten. A board of unknown version counts
            // as version 0 when the catalog was upgraded during this launch, so every contract on
            // it is treated as upgraded. Otherwise the board counts as already current.
            bool upgraded = _state.CatalogVersion < version;
            if (_state.CatalogVersion != version)
            {
                _state.CatalogVersion = version;
                _dirty = true;
            }

            // Request contracts come from storage tables rather than the catalog, so they are
            // never removed here. Other contracts are removed when their target id is missing from
            // the catalog, or, after an upgrade, when nobody has made any progress on them yet.
            bool Gone(ActiveContract c) =>
                c.Contract.Scope != ContractScope.Request &&
                (!ContractCatalog.TargetsById.ContainsKey(c.Contract.TargetId) || upgraded && c.Progress == 0);

            int removed = _state.Group.RemoveAll(Gone);
            foreach (var player in _state.Players)
            {
                removed += player.Offers.RemoveAll(Gone) + player.Active.RemoveAll(Gone);
                // The chain contract is handled apart from the others. A missing target clears the
                // chain without leaving a resume mark, while after an upgrade a surviving step is
                // kept but marked stale so that it expires later.
                if (player.ChainContract == null) continue;
                if (!ContractCatalog.TargetsById.ContainsKey(player.ChainContract.Contract.TargetId))
                {
                    player.ChainContract = null;
                    player.ChainId = "";
                    removed++;
                }
                else if (upgraded)
                {
                    player.ChainContract.Contract.ModifierId = StaleChain;
                    // Left unset on purpose, so that ExpireStaleChains starts the countdown from
                    // the day of the first tick rather than from a day that may be stale.
                    player.ChainContract.CreatedDay = StaleUnset;
                    _dirty = true;
                }
            }
            // When the weekly contract is removed, WeeklyStartDay is reset to
            // BoardState.NoWeeklyYet along with it.
            if (_state.Weekly != null && Gone(_state.Weekly))
            {
                _state.Weekly = null;
                _state.WeeklyStartDay = BoardState.NoWeeklyYet;
                removed++;
            }
            if (removed > 0)
            {
                Plugin.Log.LogInfo($"Contract board: removed {removed} contracts that are no longer in the catalog");
                _dirty = true;
            }
        }

        /// <summary>
        /// A chain whose saved resume step is already past its last step is finished.
        /// </summary>
        private void CompleteOverrunChains()
        {
            var catalog = ContractCatalog.Current;
            if (catalog == null) return;
            foreach (var player in _state.Players)
            {
                foreach (var chain in catalog.Chains)
                {
                    // Only chains that have a resume mark are checked. A mark whose step is at or
                    // beyond the step count means no step is left to run. For example, "c@3" on a
                    // chain with three steps is turned into a bare "c".
                    if (!player.CompletedChains.Any(s => s.StartsWith(chain.Id + ResumeMark))) continue;
                    if (ResumeStep(player, chain.Id) < chain.Steps.Count) continue;
                    MarkChainCompleted(player, chain.Id);
                    _dirty = true;
                }
            }
        }

        /// <summary>
        /// Replaces every resume mark of the chain with the bare id. The Contains check keeps the
        /// bare id from being listed twice.
        /// </summary>
        private static void MarkChainCompleted(PlayerContracts player, string chainId)
        {
            player.CompletedChains.RemoveAll(s => s.StartsWith(chainId + ResumeMark));
            if (!player.CompletedChains.Contains(chainId)) player.CompletedChains.Add(chainId);
        }

        /// <summary>
        /// Saves a final time when the component is destroyed, whether at shutdown or because Start
        /// replaced it. Save does nothing if the state is not dirty.
        /// </summary>
        private void OnDestroy()
        {
            Save();
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Both _nextTick and _nextSave start at 0, so the first Update ticks at once, and a
            // dirty state is saved on the next frame.
            if (Time.time >= _nextTick)
            {
                _nextTick = Time.time + TickSeconds;
                // The timer moves forward even while the board is unusable, so when it is switched
                // back on, ticking resumes within one interval.
                if (Usable) Tick();
            }
            if (_broadcastAt >= 0f && Time.time >= _broadcastAt)
            {
                _broadcastAt = -1f;
                Broadcast();
            }
            // After the first save, saves come at most once per SaveSeconds unless SaveSoon has
            // moved _nextSave earlier.
            if (_dirty && Time.time >= _nextSave)
            {
                _nextSave = Time.time + SaveSeconds;
                Save();
            }
        }

        /// <summary>
        /// True only while an instance exists and every requirement in Usable holds.
        /// </summary>
        internal static bool Counting => Instance != null && Usable;

        private static bool Usable =>
            PackConfig.Enabled.Value && PackConfig.ContractsEnabled.Value &&
            ContractCatalog.Current != null && EnvMan.instance != null && ZoneSystem.instance != null;

        /// <summary>
        /// Only the first change in a window schedules the broadcast. Later changes in the same
        /// window are sent with it.
        /// </summary>
        private void Changed()
        {
            _dirty = true;
            if (_broadcastAt < 0f) _broadcastAt = Time.time + BroadcastDelay;
        }

        // Rewards must not be lost if the host goes down: flush well before the usual save.
        private void SaveSoon()
        {
            _dirty = true;
            // Min keeps an earlier save time if one is already scheduled, so SaveSoon can only
            // move the save forward.
            _nextSave = Mathf.Min(_nextSave, Time.time + SaveSoonSeconds);
        }

        private void Save()
        {
            // Nothing is written unless the state is dirty. A null path means Load has not run.
            if (!_dirty || _savePath == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_savePath));
                var temporary = _savePath + ".tmp";
                // Writes to a ".tmp" file and then swaps it in with File.Replace, or File.Move
                // when no file exists yet. The save file therefore never holds a partly written
                // state.
                File.WriteAllBytes(temporary, _state.Serialize(false));
                if (File.Exists(_savePath)) File.Replace(temporary, _savePath, null);
                else File.Move(temporary, _savePath);
                // On an exception _dirty stays true, so Update tries again after the next
                // SaveSeconds.
                _dirty = false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Contract board: not saved: " + e.Message);
            }
        }

        // ---------------------------------------------------------- talking to the clients

        private void Broadcast()
        {
            // Serialized once and reused for every recipient. Only the block written by WriteOwn
            // differs from one player to the next.
            var shared = _state.Serialize(forClients: true);   // the group block is the same for everyone
            foreach (var peer in ZNet.instance.GetPeers()) SendState(peer.m_uid, PlayerIdOf(peer), shared);
            // On a listen server the host's own player is not one of the peers, so it is sent the
            // state separately, addressed by the host's own routed id.
            if (!ZNet.instance.IsDedicated()) SendState(ZRoutedRpc.instance.m_id, LocalPlayerId, shared);
        }

        /// <summary>
        /// Package layout: the client serialization of the board as one byte array, followed by
        /// WriteOwn's block for playerId. With no shared bytes given, the board is serialized again
        /// for this one call.
        /// </summary>
        private void SendState(long peer, long playerId, byte[] shared = null)
        {
            var pkg = new ZPackage();
            pkg.Write(shared ?? _state.Serialize(forClients: true));
            _state.WriteOwn(pkg, playerId);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "LC_ContractState", pkg);
        }

        /// <summary>
        /// Zero stands for "no player", either because the server is dedicated or because there is
        /// no local character yet.
        /// </summary>
        private static long LocalPlayerId =>
            ZNet.instance.IsDedicated() || Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID();

        /// <summary>
        /// Returns 0 when the peer is unknown or its character cannot be resolved. Every caller
        /// treats 0 as "not verified".
        /// </summary>
        private long SenderPlayer(long sender)
        {
            if (sender == ZRoutedRpc.instance.m_id) return LocalPlayerId;
            var peer = ZNet.instance.GetPeer(sender);
            return peer == null ? 0L : PlayerIdOf(peer);
        }

        private long PlayerIdOf(ZNetPeer peer)
        {
            // Reads the player id from the peer's character ZDO. A non-zero id refreshes the
            // cache, and otherwise the cached id is returned, or 0 if there is none.
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            long id = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            if (id != 0) _peerPlayers[peer.m_uid] = id;
            else _peerPlayers.TryGetValue(peer.m_uid, out id);
            return id;
        }

        /// <summary>
        /// Resolves every peer through PlayerIdOf on each call, which costs one ZDO lookup per
        /// peer.
        /// </summary>
        private bool IsOnline(long playerId) =>
            playerId != 0 && (playerId == LocalPlayerId ||
                ZNet.instance.GetPeers().Any(p => PlayerIdOf(p) == playerId));

        private void Drop(long sender, string what, string why)
        {
            // The caller still rejects the message; this check only limits the log to one warning
            // per peer per 60 seconds.
            if (_dropLogged.TryGetValue(sender, out float last) && Time.time - last < 60f) return;
            _dropLogged[sender] = Time.time;
            Plugin.Log.LogWarning($"Contract board: ignored {what} from peer {sender}: {why}");
        }

        /// <summary>
        /// Progress is accepted only for the player whose character the message came from;
        /// kills, tames and boss kills may also name players who are online.
        /// </summary>
        private bool Verify(long sender, GameEvent e)
        {
            // Events raised on the host itself are accepted without any check.
            if (sender == ZRoutedRpc.instance.m_id) return true;            // the host itself
            long own = SenderPlayer(sender);
            if (own == 0) { Drop(sender, $"event {e.Kind}", "its character is not known yet"); return false; }
            switch (e.Kind)
            {
                // Each Extra entry has the form "id|name". Entries that are malformed, or that
                // name a player who is neither the sender nor online, are filtered out of the
                // event itself, so HandleEvent sees only the entries that were kept. For example,
                // if sender 5 reports "5|A" and "9|B" while player 9 is offline, only "5|A" is
                // kept.
                case GameEventKind.Boss:
                    // One boss kill for several players: keep only those who are online.
                    e.Extra = e.Extra.Where(entry =>
                        {
                            var s = entry.Split(new[] { '|' });
                            return s.Length == 2 && long.TryParse(s[0], out long id) && (id == own || IsOnline(id));
                        }).ToList();
                    // A boss event with no heroes left is rejected without a log line.
                    return e.Extra.Count > 0;
                case GameEventKind.Kill:
                case GameEventKind.Tame:
                    // Kills and tames may name another player, but only one who is online right
                    // now.
                    if (e.PlayerId == own || IsOnline(e.PlayerId)) return true;
                    break;
                default:
                    if (e.PlayerId == own) return true;
                    break;
            }
            // Kills, tames and all other kinds whose player id failed the checks above end here
            // and are logged with the sender's own player id.
            Drop(sender, $"event {e.Kind} for {e.PlayerId}", $"it plays {own}");
            return false;
        }

        /// <summary>
        /// Runs once per tick. A queued Hello is replayed only after the sender's character
        /// resolves to the same player id it claimed, and a mismatch discards it. Hellos from peers
        /// that have disconnected are removed, and so are cached ids and log times of peers that
        /// are gone.
        /// </summary>
        private void RetryHellos()
        {
            foreach (var kv in _helloRetry.ToList())
            {
                var sender = kv.Key;
                if (ZNet.instance.GetPeer(sender) == null) { _helloRetry.Remove(sender); continue; }
                long own = SenderPlayer(sender);
                if (own == 0) continue;                       // the character is still not there
                _helloRetry.Remove(sender);
                if (own == kv.Value.playerId) Hello(sender, kv.Value.playerId, kv.Value.name);
            }
            // Forget peers that have left.
            foreach (var sender in _peerPlayers.Keys.Concat(_dropLogged.Keys).Distinct().ToList())
                if (ZNet.instance.GetPeer(sender) == null) { _peerPlayers.Remove(sender); _dropLogged.Remove(sender); }
        }

        // ----------------------------------------------------------- the request door

        private void Hello(long sender, long playerId, string name)
        {
            // Checked before GetOrAddPlayer, because that call creates the record.
            bool firstSeen = _state.GetPlayer(playerId) == null;
            var player = _state.GetOrAddPlayer(playerId, name);
            // A player seen for the first time is saved even if no offers were generated.
            if (EnsureOffers(player) || firstSeen) _dirty = true;
            // Always answers with the board state, even when nothing changed, so the client gets a
            // board on every hello.
            SendState(sender, playerId);
        }

        private static int Day => EnvMan.instance.GetCurrentDay();

        /// <summary>
        /// Each generator is filtered by this board's state. It skips targets declined since the
        /// last refresh, boss targets with a defeated boss among their prefabs, and OnlyIfMissing
        /// targets whose prefabs already all exist in the world.
        /// </summary>
        private ContractGenerator Generator() =>
            ContractGenerator.ForCurrentWorld(_random, target =>
            {
                if (_state.Declined.Contains(target.Id)) return false;
                if (target.Kind == "boss" && target.Targets.Any(p => _state.DefeatedBosses.Contains(p))) return false;
                if (target.OnlyIfMissing && target.Targets.All(p => CountInWorld(p) > 0)) return false;
                return true;
            });

        // Counting a prefab walks every ZDO of it; the count is cached for five minutes.
        private readonly Dictionary<string, (float time, int count)> _worldCounts =
            new Dictionary<string, (float, int)>();

        /// <summary>
        /// A cached count is used only while it is younger than 300 seconds of Time.time.
        /// </summary>
        private int CountInWorld(string prefab)
        {
            if (_worldCounts.TryGetValue(prefab, out var cached) && Time.time - cached.time < 300f) return cached.count;
            var all = new List<ZDO>();
            int index = 0;
            // The iterative query is called again until it reports that it is done, and the list
            // collects every ZDO of the prefab along the way.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, all, ref index)) { }
            _worldCounts[prefab] = (Time.time, all.Count);
            return all.Count;
        }

        /// <summary>
        /// Works in a fixed order: expire deadline contracts, correct and apply the refresh day,
        /// top up the group board, roll the weekly, then requests, stale chains, old rewards and
        /// queued hellos. There is one broadcast at the end if anything changed.
        /// </summary>
        private void Tick()
        {
            int day = Day;
            bool changed = false;

            foreach (var expired in _state.Group.Where(Expired).ToList())
            {
                _state.Group.Remove(expired);
                // Only contributors are told about an expired group contract, so one that nobody
                // worked on disappears without a notice.
                if (expired.Contributions.Count > 0)
                    ContractNotices.Send(NoticeKind.Failed, expired.Contributions.Keys, expired, Loc.Both("Не успели до рассвета", "Not done before dawn"));
                changed = true;
            }
            foreach (var player in _state.Players)
            {
                foreach (var expired in player.Active.Where(Expired).ToList())
                {
                    player.Active.Remove(expired);
                    ContractNotices.Send(NoticeKind.Failed, new[] { player.PlayerId }, expired, Loc.Both("Не успели до рассвета", "Not done before dawn"));
                    changed = true;
                }
                // Expired offers are removed without a notice.
                changed |= player.Offers.RemoveAll(Expired) > 0;
            }

            // A refresh day ahead of the clock (a restored world) would stop the board from
            // ever refreshing. Count from today.
            if (_state.LastRefreshDay > day)
            {
                Plugin.Log.LogInfo($"Contract board: last refresh on day {_state.LastRefreshDay}, but today is day {day} (world restored?): counted from today");
                _state.LastRefreshDay = day;
                changed = true;
            }
            // A negative LastRefreshDay means the board has never been refreshed. For example,
            // with RefreshEveryDays 3 and a last refresh on day 10, the board refreshes on day 13.
            if (_state.LastRefreshDay < 0 || day >= _state.LastRefreshDay + PackConfig.RefreshEveryDays.Value)
            {
                // Contracts nobody has worked on go away; the ones in progress stay.
                _state.Group.RemoveAll(c => c.Progress == 0);
                // Declines only last until the next refresh, after which declined targets may be
                // generated again.
                _state.Declined.Clear();
                _state.LastRefreshDay = day;
                changed = true;
            }
            // Asks for wanted plus the number of targets already busy, because generated
            // duplicates of busy targets are skipped. For example, with room for 5 and 3 present:
            // wanted is 2, 5 are requested, and the first 2 with new targets are added.
            int wanted = PackConfig.GroupContractsOnBoard.Value - _state.Group.Count;
            if (wanted > 0)
            {
                var busy = new HashSet<string>(_state.Group.Select(c => c.Contract.TargetId));
                foreach (var contract in Generator().GenerateSet(ContractScope.Group, wanted + busy.Count))
                {
                    // Stops as soon as the board is full, even if generated contracts remain.
                    if (_state.Group.Count >= PackConfig.GroupContractsOnBoard.Value) break;
                    if (!busy.Add(contract.TargetId)) continue;          // one target on the board at a time
                    _state.Group.Add(Wrap(contract, 0L, day));
                    changed = true;
                }
            }

            if (PackConfig.WeeklyEnabled.Value)
            {
                // An implausibly large start day restarts the week from today.
                if (_state.WeeklyStartDay > 1000000000L)
                {
                    _state.WeeklyStartDay = day;
                    changed = true;
                }
                else if (_state.WeeklyStartDay > day)
                {
                    Plugin.Log.LogInfo($"Contract board: weekly contract started on day {_state.WeeklyStartDay}, but today is day {day} (world restored?): its week starts today");
                    _state.WeeklyStartDay = day;
                    changed = true;
                }
                // For example, a 7-day week started on day 20 rolls over on day 27. The new weekly
                // replaces the old one whether or not the old one was finished.
                if (day - _state.WeeklyStartDay >= PackConfig.WeeklyLengthDays.Value)
                {
                    var contract = Generator().GenerateWeekly();
                    // When the generator returns nothing, there is no weekly, but the week still
                    // restarts, so the next attempt comes only after another full week.
                    _state.Weekly = contract == null ? null : Wrap(contract, 0L, day);
                    _state.WeeklyStartDay = day;
                    if (_state.Weekly != null)
                        ContractNotices.Send(NoticeKind.NewWeekly, null, _state.Weekly, Loc.Both("Загляните на доску контрактов", "Have a look at the contract board"));
                    changed = true;
                }
            }
            else if (_state.Weekly != null) { _state.Weekly = null; changed = true; }

            // Request contracts whose storage table is gone are dropped.
            changed |= DropOrphanRequests();
            // Fills request slots after orphans are dropped, so the freed slots are used in the
            // same tick.
            changed |= FillRequestSlots();
            changed |= ExpireStaleChains(day);
            changed |= ExpirePending();
            // Runs whether or not anything else changed. A Hello replayed here sets _dirty but
            // does not schedule a broadcast.
            RetryHellos();
            if (changed) Changed();
        }

        private bool ExpirePending()
        {
            // Cutoff in the units of BoardState.NowSeconds: 30 days × 86,400 seconds = 2,592,000
            // seconds before now.
            long oldest = BoardState.NowSeconds - PendingKeepDays * 24L * 3600;     // a month unclaimed
            var dropped = _state.Pending.Where(r => r.Created < oldest).ToList();
            if (dropped.Count == 0) return false;
            // Removes exactly the rewards that were collected above, which are the same ones the
            // log lines below report.
            _state.Pending.RemoveAll(dropped.Contains);
            foreach (var r in dropped)
                Plugin.Log.LogInfo($"Contract board: unclaimed for {PendingKeepDays} days, dropped reward {r.Id} of {_state.NameOf(r.PlayerId)} ({r.PlayerId}): {Loc.En(r.Title)}, {r.Coins} coins, {r.Items.Count} items");
            return true;
        }

        /// <summary>
        /// A chain step carried over from an older catalog expires after StaleChainDays days;
        /// the chain can then be started again from that step.
        /// </summary>
        private bool ExpireStaleChains(int day)
        {
            bool changed = false;
            foreach (var player in _state.Players)
            {
                var chain = player.ChainContract;
                if (chain == null || chain.Contract.ModifierId != StaleChain) continue;
                // On the first tick only the start day is set. For example, a step stamped on day
                // 40 expires on day 43 when StaleChainDays is 3.
                if (chain.CreatedDay == StaleUnset) { chain.CreatedDay = day; changed = true; continue; }
                if (day - chain.CreatedDay < StaleChainDays) continue;
                // Stores the step the chain stopped at as its resume mark, replacing any older
                // mark, so that StartChain later resumes from that step.
                player.CompletedChains.RemoveAll(s => s.StartsWith(player.ChainId + ResumeMark));
                player.CompletedChains.Add(player.ChainId + ResumeMark + chain.Contract.ChainStep);
                ContractNotices.Send(NoticeKind.Failed, new[] { player.PlayerId }, chain,
                    Loc.Both("Старая цепочка истекла — начните её заново с этого шага", "The old chain has expired — start it again from this step"));
                player.ChainContract = null;
                player.ChainId = "";
                changed = true;
            }
            return changed;
        }

        private float _nextOrphanCheck;

        /// <summary>
        /// Runs at most once every 600 seconds and only while there are request contracts on the
        /// board. It collects the uid string of every storage table and, where set, its
        /// LC_TableKey.
        /// </summary>
        private bool DropOrphanRequests()
        {
            if (_state.Requests.Count == 0 || Time.time < _nextOrphanCheck) return false;
            _nextOrphanCheck = Time.time + 600f;
            var keys = new HashSet<string>();
            var all = new List<ZDO>();
            int index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("LC_StorageTable", all, ref index)) { }
            foreach (var zdo in all)
            {
                keys.Add(zdo.m_uid.ToString());
                var key = zdo.GetString("LC_TableKey", "");
                if (!string.IsNullOrEmpty(key)) keys.Add(key);
            }

            // A Source such as "k#x" is an orphan when "k" is in neither set. A Source with no
            // '#', or one that starts with '#', is never dropped.
            bool Orphan(ActiveContract c)
            {
                var source = c.Contract.Source ?? "";
                int hash = source.IndexOf('#');
                return hash > 0 && !keys.Contains(source.Substring(0, hash));
            }

            // The queued requests are checked as well, so a queued request cannot move into a slot
            // for a table that is gone.
            int removed = _state.Requests.RemoveAll(Orphan)
                        + _state.QueuedRequests.RemoveAll(Orphan);
            if (removed > 0) Plugin.Log.LogInfo($"Contract board: removed {removed} request contracts whose storage table is gone");
            return removed > 0;
        }

        /// <summary>
        /// Moves queued requests onto the board in order, first in first out, until the
        /// RequestContractsMax limit is reached.
        /// </summary>
        private bool FillRequestSlots()
        {
            bool changed = false;
            while (_state.QueuedRequests.Count > 0 && _state.Requests.Count < PackConfig.RequestContractsMax.Value)
            {
                _state.Requests.Add(_state.QueuedRequests[0]);
                _state.QueuedRequests.RemoveAt(0);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Only contracts with the "deadline" modifier expire. They end once game time reaches the
        /// dawn after their CreatedDay, which Wrap has set with DeadlineDay.
        /// </summary>
        private static bool Expired(ActiveContract contract) =>
            contract.Contract.ModifierId == "deadline" &&
            ZNet.instance.GetTimeSeconds() >= ContractGenerator.DawnAfter(contract.CreatedDay,
                EnvMan.instance.m_dayLengthSec);

        /// <summary>
        /// Ids come from NextId, which only ever counts up, so ids are not reused. For a deadline
        /// contract, CreatedDay holds the DeadlineDay computed from the current game time instead
        /// of the day passed in.
        /// </summary>
        private ActiveContract Wrap(Contract contract, long ownerId, int day) =>
            new ActiveContract
            {
                Id = _state.NextId++, Contract = contract, OwnerId = ownerId,
                CreatedDay = contract.ModifierId == "deadline"
                    ? ContractGenerator.DeadlineDay(ZNet.instance.GetTimeSeconds(), EnvMan.instance.m_dayLengthSec)
                    : day,
            };

        /// <summary>Targets the player already has somewhere — personal offers never copy them.</summary>
        private static HashSet<string> BusyTargets(PlayerContracts player)
        {
            // Only taken contracts and the running chain step count as busy; open offers do not.
            var busy = new HashSet<string>(player.Active.Select(c => c.Contract.TargetId));
            if (player.ChainContract != null) busy.Add(player.ChainContract.Contract.TargetId);
            return busy;
        }

        /// <returns>Whether the offer set was generated just now.</returns>
        private bool EnsureOffers(PlayerContracts player)
        {
            // Offers are generated at most once per board refresh. OffersEpoch records the
            // LastRefreshDay the set was made for, and Reroll sets it to -1 to force a new set.
            if (player.OffersEpoch == _state.LastRefreshDay) return false;
            player.Offers.Clear();
            var busy = BusyTargets(player);
            // The old offers are cleared first, so a target offered before may be offered again.
            // Busy targets are passed to the generator so that no offer repeats something the
            // player already holds.
            foreach (var contract in Generator().GenerateSet(ContractScope.Personal, PackConfig.PersonalOffers.Value, busy))
                player.Offers.Add(Wrap(contract, player.PlayerId, Day));
            player.OffersEpoch = _state.LastRefreshDay;
            return true;
        }

        // ---------------------------------------------------------------- actions

        internal static void RPC_Action(long sender, ZPackage pkg)
        {
            // While the board is off, the package is read in the same field order as in
            // HandleAction so that the hand-in text can be reached.
            if (Instance != null && Usable) { Instance.HandleAction(sender, pkg); return; }
            // The board is off. A hand-in still gets its items back; everything else is dropped.
            int kind = pkg.ReadInt(); pkg.ReadLong(); pkg.ReadString(); pkg.ReadInt(); string t = pkg.ReadString() ?? "";
            if ((BoardAction)kind == BoardAction.HandIn) HandBackAll(sender, t);
        }

        /// <summary>Hands back every declared amount; "!" is the all-or-nothing marker.</summary>
        private static void HandBackAll(long sender, string text)
        {
            text = text ?? "";
            // All-or-nothing hand-ins are not returned here. Any other hand-in has each "prefab:n"
            // part with n > 0 sent back. For example, "a:10;b:x" returns 10 of a and skips the
            // malformed part.
            if (text.StartsWith("!")) return;
            foreach (var part in text.Split(new[] { ';' }))
            {
                var bits = part.Split(new[] { ':' });
                if (bits.Length == 2 && int.TryParse(bits[1], out int n) && n > 0)
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "LC_ContractHandBack", bits[0], n);
            }
        }

        private void HandleAction(long sender, ZPackage pkg)
        {
            // Field order is kind, player id, name, contract id and text, the same order
            // RPC_Action reads while the board is off.
            var action = (BoardAction)pkg.ReadInt();
            long playerId = pkg.ReadLong();
            var name = pkg.ReadString();
            int id = pkg.ReadInt();
            var text = pkg.ReadString();
            long own = SenderPlayer(sender);
            // An action is accepted only when the sender's own character is the player it names.
            if (own == 0L || own != playerId)
            {
                Drop(sender, $"action {action} for {playerId}",
                     own == 0L ? "its character is not known yet" : $"it plays {own}");
                if (action == BoardAction.HandIn) HandBackAll(sender, text);   // items were spent to make this
                // A Hello from a character that cannot be resolved yet is kept for RetryHellos. A
                // Hello naming a different player is just dropped.
                if (action == BoardAction.Hello && own == 0L) _helloRetry[sender] = (playerId, name);
                return;
            }
            if (action == BoardAction.Hello) { Hello(sender, playerId, name); return; }
            // Every other action may create the player record.
            var player = _state.GetOrAddPlayer(playerId, name);
            bool dirty = false;
            bool broadcast = false;

            switch (action)
            {
                case BoardAction.Take:
                    // Take is refused with a notice when the player already holds the target. It
                    // does nothing when the offer id is unknown or the player already has
                    // PersonalMaxActive contracts.
                    var offer = player.Offers.FirstOrDefault(o => o.Id == id);
                    if (offer != null && BusyTargets(player).Contains(offer.Contract.TargetId))
                        ContractNotices.Send(NoticeKind.Progress, new[] { playerId }, offer, Loc.Both("У вас уже есть такой контракт", "You already have this contract"));
                    else if (offer != null && player.Active.Count < PackConfig.PersonalMaxActive.Value)
                    {
                        player.Offers.Remove(offer); player.Active.Add(offer); dirty = true;
                    }
                    break;
                case BoardAction.Abandon:
                    dirty = player.Active.RemoveAll(c => c.Id == id) > 0;
                    break;
                case BoardAction.Decline:
                    // An id that is not one of the player's own offers is taken as a vote to
                    // decline a shared group or weekly contract.
                    if (player.Offers.RemoveAll(o => o.Id == id) > 0) dirty = true;
                    else broadcast = DeclineShared(player, id);
                    break;
                case BoardAction.Reroll:
                    int day = Day;
                    // The reroll count resets on a new game day. For example, with 2 rerolls per
                    // day, a third reroll on day 12 does nothing until day 13.
                    if (player.RerollDay != day) { player.RerollDay = day; player.RerollsUsed = 0; }
                    if (player.RerollsUsed < PackConfig.PersonalRerollsPerDay.Value)
                    {
                        player.RerollsUsed++;
                        player.OffersEpoch = -1;                      // forces a new offer set
                        EnsureOffers(player);
                        dirty = true;
                    }
                    break;
                case BoardAction.StartChain:
                    // A chain can start only when chains are enabled, none is running and the id
                    // is not yet completed. A resume mark is not the bare id, so a chain with a
                    // resume mark can still be started.
                    if (PackConfig.ChainsEnabled.Value && string.IsNullOrEmpty(player.ChainId) &&
                        !player.CompletedChains.Contains(text))
                    {
                        var chain = Generator().AvailableChains().FirstOrDefault(c => c.Id == text);
                        // Zero when the player has no resume mark, so the chain starts from its
                        // first step.
                        int resumeAt = ResumeStep(player, text);
                        if (chain != null && resumeAt > 0 && resumeAt >= chain.Steps.Count)
                        {
                            // The saved resume step is past the chain's end: the chain is finished.
                            MarkChainCompleted(player, chain.Id);
                            dirty = true;
                            break;
                        }
                        // When the generator returns a step, the resume mark is removed and the
                        // chain begins at resumeAt. A null step changes nothing.
                        var first = Generator().GenerateChainStep(chain, resumeAt);
                        if (first != null)
                        {
                            // Starting the chain uses up its resume mark.
                            player.CompletedChains.RemoveAll(s => s.StartsWith(text + ResumeMark));
                            player.ChainId = chain.Id;
                            player.ChainContract = Wrap(first, player.PlayerId, Day);
                            dirty = true;
                        }
                    }
                    break;
                case BoardAction.AbandonChain:
                {
                    // Remember the step reached so the chain can be resumed from it later.
                    if (player.ChainContract != null && !string.IsNullOrEmpty(player.ChainId))
                    {
                        // Keeps one resume mark per chain. For example, abandoning chain "c" at
                        // step 2 stores "c@2".
                        player.CompletedChains.RemoveAll(s => s.StartsWith(player.ChainId + ResumeMark));
                        player.CompletedChains.Add(player.ChainId + ResumeMark + player.ChainContract.Contract.ChainStep);
                    }
                    // Computed before the fields are cleared, so the action counts as a change
                    // only if a chain was actually running.
                    dirty = player.ChainContract != null || !string.IsNullOrEmpty(player.ChainId);
                    player.ChainId = "";
                    player.ChainContract = null;
                    break;
                }
                case BoardAction.HandIn:
                    // Returns true when any progress was credited. The target may be a shared
                    // contract, so everyone gets a broadcast.
                    broadcast = HandIn(sender, player, id, text);
                    break;
                case BoardAction.Claim:
                    // A reward can be claimed only by its owner, since both the id and the player
                    // id must match. It is removed before the reply is sent, so a repeated claim
                    // finds nothing.
                    var reward = _state.Pending.FirstOrDefault(r => r.Id == id && r.PlayerId == playerId);
                    if (reward != null)
                    {
                        _state.Pending.Remove(reward);
                        dirty = true;
                        SaveSoon();
                        // Items that no longer exist are paid out as coins.
                        var gone = reward.Items.Where(i => !ContractCatalog.ItemExists(i.Prefab)).ToList();
                        if (gone.Count > 0)
                        {
                            // Always uses the first tier's rate, whatever tier the reward came
                            // from. A runestone counts as RuneMaterials units. For example, 2
                            // missing runestones at a rate of 3 become 2 × 5 × 3 = 30 coins.
                            float rate = ContractCatalog.CoinsPerMaterial(ContractCatalog.Current,
                                ContractCatalog.Current.Tiers[0]);
                            foreach (var item in gone)
                                reward.Coins += Mathf.RoundToInt(item.Amount *
                                    (item.Prefab.StartsWith("Runestone") ? RuneMaterials : 1) * rate);
                            reward.Items.RemoveAll(gone.Contains);
                        }
                        // Reply layout: title, coins, number of items, then one prefab and amount
                        // pair for each item.
                        var reply = new ZPackage();
                        reply.Write(reward.Title); reply.Write(reward.Coins); reply.Write(reward.Items.Count);
                        foreach (var item in reward.Items) { reply.Write(item.Prefab); reply.Write(item.Amount); }
                        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "LC_ContractReward", reply);
                    }
                    break;
            }
            // Shared changes are broadcast to everyone. Personal changes only mark the state dirty
            // and send a fresh state to the acting player.
            if (broadcast) Changed();
            else if (dirty) { _dirty = true; SendState(sender, playerId); }
        }

        /// <summary>
        /// Credits a deposit to a delivery contract. "a:2;b:3" declares each item separately;
        /// a leading "!" marks an all-or-nothing hand-in. Only what may be credited counts,
        /// and whatever is not credited is sent back by the host.
        /// </summary>
        private bool HandIn(long sender, PlayerContracts player, int id, string text)
        {
            // Only a "deliver" contract the player can see, whether group, request, weekly,
            // personal or chain, can take the deposit. With an unknown id, nothing is credited and
            // every part is sent back unless the hand-in is all-or-nothing.
            bool credited = false;
            text = text ?? "";
            bool allOrNothing = text.StartsWith("!");
            if (allOrNothing) text = text.Substring(1);
            var contract = ContractsFor(player).FirstOrDefault(c => c.Id == id && c.Contract.Kind == "deliver");
            foreach (var part in text.Split(new[] { ';' }))
            {
                var bits = part.Split(new[] { ':' });
                if (bits.Length != 2 || !int.TryParse(bits[1], out int amount) || amount <= 0) continue;
                var prefab = bits[0];
                int fit = 0;
                if (contract != null && !contract.IsDone && contract.Contract.Targets.Contains(prefab))
                {
                    // What is written off goes back to the player, still taken from storage: it stays remembered.
                    fit = Mathf.Min(CreditableDeposit(player.PlayerId, prefab, amount, false), contract.Contract.Amount - contract.Progress);
                    if (fit > 0)
                    {
                        var deposit = new GameEvent { Kind = GameEventKind.Deposit, PlayerId = player.PlayerId,
                            PlayerName = player.Name, Prefab = prefab, Amount = fit,
                            Night = EnvMan.IsNight() };
                        // The contract's modifier may still refuse the deposit. Then nothing is
                        // credited and the whole part is sent back.
                        if (!ModifierAllows(contract, deposit)) fit = 0;
                        else { Credit(contract, player, deposit, fit); credited = true; }
                    }
                }
                // A part for a prefab the contract does not want, or one sent to a finished
                // contract, is sent back in full.
                int back = amount - fit;
                // Whatever was not credited goes back, unless the hand-in was all-or-nothing.
                if (back > 0 && !allOrNothing)
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "LC_ContractHandBack", prefab, back);
            }
            return credited;
        }

        /// <summary>Adds credited progress and completes the contract once it is done.</summary>
        private void Credit(ActiveContract contract, PlayerContracts player, GameEvent e, int amount)
        {
            // The per-player contributions recorded here later decide each player's share in
            // PaySplit.
            contract.Progress += amount;
            contract.Contributions.TryGetValue(e.PlayerId, out int mine);
            contract.Contributions[e.PlayerId] = mine + amount;
            if (contract.IsDone)
            {
                Complete(contract, player);
                return;
            }
            ContractNotices.Send(NoticeKind.Progress, new[] { e.PlayerId }, contract, $"{contract.Progress} / {contract.Contract.Amount}");
        }

        /// <summary>
        /// Unfinished chains are recorded as chain id + ResumeMark + the step the run stopped at.
        /// </summary>
        internal static int ResumeStep(PlayerContracts player, string chainId)
        {
            // The number is read after the id and the one-character mark. A missing or unparsable
            // number gives 0, which means starting from the first step.
            var mark = player.CompletedChains.FirstOrDefault(s => s.StartsWith(chainId + ResumeMark));
            return mark != null && int.TryParse(mark.Substring(chainId.Length + 1), out int step) ? step : 0;
        }

        /// <summary>How many players must decline a shared contract: half of those online, rounded up, never below one.</summary>
        internal static int DeclineVotesNeeded(int online) => Mathf.Max(1, Mathf.CeilToInt(online / 2f));

        /// <summary>A group or weekly contract is given up once enough online players have declined it.</summary>
        private bool DeclineShared(PlayerContracts player, int id)
        {
            var shared = _state.Group.FirstOrDefault(c => c.Id == id) ??
                         (_state.Weekly != null && _state.Weekly.Id == id ? _state.Weekly : null);
            // A player voting twice returns false, and nothing changes.
            if (shared == null || !shared.Declines.Add(player.PlayerId)) return false;
            // The number needed is taken from the players online at each vote, half of them
            // rounded up with at least one. For example, with 5 online, 3 votes are needed.
            // Returning true while votes gather lets the tally be broadcast.
            if (shared.Declines.Count < DeclineVotesNeeded(ZNet.instance.GetNrOfPlayers())) return true;
            _state.Declined.Add(shared.Contract.TargetId);
            if (shared == _state.Weekly) { _state.Weekly = null; _state.WeeklyStartDay = BoardState.NoWeeklyYet; }
            else _state.Group.Remove(shared);
            ContractNotices.Send(NoticeKind.Failed, shared.Contributions.Keys, shared,
                Loc.Both("Группа отказалась — на доске появится другой", "The group declined it — another one will take its place"));
            // Ticks at once so that a replacement can be generated without waiting for the timer.
            // The declined target stays in Declined until the next refresh, so it is not generated
            // again before then.
            Tick();
            return true;
        }
        // ----------------------------------------------------------------- requests

        internal static void RPC_Request(long sender, ZPackage pkg)
        {
            if (Instance != null && Usable) Instance.HandleRequest(pkg);
        }

        /// <summary>
        /// Package layout: an open flag and a source. When opening, it continues with title,
        /// author, count and then count prefab and amount pairs. When closing, every request with
        /// that source is removed from both lists.
        /// </summary>
        private void HandleRequest(ZPackage pkg)
        {
            bool open = pkg.ReadBool();
            var source = pkg.ReadString();
            if (!open)
            {
                if (_state.Requests.RemoveAll(c => c.Contract.Source == source) +
                    _state.QueuedRequests.RemoveAll(c => c.Contract.Source == source) > 0)
                { FillRequestSlots(); Changed(); }
                return;
            }
            var title = pkg.ReadString();
            var author = pkg.ReadString();
            int count = pkg.ReadInt();
            var generator = Generator();
            for (int i = 0; i < count; i++)
            {
                var prefab = pkg.ReadString();
                int amount = pkg.ReadInt();
                var contract = Wrap(generator.FromRequest(source, title, prefab, amount), 0L, Day);
                // Requests beyond RequestContractsMax wait in the queue. FillRequestSlots brings
                // them in as slots free up.
                if (_state.Requests.Count < PackConfig.RequestContractsMax.Value) _state.Requests.Add(contract);
                else _state.QueuedRequests.Add(contract);
            }
            // The notice goes out only if at least one of this source's contracts is on the board,
            // not only in the queue.
            var first = _state.Requests.FirstOrDefault(c => c.Contract.Source == source);
            if (first != null)
                ContractNotices.Send(NoticeKind.NewRequest, null, first,
                                     Loc.Both($"От {author}: «{title}» — загляните на доску контрактов",
                                              $"From {author}: \"{title}\" — have a look at the contract board"));
            Changed();
        }

        // ------------------------------------------------------------------ events

        internal static void RPC_Event(long sender, ZPackage pkg)
        {
            // Events are ignored while the board is off, and nothing is queued for later.
            if (Instance == null || !Usable) return;
            var e = GameEvent.Read(pkg);
            if (!Instance.Verify(sender, e)) return;
            Instance.HandleEvent(e);
        }

        private void HandleEvent(GameEvent e)
        {
            // Each verified hero gets a separate boss event. Contracts that finish are collected
            // in finished and paid only after every hero has been counted, so each hero's
            // contribution is in before the reward is split.
            if (e.Kind == GameEventKind.Boss)
            {
                var finished = new Dictionary<ActiveContract, PlayerContracts>();
                var heroes = new List<(long id, string name)>();
                foreach (var hero in e.Extra)
                {
                    var bits = hero.Split(new[] { '|' });
                    if (bits.Length != 2 || !long.TryParse(bits[0], out long id)) continue;
                    Apply(new GameEvent { Kind = GameEventKind.Boss, PlayerId = id, PlayerName = bits[1], Prefab = e.Prefab, Position = e.Position }, finished);
                    heroes.Add((id, bits[1]));
                }
                // The saga server is told about every hero who was kept, whether or not any
                // contract matched.
                Tavern.SagaServer.Instance?.BossDefeated(e.Prefab, heroes);
                foreach (var kv in finished) Complete(kv.Key, kv.Value);
                // Defeated bosses are remembered permanently, and Generator stops offering boss
                // targets that include them.
                if (!string.IsNullOrEmpty(e.Prefab) && !_state.DefeatedBosses.Contains(e.Prefab))
                { _state.DefeatedBosses.Add(e.Prefab); Changed(); }
                return;
            }
            Apply(e);
        }

        /// <summary>
        /// With finished given, completions are collected rather than paid. Without it, a contract
        /// is completed as soon as it is done.
        /// </summary>
        private void Apply(GameEvent e, Dictionary<ActiveContract, PlayerContracts> finished = null)
        {
            var player = _state.GetOrAddPlayer(e.PlayerId, e.PlayerName);
            bool changed = false;
            switch (e.Kind)
            {
                case GameEventKind.Withdraw:
                    // Withdrawals only feed the deposit write-off and never count toward
                    // contracts.
                    RememberWithdrawal(e.PlayerId, e.Prefab, e.Amount);
                    return;
                case GameEventKind.Deposit:
                    // Deposits are reduced by recent withdrawals of the same prefab, and those
                    // withdrawals are used up. A deposit that is fully written off stops here.
                    e.Amount = CreditableDeposit(e.PlayerId, e.Prefab, e.Amount);
                    if (e.Amount <= 0) return;
                    break;
                case GameEventKind.Kill:
                    if (ValdeTra.BloodMoon.BloodMoonServer.Risen)
                    {
                        // During a blood moon a kill counts several times.
                        e.Amount *= Mathf.Max(1, PackConfig.BloodMoonContracts.Value);
                        Tavern.SagaServer.Instance?.NightKill(e.PlayerId, e.PlayerName);
                    }
                    break;
                case GameEventKind.Explore:
                    // Each location key counts only once per player, so visiting a second time
                    // matches nothing.
                    if (!player.VisitedLocations.Add(e.Key)) return;
                    changed = true;
                    break;
                case GameEventKind.Death:
                    // A death never adds progress. It only fails no_death contracts.
                    changed |= FailNoDeath(player);
                    if (changed) Changed();
                    return;
            }
            // ToList is needed because Complete removes contracts from the lists being enumerated.
            foreach (var contract in ContractsFor(player).ToList())
            {
                int matched = Matches(contract, e);
                if (matched == 0) continue;
                // A contract that already finished during this boss event only collects
                // contributions, so the other heroes still get their share.
                if (finished != null && finished.ContainsKey(contract))
                {
                    if (contract.Contributions.TryGetValue(e.PlayerId, out var mine) || matched > 0)
                        contract.Contributions[e.PlayerId] = mine + Mathf.Max(0, matched);
                    continue;
                }
                // Progress never drops below zero. A negative match, from an unbuild, takes a step
                // back, but it creates no contribution entry for a player who had none.
                contract.Progress = Mathf.Max(0, contract.Progress + matched);
                if (contract.Contributions.TryGetValue(e.PlayerId, out var credited) || matched > 0)
                    contract.Contributions[e.PlayerId] = Mathf.Max(0, credited + matched);
                changed = true;
                // During a boss event, payout waits until all heroes have been applied. Otherwise
                // completion happens at once, and only positive steps send a progress notice.
                if (contract.IsDone && finished != null) finished[contract] = player;   // paid once the tally is complete
                else if (contract.IsDone) Complete(contract, player);
                else if (matched > 0)
                    ContractNotices.Send(NoticeKind.Progress, new[] { e.PlayerId }, contract, $"{contract.Progress} / {contract.Contract.Amount}");
            }
            if (changed) Changed();
        }

        /// <summary>
        /// Order: group, requests, weekly, then the player's own personal contracts and chain step.
        /// This is the order in which contracts are checked and credited.
        /// </summary>
        private IEnumerable<ActiveContract> ContractsFor(PlayerContracts player)
        {
            foreach (var c in _state.Group) yield return c;
            foreach (var c in _state.Requests) yield return c;
            if (_state.Weekly != null) yield return _state.Weekly;
            foreach (var c in player.Active) yield return c;
            if (player.ChainContract != null) yield return player.ChainContract;
        }

        /// <summary>
        /// Returns the signed amount to add. Build matches on the piece names in Extra rather than
        /// Prefab, and sail ignores targets entirely.
        /// </summary>
        private int Matches(ActiveContract active, GameEvent e)
        {
            var contract = active.Contract;
            bool mine = contract.Targets.Contains(e.Prefab);
            int added = contract.Kind switch
            {
                "kill" => (e.Kind == GameEventKind.Kill || e.Kind == GameEventKind.Boss) && mine ? e.Amount : 0,
                "boss" => e.Kind == GameEventKind.Boss && mine ? 1 : 0,
                "deliver" => e.Kind == GameEventKind.Deposit && mine ? e.Amount : 0,
                // A flagged pickup counts as crafted.
                "craft" => (e.Kind == GameEventKind.Crafted || (e.Kind == GameEventKind.Pickup && e.Flag)) && mine ? e.Amount : 0,
                "harvest" => e.Kind == GameEventKind.Pickup && mine ? e.Amount : 0,
                // Where one station is enough, only a new one counts.
                "station" => e.Kind == GameEventKind.Build && mine && IsNewStation(contract, e.Prefab) ? 1 : 0,
                // Removing a target piece takes a step back when IgnoreDeconstructedPieces is on.
                "build" =>
                    e.Kind == GameEventKind.Build && e.Extra.Any(contract.Targets.Contains) ? 1 :
                    e.Kind == GameEventKind.Unbuild && e.Extra.Any(contract.Targets.Contains) && PackConfig.IgnoreDeconstructedPieces.Value ? -1 : 0,
                "tame" => e.Kind == GameEventKind.Tame && mine ? 1 : 0,
                "explore" => e.Kind == GameEventKind.Explore && mine ? 1 : 0,
                "sail" => e.Kind == GameEventKind.Sail ? e.Amount : 0,
                "fish" => e.Kind == GameEventKind.Fish && mine ? e.Amount : 0,
                _ => 0,
            };
            // The modifier only filters gains. A negative step from an unbuild always applies.
            return added > 0 && !ModifierAllows(active, e) ? 0 : added;
        }

        /// <summary>Where the step's target asks for just one station (OnlyIfMissing), a station
        /// counts only if it is the only one in the world.</summary>
        private bool IsNewStation(Contract c, string prefab)
        {
            // For example, a count of 1 means the station just built is the only one in the world,
            // so it counts. A count of 2 means it does not.
            if (!ContractCatalog.TargetsById.TryGetValue(c.TargetId, out var target) || !target.OnlyIfMissing)
                return true;
            // Removes the cached count so that the station just built is seen.
            _worldCounts.Remove(prefab);       // this tick reads fresh data, not a 5-minute-old ZDO scan
            return CountInWorld(prefab) <= 1;
        }

        /// <summary>Whether an event qualifies under the contract's modifier. Engine skill ids:
        /// Bows 8, Unarmed 11, ElementalMagic 9, BloodMagic 10, CrossBows 14.</summary>
        private bool ModifierAllows(ActiveContract active, GameEvent e)
        {
            switch (active.Contract.ModifierId)
            {
                case "night": return e.Night;
                case "starred": return e.Stars > 0;
                case "bows": return e.Skill == 8 || e.Skill == 14;
                case "magic": return e.Skill == 9 || e.Skill == 10;
                case "unarmed": return e.Skill == 11;
                case "melee": return e.Skill != 8 && e.Skill != 14 && e.Skill != 9 && e.Skill != 10;
                // Needs at least half of the online players, rounded up and never fewer than two,
                // within TogetherRadius of the event. For example, with 5 online, 3 must be near.
                case "together": return PlayersNear(e.Position) >= Mathf.Max(2, Mathf.CeilToInt(ZNet.instance.GetNrOfPlayers() / 2f));
                default: return true;
            }
        }

        private const float TogetherRadius = 60f;

        /// <summary>
        /// Peers are counted by their reference position. The host's own character is counted
        /// separately on a listen server.
        /// </summary>
        private static int PlayersNear(Vector3 position)
        {
            int near = 0;
            foreach (var peer in ZNet.instance.GetPeers())
                if (Vector3.Distance(peer.m_refPos, position) <= TogetherRadius) near++;
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null &&
                Vector3.Distance(Player.m_localPlayer.transform.position, position) <= TogetherRadius) near++;
            return near;
        }

        /// <summary>
        /// Fails every no_death personal contract and chain step of the player, plus each no_death
        /// group contract the player had contributed to. Weekly and request contracts are left
        /// alone.
        /// </summary>
        private bool FailNoDeath(PlayerContracts player)
        {
            bool changed = false;
            foreach (var contract in player.Active.Where(c => c.Contract.ModifierId == "no_death").ToList())
            {
                player.Active.Remove(contract);
                ContractNotices.Send(NoticeKind.Failed, new[] { player.PlayerId }, contract, Loc.Both("Вы погибли", "You died"));
                changed = true;
            }
            // A chain step with the no_death modifier ends the chain.
            if (player.ChainContract?.Contract.ModifierId == "no_death")
            {
                ContractNotices.Send(NoticeKind.Failed, new[] { player.PlayerId }, player.ChainContract,
                    Loc.Both("Вы погибли — цепочка прервана", "You died — the chain is broken"));
                player.ChainContract = null;
                player.ChainId = "";
                changed = true;
            }
            // Group members who contributed all lose the contract, and all of them are notified.
            foreach (var contract in _state.Group.Where(c => c.Contract.ModifierId == "no_death" && c.Contributions.ContainsKey(player.PlayerId)).ToList())
            {
                _state.Group.Remove(contract);
                ContractNotices.Send(NoticeKind.Failed, contract.Contributions.Keys, contract, Loc.Both($"Погиб {player.Name}", player.Name + " died"));
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Per player, a list of (time, prefab, remaining amount). It lives only in memory, so a
        /// restart forgets every withdrawal.
        /// </summary>
        private readonly Dictionary<long, List<(float time, string prefab, int amount)>> _withdrawals =
            new Dictionary<long, List<(float, string, int)>>();

        /// <summary>Items taken out of a chest do not count when put back soon after: withdrawals
        /// are written off against later deposits of the same prefab.</summary>
        private void RememberWithdrawal(long playerId, string prefab, int amount)
        {
            if (!_withdrawals.TryGetValue(playerId, out var list)) _withdrawals[playerId] = list = new List<(float, string, int)>();
            list.Add((Time.time, prefab, amount));
        }

        /// <summary>
        /// Entries older than DepositCooldownMinutes are dropped first. Matching withdrawals are
        /// then used up oldest first. For example, after withdrawing 5 and then 3 of a prefab, a
        /// deposit of 6 credits 0 and leaves 2 on the second entry. With writeOff false the entries
        /// are only read, not reduced.
        /// </summary>
        private int CreditableDeposit(long playerId, string prefab, int amount, bool writeOff = true)
        {
            if (!_withdrawals.TryGetValue(playerId, out var list)) return amount;
            float window = PackConfig.DepositCooldownMinutes.Value * 60f;
            list.RemoveAll(w => Time.time - w.time > window);
            for (int i = 0; i < list.Count && amount > 0; i++)
            {
                if (list[i].prefab != prefab) continue;
                int eaten = Mathf.Min(amount, list[i].amount);
                amount -= eaten;
                if (writeOff) list[i] = (list[i].time, prefab, list[i].amount - eaten);
            }
            // Removes entries that are fully used up.
            list.RemoveAll(w => w.amount <= 0);
            return amount;
        }

        private void Complete(ActiveContract active, PlayerContracts actor)
        {
            var contract = active.Contract;
            switch (contract.Scope)
            {
                case ContractScope.Personal:
                    // A personal contract is removed from its owner's active list and paid with
                    // SagaPerks-adjusted coins, its materials and a rune roll.
                    _state.GetPlayer(active.OwnerId)?.Active.Remove(active);
                    Pay(active.OwnerId, contract.Title,
                        Tavern.SagaPerks.ContractCoins(active.OwnerId, contract.Coins),
                        contract.Materials, RollRune(contract), contract.Tier);
                    CountForSaga(active.OwnerId);
                    ContractNotices.Send(NoticeKind.Completed, new[] { active.OwnerId }, active, Loc.Both("Награда ждёт у доски контрактов", "Your reward is waiting at the contract board"));
                    break;
                // A chain step pays like a personal contract, then generates step ChainStep + 1.
                // When there is no next step, the bare chain id is recorded as completed.
                case ContractScope.Chain:
                {
                    var player = _state.GetPlayer(active.OwnerId);
                    Pay(active.OwnerId, contract.Title,
                        Tavern.SagaPerks.ContractCoins(active.OwnerId, contract.Coins),
                        contract.Materials, RollRune(contract), contract.Tier);
                    CountForSaga(active.OwnerId);
                    if (player == null) break;
                    var chain = ContractCatalog.Current.Chains.FirstOrDefault(c => c.Id == contract.ChainId);
                    var next = Generator().GenerateChainStep(chain, contract.ChainStep + 1);
                    if (next != null)
                    {
                        player.ChainContract = Wrap(next, player.PlayerId, Day);
                        ContractNotices.Send(NoticeKind.ChainStep, new[] { player.PlayerId }, active, Loc.Both("Дальше: " + Loc.Ru(next.Title), "Next: " + Loc.En(next.Title)));
                    }
                    else
                    {
                        player.CompletedChains.Add(contract.ChainId);
                        player.ChainContract = null;
                        player.ChainId = "";
                        ContractNotices.Send(NoticeKind.ChainDone, new[] { player.PlayerId }, active, Loc.Both($"«{chain?.Name}» — награды ждут у доски", $"\"{chain?.NameEn ?? chain?.Name}\" — rewards are waiting at the board"));
                    }
                    break;
                }
                case ContractScope.Group:
                case ContractScope.Weekly:
                case ContractScope.Request:
                    // Shared scopes are removed from their own list and split by contribution.
                    // Finishing a request frees a slot that FillRequestSlots refills from the
                    // queue.
                    if (contract.Scope == ContractScope.Group) _state.Group.Remove(active);
                    else if (contract.Scope == ContractScope.Request) _state.Requests.Remove(active);
                    else _state.Weekly = null;
                    PaySplit(active);
                    if (contract.Scope == ContractScope.Request) FillRequestSlots();
                    break;
            }
        }

        private void CountForSaga(params long[] ids) =>
            Tavern.SagaServer.Instance?.ContractsDone(ids.Select(id => (id, _state.GetPlayer(id)?.Name ?? "?")));

        private string RollRune(Contract c)
        {
            // A runestone is given only when the contract names one, and then with a probability
            // of RunestoneChance.
            return c.Runestone != null && _random.NextDouble() < PackConfig.RunestoneChance.Value ? c.Runestone : null;
        }

        // ----------------------------------------------------------------- payouts

        private void PaySplit(ActiveContract active)
        {
            var contract = active.Contract;
            // For example, contributions of A 6, B 2 and C 0 give shares of 0.75 and 0.25, and C
            // is left out. When the total is 0 or less, nobody is paid.
            int total = active.Contributions.Values.Sum();
            if (total <= 0) return;
            var shares = active.Contributions.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => (float)kv.Value / total);
            var coins = Distribute(shares, contract.Coins);
            var materials = shares.Keys.ToDictionary(id => id, id => new List<RewardStack>());
            foreach (var stack in contract.Materials)
                foreach (var split in Distribute(shares, stack.Amount).Where(kv => kv.Value > 0))
                    materials[split.Key].Add(new RewardStack { Prefab = stack.Prefab, Amount = split.Value });
            string rune = RollRune(contract);
            // The rune goes to the largest share. When shares tie, the first in enumeration order
            // wins.
            long luckiest = shares.OrderByDescending(kv => kv.Value).First().Key;
            CountForSaga(shares.Keys.ToArray());
            foreach (var id in shares.Keys)
            {
                Pay(id, Loc.Both($"{Loc.Ru(contract.Title)} (вклад {shares[id]:P0})", $"{Loc.En(contract.Title)} (contribution {shares[id]:P0})"), Tavern.SagaPerks.ContractCoins(id, coins[id]), materials[id], id == luckiest ? rune : null, contract.Tier);
                ContractNotices.Send(NoticeKind.GroupCompleted, new[] { id }, active, Loc.Both($"Ваш вклад: {shares[id]:P0}. Награда ждёт у доски контрактов", $"Your contribution: {shares[id]:P0}. Your reward is waiting at the contract board"));
            }
        }

        /// <summary>Splits a reward among the players who dealt damage, by the damage each dealt.</summary>
        internal void PayShared(string title, int tierId, float points, string rewardRarity,
                                Dictionary<long, (string name, float damage)> damagers,
                                bool legendMultiplier = true)
        {
            var catalog = ContractCatalog.Current;
            float total = damagers.Values.Sum(d => d.damage);
            // With no catalog, or no damage dealt, nothing is paid.
            if (catalog == null || total <= 0) return;
            var tier = catalog.Tiers.FirstOrDefault(t => t.Id == tierId) ?? catalog.Tiers[0];
            var effective = points * (legendMultiplier ? PackConfig.LegendRewardMultiplier.Value : 1f);
            // Coins are never below 1. The total number of material units is at least one per
            // damager and at most three times MaxMaterials.
            int coins = Mathf.Max(1, Mathf.RoundToInt(effective * tier.CoinsPerPoint * PackConfig.CoinMultiplier.Value));
            int materialsTotal = Mathf.Clamp(Mathf.RoundToInt(effective / Mathf.Max(1f, catalog.Rewards.PointsPerMaterial)),
                damagers.Count, catalog.Rewards.MaxMaterials * 3);
            // The pool is either the tier's materials or three items named by prefix plus
            // rewardRarity, and a rarity also picks its matching runestone.
            var pool = string.IsNullOrEmpty(rewardRarity)
                ? tier.Materials
                : new List<string>
                {
                    "Dust" + rewardRarity,
                    "Essence" + rewardRarity,
                    "Reagent" + rewardRarity,
                };
            string rune = string.IsNullOrEmpty(rewardRarity)
                ? tier.Runestone
                : "Runestone" + rewardRarity;
            var shares = damagers.ToDictionary(kv => kv.Key, kv => kv.Value.damage / total);
            foreach (var entry in damagers) _state.GetOrAddPlayer(entry.Key, entry.Value.name);
            var splitCoins = Distribute(shares, coins);
            var splitMaterials = Distribute(shares, materialsTotal);
            long luckiest = shares.OrderByDescending(kv => kv.Value).First().Key;
            foreach (var id in shares.Keys)
            {
                var mine = new List<RewardStack>();
                // Each unit is drawn at random from the pool and merged into a stack of the same
                // prefab.
                for (int n = 0; n < splitMaterials[id] && pool.Count > 0; n++)
                {
                    var prefab = pool[_random.Next(pool.Count)];
                    var stack = mine.FirstOrDefault(s => s.Prefab == prefab);
                    if (stack == null) mine.Add(new RewardStack { Prefab = prefab, Amount = 1 });
                    else stack.Amount++;
                }
                // These payouts skip the daily material cap.
                Pay(id, Loc.Both($"{Loc.Ru(title)} (доля {shares[id]:P0})", $"{Loc.En(title)} (share {shares[id]:P0})"), splitCoins[id], mine,
                    id == luckiest ? rune : null, tier.Id, ignoreDailyCap: true);
            }
            Changed();
        }

        /// <summary>Splits a whole number by fractional shares without losing a unit to rounding.</summary>
        private static Dictionary<long, int> Distribute(Dictionary<long, float> shares, int amount)
        {
            // For example, shares of 0.5, 0.3 and 0.2 of 7 give exact values 3.5, 2.1 and 1.4. The
            // floors 3, 2 and 1 sum to 6, and the one unit left goes to the largest remainder,
            // giving 4, 2 and 1.
            var exact = shares.ToDictionary(kv => kv.Key, kv => kv.Value * amount);
            var whole = exact.ToDictionary(kv => kv.Key, kv => (int)Math.Floor(kv.Value));
            int left = amount - whole.Values.Sum();
            foreach (var kv in exact.OrderByDescending(x => x.Value - Math.Floor(x.Value)).Take(left)) whole[kv.Key]++;
            return whole;
        }

        private void Pay(long playerId, string title, int coins, List<RewardStack> materials, string rune, int tierId, bool ignoreDailyCap = false)
        {
            // Without a player record, nothing is paid.
            var player = _state.GetPlayer(playerId);
            if (player == null) return;
            // The daily material count resets on the UTC calendar date, not on the game day.
            string day = DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (player.MaterialsDate != day) { player.MaterialsDate = day; player.MaterialsToday = 0; }
            var tier = ContractCatalog.Current.Tiers.FirstOrDefault(t => t.Id == tierId);
            float rate = ContractCatalog.CoinsPerMaterial(ContractCatalog.Current, tier);
            var paidMaterials = new List<RewardStack>();
            foreach (var stack in materials)
            {
                // Items that do not exist become coins at the tier rate. Units over the daily cap
                // are also turned into coins instead of being paid as materials.
                if (!ContractCatalog.ItemExists(stack.Prefab)) { coins += Mathf.RoundToInt(stack.Amount * rate); continue; }
                int allowed = Mathf.Min(ignoreDailyCap ? int.MaxValue : Mathf.Max(0, PackConfig.DailyMaterialCapPerPlayer.Value - player.MaterialsToday), stack.Amount);
                if (allowed > 0) { paidMaterials.Add(new RewardStack { Prefab = stack.Prefab, Amount = allowed }); if (!ignoreDailyCap) player.MaterialsToday += allowed; }
                coins += Mathf.RoundToInt((stack.Amount - allowed) * rate);
            }
            // A runestone that does not exist is worth RuneMaterials units in coins.
            if (rune != null && ContractCatalog.ItemExists(rune)) paidMaterials.Add(new RewardStack { Prefab = rune, Amount = 1 });
            else if (rune != null) coins += Mathf.RoundToInt(RuneMaterials * rate);
            // No reward is recorded when it would carry no coins and no items.
            if (coins <= 0 && paidMaterials.Count == 0) return;
            // The reward waits in Pending until a Claim action, or until ExpirePending removes it
            // after PendingKeepDays.
            _state.Pending.Add(new PendingReward { Id = _state.NextId++, PlayerId = playerId, Title = title, Coins = coins, Items = paidMaterials, Created = BoardState.NowSeconds });
            SaveSoon();
        }
    }
}
