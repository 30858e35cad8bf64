/*
 * Runs the tavern's feasts on the server. It keeps the toasts in progress (one per table), each
 * player's last feast day and a celebration timer. Start must run first: it replaces any earlier
 * instance, builds the per-world save path and loads the saved days. A client request enters
 * through OnRaise, and Raise checks the table, the player, the distance, the daily limit, the
 * counter level, the guests present and the dishes before it opens or joins a toast. Update
 * finishes expired toasts through Finish, which checks the conditions again, asks the table's
 * owner to eat the dishes, grants the feast to each guest and saves the days. Celebrate sets the
 * timer; Update sends the state again every minute and once more when the celebration ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using ValdeTra.Caravan;
using UnityEngine;

namespace ValdeTra.Tavern
{
    /// <summary>
    /// The tavern's server side: toasts at a feast table; enough guests raising their
    /// cups within ToastSeconds make the feast — the table's dishes are eaten, the food
    /// power depends on the guests and the dishes. During a celebration a feast lasts
    /// twice as long. Outside celebrations nobody feasts twice a day.
    /// </summary>
    internal sealed class TavernServer : MonoBehaviour
    {
        /// <summary>
        /// Length of the window in which guests can join a toast before Finish judges it.
        /// </summary>
        internal const float ToastSeconds = 10f;
        private const float GuestSlack = 2f;
        /// <summary>
        /// Used both as the interval for sending the state again and as the number of seconds in a
        /// configured minute.
        /// </summary>
        private const float RefreshSeconds = 60f;
        private const int MinGuests = 2;
        private const int SaveVersion = 1;

        internal static TavernServer Instance { get; private set; }

        /// <summary>
        /// Keyed by the table's ZDOID, so each table has at most one toast running.
        /// </summary>
        private readonly Dictionary<ZDOID, Toast> _toasts = new Dictionary<ZDOID, Toast>();
        private readonly Dictionary<long, int> _lastFeastDay = new Dictionary<long, int>();   // player id -> day
        /// <summary>
        /// A Time.time deadline; Update sets it back to 0 once it has passed, which marks no
        /// celebration.
        /// </summary>
        private float _celebrationUntil;
        private int _celebrationKey;              // one key per celebration
        private float _nextRefresh;
        private string _savePath;

        /// <summary>
        /// With SoloFeast on, one guest is enough both to open a toast and for it to succeed.
        /// </summary>
        private static int NeededGuests => PackConfig.SoloFeast.Value ? 1 : MinGuests;

        /// <summary>
        /// Falls back to day 0 while there is no EnvMan.
        /// </summary>
        private static int Day => EnvMan.instance == null ? 0 : EnvMan.instance.GetCurrentDay();
        private bool Celebrating => Time.time < _celebrationUntil;

        internal static void Start(ZNet znet)
        {
            // Destroy is deferred, so the new Instance is already assigned when the old object's
            // OnDestroy runs.
            if (Instance != null) Destroy(Instance.gameObject);
            Instance = new GameObject("ValdeTra_TavernServer").AddComponent<TavernServer>();

            // Characters that are invalid in file names are removed, so "My:World" becomes
            // "MyWorld"; the world UID keeps worlds with the same name apart.
            var worldName = string.Concat(znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            Instance._savePath = Path.Combine(Paths.ConfigPath, "ValdeTra", "boards",
                $"tavern_{worldName}_{znet.GetWorldUID()}.bin");
            Instance.Load();
        }

        private void OnDestroy()
        {
            // The check keeps an old instance's late OnDestroy from clearing the new Instance.
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            if (ZNet.instance == null || ZDOMan.instance == null) return;
            try
            {
                // Expired toasts are collected into a list first, so removing them does not change
                // the dictionary during enumeration. Each toast is removed before Finish, so a
                // throwing Finish is not retried every frame.
                foreach (var toast in _toasts.Values.Where(t => Time.time >= t.EndsAt).ToList())
                {
                    _toasts.Remove(toast.Table);
                    Finish(toast);
                }
                // A passed deadline that is still non-zero means the celebration has just ended;
                // resetting it to 0 makes the final broadcast happen only once.
                if (_celebrationUntil > 0f && !Celebrating)
                {
                    _celebrationUntil = 0f;
                    Plugin.Log.LogInfo("Tavern: the celebration is over");
                    Broadcast();
                }
                else if (Celebrating && Time.time >= _nextRefresh) Broadcast();
            }
            catch (Exception error)
            {
                Plugin.Log.LogError($"Tavern server: {error}");
            }
        }

        /// <summary>A client raises a toast; errors are logged here.</summary>
        internal void OnRaise(long peer, ZDOID table, Vector3 position, int counterLevel,
                              long playerId, string name, (int salad, int port, string bouquet) phrase)
        {
            // An empty or null name becomes "?".
            try { Raise(peer, table, position, counterLevel, playerId, string.IsNullOrEmpty(name) ? "?" : name, phrase); }
            catch (Exception error) { Plugin.Log.LogError($"Tavern: toast failed: {error}"); }
        }

        private void Raise(long peer, ZDOID table, Vector3 position, int counterLevel, long playerId, string name,
                           (int salad, int port, string bouquet) phrase)
        {
            if (!PackConfig.Enabled.Value || !Tavern.Enabled)
            {
                TavernNet.Refuse(peer, Loc.Both("Таверна выключена в настройках", "The tavern is disabled in the settings"));
                return;
            }

            // trust nothing about the client but the table it points at
            var zdo = ZDOMan.instance.GetZDO(table);
            // The prefab is compared by stable hash; for an unknown table the client gets no reply
            // at all.
            if (zdo == null || zdo.GetPrefab() != "LC_FeastTable".GetStableHashCode()) return;   // unknown table: silence, not a refusal
            // The client's position and player id are both replaced with values the server derives
            // itself.
            position = zdo.GetPosition();
            // the guest is the player whose character the peer controls
            var bound = PeerPlayerId(peer);
            if (!bound.HasValue) return;
            playerId = bound.Value;
            var player = PlayerPosition(peer);
            // If the peer's position cannot be found, the distance check is skipped.
            if (player.HasValue && Vector3.Distance(player.Value, position) > 12f)
            {
                TavernNet.Refuse(peer, Loc.Both("Подойдите ближе к столу", "Come closer to the table"));
                return;
            }
            // The limit applies only when the stored day equals today and no celebration is
            // running.
            if (!Celebrating && _lastFeastDay.TryGetValue(playerId, out var lastDay) && lastDay == Day)
            {
                TavernNet.Refuse(peer, Loc.Both("Вы уже пировали сегодня — следующий пир завтра",
                    "You have already feasted today — the next feast is tomorrow"));
                return;
            }

            // A guest who joins a running toast skips the level, guest and dish checks. A repeated
            // join is accepted again, but without a second cheer.
            if (_toasts.TryGetValue(table, out var toast))        // another guest at a running toast
            {
                if (!toast.Guests.ContainsKey(playerId))
                {
                    toast.Guests[playerId] = (peer, name);
                    Cheer(position, playerId, name, phrase);
                }
                TavernNet.Accepted(peer, table);
                return;
            }

            // Level 3 is the counter together with the spit hearth.
            if (counterLevel < 3)
            {
                TavernNet.Refuse(peer, Loc.Both($"Пир — только у таверны со стойкой {3}-го уровня (очаг с вертелом)",
                    $"A feast needs a tavern counter of level {3} (with the spit hearth)"));
                return;
            }
            // Counts everyone within 12 m of the table, including the guest who raises the toast.
            var present = Players().Count(p => Vector3.Distance(p.Pos, position) <= 12f);
            if (present < NeededGuests)
            {
                TavernNet.Refuse(peer, Loc.Both($"Для тоста нужно хотя бы {MinGuests} за столом (ближе {12f:0} м)",
                    $"A toast needs at least {MinGuests} at the table (within {12f:0} m)"));
                return;
            }
            // DishesOn returns dish kinds, so three of the same dish count as one.
            if (DishesOn(zdo).Count < 3)
            {
                TavernNet.Refuse(peer, Loc.Both($"На столе нужно хотя бы {3} разных блюда",
                    $"The table needs at least {3} different dishes"));
                return;
            }

            toast = new Toast { Table = table, Position = position, EndsAt = Time.time + ToastSeconds };
            toast.Guests[playerId] = (peer, name);
            _toasts[table] = toast;
            // Announces the toast with its duration and the raiser's name before confirming it to
            // the raiser.
            TavernNet.ToastOpened(table, position, ToastSeconds, name);
            TavernNet.Accepted(peer, table);
            Cheer(position, playerId, name, phrase);
            Plugin.Log.LogInfo($"Tavern: {name} raises a toast at {position:F0}");
        }

        /// <summary>A player's cheer, sent to everyone in earshot.</summary>
        private static void Cheer(Vector3 position, long playerId, string name, (int salad, int port, string bouquet) phrase)
        {
            // A cheer reaches every player within 40 m, a wider range than the 12 m table check.
            foreach (var other in Players())
                if (Vector3.Distance(other.Pos, position) <= 40f)
                    TavernNet.Cheer(other.Peer, playerId, name, phrase);
        }

        private void Finish(Toast toast)
        {
            var zdo = ZDOMan.instance.GetZDO(toast.Table);
            // The table may have been removed during the toast; in that case there is no dish list
            // to read.
            var dishes = zdo == null ? new List<string>() : DishesOn(zdo);
            string failure = null;
            // Checks run in order (table, guests, dishes), and only the first failure is sent to
            // every guest.
            if (zdo == null)
                failure = Loc.Both("Тост не удался: стола больше нет", "The toast fell through: the table is gone");
            else if (toast.Guests.Count < NeededGuests)
                failure = Loc.Both($"Тост не удался: кубки подняли меньше {MinGuests}",
                    $"The toast fell through: fewer than {MinGuests} raised their cups");
            else if (dishes.Count < 3)
                failure = Loc.Both($"Тост не удался: на столе меньше {3} разных блюд",
                    $"The toast fell through: fewer than {3} different dishes on the table");
            if (failure != null)
            {
                foreach (var guest in toast.Guests.Values) TavernNet.Refuse(guest.Peer, failure);
                return;
            }

            // The eat request carries the number of dish kinds followed by each prefab name.
            var package = new ZPackage();
            package.Write(dishes.Count);
            foreach (var prefab in dishes) package.Write(prefab);

            var owner = zdo.GetOwner();
            // The dishes are eaten by whoever owns the table's ZDO; with no owner, no eat request
            // is sent, yet the guests still get the feast below.
            if (owner != 0) ZRoutedRpc.instance.InvokeRoutedRPC(owner, toast.Table, "LC_FeastEat", package);

            var guests = toast.Guests.Count;
            // Example: 4 guests and 5 dishes give min(1.5, 1.2) × min(1.3, 1.2) = 1.44, which is
            // then capped by FeastMaxPower. A lone guest uses SoloFeastPower in place of the guest
            // factor, and 3 dishes give a dish factor of 1.
            var power = (guests < 2 ? PackConfig.SoloFeastPower.Value : Mathf.Min(1.5f, 1f + 0.1f * (guests - 2)))
                        * Mathf.Min(1.3f, 1f + 0.1f * (dishes.Count - 3));
            power = Mathf.Min(PackConfig.FeastMaxPower.Value, power);
            // FeastMinutes × 60 seconds, doubled during a celebration; 30 minutes gives 1800 s, or
            // 3600 s during a celebration.
            var seconds = PackConfig.FeastMinutes.Value * RefreshSeconds * (Celebrating ? 2f : 1f);
            foreach (var guest in toast.Guests.Values)
                TavernNet.Feast(guest.Peer, toast.Table, power, seconds, guests, dishes.Count);

            // Every guest at the toast records today's day, and the file is written only when
            // something was recorded.
            if (!Celebrating)            // during a celebration the daily limit does not apply
            {
                foreach (var guest in toast.Guests.Keys) _lastFeastDay[guest] = Day;
                Save();
            }
            Plugin.Log.LogInfo($"Tavern: a feast of {guests} with {dishes.Count} dishes, power {power:0.00}, {seconds / RefreshSeconds:0} min");
        }

        private static List<string> DishesOn(ZDO zdo)
        {
            // The table's inventory is read from its ZDO; with no items or no ObjectDB, the table
            // counts as having no dishes.
            var bytes = zdo.GetByteArray(ZDOVars.s_items, null);
            if (bytes == null || ObjectDB.instance == null) return new List<string>();
            // A 6×4 inventory is used only to load the stored items.
            var contents = new Inventory("LC_FeastTable", null, 6, 4);
            contents.Load(new ZPackage(bytes));
            return FeastTable.DishKinds(contents.GetAllItems());
        }

        /// <summary>Starts a celebration, or extends the running one.</summary>
        internal void Celebrate(string reasonBoth)
        {
            try
            {
                if (!PackConfig.Enabled.Value || !Tavern.Enabled || ZRoutedRpc.instance == null) return;
                // A new key is drawn only when a celebration starts; extending one keeps its key.
                if (!Celebrating) _celebrationKey = UnityEngine.Random.Range(1, int.MaxValue);
                // Extending sets the full length from now rather than adding to the time left.
                _celebrationUntil = Time.time + PackConfig.CelebrationMinutes.Value * RefreshSeconds;
                Broadcast();
                TavernNet.Celebrate(reasonBoth);
                Plugin.Log.LogInfo($"Tavern: a celebration for {PackConfig.CelebrationMinutes.Value} min ({Loc.En(reasonBoth)})");
            }
            catch (Exception error) { Plugin.Log.LogError($"Tavern: celebration failed: {error}"); }
        }

        private void Broadcast() => Send(0);

        private void Send(long peer)
        {
            // Only a broadcast (peer 0) pushes back the next timed refresh; a reply to a single
            // peer does not.
            if (peer == 0) _nextRefresh = Time.time + RefreshSeconds;
            // The time left is clamped at 0 so that clients never receive a negative duration.
            TavernNet.SendState(peer, Celebrating, Mathf.Max(0f, _celebrationUntil - Time.time), _celebrationKey);
        }

        /// <summary>
        /// A client that says hello gets the current celebration state right away.
        /// </summary>
        internal void OnHello(long peer) => Send(peer);

        /// <summary>the clients, plus the server's own player on an integrated server</summary>
        private static List<(long Peer, Vector3 Pos)> Players()
        {
            // Only ready peers are listed, each with the reference position the server holds for
            // it.
            var all = ZNet.instance.GetPeers().Where(p => p.IsReady()).Select(p => (p.m_uid, p.m_refPos)).ToList();
            // On a non-dedicated server the host's own player is added under its routed RPC id.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                all.Add((ZRoutedRpc.instance.m_id, Player.m_localPlayer.transform.position));
            return all;
        }

        private static long? PeerPlayerId(long peer)
        {
            // The host is matched by its routed RPC id and its local player's id is returned.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null && peer == ZRoutedRpc.instance.m_id)
                return Player.m_localPlayer.GetPlayerID();
            var character = ZNet.instance.GetPeer(peer)?.m_characterID ?? ZDOID.None;
            var zdo = character.IsNone() ? null : ZDOMan.instance.GetZDO(character);
            var id = zdo == null ? 0L : zdo.GetLong(ZDOVars.s_playerID, 0L);
            // A player id of 0 (no character, or no ID on it) counts as unknown and yields null.
            return id != 0L ? id : (long?)null;
        }

        /// <summary>
        /// Null when the peer is not in Players, for example when it is not ready yet.
        /// </summary>
        private static Vector3? PlayerPosition(long peer)
        {
            foreach (var p in Players())
                if (p.Peer == peer) return p.Pos;
            return null;
        }

        // ---- the limit's memory ------------------------------------------------------

        private void Save()
        {
            // There is no path before Start has run, so nothing is saved.
            if (_savePath == null) return;
            try
            {
                // versioned, written atomically
                var package = new ZPackage();
                package.Write(SaveVersion);
                package.Write(_lastFeastDay.Count);
                foreach (var entry in _lastFeastDay)
                {
                    package.Write(entry.Key);
                    package.Write(entry.Value);
                }
                // WriteAtomic stores the whole file in one step, with the format: version, count,
                // then pairs of player id (long) and day (int).
                SafeFile.WriteAtomic(_savePath, package.GetArray());
            }
            catch (Exception error) { Plugin.Log.LogWarning($"Tavern: could not save {_savePath}: {error.Message}"); }
        }

        private void Load()
        {
            // No file means an empty limit memory.
            if (!File.Exists(_savePath)) return;
            try
            {
                var package = new ZPackage(File.ReadAllBytes(_savePath));
                // Only version numbers from 1 to SaveVersion are read.
                var version = package.ReadInt();
                // an unknown version is quarantined
                if (version < 1 || version > SaveVersion)
                {
                    SafeFile.Quarantine(_savePath, "Tavern", $"unknown save version {version}");
                    return;
                }
                var count = package.ReadInt();
                // A duplicate player id keeps the last day read.
                for (var i = 0; i < count; i++) _lastFeastDay[package.ReadLong()] = package.ReadInt();
            }
            catch (Exception error)
            {
                SafeFile.Quarantine(_savePath, "Tavern", error.Message);
                // After a read error the file is quarantined and any partly loaded entries are
                // dropped.
                _lastFeastDay.Clear();
            }
        }

        // ---- a toast being raised ----------------------------------------------------

        private sealed class Toast
        {
            public ZDOID Table;
            public Vector3 Position;
            public float EndsAt;
            /// <summary>
            /// Keyed by player id, so each player counts once; each entry keeps the peer the
            /// replies go to and the display name.
            /// </summary>
            public readonly Dictionary<long, (long Peer, string Name)> Guests = new Dictionary<long, (long, string)>();
        }
    }
}
