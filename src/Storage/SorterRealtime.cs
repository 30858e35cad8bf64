using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using ValdeTra.Caravan;
using ValdeTra.Contracts;
using UnityEngine;

namespace ValdeTra.Storage
{
  // Sorts the moment an item reaches a marked sorter.
  //
  // While a sorter chest is open here, every change to its contents is swept:
  // what is new is taken out and sent to the sorter's owner (SorterNet), which
  // answers with where it was placed. A request is kept and sent again until it
  // is answered, and answers are confirmed back in batches; what no route took
  // comes back to the sorter chest or to the player.
  //
  // The requests are written to disk on the sending copy, so a copy that goes
  // down with one unanswered sends it again on the next start.
  [HarmonyPatch]
  internal sealed class SorterRealtime : MonoBehaviour
  {
    private static SorterRealtime _instance;

    private readonly Dictionary<long, Pending> _pending = new Dictionary<long, Pending>();
    private readonly HashSet<long> _confirm = new HashSet<long>();
    private readonly System.Random _random = new System.Random();
    private readonly Dictionary<ItemDrop.ItemData, int> _parked = new Dictionary<ItemDrop.ItemData, int>();
    private readonly List<(string key, Sprite icon, string name, string route, int amount)> _routed
        = new List<(string key, Sprite icon, string name, string route, int amount)>();
    private readonly List<(WearNTear piece, float until)> _glow = new List<(WearNTear piece, float until)>();

    /// <summary>
    /// Measured from the last successful Transmit.
    /// </summary>
    private const float ResendSeconds = 5f;    // a lost delivery never sorts otherwise
    /// <summary>
    /// Every new placement pushes the flush back, so answers arriving close together share one set
    /// of messages.
    /// </summary>
    private const float FlushSeconds = 0.3f;
    private const float GlowSeconds = 1.5f;
    private const float GlowPulse = 0.15f;
    private const int MaxLines = 4;
    private const int FileVersion = 2;
    private const float ConfirmSeconds = 2f;
    /// <summary>
    /// Counts unanswered sends plus confirmations not yet sent. A sweep stops taking stacks once
    /// 100 are out.
    /// </summary>
    internal const int MaxInFlight = 100;

    private float _confirmAt;
    /// <summary>
    /// The world and profile whose file was read. Save writes to the same file. A profile of 0
    /// means nothing has loaded yet, and Save does nothing.
    /// </summary>
    private (long, long) _loadedFor;
    private Container _open;
    private bool _dirty;
    private float _flushAt;
    private float _nextGlow;
    private float _nextResend;
    private Player _greeted;

    /// <summary>
    /// Headless copies never create one.
    /// </summary>
    internal static void Ensure()
    {
      if (_instance != null || UiState.Headless) return;
      var obj = new GameObject("ValdeTra_SorterRealtime");
      DontDestroyOnLoad(obj);
      _instance = obj.AddComponent<SorterRealtime>();
    }

    /// <summary>
    /// A new game drops all in-memory state. Clearing _loadedFor makes the file for the next world
    /// and profile be read again.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.Start)), HarmonyPostfix]
    private static void OnGameStart()
    {
      if (_instance == null) return;
      _instance._pending.Clear();
      _instance._confirm.Clear();
      _instance._loadedFor = default;
      _instance._open = null;
      _instance._parked.Clear();
      _instance._routed.Clear();
      _instance._glow.Clear();
    }

    // Every change Valheim reports about the open sorter's contents.
    [HarmonyPatch(typeof(Container), nameof(Container.OnContainerChanged)), HarmonyPostfix]
    private static void AfterContainerChanged(Container __instance)
    {
      if (_instance != null && _instance._open != null && __instance == _instance._open)
        _instance._dirty = true;
    }

    private void Update()
    {
      if (!PackConfig.Enabled.Value) return;
      try
      {
        var player = Player.m_localPlayer;
        // Greets once per Player object, so a new local player greets again.
        if (player != null && player != _greeted && ZRoutedRpc.instance != null)
        {
          _greeted = player;
          SorterNet.Greet();
        }

        TrackOpenSorter();
        if (_dirty) { _dirty = false; Sweep(); }

        // Loading, resending and confirming run at most once a second, not every frame.
        if (Time.time >= _nextResend)
        {
          _nextResend = Time.time + 1f;
          EnsureLoaded();
          Resend();
          SendConfirm();
        }

        if (_routed.Count > 0 && Time.time >= _flushAt)
          Flush();
        Glow();
      }
      catch (Exception e)
      {
        // Clearing _dirty stops a throwing sweep from being retried every frame.
        Plugin.Log.LogError("Sorting chest (live): " + e);
        _dirty = false;
      }
    }

