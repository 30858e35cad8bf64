using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ValdeTra.Contracts;
using UnityEngine;

namespace ValdeTra.Caravan
{
    /// The caravan's life on the host.
    ///
    /// The host is the only one who knows where every base is — the storage tables
    /// are in the world, not on anyone's machine — so only the host chooses where
    /// the caravan goes and records the state. It checks once a minute whether a
    /// caravan is due, and a visit's clock runs only while somebody is online.
    ///
    /// One caravan at a time, all around.
    internal sealed class CaravanServer : MonoBehaviour
    {
        internal static CaravanServer Instance { get; private set; }

        private const float TickSeconds = 1f;
        private const float BroadcastSeconds = 10f;
        private const float CheckSeconds = 60f;
        private const float WarmupSeconds = 600f;
        private const float AnnounceSeconds = 180f;
        private const float LeavingWarning = 600f;
        private const float StandOff = 10f;
        private const string StorageTablePrefab = "LC_StorageTable";

        /// What one packet of each magic level costs, before the price multiplier.
        private static readonly float[] GearBasePrice = { 150f, 300f, 600f, 1100f, 1800f, 2800f };

        private readonly System.Random _random = new System.Random();
        private Visit _visit;
        /// <summary>
        /// Half of int.MinValue leaves room to add the interval without wrapping. A world with no
        /// saved arrival is therefore due at once.
        /// </summary>
        private int _lastArrivalDay = int.MinValue / 2;
        private string _savePath;
        private bool _dirty;
        private bool _cleaned;
        private float _nextTick, _nextBroadcast, _nextCheck, _nextSave, _nextMerchantCheck;
        private bool _missingLogged;

        /// Peers that have said they lack Epic Loot. Nobody is in the set until
        /// they say so when they come in.
        private readonly HashSet<long> _noEpicLoot = new HashSet<long>();

        /// A trade that was answered but may not have got through.
        private sealed class Result
        {
            public long Player;
            public string Id;
            public byte[] Reply;
            public float SentAt;
        }
        private readonly List<Result> _results = new List<Result>();

        private const float ResendSeconds = 15f;
        private const int MaxResults = 200;
        private float _nextResend;

        /// One visit of the caravan, from its announcement until it leaves.
        private sealed class Visit
        {
            public string Key;
            public CaravanPhase Phase;
            public Vector3 Base;
            public Vector3 Position;
            public float Seconds;
            public CaravanOffer Offer;
            public int Answers;
            public ZDOID Merchant = ZDOID.None;
            public List<string> Asked = new List<string>();
            public Dictionary<string, int> Unknown = new Dictionary<string, int>();
        }

