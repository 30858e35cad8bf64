using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Storage
{
  // Keeps a chest shut while it is being changed with nobody standing at it.
  // While those writes are crossing the network, opening the chest, stacking
  // into it, taking all from it or dismantling it could overtake them, so for a
  // short while the chest refuses all of these. A lock lasts either for a set
  // time or until the chest's data reaches a given revision, the latter for at
  // most MinRevisionSeconds.
  [HarmonyPatch]
  internal static class StorageLocks
  {
    // Longest a chest waits for its data to reach a required revision.
    private const float MinRevisionSeconds = 60f;

    /// <summary>
    /// Set by the open-response prefix when a lock turned a grant into a refusal, then read and
    /// cleared by the postfix of the same response.
    /// </summary>
    private static bool _refused;

    [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestOpen)), HarmonyPrefix]
    private static bool BeforeOpen(Container __instance, long uid) => Refuse(__instance, uid, nameof(Container.RPC_OpenResponse));

    // The ordinary quick-stack to nearby chests would otherwise change the
    // contents while they are being worked on.
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestStack)), HarmonyPrefix]
    private static bool BeforeStack(Container __instance, long uid) => Refuse(__instance, uid, nameof(Container.RPC_StackResponse));

    [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestTakeAll)), HarmonyPrefix]
    private static bool BeforeTakeAll(Container __instance, long uid) => Refuse(__instance, uid, nameof(Container.RPC_TakeAllResponse));

    /// <summary>
    /// Only the chest's owner answers the request, so non-owners let it through. Returning false
    /// skips Valheim's handler, and the requester gets a refusal instead.
    /// </summary>
    private static bool Refuse(Container container, long uid, string response)
    {
      if (!IsLocked(container) || !container.m_nview.IsOwner())
        return true;
      container.m_nview.InvokeRPC(uid, response, false);
      return false;
    }

    /// <summary>
    /// Runs before other prefixes, so they already see the refusal.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void BeforeOpenResponse(Container __instance, ref bool granted)
        => _refused = RevokeIfLocked(__instance, ref granted);

    // The message is placed after whatever Valheim does once a chest's open is
    // answered, which would otherwise bury it.
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void AfterOpenResponse()
    {
      if (!_refused) return;
      _refused = false;
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
          Loc.T("Распределитель перекладывает вещи в этом сундуке — откройте чуть позже",
                "The sorter is moving things in this chest: open it a little later"));
    }

    [HarmonyPatch(typeof(Container), nameof(Container.RPC_StackResponse)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void BeforeStackResponse(Container __instance, ref bool granted)
        => RevokeIfLocked(__instance, ref granted);

    [HarmonyPatch(typeof(Container), nameof(Container.RPC_TakeAllResponse)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void BeforeTakeAllResponse(Container __instance, ref bool granted)
        => RevokeIfLocked(__instance, ref granted);

    /// <summary>
    /// Returns true only when a lock turned a grant into a refusal. A response that was already
    /// refused, or a chest that is not valid, is left as it is.
    /// </summary>
    private static bool RevokeIfLocked(Container container, ref bool granted)
    {
      if (!granted || container == null || container.m_nview == null || !container.m_nview.IsValid())
        return false;
      if (IsLocked(container))
      {
        granted = false;
        return true;
      }
      // Loaded again here, so the chest shows what it holds now rather than
      // what was last read into it.
      try { container.Load(); }
      catch (System.Exception e) { Plugin.Log.LogWarning("Storage: could not reload a chest before opening it: " + e.Message); }
      return false;
    }

    // A dismantle is refused outright while the chest is locked.
    [HarmonyPatch(typeof(Container), nameof(Container.CanBeRemoved)), HarmonyPostfix]
    private static void GuardRemove(Container __instance, ref bool __result)
    {
      if (!__result || !IsLocked(__instance)) return;
      __result = false;
      ReserveGuard.RemoveRefused(
          Loc.T("Распределитель перекладывает вещи в этом сундуке — разберите чуть позже",
                "The sorter is moving things in this chest: dismantle it a little later"));
    }

    internal static void Clear()
    {
      Until.Clear();
      MinRevision.Clear();
    }

    /// <summary>
    /// Zero or negative seconds ends a timed lock. Revision 0 adds no revision wait. A still-live
    /// higher floor wins, and the 60 s window starts over: floor 12, then Set(…, 9) keeps 12.
    /// </summary>
    internal static void Set(ZDOID id, float seconds, uint revision = 0)
    {
      if (seconds <= 0f) Until.Remove(id);
      else Until[id] = Time.time + seconds;
      if (revision == 0) return;
      if (MinRevision.TryGetValue(id, out var floor) && Time.time < floor.Item2 && floor.Item1 > revision)
        revision = floor.Item1;
      MinRevision[id] = (revision, Time.time + MinRevisionSeconds);
    }

    internal static bool IsLocked(Container container)
    {
      // With both maps empty, no ZDO is looked up at all.
      if ((Until.Count == 0 && MinRevision.Count == 0)
          || container == null || container.m_nview == null || !container.m_nview.IsValid())
        return false;
      var zdo = container.m_nview.GetZDO();
      // An expired timed entry stays in the map and simply stops refusing.
      if (Until.TryGetValue(zdo.m_uid, out var until) && Time.time < until)
        return true;
      return Behind(zdo);
    }

    private static bool Behind(ZDO zdo)
    {
      if (!MinRevision.TryGetValue(zdo.m_uid, out var floor)) return false;
      // Reaching the revision or running out of time drops the entry, so later calls stop at the
      // lookup.
      if (zdo.DataRevision >= floor.Item1 || Time.time >= floor.Item2)
      {
        MinRevision.Remove(zdo.m_uid);
        return false;
      }
      return true;
    }

    /// <summary>
    /// The open chest is checked only when this is called, so a chest locked while open stays open
    /// until then.
    /// </summary>
    internal static void CloseLocked()
    {
      var gui = InventoryGui.instance;
      var open = gui != null && InventoryGui.IsVisible() ? gui.m_currentContainer : null;
      if (open == null || !IsLocked(open)) return;
      // Closes only the chest, not the whole inventory.
      gui.CloseContainer();
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
          Loc.T("Сундук закрыт: распределитель перекладывает в нём вещи",
                "Chest closed: the sorter is moving things in it"));
    }

    // When each timed lock stops refusing.
    private static readonly Dictionary<ZDOID, float> Until = new Dictionary<ZDOID, float>();

    // The data revision a chest must reach before it opens again, and until
    // when that is waited for.
    private static readonly Dictionary<ZDOID, (uint Revision, float Until)> MinRevision
        = new Dictionary<ZDOID, (uint, float)>();
  }
}
