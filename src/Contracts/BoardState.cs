/*
 * Holds the shared contract board of a server and turns it into bytes and back through ZPackage.
 * Serialize writes every field in one fixed order under FormatVersion 5, and Deserialize reads the
 * same order, skipping fields that older versions lack, so the two must change together. The
 * static _reading field carries the version of the data being read down to ReadPending and
 * ReadActive, which is why Deserialize sets it before reading and resets it afterwards. WriteOwn
 * and ReadOwn move one player's state and pending rewards, and ReadOwn merges them into an
 * existing board. A client copy from Serialize(true) reduces players to id and name and leaves out
 * pending rewards and queued requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValdeTra.Contracts
{
    /// <summary>
    /// An accepted contract. Contributions are kept per player, progress counts up to the contract amount.
    /// </summary>
    internal sealed class ActiveContract
    {
        public int Id;
        public Contract Contract;
        public long OwnerId; // who accepted the contract
        public int CreatedDay; // day of acceptance
        /// <summary>
        /// Keyed by player id. It is saved as a count followed by id and amount pairs, and if an id
        /// repeats on load, the later amount wins.
        /// </summary>
        public Dictionary<long, int> Contributions = new Dictionary<long, int>();
        /// <summary>
        /// Compared against Contract.Amount by IsDone. For example, with Amount 50, a Progress of
        /// 50 or more counts as done, and Amount 0 counts as done from the start.
        /// </summary>
        public int Progress;
        /// <summary>
        /// A set of player ids, so each id is held once. It is loaded only from data of format
        /// version 3 on.
        /// </summary>
        public HashSet<long> Declines = new HashSet<long>();

        /// <summary>
        /// True once the progress reaches the contract amount.
        /// </summary>
        public bool IsDone => Progress >= Contract.Amount;
    }

    /// <summary>
    /// A reward that could not be delivered on the spot and is waiting for its player at the board.
    /// </summary>
    internal sealed class PendingReward
    {
        public int Id;
        public long PlayerId;
        public string Title;
        public int Coins;
        public List<RewardStack> Items = new List<RewardStack>();
        /// <summary>
        /// Data of format version 4 or lower has no stored time, so such rewards get the time at
        /// which they were loaded.
        /// </summary>
        public long Created; // UTC unix time in seconds
    }

    /// <summary>
    /// Per-player contract state on the server.
    /// </summary>
    internal sealed class PlayerContracts
    {
        public long PlayerId;
        public string Name = "";
        public List<ActiveContract> Offers = new List<ActiveContract>();
        public List<ActiveContract> Active = new List<ActiveContract>();
        public ActiveContract ChainContract; // the chain step offered to the player or accepted by them
        /// <summary>
        /// Kept on the server only: client copies and WriteOwn send an empty list in its place.
        /// </summary>
        public HashSet<string> VisitedLocations = new HashSet<string>();

        public int OffersEpoch = -1; // rollover epoch of the offers
        /// <summary>
        /// Starts at -1, like OffersEpoch. The stripped player copies sent by Serialize(true) carry
        /// these starting values.
        /// </summary>
        public int RerollDay = -1;
        public int RerollsUsed;
        public string ChainId = ""; // Id of the player chain
        public List<string> CompletedChains = new List<string>();
        /// <summary>
        /// Empty until set. A null value is written as an empty string.
        /// </summary>
        public string MaterialsDate = "";
        public int MaterialsToday;
    }

    /// <summary>
    /// The entire shared board of the server.
    /// </summary>
    internal sealed class BoardState
    {
        /// <summary>
        /// Written first by Serialize. Deserialize accepts 1 through 5, so raising this needs
        /// Deserialize and the Read methods to learn the new fields.
        /// </summary>
        private const int FormatVersion = 5;

        /// <summary>
        /// Starts at 1 and is saved and restored with the board as is.
        /// </summary>
        public int NextId = 1;
        public int LastRefreshDay = -1;
        public List<ActiveContract> Group = new List<ActiveContract>();
        public ActiveContract Weekly;
        /// <summary>
        /// Starting value of WeeklyStartDay on a new board or on one loaded from empty or unknown
        /// data.
        /// </summary>
        public const long NoWeeklyYet = -1000000L;
        /// <summary>
        /// Starting value of CatalogVersion. Data older than format version 4 leaves it in place.
        /// </summary>
        public const int UnknownCatalog = -1;

        public long WeeklyStartDay = NoWeeklyYet;

        public List<PlayerContracts> Players = new List<PlayerContracts>();
        public List<PendingReward> Pending = new List<PendingReward>();
        public int CatalogVersion = UnknownCatalog;
        public List<string> DefeatedBosses = new List<string>();
        /// <summary>
        /// Stays on the server: client copies write an empty list here.
        /// </summary>
        public List<ActiveContract> QueuedRequests = new List<ActiveContract>();

        /// <summary>
        /// Sent to clients in full. It stays empty when loading data of format version 1.
        /// </summary>
        public List<ActiveContract> Requests = new List<ActiveContract>();
        /// <summary>
        /// Stays empty when loading data older than format version 3.
        /// </summary>
        public List<string> Declined = new List<string>();

        public PlayerContracts GetPlayer(long playerId)
        {
            // Linear search that returns null when the id is unknown.
            return Players.FirstOrDefault(p => p.PlayerId == playerId);
        }

        public PlayerContracts GetOrAddPlayer(long playerId, string name)
        {
            PlayerContracts pc = GetPlayer(playerId);
            if (pc == null)
            {
                pc = new PlayerContracts { PlayerId = playerId };
                Players.Add(pc);
            }
            // A null or empty name leaves the stored name unchanged, so callers without a name
            // don't erase it. A new player then keeps the empty default.
            if (!string.IsNullOrEmpty(name))
            {
                pc.Name = name;
            }
            return pc;
        }

        public string NameOf(long playerId)
        {
            // Unknown players, or players whose Name is null, show as "?".
            return GetPlayer(playerId)?.Name ?? "?";
        }

        // --- serialization ---

        public byte[] Serialize(bool forClients = false)
        {
            // The order of the writes below is the wire format and must match Deserialize step by
            // step. The version comes first so readers can decide which fields follow.
            ZPackage pkg = new ZPackage();
            pkg.Write(FormatVersion);
            pkg.Write(NextId);
            pkg.Write(LastRefreshDay);
            WriteList(pkg, Group);
            WriteOptional(pkg, Weekly);
            pkg.Write(WeeklyStartDay);
            pkg.Write(Players.Count);
            // Clients only get id and name of each player, without visited locations.
            foreach (PlayerContracts p in Players)
            {
                // The stripped copy still writes every field at its defaults (empty lists, -1
                // epoch and reroll day), so client data has the same layout as server data.
                WritePlayer(pkg, forClients ? new PlayerContracts { PlayerId = p.PlayerId, Name = p.Name } : p, writeVisited: !forClients);
            }
            // Clients get a pending count of zero. The count is still written so the layout stays
            // fixed.
            List<PendingReward> wire = forClients ? new List<PendingReward>() : Pending;
            pkg.Write(wire.Count);
            foreach (PendingReward r in wire)
            {
                WritePending(pkg, r);
            }
            WriteList(pkg, Requests);
            WriteStrings(pkg, Declined);
            pkg.Write(CatalogVersion);
            WriteStrings(pkg, DefeatedBosses);
            // Queued requests stay on the server and are written as an empty list for clients.
            WriteList(pkg, forClients ? new List<ActiveContract>() : QueuedRequests);
            return pkg.GetArray();
        }

        /// <summary>
        /// Reads what Serialize wrote. With strict false, an unknown version yields a fresh empty
        /// board and a logged warning instead of an exception.
        /// </summary>
        public static BoardState Deserialize(byte[] bytes, bool strict = false)
        {
            BoardState state = new BoardState();
            // Null or empty input gives a new board with all defaults, such as NextId 1 and
            // WeeklyStartDay NoWeeklyYet.
            if (bytes == null || bytes.Length == 0)
            {
                return state;
            }
            ZPackage pkg = new ZPackage(bytes);
            int version = pkg.ReadInt();
            if (version < 1 || version > 5)
            {
                if (strict)
                {
                    throw new InvalidDataException($"unknown data version {version}");
                }
                Plugin.Log.LogWarning($"Contract board: unknown data version {version}, starting with an empty board");
                return state;
            }
            // Every ReadActive and ReadPending call below checks this to decide which fields
            // exist, so it must be set before the first list is read.
            _reading = version;
            state.NextId = pkg.ReadInt();
            state.LastRefreshDay = pkg.ReadInt();
            state.Group = ReadList(pkg);
            state.Weekly = ReadOptional(pkg);
            state.WeeklyStartDay = pkg.ReadLong();
            int playerCount = pkg.ReadInt();
            for (int i = 0; i < playerCount; i++)
            {
                state.Players.Add(ReadPlayer(pkg));
            }
            int pendingCount = pkg.ReadInt();
            for (int i = 0; i < pendingCount; i++)
            {
                state.Pending.Add(ReadPending(pkg));
            }
            // Fields added in later versions sit at the end, so older data simply stops earlier
            // and these keep their defaults. For example, version 3 data leaves CatalogVersion at
            // UnknownCatalog and DefeatedBosses and QueuedRequests empty.
            if (version >= 2)
            {
                state.Requests = ReadList(pkg);
            }
            if (version >= 3)
            {
                state.Declined = ReadStrings(pkg);
            }
            if (version >= 4)
            {
                state.CatalogVersion = pkg.ReadInt();
                state.DefeatedBosses = ReadStrings(pkg);
                state.QueuedRequests = ReadList(pkg);
            }
            // Reset so that reads outside Deserialize, such as ReadOwn, expect the current layout.
            _reading = FormatVersion;
            return state;
        }

        // "Your" data for one player: their player state and their pending rewards.
        public void WriteOwn(ZPackage pkg, long playerId)
        {
            // An id of 0 counts as no player: only a false flag and a zero pending count are
            // written.
            PlayerContracts pc = playerId != 0 ? GetPlayer(playerId) : null;
            pkg.Write(pc != null);
            if (pc != null)
            {
                // Visited locations are not sent here, because writeVisited keeps its false
                // default.
                WritePlayer(pkg, pc);
            }
            List<PendingReward> mine = playerId != 0 ? Pending.Where(r => r.PlayerId == playerId).ToList() : new List<PendingReward>();
            pkg.Write(mine.Count);
            foreach (PendingReward r in mine)
            {
                WritePending(pkg, r);
            }
        }

        /// <summary>
        /// Reads what WriteOwn wrote into this board, replacing one player and all pending rewards.
        /// </summary>
        public void ReadOwn(ZPackage pkg)
        {
            if (pkg.ReadBool())
            {
                PlayerContracts player = ReadPlayer(pkg);
                // Removing before adding avoids a duplicate id. The player ends up at the end of
                // Players.
                Players.RemoveAll(p => p.PlayerId == player.PlayerId);
                Players.Add(player);
            }
            int count = pkg.ReadInt();
            // All pending rewards are dropped, not just this player's, so afterwards the board
            // holds only the rewards from this package.
            Pending.Clear();
            for (int i = 0; i < count; i++)
            {
                Pending.Add(ReadPending(pkg));
            }
        }

        // the format version of the data currently being read: decides about optional fields
        private static int _reading = FormatVersion;

        /// <summary>
        /// Field order must match ReadPlayer. The visited list is always written, but it is empty
        /// unless writeVisited is set.
        /// </summary>
        private static void WritePlayer(ZPackage pkg, PlayerContracts p, bool writeVisited = false)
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
            WriteStrings(pkg, writeVisited ? p.VisitedLocations.ToList() : new List<string>());
        }

        private static PlayerContracts ReadPlayer(ZPackage pkg)
        {
            // Object initializer members are assigned in textual order, so the reads run in the
            // same order WritePlayer wrote them.
            return new PlayerContracts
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
        }

        /// <summary>
        /// Always writes Created, as in the version 5 layout.
        /// </summary>
        private static void WritePending(ZPackage pkg, PendingReward r)
        {
            pkg.Write(r.Id);
            pkg.Write(r.PlayerId);
            pkg.Write(r.Title ?? "");
            pkg.Write(r.Coins);
            WriteStacks(pkg, r.Items);
            pkg.Write(r.Created);
        }

        private static PendingReward ReadPending(ZPackage pkg)
        {
            return new PendingReward
            {
                Id = pkg.ReadInt(),
                PlayerId = pkg.ReadLong(),
                Title = pkg.ReadString(),
                Coins = pkg.ReadInt(),
                Items = ReadStacks(pkg),
                Created = _reading >= 5 ? pkg.ReadLong() : NowSeconds
            };
        }

        /// <summary>
        /// Current UTC time as whole seconds since the Unix epoch.
        /// </summary>
        internal static long NowSeconds => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// A bool flag precedes the contract so ReadOptional knows whether one follows. Null is
        /// written as the flag alone.
        /// </summary>
        private static void WriteOptional(ZPackage pkg, ActiveContract contract)
        {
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

        /// <summary>
        /// Writes the count first, then each contract. ReadList sizes its list from that count.
        /// </summary>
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
            List<ActiveContract> list = new List<ActiveContract>(n);
            for (int i = 0; i < n; i++)
            {
                list.Add(ReadActive(pkg));
            }
            return list;
        }

        /// <summary>
        /// Null strings are written as empty. On reading, ModifierId, ChainId, Runestone and Source
        /// turn back into null, while TargetId, Kind and Title stay empty strings. Scope goes over
        /// the wire as its int value.
        /// </summary>
        private static void WriteActive(ZPackage pkg, ActiveContract a)
        {
            pkg.Write(a.Id);
            pkg.Write(a.OwnerId);
            pkg.Write(a.CreatedDay);
            pkg.Write(a.Progress);
            pkg.Write(a.Contributions.Count);
            foreach (KeyValuePair<long, int> kv in a.Contributions)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            Contract c = a.Contract;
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
            foreach (long pid in a.Declines)
            {
                pkg.Write(pid);
            }
        }

        private static ActiveContract ReadActive(ZPackage pkg)
        {
            ActiveContract a = new ActiveContract
            {
                Id = pkg.ReadInt(),
                OwnerId = pkg.ReadLong(),
                CreatedDay = pkg.ReadInt(),
                Progress = pkg.ReadInt()
            };
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                long key = pkg.ReadLong();
                a.Contributions[key] = pkg.ReadInt();
            }
            // Initializer order is the read order and must follow WriteActive field by field.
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
                Runestone = NullIfEmpty(pkg.ReadString()),
            };
            // the source exists from format version 2 on
            if (_reading >= 2)
            {
                a.Contract.Source = NullIfEmpty(pkg.ReadString());
            }
            // the declines only exist from format version 3 on; older data keeps the empty list
            if (_reading >= 3)
            {
                int declines = pkg.ReadInt();
                for (int i = 0; i < declines; i++)
                {
                    a.Declines.Add(pkg.ReadLong());
                }
            }
            return a;
        }

        /// <summary>
        /// Writes the count first, then the prefab name and amount of each stack, matching
        /// ReadStacks.
        /// </summary>
        private static void WriteStacks(ZPackage pkg, List<RewardStack> stacks)
        {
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

        /// <summary>
        /// Null entries are written as empty strings, so they come back as empty strings, not null.
        /// </summary>
        private static void WriteStrings(ZPackage pkg, List<string> list)
        {
            pkg.Write(list.Count);
            foreach (string s in list)
            {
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

        /// <summary>
        /// Turns the empty string written in place of a null back into null.
        /// </summary>
        private static string NullIfEmpty(string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }
}
