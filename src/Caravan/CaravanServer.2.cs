/*
 * Runs the caravan on the server as a one-second tick. With no visit, it checks every minute
 * whether enough in-game days have passed and enough players are on, then announces a visit at a
 * random storage table. An announced visit counts down to Arrive, which builds the offer and
 * spawns the merchant ZDO; a visit that is here counts down through Leaving to End. Client replies
 * gathered while announced (OnKnown) bias which goods are picked, and trades (OnTrade) draw down
 * stock and purse before the offer is rebroadcast. The single _visit field is the shared state:
 * _dirty marks unsaved changes, and Save writes it per world to the path that Start sets before
 * calling Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ValdeTra.Contracts;
using ValdeTra.Legends;
using UnityEngine;

namespace ValdeTra.Caravan;

/// <summary>
/// The server side of the caravan: it announces visits, keeps exactly one merchant per visit
/// in the world, runs the trading and saves the ongoing visit per world.
/// </summary>
internal sealed class CaravanServer : MonoBehaviour
{
    /// <summary>
    /// One visit's state. Key ties the merchant ZDO and every client message to this visit, and
    /// Seconds counts down within the current phase.
    /// </summary>
    private sealed class Visit
    {
        public string Key;
        public CaravanPhase Phase;
        public Vector3 Base;
        public Vector3 Position;
        public float Seconds;
        public CaravanOffer Offer;
        /// <summary>
        /// Number of OnKnown replies accepted; it is the denominator Weight uses to turn Unknown
        /// counts into a share.
        /// </summary>
        public int Answers;
        /// <summary>
        /// None until a merchant is spawned or found, and after Load, because DiscardId drops the
        /// saved id.
        /// </summary>
        public ZDOID Merchant = ZDOID.None;
        /// <summary>
        /// The prefabs sent to clients in this order; their replies are positional bool lists that
        /// OnKnown matches index by index.
        /// </summary>
        public List<string> Asked = new List<string>();
        /// <summary>How many clients answered that they don't know each asked prefab.</summary>
        public Dictionary<string, int> Unknown = new Dictionary<string, int>();
    }

    /// <summary>
    /// Advance takes one off Seconds per tick, so Seconds counts roughly real seconds while players
    /// are on.
    /// </summary>
    private const float TickSeconds = 1f;
    private const float BroadcastSeconds = 10f;
    private const float CheckSeconds = 60f;
    /// <summary>Nobody should get it on the first afternoon before they can afford anything.</summary>
    private const float WarmupSeconds = 600f;
    /// <summary>
    /// Countdown from announcement to arrival, unless Announce is called with quick, which uses 10.
    /// </summary>
    private const float AnnounceSeconds = 180f;
    /// <summary>The word right before the caravan packs up and goes away again.</summary>
    private const float LeavingWarning = 600f;
    /// <summary>How far it stops from the chosen base — close enough to walk to, never inside it.</summary>
    private const float StandOff = 10f;
    /// <summary>
    /// Every ZDO of this prefab is a candidate base.
    /// </summary>
    private const string StorageTablePrefab = "LC_StorageTable";

    internal static CaravanServer Instance { get; private set; }

    private readonly System.Random _random = new System.Random();
    private Visit _visit;
    /// <summary>
    /// Halved so adding the interval in NextDay cannot overflow: -1073741824 + 5 is still far below
    /// day 0, so a fresh world is due at once.
    /// </summary>
    private int _lastArrivalDay = int.MinValue / 2;
    private string _savePath;
    private bool _dirty;
    /// <summary>
    /// Makes the stray cleanup run once, on the first usable tick.
    /// </summary>
    private bool _cleaned;
    private float _nextTick;
    private float _nextBroadcast;
    private float _nextCheck;
    private float _nextSave;
    /// <summary>
    /// A full merchant scan runs at most every 300 seconds unless the merchant's ZDO is lost.
    /// </summary>
    private float _nextMerchantCheck;

    /// <summary>
    /// Load accepts versions 2 to this one and passes the version &gt;= 3 and &gt;= 4 checks to
    /// CaravanOffer.Read.
    /// </summary>
    private const int SaveVersion = 4;

    internal static void Start(ZNet znet)
    {
        // Unity destroys at the end of the frame, so the old instance's OnDestroy still saves to
        // its own path and, seeing Instance is no longer itself, leaves the new one in place.
        if (Instance != null) Destroy(Instance.gameObject);

        Instance = new GameObject("ValdeTra_CaravanServer").AddComponent<CaravanServer>();
        // Characters invalid in file names are stripped from the world name; the world UID in the
        // name keeps two worlds with the same name apart.
        var worldName = string.Concat(znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
        Instance._savePath = Path.Combine(Paths.ConfigPath, "ValdeTra", "boards",
            $"caravan_{worldName}_{znet.GetWorldUID()}.bin");
        Instance.Load();
    }

    private void OnDestroy()
    {
        Save();
        if (Instance == this) Instance = null;
    }

    private static bool Usable => PackConfig.Enabled.Value && PackConfig.CaravanEnabled.Value &&
                                  ZNet.instance != null && ZDOMan.instance != null && ZNetScene.instance != null;

    // -- the flow ---------------------------------------------------------------------------

    private void Update()
    {
        // Nothing happens while the plugin or caravan is off or the network singletons are
        // missing; timers then simply wait.
        if (!Usable || Time.time < _nextTick) return;
        _nextTick = Time.time + TickSeconds;

        if (!_cleaned)
        {
            _cleaned = true;
            // An empty string means "keep the current visit's merchants", so a visit loaded from
            // the save keeps its merchant, while with no visit every merchant is removed.
            RemoveStrayMerchants("");
        }

        if (_visit == null)
        {
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + CheckSeconds;
                // Time.time counts from game start, so the warmup runs from when the game process
                // started, not from when the world was loaded.
                if (Due && Time.time >= WarmupSeconds && ZNet.instance.GetNrOfPlayers() >= PackConfig.CaravanMinPlayers.Value)
                    Announce();
            }
        }
        else
        {
            Advance(_visit);
        }

        // Announce, arrival and the switch to Leaving set _nextBroadcast to 0, so the new state
        // goes out on this same tick.
        if (_visit != null && Time.time >= _nextBroadcast)
        {
            _nextBroadcast = Time.time + BroadcastSeconds;
            CaravanNet.BroadcastState(_visit.Key, _visit.Phase, _visit.Position, _visit.Seconds);
        }

        if (_dirty && Time.time >= _nextSave)
        {
            // Saves for ticks that only change the countdown happen at most every 30 seconds;
            // arrival and End save at once.
            _nextSave = Time.time + 30f;
            Save();
        }
    }

    /// <summary>
    /// Day 0 when there is no EnvMan, which keeps Due false until the interval itself is 0 or less.
    /// </summary>
    private static int Today => EnvMan.instance ? EnvMan.instance.GetCurrentDay() : 0;

    /// <summary>
    /// For example, arrival on day 12 with an interval of 5 makes the caravan due from day 17 on.
    /// </summary>
    private int NextDay => _lastArrivalDay + PackConfig.CaravanIntervalDays.Value;

    private bool Due => Today >= NextDay;

    /// <summary>
    /// Sends the caravan to a random storage table now; <paramref name="quick"/> makes it arrive
    /// in ten seconds. Does nothing while a visit is already going on.
    /// </summary>
    internal string Announce(bool quick = false)
    {
        if (_visit != null) return Loc.T("Караван уже здесь или в пути", "The caravan is already here or on its way");

        // Each storage table counts once, so a base with several tables is picked more often.
        var bases = AllBases();
        if (bases.Count == 0)
            return Loc.T("В мире нет ни одного стола склада — караван не знает, куда ехать",
                "There is no storage table in the world — the caravan has nowhere to go");

        var home = bases[_random.Next(bases.Count)];
        var angle = (float)(_random.NextDouble() * Math.PI * 2);
        // The stand point lies StandOff units from the table at a random angle on the horizontal
        // plane.
        var stand = home + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * StandOff;
        if (WorldGenerator.instance != null)
            stand.y = Mathf.Max(home.y, WorldGenerator.instance.GetHeight(stand.x, stand.z));

        // Asked holds distinct prefabs, since Pool can list one prefab at several tiers.
        _visit = new Visit
        {
            Key = Guid.NewGuid().ToString("N"),
            Phase = CaravanPhase.Announced,
            Base = home,
            Position = stand,
            Seconds = quick ? 10 : AnnounceSeconds,
            Asked = Pool().Select(g => g.Prefab).Distinct().ToList(),
        };
        // Replies are accepted only while the phase stays Announced, so they all come before
        // MakeOffer weighs the goods at arrival.
        CaravanNet.Ask(_visit.Key, _visit.Asked);
        _nextBroadcast = 0;
        Plugin.Log.LogInfo($"Caravan: announced, base at {home:F0}");
        return Loc.T($"Караван едет к базе у {home:F0}", $"The caravan heads for the base at {home:F0}");
    }

    internal string Leave()
    {
        if (_visit == null) return Loc.T("Каравана нет", "No caravan around");
        End(_visit);
        return Loc.T("Караван уехал", "The caravan has left");
    }

    private void Advance(Visit visit)
    {
        // A lone player still ticks it down, one second per tick.
        if (ZNet.instance.GetNrOfPlayers() > 0) visit.Seconds--;   // the clock stands still with nobody on

        switch (visit.Phase)
        {
            case CaravanPhase.Announced:
                if (visit.Seconds <= 0) { Arrive(visit); return; }
                return;
            case CaravanPhase.Here:
            case CaravanPhase.Leaving:
                var merchant = visit.Merchant != ZDOID.None ? ZDOMan.instance.GetZDO(visit.Merchant) : null;
                // The merchant is found by its stored id; a lost ZDO or the periodic check
                // triggers a full scan, which may spawn a new one.
                if (merchant == null || Time.time >= _nextMerchantCheck) merchant = EnsureOneMerchant(visit);
                if (merchant != null)
                {
                    visit.Position = merchant.GetPosition();
                }
                // With a 30-minute stay (1800 s), Leaving begins when 600 s remain, after 1200 s
                // of play; with a stay of 10 minutes or less, it begins on the first tick.
                if (visit.Phase == CaravanPhase.Here && visit.Seconds <= LeavingWarning)
                {
                    visit.Phase = CaravanPhase.Leaving;
                    _nextBroadcast = 0;
                }
                break;
            default:
                return;
        }

        // Reaching zero in either phase ends the visit; otherwise the changed countdown and
        // position are left for the periodic save.
        if (visit.Seconds <= 0) End(visit);
        else _dirty = true;
    }

    private void Arrive(Visit visit)
    {
        // The offer is built first, so its weights use every reply gathered during the
        // announcement.
        visit.Offer = MakeOffer(visit);
        visit.Phase = CaravanPhase.Here;
        visit.Seconds = PackConfig.CaravanStayMinutes.Value * 60f;
        // The interval counts from arrival, not from announcement.
        _lastArrivalDay = Today;
        SpawnMerchant(visit);
        _nextBroadcast = 0;
        CaravanNet.BroadcastOffer(visit.Key, visit.Offer);
        // Saved at once, since an announced visit has no offer and so is not written by Save.
        Save();
        Plugin.Log.LogInfo($"Caravan: arrived at {visit.Position:F0} with {visit.Offer.Goods.Count} goods, buying {visit.Offer.Wants.Count} resources");
    }

    private void End(Visit visit)
    {
        // The merchant is destroyed by id first; the scan after it also removes copies the id does
        // not reach.
        if (visit.Merchant != ZDOID.None) Destroy(ZDOMan.instance.GetZDO(visit.Merchant));
        // Null removes every merchant ZDO, whatever its key.
        RemoveStrayMerchants(null);
        CaravanNet.BroadcastState(visit.Key, CaravanPhase.Left, visit.Position, 0);
        Plugin.Log.LogInfo("Caravan: left");
        // The visit is cleared before Save, so the file then holds only the last arrival day.
        _visit = null;
        _dirty = true;
        Save();
    }

    /// <remarks>
    /// Exactly one merchant per visit: merchants of other visits and extra copies of this one
    /// are removed (a placed one is kept first); if none is left, a new one spawns.
    /// </remarks>
    private ZDO EnsureOneMerchant(Visit visit)
    {
        // Rescheduled before the scan, so even a scan that spawns a merchant counts as the
        // periodic check.
        _nextMerchantCheck = Time.time + 300f;
        var all = new List<ZDO>();
        int state = 0;
        // The iterative call returns false until it has gone through every ZDO, adding to the list
        // each round, so the loop ends with the complete list.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("LC_CaravanMerchant", all, ref state)) { }

        var own = all.Where(z => z.GetString("LC_CaravanKey") == visit.Key).ToList();
        // Merchants whose key is not this visit's key, such as those left from older visits, are
        // removed.
        foreach (var extra in all.Except(own)) Destroy(extra);

        if (own.Count == 0)
        {
            SpawnMerchant(visit);
            return visit.Merchant != ZDOID.None ? ZDOMan.instance.GetZDO(visit.Merchant) : null;
        }

        // Sorting on the bool puts a merchant with LC_CaravanPlaced set first, so a placed one is
        // kept over an unplaced copy.
        var keep = own.OrderByDescending(z => z.GetBool("LC_CaravanPlaced")).First();
        foreach (var extra in own.Where(z => z != keep)) Destroy(extra);
        if (own.Count > 1) Plugin.Log.LogInfo($"Caravan: removed {own.Count - 1} extra merchant(s)");
        visit.Merchant = keep.m_uid;
        return keep;
    }

    /// <remarks>
    /// The merchant's ZDO is built by hand from the prefab's ZNetView settings, so it exists
    /// without anyone nearby to instantiate it.
    /// </remarks>
    private void SpawnMerchant(Visit visit)
    {
        // Without the prefab or its ZNetView, no ZDO is made and Merchant keeps its old value;
        // Advance then looks for it again on the next tick.
        var prefab = ZNetScene.instance.GetPrefab("LC_CaravanMerchant");
        var netView = prefab != null ? prefab.GetComponent<ZNetView>() : null;
        if (netView == null)
        {
            Plugin.Log.LogError("Caravan: the merchant prefab is missing");
            return;
        }

        // The same stable hash names the prefab both when the ZDO is created and in SetPrefab.
        var hash = "LC_CaravanMerchant".GetStableHashCode();
        var zdo = ZDOMan.instance.CreateNewZDO(visit.Position, hash);
        zdo.Persistent = netView.m_persistent;
        zdo.Type = netView.m_type;
        zdo.Distant = netView.m_distant;
        zdo.SetPrefab(hash);
        var turn = visit.Base - visit.Position;
        turn.y = 0;
        // The merchant faces its base on the horizontal plane; closer than 0.1 units (squared
        // 0.01), it keeps the identity rotation.
        zdo.SetRotation(turn.sqrMagnitude > 0.01f ? Quaternion.LookRotation(turn) : Quaternion.identity);
        // The key is what EnsureOneMerchant and RemoveStrayMerchants match on later.
        zdo.Set("LC_CaravanKey", visit.Key);
        // where its camp is
        zdo.Set("LC_CaravanBase", visit.Base);
        // The owner is set to 0 here, whereas Destroy first takes ownership with this session's
        // id.
        zdo.SetOwner(0);
        visit.Merchant = zdo.m_uid;
        _dirty = true;
    }

    /// <summary>Removes every merchant not of visit <paramref name="except"/> (the current visit by default; null removes them all).</summary>
    private void RemoveStrayMerchants(string except = "")
    {
        // The empty-string default becomes the current visit's key, or null when there is no
        // visit, in which case every merchant goes.
        except = except == "" ? _visit?.Key : except;
        var all = new List<ZDO>();
        int state = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("LC_CaravanMerchant", all, ref state)) { }
        foreach (var stray in all.Where(z => except == null || z.GetString("LC_CaravanKey") != except))
            Destroy(stray);
    }

    // -- the trading ------------------------------------------------------------------------

    private static void Destroy(ZDO zdo)
    {
        // Ownership is taken with this session's id before DestroyZDO is called.
        if (zdo == null) return;
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
    }

    private static List<Vector3> AllBases()
    {
        var all = new List<ZDO>();
        int state = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(StorageTablePrefab, all, ref state)) { }
        return all.Select(z => z.GetPosition()).ToList();
    }

    /// <summary>The highest tier the current world has reached.</summary>
    private static int TopTier => ContractGenerator.ForCurrentWorld(new System.Random(), null).TopTier;

    /// <summary>The goods up to the world's top tier whose prefabs exist in this game.</summary>
    private static IEnumerable<CaravanGood> Pool()
    {
        // Goods above the world's top tier and goods whose prefabs don't exist are left out.
        int top = TopTier;
        return CaravanCatalog.Goods.Where(g => g.Tier <= top && CaravanCatalog.Exists(g.Prefab));
    }

    private CaravanOffer MakeOffer(Visit visit)
    {
        int top = TopTier;
        // One entry per prefab, the one with the highest tier.
        var pool = Pool().GroupBy(g => g.Prefab)
            .Select(g => g.OrderByDescending(x => x.Tier).First()).ToList();

        var offer = new CaravanOffer();
        float buy = PackConfig.CaravanBuyPriceMultiplier.Value, sell = PackConfig.CaravanSellPriceMultiplier.Value;
        // Goods are drawn without replacement, up to CaravanOffers; the loop stops early when the
        // pool runs out.
        for (int n = PackConfig.CaravanOffers.Value; n > 0 && pool.Count > 0; n--)
        {
            // Weights are recomputed after each removal, so the total always matches the remaining
            // pool.
            var weights = pool.Select(g => Weight(g, top, visit)).ToList();
            double r = _random.NextDouble() * weights.Sum();
            int pick = 0;
            // Weighted pick: with weights 3, 2, 1 and r = 4.5, it goes 4.5−3 = 1.5, then 1.5−2 =
            // −0.5, so index 1 is picked; the last entry takes any rounding leftover.
            for (; pick < pool.Count - 1; pick++)
            {
                r -= weights[pick];
                if (r <= 0) break;
            }
            var good = pool[pick];
            pool.RemoveAt(pick);
            // Missing Stock entries read as 0 and max is never below min; Stock [5] gives exactly
            // 5, and an empty Stock still leaves 1.
            int min = good.Stock.ElementAtOrDefault(0), max = Mathf.Max(min, good.Stock.ElementAtOrDefault(1));
            offer.Goods.Add(new OfferLine
            {
                Prefab = good.Prefab, Tier = good.Tier, Pack = good.Pack,
                Price = Mathf.Max(1, Mathf.RoundToInt(good.Price * buy)),
                Left = Mathf.Max(1, _random.Next(min, max + 1)),
            });
        }

        // sorted by tier, then by prefab, for the eye
        offer.Goods = offer.Goods.OrderBy(g => g.Tier).ThenBy(g => g.Prefab).ToList();
        // the caravan's own gear goes to the front of the same window
        offer.Goods.InsertRange(0, MakeGear(top));

        // The coin rate of the top tier, or 1 if there is no catalog or no matching tier.
        float coinsPerPoint = ContractCatalog.Current?.Tiers.FirstOrDefault(t => t.Id == top)?.CoinsPerPoint ?? 1f;
        // A purse of 0 or less in the config gives -1, and OnTrade deducts from the purse only
        // when it is 0 or more.
        offer.Purse = PackConfig.CaravanPurse.Value > 0
            ? Mathf.RoundToInt(PackConfig.CaravanPurse.Value * coinsPerPoint) : -1;

        // what it buys: the highest-tier want per prefab the world has reached
        foreach (var want in CaravanCatalog.Wants.Where(w => w.Tier <= top && CaravanCatalog.Exists(w.Prefab))
                     .GroupBy(w => w.Prefab).Select(g => g.OrderByDescending(x => x.Tier).First()))
            offer.Wants.Add(new OfferLine
            {
                Prefab = want.Prefab, Tier = want.Tier, Pack = want.Pack,
                Price = Mathf.Max(1, Mathf.RoundToInt(want.Price * sell)), Left = want.Limit,
            });
        // Gear lines come first, then goods by tier and prefab; Wants are in catalog order.
        return offer;
    }

    /// <summary>Base gear price per magic level, scaled by the tier's coin rate.</summary>
    private static readonly float[] GearBasePrice =
        { 150f, 300f, 600f, 1100f, 1800f, 2800f };

    /// <summary>
    /// Up to <see cref="PackConfig.CaravanGearOffers"/> distinct pieces of gear of the world's
    /// top tier, each with a magic level of half the tier (at most 3), one higher a quarter of the time.
    /// </summary>
    private List<OfferLine> MakeGear(int top)
    {
        var lines = new List<OfferLine>();
        int count = PackConfig.CaravanGearOffers.Value;
        // LegendLoot.Gear is not called at all when gear offers are set to 0 or less.
        var pool = count > 0 ? LegendLoot.Gear(top) : new List<string>();
        if (pool.Count == 0) return lines;

        float coinsPerPoint = ContractCatalog.Current?.Tiers.FirstOrDefault(t => t.Id == top)?.CoinsPerPoint ?? 1f;
        // Top tier 0 or 1 gives 0, tier 4 gives 2, tier 6 and above gives 3; with the +1 chance,
        // magic reaches at most 4, within GearBasePrice.
        int skew = Mathf.Min(3, top / 2);
        // Sorting on random keys shuffles the pool before the first count entries are taken.
        foreach (var prefab in pool.OrderBy(_ => _random.Next()).Take(count))
        {
            // For example, magic 2 at a coin rate of 1.5 and multiplier 1 costs 600 × 1.5 = 900.
            int magic = _random.NextDouble() < 0.25 ? skew + 1 : skew;
            lines.Add(new OfferLine
            {
                Prefab = prefab, Tier = top, Pack = 1, Left = 1, Magic = magic,
                Price = Mathf.Max(1, Mathf.RoundToInt(GearBasePrice[magic] * coinsPerPoint * PackConfig.CaravanGearPriceMultiplier.Value))
            });
        }
        return lines;
    }

    /// <summary>Top-tier goods weigh 3, the tier below 2, the rest 1; goods few clients know weigh up to four times more.</summary>
    private static double Weight(CaravanGood good, int top, Visit visit)
    {
        // For example, with top tier 5, a tier-4 good weighs 2; if 3 of 4 replies don't know it,
        // nobody is 0.75 and the weight is 2 × 3.25 = 6.5.
        double tiers = good.Tier == top ? 3 : good.Tier == top - 1 ? 2 : 1;
        double nobody = visit.Answers > 0 && visit.Unknown.TryGetValue(good.Prefab, out var n) ? n / (double)visit.Answers : 0;
        return tiers * (1 + 3 * nobody);
    }

    // -- client messages ----------------------------------------------------------------------

    internal void OnKnown(string key, List<bool> known)
    {
        var visit = _visit;
        // A reply must match the current visit, arrive while announced, and have one entry per
        // asked prefab, since entries are matched by position.
        if (visit == null || visit.Key != key || visit.Phase != CaravanPhase.Announced || known.Count != visit.Asked.Count) return;
        // Every accepted call counts as one more answer.
        visit.Answers++;
        for (int i = 0; i < known.Count; i++)
            if (!known[i])
            {
                visit.Unknown[visit.Asked[i]] = visit.Unknown.TryGetValue(visit.Asked[i], out var n) ? n + 1 : 1;
            }
    }

    internal void OnOpen(long peer, string key)
    {
        // The full offer goes only to the asking peer, and only once the visit has arrived and the
        // key matches.
        if (_visit?.Offer != null && _visit.Key == key) CaravanNet.SendOffer(peer, key, _visit.Offer);
    }

    /// <returns>How many packs the server allowed (0 — the client takes nothing).</returns>
    internal int OnTrade(string key, bool buy, string prefab, int packs, int pack, int price, int magic)
    {
        var visit = _visit;
        // Buy means the player takes from Goods; otherwise the player sells against Wants. Trades
        // are taken only while the caravan is Here or Leaving.
        if (visit?.Offer == null || visit.Key != key || visit.Phase != CaravanPhase.Here && visit.Phase != CaravanPhase.Leaving || packs <= 0) return 0;

        // the magic has to match, and a line with stock left goes first
        var line = (buy ? visit.Offer.Goods : visit.Offer.Wants)
                       .FirstOrDefault(l => l.Prefab == prefab && l.Magic == magic && l.Left > 0)
                   ?? (buy ? visit.Offer.Goods : visit.Offer.Wants)
                       .FirstOrDefault(l => l.Prefab == prefab && l.Magic == magic);
        // Pack and price must equal what the client sent, so a trade made from an outdated copy of
        // the offer is refused.
        if (line == null || line.Pack != pack || line.Price != price) return 0;

        // Buying is capped by stock; selling by what the offer's Affordable reports for that line.
        int allowed = Mathf.Min(packs, buy ? line.Left : visit.Offer.Affordable(line));
        if (allowed <= 0) return 0;
        // For wants, Left starts at the catalog Limit, so selling counts down the caravan's
        // remaining demand.
        line.Left -= allowed;
        if (!buy && visit.Offer.Purse >= 0) visit.Offer.Purse -= allowed * line.Price;
        _dirty = true;
        // Each accepted trade rebroadcasts the whole offer to every client.
        CaravanNet.BroadcastOffer(visit.Key, visit.Offer);
        return allowed;
    }

    // -- status ------------------------------------------------------------------------------

    internal string Status()
    {
        if (_visit == null)
        {
            // Once Due, only the warmup, the minimum players and the minute check stand between
            // now and the announcement.
            if (!Due)
                return Loc.T($"Каравана нет; следующий — на {NextDay}-й игровой день (сейчас {Today}-й)",
                    $"No caravan; the next one on in-game day {NextDay} (today is {Today})");
            return Loc.T("Каравана нет; он приедет, как только будут игроки онлайн", "No caravan; it comes as soon as players are on");
        }
        return Loc.T($"Караван: {_visit.Phase}, у {_visit.Position:F0}, осталось {_visit.Seconds / 60:0.0} мин",
            $"Caravan: {_visit.Phase}, at {_visit.Position:F0}, {_visit.Seconds / 60:0.0} min left");
    }

    // -- persistence ---------------------------------------------------------------------------

    private void Save()
    {
        // Null until Start has set the path.
        if (_savePath == null) return;
        try
        {
            var pkg = new ZPackage();
            pkg.Write(SaveVersion);
            pkg.Write(_lastArrivalDay);
            // Only an arrived visit has an offer, so an announced visit is not written and is not
            // restored by Load.
            bool open = _visit?.Offer != null;
            pkg.Write(open);
            // Fields are written in the order Load reads them, and the offer writes itself last.
            if (open)
            {
                pkg.Write(_visit.Key);
                pkg.Write((int)_visit.Phase);
                pkg.Write(_visit.Base);
                pkg.Write(_visit.Position);
                pkg.Write(_visit.Merchant);
                pkg.Write(_visit.Seconds);
                _visit.Offer.Write(pkg);
            }
            SafeFile.WriteAtomic(_savePath, pkg.GetArray());
            // Cleared only when the write succeeds, so a failed save is retried 30 seconds later.
            _dirty = false;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Caravan: could not save {_savePath}: {e.Message}");
        }
    }

    /// <remarks>The saved merchant id is read and dropped; the merchant is found again by its key.</remarks>
    private static ZDOID DiscardId(ZPackage pkg)
    {
        // The id is read only to advance past it in the package.
        pkg.ReadZDOID();
        return ZDOID.None;
    }

    private void Load()
    {
        if (!File.Exists(_savePath)) return;
        try
        {
            var pkg = new ZPackage(File.ReadAllBytes(_savePath));
            int version = pkg.ReadInt();
            // Versions outside 2 to SaveVersion are copied aside; the caravan then starts with no
            // visit and the default last arrival day.
            if (version < 2 || version > SaveVersion)
            {
                SafeFile.Quarantine(_savePath, "Caravan", $"unknown save version {version}");
                return;
            }
            _lastArrivalDay = pkg.ReadInt();
            // Fields are read in the order Save wrote them; the version flags tell
            // CaravanOffer.Read which later fields to expect.
            if (pkg.ReadBool())
                _visit = new Visit
                {
                    Key = pkg.ReadString(), Phase = (CaravanPhase)pkg.ReadInt(),
                    Base = pkg.ReadVector3(), Position = pkg.ReadVector3(),
                    Merchant = DiscardId(pkg), Seconds = pkg.ReadSingle(), Offer = CaravanOffer.Read(pkg, version >= 3, version >= 4),
                };
            if (_visit != null) Plugin.Log.LogInfo($"Caravan: the visit goes on, {_visit.Seconds / 60:0} min left");
        }
        catch (Exception e)
        {
            // The unreadable file is only copied aside and stays in place, to be overwritten by
            // the next save.
            SafeFile.Quarantine(_savePath, "Caravan", e.Message);
            _visit = null;
        }
    }
}