    private void TrackOpenSorter()
    {
      var gui = InventoryGui.instance;
      var open = gui != null && InventoryGui.IsVisible() ? gui.m_currentContainer : null;
      if (open == _open) return;
      // The snapshot makes everything already in the chest when it is opened count as seen, so
      // only what is added later is sent.
      _open = IsLiveSorter(open) ? open : null;

      _parked.Clear();
      if (_open != null)
        foreach (var item in _open.GetInventory().GetAllItems())
          _parked[item] = item.m_stack;
    }

    private static bool IsLiveSorter(Container container)
    {
      if (container == null || container.m_nview == null || !container.m_nview.IsValid()
          || Player.m_localPlayer == null)
        return false;
      return ZdoChests.IsSorter(container.m_nview.GetZDO())
          && StorageMarks.SorterTableAt(container.transform.position) != null;
    }

    // Sends what the chest holds beyond what earlier sweeps already saw:
    // `_parked` maps each item of `_open`'s inventory to how much of it was
    // already accounted for. A stack that grew gives up only the part that
    // grew; a stack not seen before is taken out whole.
    private void Sweep()
    {
      if (_open == null || _open.m_nview == null || !_open.m_nview.IsValid() || ZRoutedRpc.instance == null)
        return;
      // Another copy owns the chest's data. Taking items out here could be undone, so the sweep
      // waits.
      if (!_open.m_nview.IsOwner())
      {
        _dirty = true; // the open we saw belongs to someone else; wait for it to be ours
        return;
      }
      EnsureLoaded();

      var inventory = _open.GetInventory();
      // The stack being dragged out of this chest is left alone.
      var dragged = InventoryGui.instance != null && InventoryGui.instance.m_dragInventory == inventory
          ? InventoryGui.instance.m_dragItem : null;

      // Entries for items no longer in the chest are dropped, so the map never holds stale items.
      foreach (var item in _parked.Keys.Where(i => !inventory.ContainsItem(i)).ToList()) _parked.Remove(item);

      var sent = false;
      foreach (var item in inventory.GetAllItems().ToList())
      {
        if (InFlight >= MaxInFlight) break;
        if (ReferenceEquals(item, dragged))
          continue; // mid-drag; settles when it is placed

        if (_parked.TryGetValue(item, out var seen))
        {
          // A stack that shrank is clamped down to what it holds, or the next
          // grow would look like nothing happened.
          if (item.m_stack <= seen)
          {
            _parked[item] = item.m_stack;
          }
          else
          {
            // Seen 5, now 8: a stack of 3 is sent and the chest stack is set back to 5, with its
            // entry still at 5.
            var increment = item.m_stack - seen;
            var added = item.Clone();
            added.m_stack = increment;
            item.m_stack = seen;
            Send(added);
            sent = true;
          }
        }
        else
        {
          // A stack not seen before leaves the chest whole.
          var added = item.Clone();
          inventory.m_inventory.Remove(item);
          Send(added);
          sent = true;
        }
      }

      // One change for the whole sweep rather than one per stack.
      if (sent) inventory.Changed(false, false);
    }

    private int InFlight => _pending.Count + _confirm.Count;

    // Confirmations sent free room for more in flight: the open sorter is
    // swept again.
    private void RoomFreed()
    {
      if (_open != null) _dirty = true;
    }

    private void Send(ItemDrop.ItemData item)
    {
      // The sent copy must not arrive marked as equipped.
      item.m_equipped = false;

      // The single stack is packed as a one-slot inventory at 0,0. That form is what is sent and
      // stored on disk.
      var inventory = new Inventory("route", null, 8, 4);
      var stack = item.Clone();
      stack.m_gridPos = new Vector2i(0, 0);
      inventory.m_inventory.Add(stack);
      var pkg = new ZPackage();
      inventory.Save(pkg);

      long id;
      // Two random draws mixed with the clock. 0 and any id already pending are drawn again.
      do { id = ((long)_random.Next() << 32) ^ (uint)_random.Next() ^ DateTime.UtcNow.Ticks; }
      while (id == 0 || _pending.ContainsKey(id));
      var pending = new Pending
      {
        Id = id, Sorter = _open.m_nview.GetZDO().m_uid,
        Data = pkg.GetArray(), Item = item.Clone(),
      };
      // The request is on disk before it is transmitted, so a crash right after sending still
      // resends it.
      _pending[id] = pending;
      Save();
      Transmit(pending);
    }