        internal static void Start(ZNet znet)
        {
            if (Instance != null)
            {
                Destroy(Instance.gameObject);
            }
            var go = new GameObject("ValdeTra_CaravanServer");
            Instance = go.AddComponent<CaravanServer>();
            // Characters not allowed in a file name are dropped, so "My:World" becomes "MyWorld".
            // The world UID keeps worlds whose names strip alike apart.
            var safeWorld = string.Concat(znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            Instance._savePath = Path.Combine(Paths.ConfigPath, "ValdeTra", "boards",
                $"caravan_{safeWorld}_{znet.GetWorldUID()}.bin");
            Instance.Load();
        }

        private void OnDestroy()
        {
            Save();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private static bool Switched => PackConfig.Enabled.Value && PackConfig.CaravanEnabled.Value;
        private static bool WorldReady => ZNet.instance != null && ZDOMan.instance != null
            && ZNetScene.instance != null && ZRoutedRpc.instance != null;

        private void Update()
        {
            if (!WorldReady || Time.time < _nextTick)
            {
                return;
            }
            _nextTick = Time.time + TickSeconds;

            // Anything the host answered that the asker may not have heard.
            if (_results.Count > 0 && Time.time >= _nextResend)
            {
                _nextResend = Time.time + ResendSeconds;
                Resend(null);
            }

            // Switched off in the settings: a visit that is already here is sent
            // away, and nothing new is announced. The file on disk is left alone.
            if (!Switched)
            {
                if (_visit != null)
                {
                    Plugin.Log.LogInfo("Caravan: switched off in the settings, the visit ends");
                    End(_visit);
                }
                else if (_dirty && Time.time >= _nextSave)
                {
                    _nextSave = Time.time + 30f;
                    Save();
                }
                return;
            }

            if (!_cleaned)
            {
                _cleaned = true;
                // An empty key means the current visit's key. A visit loaded from disk keeps its
                // merchant and every other merchant goes; with no visit, every merchant goes.
                RemoveStrayMerchants("");
            }

            if (_visit == null)
            {
                // Not here: decide once a minute; it only comes with enough
                // players online.
                if (Time.time >= _nextCheck)
                {
                    _nextCheck = Time.time + CheckSeconds;
                    // Time.time counts from game start, so no caravan comes in the first ten
                    // minutes after the server starts.
                    if (Due && Time.time >= WarmupSeconds
                        && ZNet.instance.GetNrOfPlayers() >= PackConfig.CaravanMinPlayers.Value)
                    {
                        Announce();
                    }
                }
            }
            else
            {
                Advance(_visit);
            }

            if (_visit != null && Time.time >= _nextBroadcast)
            {
                _nextBroadcast = Time.time + BroadcastSeconds;
                CaravanNet.BroadcastState(_visit.Key, _visit.Phase, _visit.Position, _visit.Seconds);
            }

            if (_dirty && Time.time >= _nextSave)
            {
                _nextSave = Time.time + 30f;
                Save();
            }
        }

        /// <summary>
        /// Without EnvMan the day reads as 0.
        /// </summary>
        private static int Today => EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0;
        private int NextDay => _lastArrivalDay + PackConfig.CaravanIntervalDays.Value;
        private bool Due => Today >= NextDay;

        // ---------------------------------------------------------------- arrival

        /// Sends the caravan off to one of this world's bases. Returns the message
        /// that is shown where it was asked for.
        internal string Announce(bool quick = false)
        {
            if (_visit != null)
            {
                return Loc.T("Караван уже здесь или в пути", "The caravan is already here or on its way");
            }
            if (MerchantMissing())
            {
                return Loc.T("Торговца нет в игре (префаб не найден) — караван не может приехать",
                    "The merchant is missing from the game (no prefab) — the caravan cannot come");
            }
            var bases = AllBases();
            if (bases.Count == 0)
            {
                return Loc.T("В мире нет ни одного стола склада — караван не знает, куда ехать",
                    "There is no storage table in the world — the caravan has nowhere to go");
            }
            var basePosition = bases[_random.Next(bases.Count)];
            var angle = (float)(_random.NextDouble() * Math.PI * 2);
            var position = basePosition +
                new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * StandOff;
            if (WorldGenerator.instance != null)
            {
                // Never below the base: a waypoint under the water would spawn the
                // merchant in it.
                position.y = Mathf.Max(basePosition.y,
                    WorldGenerator.instance.GetHeight(position.x, position.z));
            }
            _visit = new Visit
            {
                Key = Guid.NewGuid().ToString("N"),
                Phase = CaravanPhase.Announced,
                Base = basePosition,
                Position = position,
                Seconds = quick ? 10f : AnnounceSeconds,
                Asked = Pool().Select(g => g.Prefab).Distinct().ToList()
            };
            CaravanNet.Ask(_visit.Key, _visit.Asked);
            // Zero forces a state broadcast on the next tick instead of up to ten seconds later.
            _nextBroadcast = 0f;
            Plugin.Log.LogInfo($"Caravan: announced, base at {basePosition:F0}");
            return Loc.T($"Караван едет к базе у {basePosition:F0}", $"The caravan heads for the base at {basePosition:F0}");
        }

        internal string Leave()
        {
            if (_visit == null)
            {
                return Loc.T("Каравана нет", "No caravan around");
            }
            End(_visit);
            return Loc.T("Караван уехал", "The caravan has left");
        }

        // ------------------------------------------------------------------ clock

        private void Advance(Visit visit)
        {
            // The clock counts down only while someone is online.
            if (ZNet.instance.GetNrOfPlayers() > 0)
            {
                visit.Seconds -= TickSeconds;
            }
            switch (visit.Phase)
            {
                // The guarded case has to come before the plain Announced case, or the plain one
                // would catch every Announced tick and the caravan would never arrive.
                case CaravanPhase.Announced when visit.Seconds <= 0:
                    Arrive(visit);
                    return;
                case CaravanPhase.Announced:
                    return;
                case CaravanPhase.Here:
                case CaravanPhase.Leaving:
                    break;
                default:
                    return;
            }
            if (MerchantMissing())
            {
                End(visit);
                return;
            }

            // Is the same merchant where it should be? The list of ZDOs is scanned
            // only once in a while, because it is the whole world; the clock is
            // ticked regardless.
            var merchant = visit.Merchant != ZDOID.None
                ? ZDOMan.instance.GetZDO(visit.Merchant) : null;
            // The whole-world scan runs when the merchant's ZDO is not found, or every 300 s.
            if (merchant == null || Time.time >= _nextMerchantCheck)
            {
                merchant = EnsureOneMerchant(visit);
            }
            if (merchant != null)
            {
                visit.Position = merchant.GetPosition();
            }

            // A stay of ten minutes or less turns to Leaving on the first tick after arrival.
            if (visit.Phase == CaravanPhase.Here && visit.Seconds <= LeavingWarning)
            {
                visit.Phase = CaravanPhase.Leaving;
                _nextBroadcast = 0f;
            }
            if (visit.Seconds <= 0)
            {
                End(visit);
                return;
            }
            // End saves by itself, so the dirty flag is set only while the visit goes on.
            _dirty = true;
        }

        private void Arrive(Visit visit)
        {
            // Without the merchant prefab there is nobody to trade with.
            if (MerchantMissing())
            {
                End(visit);
                return;
            }
            visit.Offer = MakeOffer(visit);
            visit.Phase = CaravanPhase.Here;
            // 30 minutes gives 1800 s, of which the last 600 are Leaving.
            visit.Seconds = PackConfig.CaravanStayMinutes.Value * 60f;
            // The interval counts from the day of arrival, not from the announcement.
            _lastArrivalDay = Today;
            SpawnMerchant(visit);
            _nextBroadcast = 0f;
            CaravanNet.BroadcastOffer(visit.Key, visit.Offer);
            Save();
            Plugin.Log.LogInfo($"Caravan: arrived at {visit.Position:F0} with {visit.Offer.Goods.Count} goods, buying {visit.Offer.Wants.Count} resources");
        }

        private void End(Visit visit)
        {
            if (visit.Merchant != ZDOID.None)
            {
                Destroy(ZDOMan.instance.GetZDO(visit.Merchant));
            }
            // _visit is still set at this point, so null is what makes this remove every merchant.
            RemoveStrayMerchants(null);
            // The state is broadcast before _visit is cleared, while its key and position are
            // still at hand.
            CaravanNet.BroadcastState(visit.Key, CaravanPhase.Left, visit.Position, 0f);
            Plugin.Log.LogInfo("Caravan: left");
            _visit = null;
            _dirty = true;
            Save();
        }

        /// Whether the merchant's prefab is absent from the game; logged once.
        private bool MerchantMissing()
        {
            var prefab = ZNetScene.instance.GetPrefab("LC_CaravanMerchant");
            if (prefab != null)
            {
                return false;
            }
            if (!_missingLogged)
            {
                _missingLogged = true;
                Plugin.Log.LogError($"Caravan: the merchant prefab is missing, no caravan can come");
            }
            return true;
        }

        private ZDO EnsureOneMerchant(Visit visit)
        {
            _nextMerchantCheck = Time.time + 300f;
            var all = new List<ZDO>();
            int cursor = 0;
            // The loop runs until the call returns true, collecting every merchant into the list
            // across calls.
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("LC_CaravanMerchant", all, ref cursor));

            // Only this visit's merchants count; any other is left over and goes.
            var own = all.Where(z => z.GetString("LC_CaravanKey", "") == visit.Key).ToList();
            foreach (var zdo in all.Except(own))
            {
                Destroy(zdo);
            }

            if (own.Count == 0)
            {
                // Gone: put one back, or the caravan has nobody to trade at for
                // its whole stay.
                SpawnMerchant(visit);
                return visit.Merchant != ZDOID.None ? ZDOMan.instance.GetZDO(visit.Merchant) : null;
            }
            // One that was marked as placed is the one to keep.
            var keep = own.OrderByDescending(z => z.GetBool("LC_CaravanPlaced", false)).First();
            foreach (var zdo in own.Where(z => z != keep))
            {
                Destroy(zdo);
            }
            if (own.Count > 1)
            {
                Plugin.Log.LogInfo($"Caravan: removed {own.Count - 1} extra merchant(s)");
            }
            visit.Merchant = keep.m_uid;
            return keep;
        }

        /// Removes a ZDO from the world. DestroyZDO does nothing unless this
        /// instance owns the ZDO, so ownership comes first.
        private static void Destroy(ZDO zdo)
        {
            if (zdo == null)
            {
                return;
            }
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        private void SpawnMerchant(Visit visit)
        {
            var prefab = ZNetScene.instance.GetPrefab("LC_CaravanMerchant");
            var view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null)
            {
                Plugin.Log.LogError("Caravan: the merchant prefab is missing");
                return;
            }

            // The ZDO is made by hand rather than by instantiating the prefab; it
            // takes the prefab's network settings.
            var hash = "LC_CaravanMerchant".GetStableHashCode();
            var zdo = ZDOMan.instance.CreateNewZDO(visit.Position, hash);
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(hash);
            var facing = visit.Base - visit.Position;
            facing.y = 0;
            // LookRotation is skipped when the merchant stands within about 0.1 units of the base
            // horizontally, where there is no direction to face.
            zdo.SetRotation(facing.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(facing)
                : Quaternion.identity);
            // The visit's key and the base it came to, which tell this visit's
            // merchant apart from any other.
            zdo.Set("LC_CaravanKey", visit.Key);
            zdo.Set("LC_CaravanBase", visit.Base);
            zdo.SetOwner(0L);
            visit.Merchant = zdo.m_uid;
            _dirty = true;
        }

        /// Removes every merchant that is not the given visit's; with null, all of them.
        private void RemoveStrayMerchants(string except = "")
        {
            // An empty key stands for the current visit's.
            except = except == "" ? _visit?.Key : except;
            var all = new List<ZDO>();
            int cursor = 0;
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("LC_CaravanMerchant", all, ref cursor));
            foreach (var zdo in all.Where(z => except == null || z.GetString("LC_CaravanKey", "") != except))
            {
                Destroy(zdo);
            }
        }

