/*
 * Keeps the host's record of world events and each player's tallies, saved per world and sent to
 * clients. Start replaces any earlier instance, builds the save path from the world name and UID,
 * and loads the file. Each recorder runs through Record, which checks the config switches and logs
 * failures. Add stores, trims, saves and sends an entry; Count bumps tallies and announces titles.
 * Client messages are accepted only after Owns matches the peer to its registered character, and
 * deferred tally changes are flushed by Update or on shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using ValdeTra.Caravan;
using ValdeTra.BloodMoon;
using ValdeTra.Contracts;
using ValdeTra.Legends;

namespace ValdeTra.Tavern
{
  // The world's memory, on the host: the entries and what every known player
  // has done. Only the recent tail is sent on hello.
  internal sealed class SagaServer : MonoBehaviour
  {
    /// <summary>
    /// Add drops the oldest entries past this cap; appending a 501st entry removes index 0.
    /// </summary>
    private const int MaxEntries = 500;
    /// <summary>
    /// With 350 stored entries, OnHello sends indices 250 to 349.
    /// </summary>
    internal const int SentEntries = 100;
    private readonly List<SagaEntry> _entries = new List<SagaEntry>();
    /// <summary>
    /// Keyed by the character's player id, not the network peer id.
    /// </summary>
    private readonly Dictionary<long, SagaPlayer> _players = new Dictionary<long, SagaPlayer>();
    private string _savePath;
    /// <summary>
    /// Time.time at which pending tally changes get saved and sent; -1 means nothing is pending.
    /// </summary>
    private float _flushAt = -1f;

    internal static SagaServer Instance { get; private set; }

    internal static void Start(ZNet znet)
    {
      // Unity destroys the old object later, so its OnDestroy still flushes its pending changes to
      // its own file.
      if (Instance != null) Destroy(Instance.gameObject);
      var go = new GameObject("ValdeTra_SagaServer");
      Instance = go.AddComponent<SagaServer>();
      // Splitting on invalid file-name characters and joining the pieces removes them; "My:World"
      // becomes "MyWorld".
      var world = string.Concat(znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
      Instance._savePath = Path.Combine(Paths.ConfigPath, "ValdeTra", "boards",
        $"saga_{world}_{znet.GetWorldUID()}.bin");
      // Load reads _savePath, so the path has to be set first.
      Instance.Load();
    }

    private void OnDestroy()
    {
      Flush();
      // When Start has already put a new instance in place, this check keeps the old one's
      // teardown from clearing it.
      if (Instance == this) Instance = null;
    }

    private void OnApplicationQuit() { Flush(); }

    private void Flush()
    {
      // Only deferred changes need saving here; immediate changes were saved when they happened.
      if (_flushAt < 0f) return;
      _flushAt = -1f;
      Save();
    }

    /// <summary>
    /// When this is false, Record skips every recorder without logging anything.
    /// </summary>
    private static bool On => PackConfig.Enabled.Value && PackConfig.TavernEnabled.Value
      && ZRoutedRpc.instance != null;

    /// <summary>
    /// Entries get day 0 when there is no environment manager.
    /// </summary>
    private static int Day => EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0;

    // the same person might appear twice in a roster
    private static List<(long, string)> Distinct(IEnumerable<(long, string)> people)
      => (people ?? Enumerable.Empty<(long, string)>())
          .Where(p => p.Item1 != 0).GroupBy(p => p.Item1)
          .Select(g => (g.Key, string.IsNullOrEmpty(g.First().Item2) ? "?" : g.First().Item2)).ToList();

    // ---- what the saga records ----

    internal void BloodMoonSurvived()
    {
      // Everyone online is credited; the peer id from Online is dropped and the player id and name
      // are kept.
      Record("blood moon", () =>
      {
        var people = Distinct(Online().Select(p => (p.Item2, p.Item3)));
        // Passing counted lets Add skip its own player broadcast, because Count's Changed sends
        // one.
        Add(new SagaEntry { Kind = SagaKind.BloodMoon, People = people }, people.Count > 0);
        Count(people, SagaStat.BloodMoons);
      });
    }

    internal void RaidRepelled(int tier, string nameRu, string nameEn,
      IEnumerable<(long, string)> defenders) => Record("raid", () =>
      {
        var people = Distinct(defenders);
        Add(new SagaEntry
        {
          Kind = SagaKind.RaidRepelled, Number = tier, NameRu = nameRu, NameEn = nameEn, People = people,
        }, people.Count > 0);
        Count(people, SagaStat.Raids);
      });

    /// <summary>
    /// A failed raid credits no one, so Add sends the player summary itself.
    /// </summary>
    internal void RaidFailed(int tier, string nameRu, string nameEn) => Record("raid", () =>
      Add(new SagaEntry { Kind = SagaKind.RaidFailed, Number = tier, NameRu = nameRu, NameEn = nameEn }));

    internal void LegendSlain(LegendDef legend, IEnumerable<(long, string)> victors)
      => Record("legend", () =>
      {
        var people = Distinct(victors);
        // NameEn falls back to Name when the legend has no English name.
        Add(new SagaEntry
        {
          Kind = SagaKind.LegendSlain, Id = legend.Id, NameRu = legend.Name,
          NameEn = legend.NameEn ?? legend.Name, People = people,
        }, people.Count > 0);
        Count(people, SagaStat.Legends);
      });

    // the legend gone, never slain
    internal void LegendLeft(LegendDef legend) => Record("legend", () =>
      Add(new SagaEntry
      {
        Kind = SagaKind.LegendLeft, Id = legend.Id, NameRu = legend.Name,
        NameEn = legend.NameEn ?? legend.Name,
      }));

    internal void BossDefeated(string prefab, IEnumerable<(long, string)> near)
      => Record("boss", () =>
      {
        var people = Distinct(near);
        // A null prefab is stored as an empty Id.
        Add(new SagaEntry { Kind = SagaKind.Boss, Id = prefab ?? "", People = people }, people.Count > 0);
        Count(people, SagaStat.Bosses);
      });

    internal void Feast(IEnumerable<(long, string)> guests, bool solo) => Record("feast", () =>
    {
      var people = Distinct(guests);
      // Number is the guest count after duplicates and id 0 are removed.
      Add(new SagaEntry { Kind = SagaKind.Feast, Number = people.Count, Solo = solo, People = people }, people.Count > 0);
      Count(people, SagaStat.Feasts, soon: true);
    });

    internal void Celebration(string reasonBoth) => Record("celebration", () =>
      Add(new SagaEntry { Kind = SagaKind.Celebration, Text = reasonBoth ?? "" }));

    private static void Record(string what, Action write)
    {
      // Exceptions are logged here, so a failed saga write never reaches the caller.
      try { if (On) write(); }
      catch (Exception err) { Plugin.Log.LogError($"Saga: {what} not recorded: {err}"); }
    }

    private void Add(SagaEntry entry, bool counted = false)
    {
      // The day is stamped here, so callers never set it.
      entry.Day = Day;
      _entries.Add(entry);
      // RemoveRange trims from the front, which keeps the newest MaxEntries entries.
      if (_entries.Count > MaxEntries)
        _entries.RemoveRange(0, _entries.Count - MaxEntries);
      // Entries are saved at once, even when the tallies that go with them are deferred.
      Save();
      SagaNet.SendEntries(0, false, new[] { entry });
      // When counted is true, the summary is sent either at once or by the five-second flush,
      // depending on Count's soon flag.
      if (!counted) SendPlayers(0);   // counts follow by themselves a moment later
      Plugin.Log.LogInfo($"Saga: day {entry.Day}, {entry.Kind} {entry.Id} ({entry.People.Count} people)");
    }

    // ---- the ledger ----

    internal void ContractsDone(IEnumerable<(long, string)> people) => Record("contract",
      () => Count(Distinct(people), SagaStat.Contracts));

    /// <summary>
    /// Every online player is credited with the blessing.
    /// </summary>
    internal void BlessingGranted() => Record("blessing",
      () => Count(Distinct(Online().Select(p => (p.Item2, p.Item3))), SagaStat.Blessings));

    internal void Traded(long peer) => Record("trade", () =>
    {
      var (playerId, name) = PlayerOf(peer);
      // Trades from a peer with no known character (id 0) are dropped.
      if (playerId != 0) Count(new List<(long, string)> { (playerId, name) }, SagaStat.Trades, soon: true);
    });

    // ---- the night ----

    internal void NightKill(long playerId, string name) => Record("night kill",
      () => Count(Distinct(new[] { (playerId, name) }), SagaStat.NightKills, soon: true));

    internal void ToastRaised(long playerId, string name) => Record("toast",
      () => Count(Distinct(new[] { (playerId, name) }), SagaStat.Toasts, soon: true));

    // what a deed adds to its doers' tallies
    private void Count(List<(long, string)> people, SagaStat stat, bool soon = false)
    {
      // Distinct may have removed everyone, for example when the only id was 0.
      if (people.Count == 0) return;   // no one to hold it
      foreach (var p in people)
      {
        var player = PlayerFor(p.Item1, p.Item2);
        // Counts are indexed by SagaStat value, so the enum order matches the saved array.
        player.Counts[(int)stat]++;
        // Checking after each increment lets a title be announced as soon as its threshold is
        // crossed.
        Announce(player);
      }
      Changed(soon);
    }

    private void Reach(SagaPlayer player, SagaStat stat, int value)
    {
      // Client totals only raise a stat: with 40 stored builds, a report of 38 is ignored and a
      // report of 45 sets 45.
      if (value <= player.Counts[(int)stat]) return;
      player.Counts[(int)stat] = value;
      Announce(player);
      Changed(soon: true);
    }

    private static void Announce(SagaPlayer player)
    {
      // Titles already in Announced are skipped, and that set is saved, so each title is announced
      // once per player.
      foreach (var title in SagaTitles.Earned(player.Counts).Where(t => !player.Announced.Contains(t.Id)).ToList())
      {
        player.Announced.Add(title.Id);
        SagaNet.NewTitle(player.Id, player.Name, title.Id);
        Plugin.Log.LogInfo($"Saga: {player.Name} earns the title {title.Id}");
      }
    }

    private void Changed(bool soon)
    {
      // The first deferred change sets the deadline five seconds ahead, and later ones don't push
      // it back. An immediate change cancels the wait and also saves the pending ones.
      if (soon) { if (_flushAt < 0f) _flushAt = Time.time + 5f; }
      else { _flushAt = -1f; Save(); SendPlayers(0); }
    }

    private void Update()
    {
      // A flush waits while routed RPC is unavailable.
      if (_flushAt >= 0f && Time.time >= _flushAt && ZRoutedRpc.instance != null) Changed(soon: false);
    }

    /// <summary>
    /// Returns null for an unknown player or one with no worn title.
    /// </summary>
    internal string WornId(long playerId)
      => _players.TryGetValue(playerId, out var p) ? p.Worn?.Id : null;

    private SagaPlayer PlayerFor(long id, string name)
    {
      if (!_players.TryGetValue(id, out var player)) _players[id] = player = new SagaPlayer { Id = id };
      // The "?" placeholder never overwrites a real name, and a null name keeps the stored one.
      if (!string.IsNullOrEmpty(name) && name != "?") player.Name = name;
      return player;
    }

    /// <summary>
    /// Version 2 added each player's mead kinds; Load accepts versions 1 and 2.
    /// </summary>
    private const int SaveVersion = 2;

    // ---- the messages ----

    internal void OnHello(long peer)
    {
      try
      {
        // Mathf.Max keeps the start at 0 when there are fewer than SentEntries entries.
        int from = Mathf.Max(0, _entries.Count - SentEntries);
        SagaNet.SendEntries(peer, true, _entries.GetRange(from, _entries.Count - from));
        SendPlayers(peer);
      }
      catch (Exception err) { Plugin.Log.LogError($"Saga: hello failed: {err}"); }
    }

    internal void OnWear(long peer, long playerId, string choice)
    {
      try
      {
        if (!Owns(peer, playerId)) return;
        // Besides known title ids, only "" and "-" are accepted; other choices are silently
        // dropped.
        if (choice != "" && choice != "-" && SagaTitles.Get(choice) == null) return;
        PlayerFor(playerId, null).Choice = choice;
        Save();
        SendPlayers(0);
      }
      catch (Exception err) { Plugin.Log.LogError($"Saga: title choice failed: {err}"); }
    }

    // ---- the drinking ----

    // a drink: the kind first, then the count
    internal void OnDrink(long peer, long playerId, string name, string meadId)
      => Record("drink", () =>
      {
        if (!Owns(peer, playerId)) return;
        var player = PlayerFor(playerId, name);
        // Names longer than 32 characters are ignored. HashSet.Add returns false for a repeat, so
        // MeadKinds changes only when a new kind is drunk.
        if (!string.IsNullOrEmpty(meadId) && meadId.Length <= 32 && player.MeadKinds.Add(meadId))
          player.Counts[(int)SagaStat.MeadKinds] = player.MeadKinds.Count;
        // MeadKinds is set before this call, so Count's Announce sees both stats updated.
        Count(new List<(long, string)> { (playerId, name) }, SagaStat.Meads, soon: true);
      });

    internal void OnHangover(long peer, long playerId, string name)
      => Record("hangover", () =>
      {
        if (Owns(peer, playerId)) Count(new List<(long, string)> { (playerId, name) }, SagaStat.Hangovers, soon: true);
      });

    internal void OnNightKill(long peer, long playerId, string name)
    {
      // Night kills are ignored while ContractServer.Counting is set or no blood moon is risen.
      if (ContractServer.Counting || !BloodMoonServer.Risen) return;
      if (Owns(peer, playerId)) NightKill(playerId, name);
    }

    // the everyday tallies, only what grew
    internal void OnStats(long peer, long playerId, string name,
      int builds, int trees, int deaths) => Record("stats", () =>
    {
      if (!Owns(peer, playerId)) return;
      var player = PlayerFor(playerId, name);
      // Each stat goes through Reach, so only the totals that grew trigger a save or a title.
      Reach(player, SagaStat.Builds, builds);
      Reach(player, SagaStat.Trees, trees);
      Reach(player, SagaStat.Deaths, deaths);
    });

    // who sent it, by the peer's registered character
    internal static (long, string) PlayerOf(long peer)
    {
      // The host's own peer id is resolved from the local player.
      if (ZRoutedRpc.instance != null && peer == ZRoutedRpc.instance.m_id)
      {
        var player = Player.m_localPlayer;   // the host plays too
        return player == null ? (0L, "?") : (player.GetPlayerID(), player.GetPlayerName());
      }
      var p = ZNet.instance != null ? ZNet.instance.GetPeer(peer) : null;
      var zdo = p != null && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.m_characterID) : null;
      // The player id comes from the peer's character ZDO and the name from the peer. An unknown
      // peer or character gives (0, "?").
      return zdo == null ? (0L, "?") : (zdo.GetLong(ZDOVars.s_playerID, 0L), p.m_playerName);
    }

    internal string WornIdOfPeer(long peer)
    {
      var id = PlayerOf(peer).Item1;
      // An unresolved peer has no worn title.
      return id == 0 ? null : WornId(id);
    }

    // a peer may speak only for the character registered against it
    private static bool Owns(long peer, long playerId)
    {
      // Player id 0 never belongs to anyone, so messages about it are refused.
      if (playerId == 0) return false;
      if (ZRoutedRpc.instance != null && peer == ZRoutedRpc.instance.m_id)
        return Player.m_localPlayer == null || Player.m_localPlayer.GetPlayerID() == playerId;
      var p = ZNet.instance != null ? ZNet.instance.GetPeer(peer) : null;
      var zdo = p != null && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.m_characterID) : null;
      long owned = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
      return owned != 0 && owned == playerId;   // no character known yet: refused
    }

    private void SendPlayers(long peer)
    {
      // Both counts come only from the retained entries, so they stop growing once trimming
      // starts.
      int raids = _entries.Count(e => e.Kind == SagaKind.RaidRepelled);
      var lastMoon = _entries.LastOrDefault(e => e.Kind == SagaKind.BloodMoon);
      // -1 stands for no blood moon among the kept entries.
      SagaNet.SendPlayers(peer, _entries.Count, raids, lastMoon != null ? lastMoon.Day : -1, _players.Values);
    }

    private static List<(long, long, string)> Online()
    {
      var list = new List<(long, long, string)>();
      // Only ready peers are included. A peer whose character ZDO is missing gets id 0, which
      // Distinct later drops.
      foreach (var p in ZNet.instance.GetPeers().Where(p => p.IsReady()))
      {
        var zdo = ZDOMan.instance.GetZDO(p.m_characterID);
        long id = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        list.Add((p.m_uid, id, p.m_playerName));
      }
      var local = Player.m_localPlayer;
      // On a non-dedicated host, the local player is added under the host's routed RPC id.
      if (!ZNet.instance.IsDedicated() && local != null)
        list.Add((ZRoutedRpc.instance.m_id, local.GetPlayerID(), local.GetPlayerName()));
      return list;
    }

    // ---- saving ----

    private void Save()
    {
      // There is no save path until Start has set one.
      if (_savePath == null) return;
      try
      {
        var pkg = new ZPackage();
        // Layout: version, entries, then for each player the id, name, count-prefixed stats,
        // choice, count-prefixed titles and count-prefixed mead kinds. Load reads them in this
        // same order.
        pkg.Write(SaveVersion);
        pkg.Write(_entries.Count);
        foreach (var entry in _entries) entry.Write(pkg);
        pkg.Write(_players.Count);
        foreach (var player in _players.Values)
        {
          pkg.Write(player.Id); pkg.Write(player.Name ?? "");
          // Writing the length lets Load read files saved with a different number of stats.
          pkg.Write(player.Counts.Length);
          foreach (var count in player.Counts) pkg.Write(count);
          pkg.Write(player.Choice ?? "");
          pkg.Write(player.Announced.Count);
          foreach (var id in player.Announced) pkg.Write(id);
          pkg.Write(player.MeadKinds.Count);
          foreach (var id in player.MeadKinds) pkg.Write(id);
        }
        SafeFile.WriteAtomic(_savePath, pkg.GetArray());
      }
      catch (Exception err) { Plugin.Log.LogWarning($"Saga: could not save {_savePath}: {err.Message}"); }
    }

    private void Load()
    {
      // With no file, the saga starts empty.
      if (!File.Exists(_savePath)) return;
      try
      {
        var pkg = new ZPackage(File.ReadAllBytes(_savePath));
        int version = pkg.ReadInt();
        // A file with an unknown version is quarantined and the saga starts empty.
        if (version < 1 || version > SaveVersion)
        {
          SafeFile.Quarantine(_savePath, "Saga", $"unknown save version {version}");
          return;
        }
        int entries = pkg.ReadInt();
        for (int i = 0; i < entries; i++) _entries.Add(SagaEntry.Read(pkg));
        int players = pkg.ReadInt();
        for (int i = 0; i < players; i++)
        {
          var player = new SagaPlayer { Id = pkg.ReadLong(), Name = pkg.ReadString() };
          int stats = pkg.ReadInt();
          // Extra saved stats are discarded and missing ones stay zero; 14 saved stats with 16 in
          // the enum leaves the last two at 0.
          for (int k = 0; k < stats; k++) { int count = pkg.ReadInt(); if (k < player.Counts.Length) player.Counts[k] = count; }
          player.Choice = pkg.ReadString();
          int announced = pkg.ReadInt();
          for (int k = 0; k < announced; k++) player.Announced.Add(pkg.ReadString());
          // Version 1 files have no mead kinds.
          if (version >= 2)
            for (int k = pkg.ReadInt(); k-- > 0;) player.MeadKinds.Add(pkg.ReadString());
          // If an id appears twice, the later record replaces the earlier one.
          _players[player.Id] = player;
        }
        Plugin.Log.LogInfo($"Saga: {_entries.Count} entries, {_players.Count} players");
      }
      catch (Exception err)
      {
        // Any read error quarantines the file and clears whatever had been read, so no half-loaded
        // saga remains.
        SafeFile.Quarantine(_savePath, "Saga", err.Message);
        _entries.Clear(); _players.Clear();
      }
    }
  }
}