    private static void Transmit(Pending pending)
    {
      var pkg = new ZPackage();
      pkg.Write(pending.Id);
      pkg.Write(pending.Sorter);
      pkg.Write(pending.Data);
      pkg.Write(pending.Item.m_shared.m_maxStackSize);
      // A send that Route refuses keeps its old SentAt, so the next Resend pass tries it again.
      if (SorterNet.Route(pkg)) pending.SentAt = Time.time;
    }

    // Re-sends what no sorter has acknowledged placing once it has gone
    // unanswered for ResendSeconds. The payload is built once, when the stack
    // is sent, and re-used for every resend.
    private void Resend()
    {
      if (_pending.Count == 0 || ZRoutedRpc.instance == null || Player.m_localPlayer == null)
        return;
      foreach (var pending in _pending.Values)
        if (Time.time - pending.SentAt >= ResendSeconds)
          Transmit(pending);
    }

    internal static void OnRouted(ZPackage pkg)
    {
      if (_instance != null) _instance.Routed(pkg);
    }

    /// <summary>
    /// Layout: id, status, count, then count entries of chest, route and amount.
    /// </summary>
    private void Routed(ZPackage pkg)
    {
      var id = pkg.ReadLong();
      var status = (SorterNet.Msg)pkg.ReadInt();
      var count = pkg.ReadInt();
      var placed = new List<(ZDOID chest, string route, int amount)>();
      for (var i = 0; i < count; i++)
      {
        var chest = pkg.ReadZDOID();
        var route = pkg.ReadString();
        placed.Add((chest, route, pkg.ReadInt()));
      }
      // An id that is no longer pending, such as a second answer to a resent request, is still
      // confirmed so the sorter stops answering. Nothing is returned twice.
      if (!_pending.TryGetValue(id, out var pending))
      {
        Confirmed(id);
        Save();
        return;
      }
      _pending.Remove(id);
      Confirmed(id);
      Save();

      var item = pending.Item;
      var moved = 0;
      foreach (var (chest, route, amount) in placed)
      {
        moved += amount;
        _routed.Add((StorageScanner.Key(item), item.GetIcon(), Localization.instance.Localize(item.m_shared.m_name),
                     route, amount));
        GlowChest(chest);
      }
      if (moved > 0) _flushAt = Time.time + FlushSeconds;

      // What the routes did not take goes back.
      var remainder = item.m_stack - moved;
      if (remainder > 0)
        GiveBack(pending, remainder, status);
    }

    // Added once an answer for it has been heard; sent back to the sorter in
    // batches.
    private void Confirmed(long id)
    {
      // The batch timer starts with the first id, so ids heard later ride along in the same batch.
      if (_confirm.Count == 0) _confirmAt = Time.time + ConfirmSeconds;
      _confirm.Add(id);
    }

    private void SendConfirm()
    {
      if (_confirm.Count == 0 || Time.time < _confirmAt || Player.m_localPlayer == null) return;
      // A confirm that fails to send is kept and tried again on the next pass.
      if (!SorterNet.Confirm(_confirm)) return;
      _confirm.Clear();
      Save();
      RoomFreed();
    }

    // What no route would take. The stack has already left the sorter chest,
    // so it goes back into it if it is open here, else into the player's
    // inventory, and if that is full it is dropped where they stand. With no
    // living player it is handed on to ContractNet.
    private void GiveBack(Pending pending, int amount, SorterNet.Msg status)
    {
      var item = pending.Item.Clone();
      item.m_stack = amount;
      var name = Localization.instance.Localize(item.m_shared.m_name);
      var what = $"{name} ×{amount}";

      var player = Player.m_localPlayer;
      if (player == null || player.IsDead())
      {
        ContractNet.GiveOrKeep(StorageScanner.Key(item), amount, -1);
        return;
      }

      var returned = false;
      if (_open != null && _open.m_nview != null && _open.m_nview.IsValid() && _open.m_nview.IsOwner()
          && _open.m_nview.GetZDO().m_uid == pending.Sorter
          && FreeSlot(_open.GetInventory(), out var slot))
      {
        item.m_gridPos = slot;
        _parked[item] = item.m_stack; // this copy now holds it; the sweep must not take it back out
        _open.GetInventory().m_inventory.Add(item);
        _open.GetInventory().Changed(false, false);
        returned = true;
      }
      if (!returned && !player.GetInventory().AddItem(item) && item.m_stack > 0)
        ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward + Vector3.up,
                          Quaternion.identity);