        /// Where every storage table in the world stands.
        private static List<Vector3> AllBases()
        {
            var tables = new List<ZDO>();
            int cursor = 0;
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(StorageTablePrefab, tables, ref cursor));
            return tables.Select(z => z.GetPosition()).ToList();
        }

        // ------------------------------------------------------------------ trade

        private static IEnumerable<CaravanGood> Pool()
        {
            var top = TopTier;
            return CaravanCatalog.Goods.Where(g => g.Tier <= top && CaravanCatalog.Exists(g.Prefab));
        }

        /// The highest tier this world has reached, as the contracts count it.
        private static int TopTier => ContractGenerator.ForCurrentWorld(new System.Random(), null).TopTier;

        private CaravanOffer MakeOffer(Visit visit)
        {
            var top = TopTier;
            // One line per prefab, taking its highest-tier entry. Each pick below is removed, so
            // no good appears twice.
            var goods = Pool().GroupBy(g => g.Prefab).Select(g => g.OrderByDescending(x => x.Tier).First()).ToList();
            var offer = new CaravanOffer();
            var buyAt = PackConfig.CaravanBuyPriceMultiplier.Value;

            // At most CaravanOffers lines, fewer when the pool runs out.
            for (var line = PackConfig.CaravanOffers.Value; line > 0 && goods.Count > 0; line--)
            {
                // What they are willing to carry, weighted: this world's own tier
                // above the rest, and above that what the players' answers say
                // they do not know yet.
                var weights = goods.Select(g => Weight(g, top, visit)).ToList();
                // A weighted draw. With weights 3, 2, 1 (sum 6) and a pick of 4.5, subtracting 3
                // leaves 1.5 and subtracting 2 goes below zero, so index 1 is chosen. The loop
                // stops short of the last index, so any rounding leftover falls to the last good.
                var pick = _random.NextDouble() * weights.Sum();
                var i = 0;
                for (; i < goods.Count - 1; i++)
                {
                    pick -= weights[i];
                    if (pick <= 0) break;
                }
                var good = goods[i];
                goods.RemoveAt(i);

                // Stock holds a low and a high bound, and a missing entry reads as 0. The upper
                // bound of Next is exclusive, hence the + 1. Stock {5, 10} gives 5 to 10, and
                // never less than 1.
                var stock = good.Stock.ElementAtOrDefault(0);
                var stockHigh = Mathf.Max(stock, good.Stock.ElementAtOrDefault(1));
                offer.Goods.Add(new OfferLine
                {
                    Prefab = good.Prefab,
                    Tier = good.Tier,
                    Pack = good.Pack,
                    Price = Mathf.Max(1, Mathf.RoundToInt(good.Price * buyAt)),
                    Left = Mathf.Max(1, _random.Next(stock, stockHigh + 1))
                });
            }
            // Sorted by tier, then by name.
            offer.Goods = offer.Goods.OrderBy(g => g.Tier).ThenBy(g => g.Prefab).ToList();
            // The gear goes at the head of the list.
            offer.Goods.InsertRange(0, MakeGear(top));

            // The purse is counted in the contract catalog's coins per point of
            // this world's top tier.
            var catalog = ContractCatalog.Current;
            // With no catalog or no matching tier, a point is worth one coin.
            var coinPerPoint = catalog?.Tiers.FirstOrDefault(t => t.Id == top)?.CoinsPerPoint ?? 1f;
            // A purse setting of 0 or less becomes -1, and OnTrade then never draws it down. A
            // setting of 500 at 1.2 coins per point gives 600.
            offer.Purse = PackConfig.CaravanPurse.Value > 0
                ? Mathf.RoundToInt(PackConfig.CaravanPurse.Value * coinPerPoint)
                : -1;
            var sellAt = PackConfig.CaravanSellPriceMultiplier.Value;
            foreach (var want in CaravanCatalog.Wants
                .Where(w => w.Tier <= top && CaravanCatalog.Exists(w.Prefab))
                .GroupBy(w => w.Prefab).Select(g => g.OrderByDescending(x => x.Tier).First()))
            {
                offer.Wants.Add(new OfferLine
                {
                    Prefab = want.Prefab,
                    Tier = want.Tier,
                    Pack = want.Pack,
                    Price = Mathf.Max(1, Mathf.RoundToInt(want.Price * sellAt)),
                    Left = want.Limit
                });
            }
            return offer;
        }

