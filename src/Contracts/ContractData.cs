/*
 * Holds the contract board's in-memory state and converts it to a versioned ZPackage byte array
 * and back. That state covers the shared group and weekly contracts, each player's offers and
 * active contracts, pending rewards and bounty requests. Serialize writes every field in one fixed
 * order, and Deserialize reads them back in that same order; both rely on the
 * WriteActive/ReadActive pair for individual contracts, so these methods must change together. A
 * leading format number lets older data load: sections added in later formats are read only when
 * the stored number is high enough, and otherwise keep their defaults. The static _reading field
 * carries that number from Deserialize down into ReadActive during one load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValdeTra.Contracts
{
    // === Board state ===

    /// <summary>An issued contract together with its progress state.</summary>
    internal sealed class ActiveContract
    {
        public int Id;
        public Contract Contract;
        public long OwnerId;       // who it was issued for (active only)
        public int CreatedDay;
        public int Progress;       // kills done so far
        /// <summary>
        /// Keyed by player id; persisted as a count followed by id/value pairs.
        /// </summary>
        public Dictionary<long, int> Contributions = new Dictionary<long, int>();
        public HashSet<long> Declines = new HashSet<long>();   // who clicked Decline
        /// <summary>
        /// Reads Contract, so a contract must be set; for example, with Amount 10, Progress 10 or
        /// 12 counts as done and 9 does not.
        /// </summary>
        public bool IsDone { get { return Progress >= Contract.Amount; } }
    }

    /// <summary>Reward sitting in the hall box, waiting to be collected.</summary>
    internal sealed class PendingReward
    {
        public int Id;
        public long PlayerId;
        public string Title;
        public int Coins;
        public List<RewardStack> Items = new List<RewardStack>();
    }

    /// <summary>Everything one player has - offers, active contracts, reroll status.</summary>
    internal sealed class PlayerContracts
    {
        public long PlayerId;
        public string Name = "";
        public List<ActiveContract> Offers = new List<ActiveContract>();
        public List<ActiveContract> Active = new List<ActiveContract>();
        /// <summary>
        /// This and RerollDay start at -1 and are persisted unchanged until assigned.
        /// </summary>
        public int OffersEpoch = -1;
        public int RerollDay = -1;
        public int RerollsUsed;
        public string ChainId = "";
        public ActiveContract ChainContract;
        public List<string> CompletedChains = new List<string>();
        public string MaterialsDate = "";
        public int MaterialsToday;
        public HashSet<string> VisitedLocations = new HashSet<string>();
    }

    // === ZDO persistence ===

    internal sealed class BoardState
    {
        /// <summary>
        /// Serialize always writes this number first, and Deserialize accepts 1 up to it, so
        /// raising it needs a matching version gate on the read side.
        /// </summary>
        private const int FormatVersion = 4;
        /// <summary>
        /// Default for WeeklyStartDay, so a fresh board, or one loaded from null, empty or
        /// unreadable data, carries it.
        /// </summary>
        public const long NoWeeklyYet = -1000000L;   // weeklyStart: no weekly yet
        /// <summary>
        /// CatalogVersion keeps this value when the data predates format 4.
        /// </summary>
        public const int UnknownCatalog = -1;
        public int NextId = 1;
        public int LastRefreshDay = -1;
        public List<ActiveContract> Group = new List<ActiveContract>();
        public ActiveContract Weekly;     // if set: this contract is shared by everyone
        public long WeeklyStartDay = NoWeeklyYet;
        public List<PlayerContracts> Players = new List<PlayerContracts>();
        public List<PendingReward> Pending = new List<PendingReward>();
        public List<ActiveContract> Requests = new List<ActiveContract>();   // bounty requests (format v2)
        public List<string> Declined = new List<string>();                  // declined prefabs (format v3)
        public int CatalogVersion = UnknownCatalog;   // which catalog the active contracts were gated against (v4)
        public List<string> DefeatedBosses = new List<string>();
        public List<ActiveContract> QueuedRequests = new List<ActiveContract>();

        public PlayerContracts GetPlayer(long playerId)
        {
            // Linear search; returns null when the id is not on the board.
            return Players.FirstOrDefault(p => p.PlayerId == playerId);
        }

        public PlayerContracts GetOrAddPlayer(long playerId, string name)
        {
            PlayerContracts p = GetPlayer(playerId);
            if (p == null)
            {
                p = new PlayerContracts { PlayerId = playerId };
                Players.Add(p);
            }
            // Only a non-empty name overwrites, so calling with null or "" keeps an earlier name,
            // and a new player stays "".
            if (!string.IsNullOrEmpty(name))
            {
                p.Name = name;
            }
            return p;
        }

        public string NameOf(long playerId)
        {
            PlayerContracts p = GetPlayer(playerId);
            // An unknown id, or a null Name, yields "?".
            return p?.Name ?? "?";
        }

        // forClients: leaves out the visited locations and the queued requests
        public byte[] Serialize(bool forClients = false)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(FormatVersion);
            pkg.Write(NextId);
            pkg.Write(LastRefreshDay);
            WriteList(pkg, Group);
            WriteOptional(pkg, Weekly);
            pkg.Write(WeeklyStartDay);
            pkg.Write(Players.Count);
            foreach (PlayerContracts p in Players)
            {
                pkg.Write(p.PlayerId);
                pkg.Write(p.Name ?? "");
                WriteList(pkg, p.Offers);
                WriteList(pkg, p.Active);
                pkg.Write(p.OffersEpoch);
                pkg.Write(p.RerollDay);
                pkg.Write(p.RerollsUsed);
                pkg.Write(p.ChainId ?? "");
                WriteOptional(pkg, p.ChainContract);
                WriteStrings(pkg, p.CompletedChains);
                pkg.Write(p.MaterialsDate ?? "");
                pkg.Write(p.MaterialsToday);
                // The set is written as a list; for clients an empty list replaces it, so the byte
                // layout stays identical and one Deserialize reads both kinds of output.
                WriteStrings(pkg, forClients ? new List<string>() : p.VisitedLocations.ToList());
            }
            pkg.Write(Pending.Count);
            foreach (PendingReward r in Pending)
            {
                pkg.Write(r.Id);
                pkg.Write(r.PlayerId);
                pkg.Write(r.Title ?? "");
                pkg.Write(r.Coins);
                WriteStacks(pkg, r.Items);
            }
            WriteList(pkg, Requests);
            WriteStrings(pkg, Declined);
            // These three fields make up the format 4 section and must stay in this order at the
            // end.
            pkg.Write(CatalogVersion);
            WriteStrings(pkg, DefeatedBosses);
            // As with visited locations, clients get an empty list in the same position rather
            // than a missing section.
            WriteList(pkg, forClients ? new List<ActiveContract>() : QueuedRequests);
            return pkg.GetArray();
        }

        /// <summary>
        /// Deserialize sets this to the stored format before reading and resets it afterwards;
        /// ReadActive consults it to know which trailing contract fields exist.
        /// </summary>
        private static int _reading = FormatVersion;   // format version being read; only used during the data load
        public static BoardState Deserialize(byte[] bytes, bool strict = false)
        {
            BoardState s = new BoardState();
            // Null or empty input is not an error; it gives a board with all defaults.
            if (bytes == null || bytes.Length == 0)
            {
                return s;
            }
            ZPackage pkg = new ZPackage(bytes);
            int fv = pkg.ReadInt();
            // A format outside 1 to FormatVersion throws InvalidDataException in strict mode;
            // otherwise it logs a warning and returns an empty board, discarding the stored data.
            if (fv < 1 || fv > FormatVersion)
            {
                if (strict)
                {
                    throw new InvalidDataException("unknown data version " + fv);
                }
                Plugin.Log.LogWarning("Contract board: unknown data version " + fv + ", starting with an empty board");
                return s;
            }
            // Must be set before the first ReadList or ReadOptional, since every contract read
            // below depends on it.
            _reading = fv;
            s.NextId = pkg.ReadInt();
            s.LastRefreshDay = pkg.ReadInt();
            s.Group = ReadList(pkg);
            s.Weekly = ReadOptional(pkg);
            s.WeeklyStartDay = pkg.ReadLong();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                // Object initializer members are evaluated in the order written, which mirrors
                // Serialize's per-player writes; reordering either side shifts every later read.
                PlayerContracts p = new PlayerContracts
                {
                    PlayerId = pkg.ReadLong(),
                    Name = pkg.ReadString(),
                    Offers = ReadList(pkg),
                    Active = ReadList(pkg),
                    OffersEpoch = pkg.ReadInt(),
                    RerollDay = pkg.ReadInt(),
                    RerollsUsed = pkg.ReadInt(),
                    ChainId = pkg.ReadString(),
                    ChainContract = ReadOptional(pkg),
                    CompletedChains = ReadStrings(pkg),
                    MaterialsDate = pkg.ReadString(),
                    MaterialsToday = pkg.ReadInt(),
                    VisitedLocations = new HashSet<string>(ReadStrings(pkg))
                };
                s.Players.Add(p);
            }
            int rn = pkg.ReadInt();
            for (int i = 0; i < rn; i++)
            {
                s.Pending.Add(new PendingReward
                {
                    Id = pkg.ReadInt(),
                    PlayerId = pkg.ReadLong(),
                    Title = pkg.ReadString(),
                    Coins = pkg.ReadInt(),
                    Items = ReadStacks(pkg)
                });
            }
            // Format 1 data ends after the pending rewards, so Requests stays an empty list;
            // Declined arrives with format 3 and the last three fields with format 4.
            if (fv >= 2)
            {
                s.Requests = ReadList(pkg);
            }
            if (fv >= 3)
            {
                s.Declined = ReadStrings(pkg);
            }
            if (fv >= 4)
            {
                s.CatalogVersion = pkg.ReadInt();
                s.DefeatedBosses = ReadStrings(pkg);
                s.QueuedRequests = ReadList(pkg);
            }
            // Reset so a later load that fails the version check does not leave an old format in
            // place for other callers of ReadActive.
            _reading = FormatVersion;
            return s;
        }

        private static void WriteOptional(ZPackage pkg, ActiveContract contract)
        {
            // A bool marker precedes the contract; false means null, and nothing further is
            // written for it.
            pkg.Write(contract != null);
            if (contract != null)
            {
                WriteActive(pkg, contract);
            }
        }

        private static ActiveContract ReadOptional(ZPackage pkg)
        {
            return pkg.ReadBool() ? ReadActive(pkg) : null;
        }

        private static void WriteList(ZPackage pkg, List<ActiveContract> list)
        {
            pkg.Write(list.Count);
            foreach (ActiveContract a in list)
            {
                WriteActive(pkg, a);
            }
        }

        private static List<ActiveContract> ReadList(ZPackage pkg)
        {
            int n = pkg.ReadInt();
            // The stored count is used as the initial capacity before reading that many contracts.
            List<ActiveContract> list = new List<ActiveContract>(n);
            for (int i = 0; i < n; i++)
            {
                list.Add(ReadActive(pkg));
            }
            return list;
        }

        private static void WriteActive(ZPackage pkg, ActiveContract a)
        {
            pkg.Write(a.Id);
            pkg.Write(a.OwnerId);
            pkg.Write(a.CreatedDay);
            pkg.Write(a.Progress);
            // Contributions go first as a count, then key/value pairs, matching the loop in
            // ReadActive.
            pkg.Write(a.Contributions.Count);
            foreach (KeyValuePair<long, int> kv in a.Contributions)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            Contract c = a.Contract;
            // Null strings and a null target list are written as empty values, because every
            // position in the stream must be filled.
            pkg.Write(c.TargetId ?? "");
            pkg.Write(c.Kind ?? "");
            WriteStrings(pkg, c.Targets ?? new List<string>());
            pkg.Write(c.Tier);
            pkg.Write((int)c.Scope);
            pkg.Write(c.Amount);
            pkg.Write(c.Title ?? "");
            pkg.Write(c.ModifierId ?? "");
            pkg.Write(c.ChainId ?? "");
            pkg.Write(c.ChainStep);
            pkg.Write(c.Points);
            pkg.Write(c.Coins);
            WriteStacks(pkg, c.Materials);
            pkg.Write(c.Runestone ?? "");
            pkg.Write(c.Source ?? "");
            pkg.Write(a.Declines.Count);
            foreach (long d in a.Declines)
            {
                pkg.Write(d);
            }
        }

        private static ActiveContract ReadActive(ZPackage pkg)
        {
            // Fields are read in exactly WriteActive's order; for format 1 data, reading stops
            // after Runestone, leaving Source null and Declines empty.
            ActiveContract a = new ActiveContract { Id = pkg.ReadInt(), OwnerId = pkg.ReadLong(), CreatedDay = pkg.ReadInt(), Progress = pkg.ReadInt() };
            int cn = pkg.ReadInt();
            for (int i = 0; i < cn; i++)
            {
                // Indexer assignment, so a repeated player id keeps its last value instead of
                // throwing.
                a.Contributions[pkg.ReadLong()] = pkg.ReadInt();
            }
            // NullIfEmpty turns "" back into null for ModifierId, ChainId, Runestone and Source,
            // so their nulls round-trip; TargetId, Kind and Title come back as "" when they were
            // written as null.
            a.Contract = new Contract
            {
                TargetId = pkg.ReadString(),
                Kind = pkg.ReadString(),
                Targets = ReadStrings(pkg),
                Tier = pkg.ReadInt(),
                Scope = (ContractScope)pkg.ReadInt(),
                Amount = pkg.ReadInt(),
                Title = pkg.ReadString(),
                ModifierId = NullIfEmpty(pkg.ReadString()),
                ChainId = NullIfEmpty(pkg.ReadString()),
                ChainStep = pkg.ReadInt(),
                Points = pkg.ReadSingle(),
                Coins = pkg.ReadInt(),
                Materials = ReadStacks(pkg),
                Runestone = NullIfEmpty(pkg.ReadString())
            };
            // Source exists from format 2 and the decline list from format 3; for example, format
            // 2 data carries a Source but no decline ids.
            if (_reading >= 2)
            {
                a.Contract.Source = NullIfEmpty(pkg.ReadString());
            }
            if (_reading >= 3)
            {
                int dn = pkg.ReadInt();
                for (int i = 0; i < dn; i++)
                {
                    a.Declines.Add(pkg.ReadLong());
                }
            }
            return a;
        }

        private static void WriteStacks(ZPackage pkg, List<RewardStack> stacks)
        {
            // Each stack is stored as a prefab string followed by an int amount, after a count.
            pkg.Write(stacks.Count);
            foreach (RewardStack s in stacks)
            {
                pkg.Write(s.Prefab);
                pkg.Write(s.Amount);
            }
        }

        private static List<RewardStack> ReadStacks(ZPackage pkg)
        {
            int n = pkg.ReadInt();
            List<RewardStack> list = new List<RewardStack>(n);
            for (int i = 0; i < n; i++)
            {
                list.Add(new RewardStack { Prefab = pkg.ReadString(), Amount = pkg.ReadInt() });
            }
            return list;
        }

        private static void WriteStrings(ZPackage pkg, List<string> list)
        {
            pkg.Write(list.Count);
            foreach (string s in list)
            {
                // Null entries are stored as "", so they read back as empty strings, not null.
                pkg.Write(s ?? "");
            }
        }

        private static List<string> ReadStrings(ZPackage pkg)
        {
            int n = pkg.ReadInt();
            List<string> list = new List<string>(n);
            for (int i = 0; i < n; i++)
            {
                list.Add(pkg.ReadString());
            }
            return list;
        }

        private static string NullIfEmpty(string s)
        {
            // Both null and "" map to null; any other string is returned unchanged.
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }
}
