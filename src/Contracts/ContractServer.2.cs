using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeTra.BloodMoon;
using UnityEngine;
using static ValdeTra.Contracts.ContractNotices;
using static ValdeTra.PackConfig;

namespace ValdeTra.Contracts
{
    /// <summary>
    /// Board state lives on the server: one copy per world, written to disk, so everyone logged
    /// in sees the same contracts no matter who opens the board. Players only ever see a snapshot
    /// and send small actions.
    /// </summary>
    internal sealed class ContractServer : MonoBehaviour
    {
        internal static ContractServer Instance { get; private set; }

        private BoardState _state = new BoardState();
        private string _savePath;
        private readonly System.Random _random = new System.Random();
        private bool _dirty;
        private float _nextTick;
        private float _broadcastAt = -1f;
        private float _nextOrphanCheck;

        private const float TickSeconds = 5f;
        private const float BroadcastDelay = 1.5f;
        private const float SaveSeconds = 30f;
        private float _nextSave;
        private const float TogetherRadius = 60f;

        // How many of a prefab are alive in the world, with the time they were counted.
        private readonly Dictionary<string, (float time, int count)> _worldCounts =
            new Dictionary<string, (float, int)>();

        // A chain step left over from an older catalog expires after a few days.
        internal const string StaleChain = "stale_chain";
        internal const int StaleChainDays = 3;
        private const int StaleUnset = int.MinValue;
        internal const string ResumeMark = "@";

        internal static void Start(ZNet znet)
        {
            if (Instance != null) Destroy(Instance.gameObject);
            Instance = new GameObject("ValdeTra_ContractServer").AddComponent<ContractServer>();
            Instance.Load(znet);
        }

        private void Load(ZNet znet)
        {
            string worldName = string.Concat(znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            _savePath = Path.Combine(BepInEx.Paths.ConfigPath, "ValdeTra", "boards",
                worldName + "_" + znet.GetWorldUID() + ".bin");
            if (File.Exists(_savePath))
            {
                try { _state = BoardState.Deserialize(File.ReadAllBytes(_savePath), true); }
                catch (Exception e)
                {
                    _state = new BoardState();
                    string copy = _savePath + ".bad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    try { File.Copy(_savePath, copy, true); }
                    catch (Exception copyError) { copy = "(not copied: " + copyError.Message + ")"; }
                    Plugin.Log.LogError("Contract board: could not read " + _savePath + ": " + e.Message +
                                        ". Starting with an empty board; the file was kept as " + copy);
                }
            }
            else if (ContractCatalog.Current != null) _state.CatalogVersion = ContractCatalog.Current.Version;
            PurgeRemovedTargets();
            CompleteOverrunChains();
            Plugin.Log.LogInfo("Contract board: world " + worldName + ", " + _state.Group.Count +
                               " group contracts, " + _state.Players.Count + " players");
        }

        /// <summary>
        /// A catalog update can drop (or rename) a prefab while contracts for it are still on
        /// boards or loaded from an older saved board. They would be unobtainable; take them off
        /// rather than leaving dead entries forever.
        /// </summary>
        private void PurgeRemovedTargets()
        {
            if (ContractCatalog.Current == null) return;
            int version = ContractCatalog.Current.Version;
            if (_state.CatalogVersion == -1) _state.CatalogVersion = ContractCatalog.UpgradedThisLaunch ? 0 : version;
            bool upgraded = _state.CatalogVersion < version;
            if (_state.CatalogVersion != version)
            {
                _state.CatalogVersion = version;
                _dirty = true;
            }
            bool removed(ActiveContract c) =>
                // Request contracts belong to whoever posted them, not to the catalog.
                c.Contract.Scope != ContractScope.Request &&
                (!ContractCatalog.TargetsById.ContainsKey(c.Contract.TargetId) ||
                 // After a catalog upgrade untouched contracts go too; those with progress stay.
                 upgraded && c.Progress == 0);
            int purged = _state.Group.RemoveAll(removed);
            foreach (PlayerContracts player in _state.Players)
            {
                purged += player.Offers.RemoveAll(removed) + player.Active.RemoveAll(removed);
                if (player.ChainContract != null &&
                    !ContractCatalog.TargetsById.ContainsKey(player.ChainContract.Contract.TargetId))
                {
                    player.ChainContract = null;
                    player.ChainId = "";
                    purged++;
                }
                else if (upgraded && player.ChainContract != null)
                {
                    // The step in hand is marked stale, so it expires unless it is finished.
                    player.ChainContract.Contract.ModifierId = StaleChain;
                    player.ChainContract.CreatedDay = StaleUnset;
                    _dirty = true;
                }
            }
            if (_state.Weekly != null && removed(_state.Weekly))
            {
                _state.Weekly = null;
                _state.WeeklyStartDay = -1000000L;
                purged++;
            }
            if (purged > 0)
            {
                Plugin.Log.LogInfo("Contract board: removed " + purged + " contracts that are no longer in the catalog");
                _dirty = true;
            }
        }

        /// <summary>A step recorded beyond a shortened chain has nothing left to offer, so it completes.</summary>
        private void CompleteOverrunChains()
        {
            Catalog catalog = ContractCatalog.Current;
            if (catalog == null) return;
            foreach (PlayerContracts player in _state.Players)
                foreach (CatalogChain chain in catalog.Chains)
                {
                    bool recorded = player.CompletedChains.Any(s => s.StartsWith(chain.Id + ResumeMark));
                    if (recorded && ResumeStep(player, chain.Id) >= chain.Steps.Count)
                    {
                        MarkChainCompleted(player, chain.Id);
                        _dirty = true;
                    }
                }
        }

        /// <summary>A chain is done once and for good, whatever came before it in the list.</summary>
        private static void MarkChainCompleted(PlayerContracts player, string chainId)
        {
            player.CompletedChains.RemoveAll(s => s.StartsWith(chainId + ResumeMark));
            if (!player.CompletedChains.Contains(chainId)) player.CompletedChains.Add(chainId);
        }

        private void OnDestroy()
        {
            Save();
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            if (Time.time >= _nextTick)
            {
                _nextTick = Time.time + TickSeconds;
                if (Usable) Tick();
            }
            if (_broadcastAt >= 0 && Time.time >= _broadcastAt)
            {
                _broadcastAt = -1f;
                Broadcast();
            }
            if (_dirty && Time.time >= _nextSave)
            {
                _nextSave = Time.time + SaveSeconds;
                Save();
            }
        }

        private static bool Usable => Enabled.Value && ContractsEnabled.Value &&
                                      ContractCatalog.Current != null && EnvMan.instance != null &&
                                      ZoneSystem.instance != null;

        private void Changed()
        {
            _dirty = true;
            if (_broadcastAt < 0) _broadcastAt = Time.time + BroadcastDelay;
        }

        private void Save()
        {
            if (!_dirty || _savePath == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_savePath));
                string tmp = _savePath + ".tmp";
                File.WriteAllBytes(tmp, _state.Serialize(false));
                if (File.Exists(_savePath)) File.Replace(tmp, _savePath, null);
                else File.Move(tmp, _savePath);
                _dirty = false;
            }
            catch (Exception e) { Plugin.Log.LogError("Contract board: not saved: " + e.Message); }
        }