        /// A few random pieces of magic gear of the top tier, one of each.
        private List<OfferLine> MakeGear(int top)
        {
            var lines = new List<OfferLine>();
            var wanted = PackConfig.CaravanGearOffers.Value;
            // With no gear wanted, the gear list is not looked up at all.
            var gear = wanted > 0 ? Legends.LegendLoot.Gear(top) : new List<string>();
            if (gear.Count == 0)
            {
                return lines;
            }
            var coinPerPoint = ContractCatalog.Current?.Tiers.FirstOrDefault(t => t.Id == top)?.CoinsPerPoint ?? 1f;
            // Integer division: top 4 gives rank 2, and top 7 or more gives 3. With the 25% bump,
            // magic is at most 4, which stays inside GearBasePrice's six entries.
            var rank = Mathf.Min(3, top / 2);                 // the quality the tier allows
            foreach (var prefab in gear.OrderBy(_ => _random.Next()).Take(wanted))
            {
                // Top 4, for example, gives magic 2 or 3, so 600 or 1100 before the coin and price
                // multipliers.
                var magic = rank + (_random.NextDouble() < 0.25 ? 1 : 0);
                lines.Add(new OfferLine
                {
                    Prefab = prefab,
                    Tier = top,
                    Pack = 1,
                    Left = 1,
                    Magic = magic,
                    Price = Mathf.Max(1, Mathf.RoundToInt(
                        GearBasePrice[magic] * coinPerPoint * PackConfig.CaravanGearPriceMultiplier.Value))
                });
            }
            return lines;
        }