      string reason;
      switch (status)
      {
        // Any remainder on an Ok answer is reported as lack of room too.
        case SorterNet.Msg.Ok:
        case SorterNet.Msg.NoRoom:
          reason = Loc.T("Нет места: " + what + " — пометьте ещё сундуки",
                         "No room: " + what + " — mark more chests");
          break;
        default:
          reason = SorterNet.MsgText(status, 0) + ": " + what;
          break;
      }
      if (!returned) reason += Loc.T("\n(возвращено в инвентарь)", "\n(returned to your inventory)");
      player.Message(MessageHud.MessageType.Center, reason);
    }

    /// <summary>
    /// Row by row, the first empty cell. (-1, -1) when there is none.
    /// </summary>
    private static bool FreeSlot(Inventory inventory, out Vector2i slot)
    {
      for (var y = 0; y < inventory.GetHeight(); y++)
        for (var x = 0; x < inventory.GetWidth(); x++)
          if (inventory.GetItemAt(x, y) == null)
          {
            slot = new Vector2i(x, y);
            return true;
          }
      slot = new Vector2i(-1, -1);
      return false;
    }

    private void Flush()
    {
      var player = Player.m_localPlayer;
      // One line per item kind and route, with amounts summed across answers.
      var byRoute = _routed.GroupBy(r => (r.key, r.route)).Select(g => (
          g.First().icon, g.First().name, g.Key.route,
          amount: g.Sum(r => r.amount))).ToList();
      _routed.Clear();
      if (player == null || byRoute.Count == 0) return;

      // MaxLines counts the summary too. 4 groups give 4 lines; 6 groups give 3 lines plus one for
      // the other 3.
      var lines = byRoute.Count <= MaxLines ? byRoute.Count : MaxLines - 1;
      for (var i = 0; i < lines; i++)
      {
        var (icon, name, route, amount) = byRoute[i];
        player.Message(MessageHud.MessageType.TopLeft,
                       $"{name} ×{amount} → {CategoryLabel(route)}", 0, icon);
      }
      if (lines < byRoute.Count)
      {
        var rest = byRoute.Skip(lines).Sum(r => r.amount);
        player.Message(MessageHud.MessageType.TopLeft,
                       Loc.T($"…и ещё {byRoute.Count - lines} вид. ({rest} шт.) → по складским сундукам",
                             $"…and {byRoute.Count - lines} more kinds ({rest} items) → storage chests"),
                       0, null);
      }
      PlaySound(player);
    }

    private static string CategoryLabel(string id)
        => string.IsNullOrEmpty(id) ? Loc.T("складской сундук", "storage chest") : StorageMarks.CategoryName(id);

    private static GameObject _sound;
    private static bool _soundLooked;

    private static void PlaySound(Player player)
    {
      // Looked up only once. A prefab with a ZNetView is not used, and the inventory move effect
      // plays instead.
      if (!_soundLooked && ZNetScene.instance != null)
      {
        _soundLooked = true;
        var prefab = ZNetScene.instance.GetPrefab("sfx_lootspawn");
        _sound = prefab != null && prefab.GetComponent<ZNetView>() == null ? prefab : null;
      }
      if (_sound != null)
      {
        Instantiate(_sound, player.GetCenterPoint(), Quaternion.identity);
        return;
      }
      if (InventoryGui.instance != null)
        InventoryGui.instance.m_moveItemEffects.Create(player.GetCenterPoint(), Quaternion.identity);
    }

    // Briefly highlights every chest a batch was deposited into.
    private void GlowChest(ZDOID chest)
    {
      var instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(chest) : null;
      var piece = instance != null ? instance.GetComponent<WearNTear>() : null;
      if (piece == null) return;
      // A chest that is already glowing has its glow restarted, not doubled.
      _glow.RemoveAll(g => g.piece == piece);
      _glow.Add((piece, Time.time + GlowSeconds));
      // The next Glow highlights at once instead of waiting out the pulse.
      _nextGlow = 0f;
    }