        private void Broadcast()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(_state.Serialize(true));
            // Everyone, because board data is shared.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "LC_ContractState", pkg);
        }

        private static int Day => EnvMan.instance.GetCurrentDay();

        private ContractGenerator Generator() =>
            ContractGenerator.ForCurrentWorld(_random, target =>
            {
                // Declines accumulate within a refresh period and wash off at the start of the next
                // one, so a target nobody wants stops coming back for a while at a time.
                if (_state.Declined.Contains(target.Id)) return false;
                // Beating a boss ends that boss's contracts.
                if (target.Kind == "boss" && target.Targets.Any(_state.DefeatedBosses.Contains))
                    return false;
                // Only what there is none of in the world.
                if (target.OnlyIfMissing && target.Targets.All(p => CountInWorld(p) > 0)) return false;
                return true;
            });

        /// <summary>Counts are cached for five minutes.</summary>
        private int CountInWorld(string prefab)
        {
            if (_worldCounts.TryGetValue(prefab, out var cached) && Time.time - cached.time < 300f)
                return cached.count;
            List<ZDO> found = new List<ZDO>();
            int start = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref start)) { }
            _worldCounts[prefab] = (Time.time, found.Count);
            return found.Count;
        }

        private void Tick()
        {
            int day = Day;
            bool changed = false;

            // Contracts that ran out of time go; whoever contributed is told.
            foreach (ActiveContract expired in _state.Group.Where(Expired).ToList())
            {
                _state.Group.Remove(expired);
                if (expired.Contributions.Count > 0)
                    Send(NoticeKind.Failed, expired.Contributions.Keys, expired, Loc.Both("Не успели до рассвета", "Not done before dawn"));
                changed = true;
            }
            foreach (PlayerContracts player in _state.Players)
            {
                foreach (ActiveContract active in player.Active.Where(Expired).ToList())
                {
                    player.Active.Remove(active);
                    Send(NoticeKind.Failed, new[] { player.PlayerId }, active, Loc.Both("Не успели до рассвета", "Not done before dawn"));
                    changed = true;
                }
                changed |= player.Offers.RemoveAll(Expired) > 0;
            }

            // Periodically the board is cleared of contracts nobody touched, so a persistent
            // server does not accumulate useless entries forever.
            if (_state.LastRefreshDay < 0 || day >= _state.LastRefreshDay + RefreshEveryDays.Value)
            {
                _state.Group.RemoveAll(c => c.Progress == 0);
                // Declines expire with the board.
                _state.Declined.Clear();
                _state.LastRefreshDay = day;
                changed = true;
            }

            int needed = GroupContractsOnBoard.Value - _state.Group.Count;
            if (needed > 0)
            {
                HashSet<string> alreadyOn = new HashSet<string>(_state.Group.Select(c => c.Contract.TargetId));
                foreach (Contract c in Generator().GenerateSet(ContractScope.Group, needed + alreadyOn.Count, null))
                {
                    if (_state.Group.Count >= GroupContractsOnBoard.Value) break;
                    // Different targets: two contracts on the same prefab are just double counting.
                    if (alreadyOn.Add(c.TargetId))
                    {
                        _state.Group.Add(Wrap(c, 0L, day));
                        changed = true;
                    }
                }
            }

            if (WeeklyEnabled.Value)
            {
                // An implausible start day is reset to today.
                if (_state.WeeklyStartDay > 1000000000L) { _state.WeeklyStartDay = day; changed = true; }
                if (day - _state.WeeklyStartDay >= WeeklyLengthDays.Value)
                {
                    Contract c = Generator().GenerateWeekly();
                    _state.Weekly = c != null ? Wrap(c, 0L, day) : null;
                    _state.WeeklyStartDay = day;
                    if (_state.Weekly != null)
                        Send(NoticeKind.NewWeekly, null, _state.Weekly, Loc.Both("Загляните на доску контрактов", "Have a look at the contract board"));
                    changed = true;
                }
            }
            else if (_state.Weekly != null) { _state.Weekly = null; changed = true; }

            changed |= DropOrphanRequests();
            changed |= FillRequestSlots();
            changed |= ExpireStaleChains(day);

            // Personal boards are topped up when a client opens them (see EnsureOffers) rather
            // than on the tick.
            if (changed) Changed();
        }

        /// <summary>
        /// A chain step left stale by a catalog upgrade is taken back after a few in-game days;
        /// the chain then resumes at that step, and the steps already finished stay finished.
        /// </summary>
        private bool ExpireStaleChains(int day)
        {
            bool changed = false;
            foreach (PlayerContracts player in _state.Players)
            {
                ActiveContract c = player.ChainContract;
                if (c == null || c.Contract.ModifierId != StaleChain) continue;
                // The day was not recorded yet: the count starts today.
                if (c.CreatedDay == StaleUnset) { c.CreatedDay = day; changed = true; continue; }
                if (day - c.CreatedDay < StaleChainDays) continue;
                player.CompletedChains.RemoveAll(s => s.StartsWith(player.ChainId + ResumeMark));
                player.CompletedChains.Add(player.ChainId + ResumeMark + c.Contract.ChainStep);
                Send(NoticeKind.Failed, new[] { player.PlayerId }, c,
                    Loc.Both("Старая цепочка истекла — начните её заново с этого шага",
                             "The old chain has expired — start it again from this step"));
                player.ChainContract = null;
                player.ChainId = "";
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Removes request contracts whose storage table is not in the world any more. Rate-limited,
        /// and skipped when there are none, so the cost is residual rather than per tick.
        /// </summary>
        private bool DropOrphanRequests()
        {
            if (_state.Requests.Count == 0 || Time.time < _nextOrphanCheck) return false;
            _nextOrphanCheck = Time.time + 600f;
            HashSet<string> keys = new HashSet<string>();
            List<ZDO> tables = new List<ZDO>();
            int start = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("LC_StorageTable", tables, ref start)) { }
            foreach (ZDO z in tables)
            {
                keys.Add(z.m_uid.ToString());
                string key = z.GetString("LC_TableKey", "");
                if (!string.IsNullOrEmpty(key)) keys.Add(key);
            }
            int removed = _state.Requests.RemoveAll(c => Orphan(c, keys)) +
                          _state.QueuedRequests.RemoveAll(c => Orphan(c, keys));
            if (removed > 0) Plugin.Log.LogInfo("Contract board: removed " + removed + " request contracts whose storage table is gone");
            return removed > 0;
        }

        /// <summary>A request's source starts with its table's key, up to the '#'.</summary>
        private static bool Orphan(ActiveContract c, HashSet<string> keys)
        {
            string source = c.Contract.Source ?? "";
            int hash = source.IndexOf('#');
            return hash > 0 && !keys.Contains(source.Substring(0, hash));
        }

        /// <summary>When a request is taken away, the queue behind it moves up.</summary>
        private bool FillRequestSlots()
        {
            bool changed = false;
            while (_state.QueuedRequests.Count > 0 && _state.Requests.Count < RequestContractsMax.Value)
            {
                _state.Requests.Add(_state.QueuedRequests[0]);
                _state.QueuedRequests.RemoveAt(0);
                changed = true;
            }
            return changed;
        }

        private static bool Expired(ActiveContract c) =>
            c.Contract.ModifierId == "deadline" &&
            ZNet.instance.GetTimeSeconds() >= ContractGenerator.DawnAfter(c.CreatedDay, EnvMan.instance.m_dayLengthSec);

        private ActiveContract Wrap(Contract contract, long ownerId, int day) => new ActiveContract
        {
            Id = _state.NextId++,
            Contract = contract,
            OwnerId = ownerId,
            // Deadline contracts are stamped by the day they END on, so the tick can expire them.
            CreatedDay = contract.ModifierId == "deadline"
                ? ContractGenerator.DeadlineDay(ZNet.instance.GetTimeSeconds(), EnvMan.instance.m_dayLengthSec) : day
        };

        private static HashSet<string> BusyTargets(PlayerContracts player)
        {
            HashSet<string> busy = new HashSet<string>(player.Active.Select(c => c.Contract.TargetId));
            if (player.ChainContract != null) busy.Add(player.ChainContract.Contract.TargetId);
            return busy;
        }

        /// <summary>
        /// Offers are generated on demand the first time a player opens the board after a refresh,
        /// rather than in the broadcast loop: generating for everyone every few seconds would be
        /// wasteful on a server with many players who never look at the board.
        /// </summary>
        private void EnsureOffers(PlayerContracts player)
        {
            if (player.OffersEpoch == _state.LastRefreshDay) return;
            player.Offers.Clear();
            foreach (Contract c in Generator().GenerateSet(ContractScope.Personal, PersonalOffers.Value, BusyTargets(player)))
                player.Offers.Add(Wrap(c, player.PlayerId, Day));
            player.OffersEpoch = _state.LastRefreshDay;
        }

        // ----- RPCs: server side -----

        internal static void RPC_Action(long sender, ZPackage pkg)
        {
            if (Instance != null && Usable) { Instance.HandleAction(sender, pkg); return; }
            // No contract server to take it: a hand-in is given back whole rather than lost.
            // Items marked with '!' are never handed back.
            BoardAction action = (BoardAction)pkg.ReadInt();
            pkg.ReadLong(); pkg.ReadString(); pkg.ReadInt();
            string text = pkg.ReadString() ?? "";
            if (action != BoardAction.HandIn || text.StartsWith("!")) return;
            foreach (string part in text.Split(';'))
            {
                string[] bits = part.Split(':');
                if (bits.Length == 2 && int.TryParse(bits[1], out int amount) && amount > 0)
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "LC_ContractHandBack", bits[0], amount);
            }
        }

        private void HandleAction(long sender, ZPackage pkg)
        {
            BoardAction action = (BoardAction)pkg.ReadInt();
            long playerId = pkg.ReadLong();
            string name = pkg.ReadString();
            int id = pkg.ReadInt();
            string text = pkg.ReadString();
            // A peer acts only for the player whose character it plays.
            if (SenderPlayerId(sender) != playerId) return;
            PlayerContracts player = _state.GetOrAddPlayer(playerId, name);

            switch (action)
            {
                case BoardAction.Hello:
                    EnsureOffers(player);
                    break;
                case BoardAction.Take:
                    ActiveContract offer = player.Offers.FirstOrDefault(o => o.Id == id);
                    // One target one contract: a second copy would just split the same progress
                    // into two places and let the player finish the same thing twice.
                    if (offer != null && BusyTargets(player).Contains(offer.Contract.TargetId))
                        Send(NoticeKind.Progress, new[] { playerId }, offer, Loc.Both("У вас уже есть такой контракт", "You already have this contract"));
                    else if (offer != null && player.Active.Count < PersonalMaxActive.Value)
                    {
                        player.Offers.Remove(offer);
                        player.Active.Add(offer);
                    }
                    break;
                case BoardAction.Abandon:
                    player.Active.RemoveAll(c => c.Id == id);
                    break;
                case BoardAction.Decline:
                    Decline(player, id);
                    break;
                case BoardAction.Reroll:
                    int today = Day;
                    if (player.RerollDay != today) { player.RerollDay = today; player.RerollsUsed = 0; }
                    if (player.RerollsUsed < PersonalRerollsPerDay.Value)
                    {
                        player.RerollsUsed++;
                        player.OffersEpoch = -1;
                        EnsureOffers(player);
                    }
                    break;
                case BoardAction.StartChain:
                    if (ChainsEnabled.Value && string.IsNullOrEmpty(player.ChainId) && !player.CompletedChains.Contains(text))
                    {
                        CatalogChain chain = Generator().AvailableChains().FirstOrDefault(c => c.Id == text);
                        // Resuming what was broken off: no finished step is offered again.
                        int resume = ResumeStep(player, text);
                        // A chain shortened since it was left off must not remain open on a step
                        // it no longer has.
                        if (chain != null && resume > 0 && resume >= chain.Steps.Count)
                        {
                            MarkChainCompleted(player, chain.Id);
                            break;
                        }
                        Contract c = Generator().GenerateChainStep(chain, resume);
                        if (c != null)
                        {
                            player.CompletedChains.RemoveAll(s => s.StartsWith(text + ResumeMark));
                            player.ChainId = chain.Id;
                            player.ChainContract = Wrap(c, player.PlayerId, Day);
                        }
                    }
                    break;
                case BoardAction.AbandonChain:
                    // The step in hand is where the chain resumes, so nothing already done is repeated.
                    if (player.ChainContract != null && !string.IsNullOrEmpty(player.ChainId))
                    {
                        player.CompletedChains.RemoveAll(s => s.StartsWith(player.ChainId + ResumeMark));
                        player.CompletedChains.Add(player.ChainId + ResumeMark + player.ChainContract.Contract.ChainStep);
                    }
                    player.ChainId = "";
                    player.ChainContract = null;
                    break;
                case BoardAction.HandIn:
                    HandIn(sender, player, id, text);
                    break;
                case BoardAction.Claim:
                    PendingReward reward = _state.Pending.FirstOrDefault(r => r.Id == id && r.PlayerId == playerId);
                    if (reward != null)
                    {
                        _state.Pending.Remove(reward);
                        ZPackage outPackage = new ZPackage();
                        outPackage.Write(reward.Title);
                        outPackage.Write(reward.Coins);
                        outPackage.Write(reward.Items.Count);
                        foreach (RewardStack stack in reward.Items) { outPackage.Write(stack.Prefab); outPackage.Write(stack.Amount); }
                        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "LC_ContractReward", outPackage);
                    }
                    break;
            }
            Changed();
        }

        private static long SenderPlayerId(long sender)
        {
            if (sender == ZRoutedRpc.instance.m_id)
                return ZNet.instance.IsDedicated() || Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID();
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO zdo = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }

        /// <summary>A hand-in arrives as a list of prefab:amount pairs.</summary>
        private void HandIn(long sender, PlayerContracts player, int id, string text)
        {
            text = text ?? "";
            // Items marked with '!' are never handed back.
            bool toShip = text.StartsWith("!");
            if (toShip) text = text.Substring(1);
            ActiveContract delivery = ContractsFor(player).FirstOrDefault(c => c.Id == id && c.Contract.Kind == "deliver");
            foreach (string part in text.Split(';'))
            {
                string[] bits = part.Split(':');
                if (bits.Length != 2 || !int.TryParse(bits[1], out int amount) || amount <= 0) continue;
                string prefab = bits[0];
                int credited = 0;
                if (delivery != null && !delivery.IsDone && delivery.Contract.Targets.Contains(prefab))
                {
                    // What this player just withdrew does not count.
                    credited = Mathf.Min(CreditableDeposit(player.PlayerId, prefab, amount), delivery.Contract.Amount - delivery.Progress);
                    if (credited > 0)
                    {
                        GameEvent e = new GameEvent
                        {
                            Kind = GameEventKind.Deposit, PlayerId = player.PlayerId,
                            PlayerName = player.Name, Prefab = prefab, Amount = credited, Night = EnvMan.IsNight()
                        };
                        if (!ModifierAllows(delivery, e)) credited = 0;
                        else Credit(delivery, player, e, credited);
                    }
                }
                // Whatever is not credited goes back to the sender.
                if (amount - credited > 0 && !toShip)
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "LC_ContractHandBack", prefab, amount - credited);
            }
        }

        /// <summary>Credits a hand-in to a delivery contract.</summary>
        private void Credit(ActiveContract contract, PlayerContracts player, GameEvent e, int amount)
        {
            contract.Progress += amount;
            contract.Contributions.TryGetValue(e.PlayerId, out int before);
            contract.Contributions[e.PlayerId] = before + amount;
            if (contract.IsDone) { Complete(contract, player); return; }
            Send(NoticeKind.Progress, new[] { e.PlayerId }, contract,
                contract.Progress + " / " + contract.Contract.Amount);
        }

        /// <summary>
        /// The step a player resumes a chain at: after everything recorded as finished on it. A
        /// mark that cannot be read resumes at the start rather than losing the chain.
        /// </summary>
        internal static int ResumeStep(PlayerContracts player, string chainId)
        {
            string mark = player.CompletedChains.FirstOrDefault(s => s.StartsWith(chainId + ResumeMark));
            return mark != null && int.TryParse(mark.Substring(chainId.Length + 1), out int step) ? step : 0;
        }

        /// <summary>
        /// A majority of the players online clears the board, at least one so the last player can
        /// do it alone. With nobody online there is nobody to outvote, so one decline is enough.
        /// </summary>
        internal static int DeclineVotesNeeded(int online) => Mathf.Max(1, Mathf.CeilToInt(online / 2f));

        private void Decline(PlayerContracts player, int id)
        {
            if (player.Offers.RemoveAll(c => c.Id == id) > 0) return; // personal: this player only
            ActiveContract shared = _state.Group.FirstOrDefault(c => c.Id == id) ??
                                    (_state.Weekly != null && _state.Weekly.Id == id ? _state.Weekly : null);
            if (shared == null || !shared.Declines.Add(player.PlayerId)) return;

            int online = Mathf.Max(1, ZNet.instance.GetNrOfPlayers());
            if (shared.Declines.Count < DeclineVotesNeeded(online)) return;

            _state.Declined.Add(shared.Contract.TargetId);
            if (shared == _state.Weekly) { _state.Weekly = null; _state.WeeklyStartDay = -1000000L; }
            else _state.Group.Remove(shared);
            Send(NoticeKind.Failed, shared.Contributions.Keys, shared,
                Loc.Both("Группа отказалась — на доске появится другой", "The group declined it — another one will take its place"));
            Tick();
        }

        /// <summary>Cutting a storage table out takes its request down with it, even between the ten-minute checks.</summary>
        internal static void RPC_Request(long sender, ZPackage pkg)
        {
            if (Instance != null && Usable) Instance.HandleRequest(pkg);
        }

        private void HandleRequest(ZPackage pkg)
        {
            bool post = pkg.ReadBool();
            string source = pkg.ReadString();
            if (!post)
            {
                if (_state.Requests.RemoveAll(c => c.Contract.Source == source) +
                    _state.QueuedRequests.RemoveAll(c => c.Contract.Source == source) > 0)
                { FillRequestSlots(); Changed(); }
                return;
            }
            string reason = pkg.ReadString();
            string posterName = pkg.ReadString();
            ContractGenerator gen = Generator();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string prefab = pkg.ReadString();
                int have = pkg.ReadInt();
                ActiveContract c = Wrap(gen.FromRequest(source, reason, prefab, have), 0L, Day);
                if (_state.Requests.Count < RequestContractsMax.Value) _state.Requests.Add(c);
                else _state.QueuedRequests.Add(c);
            }
            ActiveContract first = _state.Requests.FirstOrDefault(c => c.Contract.Source == source);
            if (first != null) Send(NoticeKind.NewRequest, null, first,
                Loc.Both("От " + posterName + ": «" + reason + "» — загляните на доску контрактов",
                         "From " + posterName + ": \"" + reason + "\" — have a look at the contract board"));
            Changed();
        }

        internal static void RPC_Event(long sender, ZPackage pkg)
        {
            if (Instance != null && Usable) Instance.HandleEvent(GameEvent.Read(pkg));
        }

        private void HandleEvent(GameEvent e)
        {
            // A boss kill credits every party member listed in Extra as "id|name"; contracts it
            // finishes are completed only after all of them have been credited.
            if (e.Kind == GameEventKind.Boss)
            {
                Dictionary<ActiveContract, PlayerContracts> finished = new Dictionary<ActiveContract, PlayerContracts>();
                foreach (string entry in e.Extra)
                {
                    string[] bits = entry.Split('|');
                    if (bits.Length != 2 || !long.TryParse(bits[0], out long memberId)) continue;
                    Apply(new GameEvent
                    {
                        Kind = GameEventKind.Boss, PlayerId = memberId, PlayerName = bits[1],
                        Prefab = e.Prefab, Position = e.Position, Amount = e.Amount,
                        Night = e.Night, Skill = e.Skill, Stars = e.Stars
                    }, finished);
                }
                foreach (KeyValuePair<ActiveContract, PlayerContracts> pair in finished)
                    Complete(pair.Key, pair.Value);
                // The boss is remembered so its contracts stop being offered.
                if (!string.IsNullOrEmpty(e.Prefab) && !_state.DefeatedBosses.Contains(e.Prefab))
                { _state.DefeatedBosses.Add(e.Prefab); Changed(); }
                return;
            }
            Apply(e);
        }

        private void Apply(GameEvent e, Dictionary<ActiveContract, PlayerContracts> finished = null)
        {
            PlayerContracts player = _state.GetOrAddPlayer(e.PlayerId, e.PlayerName);
            bool changed = false;

            switch (e.Kind)
            {
                // A withdrawal is noted, and a deposit counts only for what this player did not
                // withdraw within the cooldown.
                case GameEventKind.Withdraw: RememberWithdrawal(e.PlayerId, e.Prefab, e.Amount); return;
                case GameEventKind.Deposit:
                    e.Amount = CreditableDeposit(e.PlayerId, e.Prefab, e.Amount);
                    if (e.Amount <= 0) return;
                    break;
                // Kills count extra while a blood moon is up.
                case GameEventKind.Kill: if (ValdeTra.BloodMoon.BloodMoonServer.Risen) e.Amount *= Mathf.Max(1, BloodMoonContracts.Value); break;
                case GameEventKind.Explore:
                    // "Visit" contracts re-send their target constantly; it only counts once.
                    if (!player.VisitedLocations.Add(e.Key)) return;
                    changed = true;
                    break;
                case GameEventKind.Boss: break;
                case GameEventKind.Death:
                    changed |= FailNoDeath(player);
                    if (changed) Changed();
                    return;
            }

            foreach (ActiveContract active in ContractsFor(player).ToList())
            {
                int delta = Matches(active, e);
                if (delta == 0) continue;
                if (finished != null && finished.ContainsKey(active))
                {
                    // Already finished by another party member: the credit only counts for the share.
                    active.Contributions.TryGetValue(e.PlayerId, out int kept2);
                    active.Contributions[e.PlayerId] = kept2 + Mathf.Max(0, delta);
                    continue;
                }
                active.Progress = Mathf.Max(0, active.Progress + delta);
                active.Contributions.TryGetValue(e.PlayerId, out int kept);
                active.Contributions[e.PlayerId] = Mathf.Max(0, kept + delta);
                changed = true;

                if (active.IsDone)
                {
                    if (finished != null) finished[active] = player;
                    else Complete(active, player);
                }
                else if (delta > 0)
                    Send(NoticeKind.Progress, new[] { e.PlayerId }, active, active.Progress + " / " + active.Contract.Amount);
            }
            if (changed) Changed();
        }

        private IEnumerable<ActiveContract> ContractsFor(PlayerContracts player)
        {
            foreach (ActiveContract c in _state.Group) yield return c;
            foreach (ActiveContract c in _state.Requests) yield return c;
            if (_state.Weekly != null) yield return _state.Weekly;
            foreach (ActiveContract c in player.Active) yield return c;
            if (player.ChainContract != null) yield return player.ChainContract;
        }

        private int Matches(ActiveContract active, GameEvent e)
        {
            Contract c = active.Contract;
            bool targeted = c.Targets.Contains(e.Prefab);
            int delta;
            switch (c.Kind)
            {
                case "kill": delta = (e.Kind == GameEventKind.Kill || e.Kind == GameEventKind.Boss) && targeted ? e.Amount : 0; break;
                case "boss": delta = e.Kind == GameEventKind.Boss && targeted ? 1 : 0; break;
                case "deliver": delta = e.Kind == GameEventKind.Deposit && targeted ? e.Amount : 0; break;
                case "craft": delta = (e.Kind == GameEventKind.Crafted || (e.Kind == GameEventKind.Pickup && e.Flag)) && targeted ? e.Amount : 0; break;
                case "harvest": delta = e.Kind == GameEventKind.Pickup && targeted ? e.Amount : 0; break;
                // Only a station that is new to the world counts.
                case "station": delta = e.Kind == GameEventKind.Build && targeted && IsNewStation(c, e.Prefab) ? 1 : 0; break;
                case "build":
                    // e.Extra lists the pieces placed or removed.
                    bool wanted = e.Extra.Any(p => c.Targets.Contains(p));
                    delta = e.Kind == GameEventKind.Build && wanted ? 1 : e.Kind == GameEventKind.Unbuild && wanted && IgnoreDeconstructedPieces.Value ? -1 : 0;
                    break;
                case "tame": delta = e.Kind == GameEventKind.Tame && targeted ? 1 : 0; break;
                case "explore": delta = e.Kind == GameEventKind.Explore && targeted ? 1 : 0; break;
                case "sail": delta = e.Kind == GameEventKind.Sail ? e.Amount : 0; break;
                case "fish": delta = e.Kind == GameEventKind.Fish && targeted ? e.Amount : 0; break;
                default: return 0;
            }
            return delta > 0 && !ModifierAllows(active, e) ? 0 : delta;
        }

        /// <summary>
        /// A station contract on an only-if-missing target counts only a station that is not
        /// already alive elsewhere in the world, so the count is taken afresh.
        /// </summary>
        private bool IsNewStation(Contract c, string prefab)
        {
            if (!ContractCatalog.TargetsById.TryGetValue(c.TargetId, out CatalogTarget target) || !target.OnlyIfMissing)
                return true;
            _worldCounts.Remove(prefab);
            return CountInWorld(prefab) <= 1;
        }

        /// <summary>Which conditions an event must meet to count for this contract.</summary>
        private bool ModifierAllows(ActiveContract active, GameEvent e) => active.Contract.ModifierId switch
        {
            "night" => e.Night,
            "starred" => e.Stars > 0,
            "bows" => e.Skill == (int)Skills.SkillType.Bows || e.Skill == (int)Skills.SkillType.Crossbows,
            "magic" => e.Skill == (int)Skills.SkillType.ElementalMagic || e.Skill == (int)Skills.SkillType.BloodMagic,
            "unarmed" => e.Skill == (int)Skills.SkillType.Unarmed,
            "melee" => e.Skill != (int)Skills.SkillType.Bows && e.Skill != (int)Skills.SkillType.Crossbows &&
                       e.Skill != (int)Skills.SkillType.ElementalMagic && e.Skill != (int)Skills.SkillType.BloodMagic,
            // At least half the players online, and no fewer than two, must be near the event.
            "together" => PlayersNear(e.Position) >= Mathf.Max(2, Mathf.CeilToInt(ZNet.instance.GetNrOfPlayers() / 2f)),
            _ => true
        };

        private static int PlayersNear(Vector3 position)
        {
            int near = 0;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (Vector3.Distance(peer.m_refPos, position) <= TogetherRadius) near++;
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null &&
                Vector3.Distance(Player.m_localPlayer.transform.position, position) <= TogetherRadius)
                near++;
            return near;
        }

        private bool FailNoDeath(PlayerContracts player)
        {
            bool changed = false;
            foreach (ActiveContract c in player.Active.Where(c => c.Contract.ModifierId == "no_death").ToList())
            {
                player.Active.Remove(c);
                Send(NoticeKind.Failed, new[] { player.PlayerId }, c, Loc.Both("Вы погибли", "You died"));
                changed = true;
            }
            if (player.ChainContract?.Contract.ModifierId == "no_death")
            {
                Send(NoticeKind.Failed, new[] { player.PlayerId }, player.ChainContract,
                     Loc.Both("Вы погибли — цепочка прервана", "You died — the chain is broken"));
                player.ChainContract = null;
                player.ChainId = "";
                changed = true;
            }
            foreach (ActiveContract c in _state.Group.Where(c => c.Contract.ModifierId == "no_death" && c.Contributions.ContainsKey(player.PlayerId)).ToList())
            {
                _state.Group.Remove(c);
                Send(NoticeKind.Failed, c.Contributions.Keys, c,
                     Loc.Both("Погиб " + player.Name, player.Name + " died"));
                changed = true;
            }
            // Personal offers are left alone: they are theirs to decline.
            return changed;
        }

        private readonly Dictionary<long, List<(float time, string prefab, int gone)>> _withdrawals =
            new Dictionary<long, List<(float time, string prefab, int gone)>>();

        private void RememberWithdrawal(long playerId, string prefab, int amount)
        {
            if (!_withdrawals.TryGetValue(playerId, out var removed)) _withdrawals[playerId] = removed = new List<(float, string, int)>();
            removed.Add((Time.time, prefab, amount));
        }

        /// <summary>
        /// How much of a deposit counts towards a contract: what this player withdrew of the same
        /// prefab within the cooldown is subtracted, so taking things out and back in earns nothing.
        /// </summary>
        private int CreditableDeposit(long playerId, string prefab, int amount)
        {
            if (!_withdrawals.TryGetValue(playerId, out var removed)) return amount;
            float window = DepositCooldownMinutes.Value * 60f;
            removed.RemoveAll(w => Time.time - w.time > window);
            for (int i = 0; i < removed.Count && amount > 0; i++)
            {
                if (removed[i].prefab != prefab) continue;
                int taken = Mathf.Min(amount, removed[i].gone);
                amount -= taken;
                removed[i] = (removed[i].time, prefab, removed[i].gone - taken);
            }
            removed.RemoveAll(w => w.gone <= 0);
            return amount;
        }

        private void Complete(ActiveContract active, PlayerContracts actor)
        {
            Contract c = active.Contract;
            switch (c.Scope)
            {
                case ContractScope.Personal:
                    PlayerContracts owner = _state.GetPlayer(active.OwnerId);
                    owner?.Active.Remove(active);
                    Pay(active.OwnerId, c.Title, c.Coins, c.Materials, RollRune(c), c.Tier, false);
                    Send(NoticeKind.Completed, new[] { active.OwnerId }, active, Loc.Both("Награда ждёт у доски контрактов", "Your reward is waiting at the contract board"));
                    break;
                case ContractScope.Chain:
                    PlayerContracts chainPlayer = _state.GetPlayer(active.OwnerId);
                    Pay(active.OwnerId, c.Title, c.Coins, c.Materials, RollRune(c), c.Tier, false);
                    if (chainPlayer != null)
                    {
                        CatalogChain chain = ContractCatalog.Current.Chains.FirstOrDefault(ch => ch.Id == c.ChainId);
                        Contract next = Generator().GenerateChainStep(chain, c.ChainStep + 1);
                        if (next != null)
                        {
                            chainPlayer.ChainContract = Wrap(next, chainPlayer.PlayerId, Day);
                            Send(NoticeKind.ChainStep, new[] { chainPlayer.PlayerId }, active, Loc.Both("Дальше: " + Loc.Ru(next.Title), "Next: " + Loc.En(next.Title)));
                        }
                        else
                        {
                            chainPlayer.CompletedChains.Add(c.ChainId);
                            chainPlayer.ChainContract = null;
                            chainPlayer.ChainId = "";
                            Send(NoticeKind.ChainComplete, new[] { chainPlayer.PlayerId }, active, Loc.Both("«" + chain?.Name + "» — награды ждут у доски", "\"" + (chain?.NameEn ?? chain?.Name) + "\" — rewards are waiting at the board"));
                        }
                    }
                    break;
                case ContractScope.Group:
                case ContractScope.Weekly:
                case ContractScope.Request:
                    if (c.Scope == ContractScope.Group) _state.Group.Remove(active);
                    else if (c.Scope == ContractScope.Request) _state.Requests.Remove(active);
                    else _state.Weekly = null;
                    PaySplit(active);
                    if (c.Scope == ContractScope.Request) FillRequestSlots();
                    break;
            }
        }

        /// <summary>
        /// Rolled once for the whole contract: a shared contract's rune goes to its biggest
        /// contributor rather than being rolled for every finisher.
        /// </summary>
        private string RollRune(Contract c)
        {
            if (c.Runestone == null || _random.NextDouble() >= RunestoneChance.Value) return null;
            return c.Runestone;
        }

        private void PaySplit(ActiveContract active)
        {
            Contract c = active.Contract;
            int total = active.Contributions.Values.Sum();
            if (total <= 0) return;
            Dictionary<long, float> shares = active.Contributions.Where(kv => kv.Value > 0)
                .ToDictionary(kv => kv.Key, kv => (float)kv.Value / total);
            Dictionary<long, int> coins = Distribute(shares, c.Coins);
            Dictionary<long, List<RewardStack>> items = shares.ToDictionary(kv => kv.Key, kv => new List<RewardStack>());
            foreach (RewardStack stack in c.Materials)
                foreach (KeyValuePair<long, int> part in Distribute(shares, stack.Amount).Where(kv => kv.Value > 0))
                    items[part.Key].Add(new RewardStack { Prefab = stack.Prefab, Amount = part.Value });
            string rune = RollRune(c);
            // The rune goes to whoever contributed most.
            long runeWinner = shares.OrderByDescending(kv => kv.Value).First().Key;
            foreach (long id in shares.Keys)
            {
                string note = Loc.Both(Loc.Ru(c.Title) + " (вклад " + shares[id].ToString("P0") + ")", Loc.En(c.Title) + " (contribution " + shares[id].ToString("P0") + ")");
                Pay(id, note, coins[id], items[id], id == runeWinner ? rune : null, c.Tier, false);
                Send(NoticeKind.GroupCompleted, new[] { id }, active, Loc.Both("Ваш вклад: " + shares[id].ToString("P0") + ". Награда ждёт у доски контрактов", "Your contribution: " + shares[id].ToString("P0") + ". Your reward is waiting at the contract board"));
            }
        }

        /// <summary>Pays out a fight shared by damage dealt, outside the daily material cap.</summary>
        internal void PayShared(string title, int tierId, float points, string rewardRarity,
            Dictionary<long, (string name, float dmg)> damagers, bool legendMultiplier = true)
        {
            Catalog catalog = ContractCatalog.Current;
            float total = damagers.Values.Sum(d => d.dmg);
            if (catalog == null || total <= 0) return;
            CatalogTier tier = catalog.Tiers.FirstOrDefault(t => t.Id == tierId) ?? catalog.Tiers[0];
            float pts = points * (legendMultiplier ? LegendRewardMultiplier.Value : 1f);
            int coins = Mathf.Max(1, Mathf.RoundToInt(pts * tier.CoinsPerPoint * CoinMultiplier.Value));
            int materialCount = Mathf.Clamp(Mathf.RoundToInt(pts / Mathf.Max(1f, catalog.Rewards.PointsPerMaterial)),
                damagers.Count, catalog.Rewards.MaxMaterials * 3);
            List<string> pool = !string.IsNullOrEmpty(rewardRarity)
                ? new List<string> { "Dust" + rewardRarity, "Essence" + rewardRarity, "Reagent" + rewardRarity }
                : tier.Materials;
            string rune = !string.IsNullOrEmpty(rewardRarity) ? "Runestone" + rewardRarity : tier.Runestone;
            Dictionary<long, float> shares = damagers.ToDictionary(kv => kv.Key, kv => kv.Value.dmg / total);
            foreach (var d in damagers) _state.GetOrAddPlayer(d.Key, d.Value.name);
            Dictionary<long, int> coinShares = Distribute(shares, coins);
            Dictionary<long, int> materialShares = Distribute(shares, materialCount);
            // The rune goes to whoever dealt the most damage.
            long runeWinner = shares.OrderByDescending(kv => kv.Value).First().Key;
            foreach (long id in shares.Keys)
            {
                List<RewardStack> list = new List<RewardStack>();
                for (int i = 0; i < materialShares[id] && pool.Count > 0; i++)
                {
                    string prefab = pool[_random.Next(pool.Count)];
                    RewardStack existing = list.FirstOrDefault(s => s.Prefab == prefab);
                    if (existing == null) list.Add(new RewardStack { Prefab = prefab, Amount = 1 });
                    else existing.Amount++;
                }
                Pay(id, Loc.Both(Loc.Ru(title) + " (доля " + shares[id].ToString("P0") + ")", Loc.En(title) + " (share " + shares[id].ToString("P0") + ")"),
                    coinShares[id], list, id == runeWinner ? rune : null, tier.Id, true);
            }
            Changed();
        }

        /// <summary>Splits by largest remainder so the parts add up to the whole.</summary>
        private static Dictionary<long, int> Distribute(Dictionary<long, float> shares, int amount)
        {
            Dictionary<long, float> exact = shares.ToDictionary(kv => kv.Key, kv => kv.Value * amount);
            Dictionary<long, int> floors = exact.ToDictionary(kv => kv.Key, kv => (int)Math.Floor(kv.Value));
            int left = amount - floors.Values.Sum();
            foreach (var who in exact.OrderByDescending(kv => kv.Value - Math.Floor(kv.Value)).Take(left))
                floors[who.Key]++;
            return floors;
        }

        private void Pay(long playerId, string title, int coins, List<RewardStack> materials, string rune, int tierId, bool ignoreDailyCap = false)
        {
            PlayerContracts player = _state.GetPlayer(playerId);
            if (player == null) return;
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (player.MaterialsDate != today) { player.MaterialsDate = today; player.MaterialsToday = 0; }

            // Materials above the daily cap are converted to their coin value rather than lost.
            CatalogTier tier = ContractCatalog.Current.Tiers.FirstOrDefault(t => t.Id == tierId);
            float coinPerMaterial = (tier?.CoinsPerPoint ?? 1f) * ContractCatalog.Current.Rewards.PointsPerMaterial;
            List<RewardStack> kept = new List<RewardStack>();
            foreach (RewardStack stack in materials)
            {
                int allowed = Mathf.Min(ignoreDailyCap ? int.MaxValue : Mathf.Max(0, DailyMaterialCapPerPlayer.Value - player.MaterialsToday), stack.Amount);
                if (allowed > 0)
                {
                    kept.Add(new RewardStack { Prefab = stack.Prefab, Amount = allowed });
                    if (!ignoreDailyCap) player.MaterialsToday += allowed;
                }
                coins += Mathf.RoundToInt((stack.Amount - allowed) * coinPerMaterial * CoinMultiplier.Value);
            }
            if (rune != null) kept.Add(new RewardStack { Prefab = rune, Amount = 1 });
            if (coins <= 0 && kept.Count == 0) return;

            _state.Pending.Add(new PendingReward
            {
                Id = _state.NextId++, PlayerId = playerId, Title = title, Coins = coins, Items = kept
            });
        }
    }
}