        private static double Weight(CaravanGood good, int top, Visit visit)
        {
            var reach = good.Tier == top ? 3.0 : good.Tier == top - 1 ? 2.0 : 1.0;
            var unknownShare = visit.Answers > 0 && visit.Unknown.TryGetValue(good.Prefab, out var n)
                ? (double)n / visit.Answers
                : 0.0;
            // A weight runs from 1 to 12. For example, a top-tier good that 2 of 4 answers did not
            // know gets 3 × (1 + 3 × 0.5) = 7.5.
            return reach * (1 + 3 * unknownShare);
        }

        internal void OnKnown(string key, List<bool> known)
        {
            var visit = _visit;
            // Answers count only while Announced, because the offer that uses them is built on
            // arrival. The length must match, since answers are matched to Asked by index.
            if (visit == null || visit.Key != key || visit.Phase != CaravanPhase.Announced
                || known.Count != visit.Asked.Count)
            {
                return;
            }
            visit.Answers++;
            for (var i = 0; i < known.Count; i++)
            {
                if (!known[i])
                {
                    visit.Unknown[visit.Asked[i]] =
                        visit.Unknown.TryGetValue(visit.Asked[i], out var n) ? n + 1 : 1;
                }
            }
        }

        internal void OnOpen(long peer, string key)
        {
            if (_visit?.Offer != null && _visit.Key == key)
            {
                CaravanNet.SendOffer(peer, key, _visit.Offer);
            }
            // Anything they never received, in case that is why they have come back.
            Resend(peer);
        }

