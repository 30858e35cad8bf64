/*
 * Keeps the server's feast state: at most one open toast per table, the in-game day each player
 * last feasted, and a celebration countdown. A peer's request to raise a cup enters through
 * OnRaise and is checked in Raise, where it either joins the open toast or opens a new one. Update
 * closes each toast once its ten seconds are up and hands it to Finish, which either tells every
 * guest why it failed or sends the table's eat RPC and the feast bonus. While a celebration runs,
 * its state is broadcast every minute, and once more when it ends. Start must run first: it
 * creates the single Instance, sets the save path and loads saved days and any remaining
 * celebration time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeTra.Caravan;
using UnityEngine;

namespace ValdeTra.Tavern
{
    /// <summary>
    /// The server's tavern book: the toasts being raised at feast tables, who has feasted today and
    /// whether the realm is celebrating. Everything here is authoritative; the guests only hear the outcome.
    /// </summary>
    internal sealed class TavernServer : MonoBehaviour
    {
        /// <summary>
        /// Set by Start, and cleared by OnDestroy only when the object being destroyed is still the
        /// current instance.
        /// </summary>
        internal static TavernServer Instance { get; private set; }

        /// <summary>
        /// Open toasts keyed by table. Update removes an entry before Finish runs, so a toast is
        /// finished only once.
        /// </summary>
        private readonly Dictionary<ZDOID, Toast> _toasts = new Dictionary<ZDOID, Toast>();
        /// <summary>
        /// Player id to the in-game day of that player's last feast. This is saved to disk, so the
        /// one-feast-a-day rule holds across restarts.
        /// </summary>
        private readonly Dictionary<long, int> _lastFeastDay = new Dictionary<long, int>();

        internal const float ToastSeconds = 10f;
        private const float GuestSlack = 2f;
        /// <summary>
        /// Serves as the broadcast interval and as the seconds-per-minute factor for every minutes
        /// setting.
        /// </summary>
        private const float RefreshSeconds = 60f;
        private const int MinGuests = 2;

        /// <summary>
        /// With SoloFeast on, one player is enough, both when a toast opens and when it is
        /// finished.
        /// </summary>
        private static int NeededGuests => PackConfig.SoloFeast.Value ? 1 : MinGuests;

        /// <summary>
        /// The Time.time at which the celebration ends, with 0 meaning none. Time.time starts again
        /// with each process, so the save stores the seconds left, not this value.
        /// </summary>
        private float _celebrationUntil;
        /// <summary>
        /// Regenerated only when a new celebration begins, and sent with every state message.
        /// </summary>
        private int _celebrationKey;
        private float _nextRefresh;
        private string _savePath;
        private const int SaveVersion = 2;

        internal static void Start(ZNet znet)
        {
            // Destroy is deferred, so by the time the old object's OnDestroy runs, Instance
            // already points at the new one and stays set.
            if (Instance != null) UnityEngine.Object.Destroy(Instance.gameObject);
            var go = new GameObject("ValdeTra_TavernServer");
            Instance = go.AddComponent<TavernServer>();
            // Invalid file-name characters are split out and dropped, so "My:World" becomes
            // "MyWorld". The world UID keeps two worlds with the same name apart.
            var safeName = string.Concat(znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            Instance._savePath = Path.Combine(BepInEx.Paths.ConfigPath, "ValdeTra", "boards",
                "tavern_" + safeName + "_" + znet.GetWorldUID() + ".bin");
            Instance.Load();
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        private static int Day => EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0;
        private bool Celebrating => Time.time < _celebrationUntil;

        private void Update()
        {
            if (ZNet.instance == null || ZDOMan.instance == null) return;
            try
            {
                if (_toasts.Count > 0)
                {
                    // ToList takes a snapshot of the expired toasts, so entries can be removed
                    // from the dictionary inside the loop.
                    foreach (var toast in _toasts.Values.Where(t => Time.time >= t.EndsAt).ToList())
                    {
                        // Removing first means a toast whose Finish throws is not retried on every
                        // frame.
                        _toasts.Remove(toast.Table);
                        Finish(toast);
                    }
                }
                // Runs once, when the end time passes: zeroing it stops this branch from
                // repeating, then everyone hears the celebration ended and the save records no
                // time left.
                if (_celebrationUntil > 0f && !Celebrating)
                {
                    _celebrationUntil = 0f;
                    Plugin.Log.LogInfo("Tavern: the celebration is over");
                    Broadcast();
                    Save();
                }
                else if (Celebrating && Time.time >= _nextRefresh)
                    Broadcast();
            }
            catch (Exception e) { Plugin.Log.LogError("Tavern server: " + e); }
        }

        internal void OnRaise(long peer, ZDOID table, Vector3 position, int counterLevel,
            long playerId, string name, (int kind, int index, string god) phrase)
        {
            try
            {
                var (actual, character) = SagaServer.PlayerOf(peer);
                // Compares the player id the peer claims with its actual character, so a peer
                // cannot raise a toast as another player. An unknown character (0) is refused too.
                if (actual == 0 || actual != playerId)
                {
                    Plugin.Log.LogWarning("Tavern: a toast from peer " + peer + " for player " + playerId
                        + " ignored (its character is " + actual + ")");
                    return;
                }
                // The name the server knows overrides the one the peer sent, and an empty name
                // becomes "?".
                if (!string.IsNullOrEmpty(character) && character != "?") name = character;
                Raise(peer, table, position, counterLevel, playerId, string.IsNullOrEmpty(name) ? "?" : name, phrase);
            }
            catch (Exception e) { Plugin.Log.LogError("Tavern: toast failed: " + e); }
        }

        private void Raise(long peer, ZDOID table, Vector3 position, int counterLevel, long playerId, string name,
            (int kind, int index, string god) phrase)
        {
            if (!PackConfig.Enabled.Value || !Tavern.Enabled)
            {
                TavernNet.Refuse(peer, Loc.Both("Таверна выключена в настройках", "The tavern is disabled in the settings"));
                return;
            }
            var zdo = ZDOMan.instance.GetZDO(table);
            // No refusal is sent, because there is no table left to talk about.
            if (zdo == null || zdo.GetPrefab() != "LC_FeastTable".GetStableHashCode()) return;  // the table is gone: nothing to say
            position = zdo.GetPosition();   // the server's own word on where it stands, not the peer's
            // If the peer is not among the ready players its position is null, and the distance
            // check is skipped.
            var pos = PlayerPosition(peer);
            if (pos.HasValue && Vector3.Distance(pos.Value, position) > 12f)
            {
                TavernNet.Refuse(peer, Loc.Both("Подойдите ближе к столу", "Come closer to the table"));
                return;
            }
            // One feast a day per player — celebrations are exempt, they're the point of them.
            if (!Celebrating && _lastFeastDay.TryGetValue(playerId, out var lastDay) && lastDay == Day)
            {
                TavernNet.Refuse(peer, Loc.Both("Вы уже пировали сегодня — следующий пир завтра",
                    "You have already feasted today — the next feast is tomorrow"));
                return;
            }

            // A joiner skips the counter-level, headcount and dish checks; only the settings,
            // distance and daily checks above apply to them.
            if (_toasts.TryGetValue(table, out var toast))
            {
                // Their cup joins the one already up. A second cup from the same player does not.
                if (!toast.Guests.ContainsKey(playerId))
                {
                    // Only a new guest cheers, but Accepted is sent either way, so a repeated
                    // raise still gets an answer.
                    toast.Guests[playerId] = (peer, name);
                    Cheer(position, playerId, name, phrase);
                }
                TavernNet.Accepted(peer, table);
                return;
            }

            // A new toast: this is where the tavern's requirements are decided.
            if (counterLevel < Tavern.FeastLevel)
            {
                TavernNet.Refuse(peer, Loc.Both($"Пир — только у таверны со стойкой {Tavern.FeastLevel}-го уровня (очаг с вертелом)",
                    $"A feast needs a tavern counter of level {Tavern.FeastLevel} (with the spit hearth)"));
                return;
            }
            // Counts every ready player within 12 m, whether or not they raise a cup. Finish
            // instead counts the guests who actually did.
            if (Players().Count(p => Vector3.Distance(p.pos, position) <= 12f) < NeededGuests)
            {
                TavernNet.Refuse(peer, Loc.Both($"Для тоста нужно хотя бы {NeededGuests} за столом (ближе 12 м)",
                    $"A toast needs at least {NeededGuests} at the table (within 12 m)"));
                return;
            }
            if (DishesOn(zdo).Count < FeastTable.MinDishes)
            {
                TavernNet.Refuse(peer, Loc.Both($"На столе нужно хотя бы {FeastTable.MinDishes} разных блюда",
                    $"The table needs at least {FeastTable.MinDishes} different dishes"));
                return;
            }

            // EndsAt is fixed when the toast opens, so late guests do not extend it.
            toast = new Toast { Table = table, Position = position, EndsAt = Time.time + ToastSeconds,
                InitiatorId = playerId, InitiatorName = name, Key = UnityEngine.Random.Range(1, int.MaxValue) };
            toast.Guests[playerId] = (peer, name);
            _toasts[table] = toast;
            TavernNet.ToastOpened(table, position, ToastSeconds, name);
            TavernNet.Accepted(peer, table);
            Cheer(position, playerId, name, phrase);
            Plugin.Log.LogInfo("Tavern: " + name + " raises a toast at " + position.ToString("F0"));
        }

        // The cheer goes to everyone within 40 m of the table.
        private static void Cheer(Vector3 position, long playerId, string name, (int kind, int index, string god) phrase)
        {
            foreach (var (peer, pos) in Players())
                if (Vector3.Distance(pos, position) <= TavernNet.ToastNoticeRadius) TavernNet.Cheer(peer, playerId, name, phrase);
        }

        // More guests and more distinct dishes than the floor buy a little more of the bonus,
        // capped by the settings.
        private void Finish(Toast toast)
        {
            // The table is read again because its dishes may have changed, or the table may be
            // gone, during the ten seconds.
            var zdo = ZDOMan.instance.GetZDO(toast.Table);
            var dishes = zdo != null ? DishesOn(zdo) : new List<string>();
            string failure = null;
            if (zdo == null) failure = Loc.Both("Тост не удался: стола больше нет", "The toast fell through: the table is gone");
            else if (toast.Guests.Count < NeededGuests)
                failure = Loc.Both($"Тост не удался: кубки подняли меньше {NeededGuests}",
                    $"The toast fell through: fewer than {NeededGuests} raised their cups");
            else if (dishes.Count < FeastTable.MinDishes)
                failure = Loc.Both($"Тост не удался: на столе меньше {FeastTable.MinDishes} разных блюд",
                    $"The toast fell through: fewer than {FeastTable.MinDishes} different dishes on the table");

            if (failure != null)
            {
                foreach (var guest in toast.Guests.Values) TavernNet.FellThrough(guest.peer, toast.Table, failure);
                return;
            }

            // The dishes are eaten via the table's own RPC, which reads the count and then the kinds.
            var pkg = new ZPackage();
            pkg.Write(dishes.Count);
            foreach (var dish in dishes) pkg.Write(dish);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, toast.Table, "LC_FeastEat", pkg);

            var count = toast.Guests.Count;
            // Worked example with 4 guests and 5 dishes: the guest factor is min(1.5, 1.2) = 1.2
            // and the dish factor is min(1.3, 1.2) = 1.2, giving 1.44 before the FeastMaxPower
            // cap. The guest factor tops out at 7 guests and the dish factor at 6 dishes. With
            // fewer than 2 guests, which only SoloFeast allows, SoloFeastPower replaces the guest
            // factor.
            var power = (count < 2 ? PackConfig.SoloFeastPower.Value : Mathf.Min(1.5f, 1f + 0.1f * (count - 2)))
                * Mathf.Min(1.3f, 1f + 0.1f * (dishes.Count - 3));
            power = Mathf.Min(PackConfig.FeastMaxPower.Value, power);
            // Duration in seconds: FeastMinutes times 60, doubled while celebrating.
            var duration = PackConfig.FeastMinutes.Value * RefreshSeconds * (Celebrating ? 2f : 1f);
            foreach (var guest in toast.Guests.Values)
                TavernNet.Feast(guest.peer, toast.Table, power, duration, count, dishes.Count);
            // Feasts held during a celebration are not recorded, so they do not use up a player's
            // daily feast.
            if (!Celebrating)
            {
                foreach (var playerId in toast.Guests.Keys) _lastFeastDay[playerId] = Day;
                Save();
            }
            // The second argument marks a feast held with fewer than two guests.
            SagaServer.Instance?.Feast(toast.Guests.Select(kv => (kv.Key, kv.Value.name)).ToList(), count < 2);
            SagaServer.Instance?.ToastRaised(toast.InitiatorId, toast.InitiatorName);
            Plugin.Log.LogInfo($"Tavern: a feast of {count} with {dishes.Count} dishes, power {power:0.00}, {duration / RefreshSeconds:0} min");
        }

        private static List<string> DishesOn(ZDO zdo)
        {
            // The table's items are stored as a serialized inventory on its ZDO. They are loaded
            // into a throwaway Inventory to be read, and no bytes or no ObjectDB counts as no
            // dishes.
            var bytes = zdo.GetByteArray(ZDOVars.s_items, null);
            if (bytes == null || ObjectDB.instance == null) return new List<string>();
            var inv = new Inventory("LC_FeastTable", null, 6, 4);
            inv.Load(new ZPackage(bytes));
            return FeastTable.DishKinds(inv.GetAllItems());
        }

        internal void Celebrate(string reasonBoth)
        {
            try
            {
                if (!PackConfig.Enabled.Value || !Tavern.Enabled || ZRoutedRpc.instance == null) return;
                // Only the start of a new celebration gets a new key and a saga entry. Extending
                // one resets the end to now plus CelebrationMinutes; it does not add that time on.
                if (!Celebrating)
                {
                    _celebrationKey = UnityEngine.Random.Range(1, int.MaxValue);
                    SagaServer.Instance?.Celebration(reasonBoth);   // only when a new celebration begins, not when one is extended
                }
                _celebrationUntil = Time.time + PackConfig.CelebrationMinutes.Value * RefreshSeconds;
                Broadcast();
                TavernNet.Celebrate(reasonBoth);
                Plugin.Log.LogInfo("Tavern: a celebration for " + PackConfig.CelebrationMinutes.Value + " min (" + Loc.En(reasonBoth) + ")");
            }
            catch (Exception e) { Plugin.Log.LogError("Tavern: celebration failed: " + e); }
        }

        private void Broadcast() => Send(0L);

        private void Send(long peer)
        {
            // Only a broadcast pushes back the refresh timer, so answering one peer's hello does
            // not delay everyone else's refresh.
            if (peer == 0L) _nextRefresh = Time.time + RefreshSeconds;  // the refresh is for everyone, not for whoever just joined
            if (Celebrating && peer == 0L) Save();   // a restart mid-celebration keeps the countdown
            // The seconds left are clamped at zero, so once the end has passed the value sent is 0
            // rather than negative.
            TavernNet.SendState(peer, Celebrating, Mathf.Max(0f, _celebrationUntil - Time.time), _celebrationKey);
        }

        internal void OnHello(long peer) => Send(peer);

        private static List<(long peer, Vector3 pos)> Players()
        {
            // Ready peers with their reference positions. On a host that is also playing, the
            // local player is not among the peers, so it is added under the routed RPC id.
            var list = ZNet.instance.GetPeers().Where(p => p.IsReady()).Select(p => (p.m_uid, p.m_refPos)).ToList();
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                list.Add((ZRoutedRpc.instance.m_id, Player.m_localPlayer.transform.position));
            return list;
        }

        private static Vector3? PlayerPosition(long peer)
        {
            foreach (var p in Players()) if (p.peer == peer) return p.pos;
            return null;
        }

        // ---------- persistence ----------

        private void Save()
        {
            if (_savePath == null) return;
            try
            {
                var pkg = new ZPackage();
                pkg.Write(SaveVersion);
                pkg.Write(_lastFeastDay.Count);
                foreach (var kv in _lastFeastDay) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
                // Stores the seconds left rather than the absolute Time.time, so Load can rebuild
                // the end time after a restart.
                pkg.Write(Celebrating ? _celebrationUntil - Time.time : 0f);
                pkg.Write(_celebrationKey);
                SafeFile.WriteAtomic(_savePath, pkg.GetArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Tavern: could not save " + _savePath + ": " + e.Message); }
        }

        private void Load()
        {
            // No file means a fresh start: no feast days and no celebration.
            if (!File.Exists(_savePath)) return;
            try
            {
                var pkg = new ZPackage(File.ReadAllBytes(_savePath));
                int version = pkg.ReadInt();
                // Version 1 files end after the feast days, so the celebration fields are read
                // only from version 2 on.
                if (version < 1 || version > SaveVersion)
                {
                    SafeFile.Quarantine(_savePath, "Tavern", "unknown save version " + version);
                    return;
                }
                int count = pkg.ReadInt();
                // If a player id appears more than once, the last value read wins. If any read
                // fails, the catch quarantines the file and clears the days loaded so far.
                for (int i = 0; i < count; i++) _lastFeastDay[pkg.ReadLong()] = pkg.ReadInt();
                if (version >= 2)
                {
                    var left = pkg.ReadSingle();
                    var key = pkg.ReadInt();
                    if (left > 0f) { _celebrationUntil = Time.time + left; _celebrationKey = key;
                        Plugin.Log.LogInfo("Tavern: the celebration goes on for " + (left / RefreshSeconds).ToString("0.0") + " min"); }
                }
            }
            catch (Exception e) { SafeFile.Quarantine(_savePath, "Tavern", e.Message); _lastFeastDay.Clear(); }
        }

        /// <summary>
        /// One open toast. Guests maps each player id to the peer to answer and the name to
        /// announce, and the initiator is added as its first guest.
        /// </summary>
        private sealed class Toast
        {
            public ZDOID Table;
            public Vector3 Position;
            public float EndsAt;
            public long InitiatorId;
            public string InitiatorName;
            public int Key;
            public readonly Dictionary<long, (long peer, string name)> Guests = new Dictionary<long, (long, string)>();
        }
    }
}