    private void Glow()
    {
      if (_glow.Count == 0 || Time.time < _nextGlow) return;
      _nextGlow = Time.time + GlowPulse;
      // Walks backwards so RemoveAt does not skip entries.
      for (var i = _glow.Count - 1; i >= 0; i--)
      {
        var (piece, until) = _glow[i];
        if (piece == null || Time.time > until) _glow.RemoveAt(i);
        else piece.Highlight();
      }
    }

    private static long CurrentWorld => ZNet.World != null ? ZNet.World.m_uid : 0;

    private static long CurrentProfileId
    {
      get { var p = Game.instance != null ? Game.instance.GetPlayerProfile() : null; return p != null ? p.GetPlayerID() : 0; }
    }

    private static string PathOf((long, long) key)
        => DataFiles.PathOf("sorter_pending/" + key.Item1 + "_" + key.Item2 + ".bin");

    // The world and profile come up after Awake, so this is tried again until
    // they are there; what was written before a crash is read once per world
    // and profile, before the first resend.
    private void EnsureLoaded()
    {
      var key = (CurrentWorld, CurrentProfileId);
      // Waits for a profile, the network and the item database, which rebuilding the stacks needs.
      if (key.Item2 == 0 || ZNet.instance == null || key.Equals(_loadedFor)
          || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
        return;
      // Marked before reading, so a file that fails to read is not retried every second.
      _loadedFor = key;
      var path = PathOf(key);
      try
      {
        if (!File.Exists(path)) return;
        var pkg = new ZPackage(File.ReadAllBytes(path));
        var version = pkg.ReadInt();
        if (version < 1 || version > FileVersion) return; // a future format must not be half-read as this one
        var restored = pkg.ReadInt();
        for (var i = 0; i < restored; i++)
        {
          var pending = new Pending { Id = pkg.ReadLong(), Sorter = pkg.ReadZDOID(),
                                      Data = pkg.ReadByteArray(), SentAt = -100f };
          var inventory = new Inventory("route", null, 8, 4);
          StackLimits.Load(inventory, pending.Data);
          pending.Item = inventory.GetAllItems().FirstOrDefault();
          if (pending.Item == null)
          {
            Plugin.Log.LogWarning("Sorting chest: a stack waiting in " + path
                                  + " is an item this game does not know; dropped");
            continue;
          }
          _pending[pending.Id] = pending;
        }
        // Version 1 files hold no confirmation list.
        if (version >= 2)
        {
          var unconfirmed = pkg.ReadInt();
          for (var i = 0; i < unconfirmed; i++) _confirm.Add(pkg.ReadLong());
          // Restored confirmations go out on the next pass, with no batching delay.
          _confirmAt = Time.time;
        }
        if (_pending.Count > 0)
          Plugin.Log.LogInfo("Sorting chest: " + _pending.Count + " stacks sent before were not answered, sending again");
      }
      catch (Exception e) { Plugin.Log.LogError("Sorting chest: could not read " + path + ": " + e.Message); }
    }

    // Written to disk on the sending copy, so stacks still unanswered when it
    // stops are sent again on the next start. Nothing left to send or confirm
    // removes the file.
    private void Save()
    {
      var key = _loadedFor;
      if (key.Item2 == 0) return;
      var path = PathOf(key);
      try
      {
        if (_pending.Count == 0 && _confirm.Count == 0)
        {
          if (File.Exists(path)) File.Delete(path);
          return;
        }
        var pkg = new ZPackage();
        pkg.Write(FileVersion);
        pkg.Write(_pending.Count);
        foreach (var pending in _pending.Values)
        {
          pkg.Write(pending.Id);
          pkg.Write(pending.Sorter);
          pkg.Write(pending.Data);
        }
        pkg.Write(_confirm.Count);
        foreach (var id in _confirm) pkg.Write(id);
        // The whole file is replaced at once, so a crash mid-write cannot leave it half-written.
        SafeFile.WriteAtomic(path, pkg.GetArray());
      }
      catch (Exception e) { Plugin.Log.LogError("Sorting chest: could not save " + path + ": " + e.Message); }
    }

    /// <summary>
    /// Data is the packed one-stack inventory that is sent. Item is a copy of the stack, used for
    /// messages and for giving back.
    /// </summary>
    private sealed class Pending
    {
      public long Id;
      public ZDOID Sorter;
      public byte[] Data;
      public ItemDrop.ItemData Item;
      public float SentAt;
    }
  }
}