        internal void OnHello(long peer, bool epicLoot)
        {
            // A peer who reports having Epic Loot is taken out of the set again.
            if (epicLoot) _noEpicLoot.Remove(peer); else _noEpicLoot.Add(peer);
        }

        internal int OnTrade(long peer, string key, bool buy, string prefab, int packs, int pack, int price, int magic)
        {
            var visit = _visit;
            if (visit?.Offer == null || visit.Key != key
                || visit.Phase is not (CaravanPhase.Here or CaravanPhase.Leaving) || packs <= 0)
            {
                return 0; // gone, or an old message
            }
            // Magic gear is sold only to somebody with Epic Loot.
            if (buy && magic >= 0 && _noEpicLoot.Contains(peer))
            {
                return 0;
            }
            var lines = buy ? visit.Offer.Goods : visit.Offer.Wants;
            // A line with stock left is preferred, falling back to a sold-out line. That way a
            // matching buy of a sold-out line passes the price check and ends with a run of 0.
            var line = lines.FirstOrDefault(l => l.Prefab == prefab && l.Magic == magic && l.Left > 0) ??
                       lines.FirstOrDefault(l => l.Prefab == prefab && l.Magic == magic);
            // Pack and price must equal what the client saw. A trade against older numbers is
            // refused instead of being repriced.
            if (line == null || line.Pack != pack || line.Price != price)
            {
                return 0; // they priced an offer that is no longer what is on the table
            }
            // Buying is capped by what is left on the line. Selling is capped by the offer's
            // Affordable for the line.
            var run = Mathf.Min(packs, buy ? line.Left : visit.Offer.Affordable(line));
            if (run <= 0)
            {
                return 0;
            }
            line.Left -= run;
            // Selling 3 packs at 20 takes 60 from the purse.
            if (!buy && visit.Offer.Purse >= 0)
            {
                visit.Offer.Purse -= run * line.Price;
            }
            _dirty = true;
            CaravanNet.BroadcastOffer(visit.Key, visit.Offer);
            // The number of packs actually traded; 0 means nothing happened.
            return run;
        }

        internal void KeepResult(long peer, string id, byte[] reply)
        {
            // Results are kept by player, not by peer id, so they still reach a player who
            // reconnects under a new peer id. A player of 0 means the peer has no known player.
            var player = CaravanNet.PlayerOf(peer).Item1;
            if (player == 0)
            {
                return; // no player to keep it for
            }
            _results.Add(new Result { Player = player, Id = id, Reply = reply, SentAt = Time.time });
            // New results go at the end, so the oldest are dropped once there are more than 200.
            if (_results.Count > MaxResults)
            {
                _results.RemoveRange(0, _results.Count - MaxResults);
            }
            _dirty = true;
        }

        internal void OnAck(string id)
        {
            // Every stored result with this id is removed, and the state is saved only if
            // something was.
            if (_results.RemoveAll(r => r.Id == id) > 0)
            {
                _dirty = true;
            }
        }

        /// Resends everything owed to one peer when they come back, or, to
        /// everyone online, what has waited at least ResendSeconds.
        private void Resend(long? only)
        {
            if (_results.Count == 0 || ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            var targets = new List<long>();
            if (only.HasValue)
            {
                targets.Add(only.Value);
            }
            else
            {
                // The host's own id is included, so a player on the host also gets results resent.
                targets.Add(ZRoutedRpc.instance.m_id);
                targets.AddRange(ZNet.instance.GetPeers().Select(p => p.m_uid));
            }
            foreach (var peer in targets)
            {
                var player = CaravanNet.PlayerOf(peer).Item1;
                if (player == 0)
                {
                    continue;
                }
                foreach (var result in _results.Where(r => r.Player == player
                    && (only.HasValue || Time.time - r.SentAt >= ResendSeconds)).ToList())
                {
                    // Resetting SentAt makes the next sweep wait another ResendSeconds before
                    // sending again.
                    result.SentAt = Time.time;
                    CaravanNet.SendResult(peer, result.Reply);
                }
            }
        }

        internal string Status()
        {
            if (_visit == null)
            {
                return Due
                    ? Loc.T("Каравана нет; он приедет, как только будут игроки онлайн", "No caravan; it comes as soon as players are on")
                    : Loc.T($"Каравана нет; следующий — на {NextDay}-й игровой день (сейчас {Today}-й)", $"No caravan; the next one on in-game day {NextDay} (today is {Today})");
            }
            return Loc.T($"Караван: {_visit.Phase}, у {_visit.Position:F0}, осталось {_visit.Seconds / 60f:0.0} мин", $"Caravan: {_visit.Phase}, at {_visit.Position:F0}, {_visit.Seconds / 60f:0.0} min left");
        }

        // ----------------------------------------------------------------- saving

        private const int SaveVersion = 5;

        private void Save()
        {
            if (_savePath == null)
            {
                return;
            }
            try
            {
                var pkg = new ZPackage();
                pkg.Write(SaveVersion);
                pkg.Write(_lastArrivalDay);
                // Only a visit with an offer is written, so only Here or Leaving are ever saved.
                // An announced visit that has not arrived yet is gone after a restart.
                var hasVisit = _visit?.Offer != null;
                pkg.Write(hasVisit);
                if (hasVisit)
                {
                    pkg.Write(_visit.Key);
                    pkg.Write((int)_visit.Phase);
                    pkg.Write(_visit.Base);
                    pkg.Write(_visit.Position);
                    pkg.Write(_visit.Merchant);
                    pkg.Write(_visit.Seconds);
                    _visit.Offer.Write(pkg);
                }
                // Version 5: the trade replies still owed, and to whom.
                pkg.Write(_results.Count);
                foreach (var result in _results)
                {
                    pkg.Write(result.Player);
                    pkg.Write(result.Id);
                    pkg.Write(result.Reply);
                }
                // The dirty flag is cleared only after a successful write, so a failed save is
                // tried again 30 s later.
                SafeFile.WriteAtomic(_savePath, pkg.GetArray());
                _dirty = false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Caravan: could not save {_savePath}: {ex.Message}");
            }
        }

        /// Reads past a saved merchant id and drops it.
        private static ZDOID DiscardId(ZPackage pkg)
        {
            pkg.ReadZDOID();
            return ZDOID.None;
        }

        private void Load()
        {
            if (!File.Exists(_savePath))
            {
                return;
            }
            try
            {
                var pkg = new ZPackage(File.ReadAllBytes(_savePath));
                var version = pkg.ReadInt();
                // Versions 3 and 4 change how the offer is read. Only version 5 carries owed
                // results.
                if (version is < 2 or > SaveVersion)
                {
                    // Set aside rather than overwritten.
                    SafeFile.Quarantine(_savePath, "Caravan", $"unknown save version {version}");
                    return;
                }
                _lastArrivalDay = pkg.ReadInt();
                if (pkg.ReadBool())
                {
                    _visit = new Visit
                    {
                        Key = pkg.ReadString(),
                        Phase = (CaravanPhase)pkg.ReadInt(),
                        Base = pkg.ReadVector3(),
                        Position = pkg.ReadVector3(),
                        Merchant = DiscardId(pkg),
                        Seconds = pkg.ReadSingle(),
                        Offer = CaravanOffer.Read(pkg, version >= 3, version >= 4)
                    };
                }
                if (version >= 5)
                {
                    var count = pkg.ReadInt();
                    for (var i = 0; i < count; i++)
                    {
                        _results.Add(new Result
                        {
                            Player = pkg.ReadLong(),
                            Id = pkg.ReadString(),
                            Reply = pkg.ReadByteArray(),
                            SentAt = -999f // first thing in, resend right away
                        });
                    }
                }
                if (_visit != null)
                {
                    Plugin.Log.LogInfo($"Caravan: the visit goes on, {_visit.Seconds / 60f:0} min left");
                }
            }
            catch (Exception ex)
            {
                // An unreadable file is set aside, and the world goes on without it.
                SafeFile.Quarantine(_savePath, "Caravan", ex.Message);
                // A partly read file may have filled these, so both are reset.
                _visit = null;
                _results.Clear();
            }
        }
    }
}
