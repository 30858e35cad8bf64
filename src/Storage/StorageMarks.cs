using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;

namespace ValdeTra.Storage;

/// Sorted-goods chest marking and its hover/interaction: alt+use on a base
/// chest within a table's auto-sort radius marks or unmarks it;
/// ordinary chests get a hover hint.
[HarmonyPatch]
internal static class StorageMarks
{
    /// <summary>
    /// A one-entry cache of the extra hover text for the last hovered chest.
    /// </summary>
    private static float _at = -1f;
    private static Container _for;
    private static string _text = "";

    /// The first auto-sort table whose radius reaches this point, null
    /// when none - one gate for hints, the sorter and the alt+use key.
    internal static StorageTable SorterTableAt(Vector3 point)
    {
        // Returns the first qualifying table in Loaded order, which may not be the nearest.
        foreach (var t in StorageTable.Loaded)
        {
            if (t == null || !t.IsValid) continue;
            float d = Vector3.Distance(t.transform.position, point);
            // Both the level-5 radius and the table's own radius must reach the point.
            if (d <= StorageLevels.Radius(StorageLevels.MaxLevel)
                && StorageLevels.HasSorter(t.Level) && d <= t.Radius) return t;
        }
        return null;
    }

    /// Valid ids only: an unknown one reads as uncategorized, same as sorting.
    internal static bool IsKnown(string id) => !string.IsNullOrEmpty(id)
        && (SorterNet.BuiltIn.Any(c => c.Id == id)
            || StorageCategories.Custom.Any(c => c.Id == id));

    internal static string CategoryName(string id)
    {
        foreach (var c in SorterNet.BuiltIn) if (c.Id == id) return c.DisplayName;
        foreach (var c in StorageCategories.Custom) if (c.Id == id) return c.DisplayName;
        return Loc.T("без категории", "no category");
    }

    internal static string StatusLine(ZDO zdo)
    {
        string category = StoreKeys.Category(zdo, out bool pinned);
        // An unknown or empty category reads as "no category", even when it is pinned.
        string cat = IsKnown(category)
            ? CategoryName(category) +
              Loc.T(pinned ? " (закреплено)" : " (авто)",
                    pinned ? " (fixed)" : " (auto)")
            : Loc.T("без категории", "no category");
        return Loc.T("Складской сундук", "Storage chest") + " · " + cat;
    }

    /// Appended to the stock chest hover text - one line on ordinary chests,
    /// full status on marked ones.
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    [HarmonyPostfix]
    private static void AppendStatus(Container __instance, ref string __result)
    {
        if (!PackConfig.Enabled.Value || __instance == null) return;
        // Rebuilt when another chest is hovered or half a second has passed. A failed build stays
        // empty until then.
        if (_for != __instance || Time.time - _at >= 0.5f)
        {
            _for = __instance;
            _at = Time.time;
            try { _text = Build(__instance); }
            catch (Exception ex)
            {
                // A failure here would take the stock chest hover text with
                // it - degrade to plain text and log why.
                _text = "";
                Plugin.Log.LogWarning("Storage chest hover: " + ex.Message);
            }
        }
        // An empty result leaves the stock hover text unchanged.
        if (_text.Length > 0) __result += _text;
    }

    private static string Build(Container container)
    {
        var nv = container.m_nview;
        if (nv == null || !nv.IsValid()) return "";
        var zdo = nv.GetZDO();
        // The stock chest is checked against the guard stone; keep our status
        // lines as strict as the contents label: no hint for chests you
        // cannot open in a foreign build area.
        if (container.m_checkGuardStone && !PrivateArea.CheckAccess(
                container.transform.position, 0f, flash: false, wardCheck: false))
            return "";
        // Extension parts hover too - status and where they connect.
        var part = container.GetComponent<StorageExtension>();
        // Parts are checked before the base-chest test, so a part's container shows its status and
        // sorter note, never the mark hint.
        if (part != null)
            return "\n" + part.StatusText() + SorterNote(zdo);
        if (!StorageScanner.IsBaseChest(container)) return "";
        bool marked = StoreKeys.IsStore(zdo);
        var near = SorterTableAt(container.transform.position);
        string text = "";
        if (marked) text += "\n<color=#ffcb4a>" + StatusLine(zdo) + "</color>";
        // The key hint shows only where BeforeInteract would act on alt+use.
        if (near != null)
            text += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ") +
                    (marked ? Loc.T("Снять пометку складского сундука",
                                    "Unmark storage chest")
                            : Loc.T("Сделать складским сундуком",
                                    "Make a storage chest"));
        return text;
    }

    /// What is blocked, as name ×count, or the idle hint.
    private static string SorterNote(ZDO zdo)
    {
        string note = zdo.GetString(StoreKeys.SortNote, "");
        if (string.IsNullOrEmpty(note)) return "\n<size=14><color=#b0b0b0>" + Loc.T(
            "Положите вещи — они сразу разойдутся по складским сундукам",
            "Put things in: they go straight to the storage chests") + "</color></size>";
        var sb = new System.Text.StringBuilder();
        foreach (var token in note.Split(','))
        {
            // Tokens are "id:count", separated by commas. LastIndexOf keeps any colon inside the
            // id. For example, "Wood:12,Stone:3" gives two entries with counts 12 and 3.
            int colon = token.LastIndexOf(':');
            // Tokens without a colon, or with an empty id, are skipped.
            if (colon <= 0) continue;
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(ItemNames.Get(token.Substring(0, colon)))
              .Append(" ×").Append(token.Substring(colon + 1));
        }
        return "\n<color=#e0a040>" + Loc.T($"Нет места: {sb} — пометьте ещё сундуки",
                                            $"No room: {sb} — mark more chests") + "</color>";
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    [HarmonyPrefix]
    private static bool BeforeInteract(Container __instance, Humanoid character,
        bool hold, bool alt, ref bool __result)
    {
        // only alt+use, and only near a table with the sorter property
        if (!alt || hold || !PackConfig.Enabled.Value
            || character != Player.m_localPlayer) return true;
        // Other containers, and base chests outside every sorter radius, fall through to vanilla,
        // so alt+use keeps its stock meaning there.
        if (!StorageScanner.IsBaseChest(__instance)
            || SorterTableAt(__instance.transform.position) == null) return true;

        // Set before the access gates, so a refused mark still counts as handled and the chest
        // stays closed.
        __result = true; // handled - mark or unmark
        // The stock gates of every other container interaction -
        // marking must not work in a foreign build area.
        if (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(
                __instance.transform.position, 0f, flash: true, wardCheck: false))
            return false;
        if (!__instance.CheckAccess(Player.m_localPlayer.GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return false;
        }
        SorterNet.Mark(__instance);
        return false; // the vanilla chest handling must not also open it
    }

    /// Closing an extension part's container pokes the sorter, so whatever
    /// was put in gets sorted.
    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    [HarmonyPostfix]
    private static void AfterSetInUse(Container __instance, bool inUse)
    {
        // Acts only on close (inUse false) and only for containers that carry an extension part.
        if (inUse || !PackConfig.Enabled.Value
            || __instance.GetComponent<StorageExtension>() == null) return;
        var nv = __instance.m_nview;
        // Only the owner of the part's ZDO pokes the sorter.
        if (nv != null && nv.IsValid() && nv.IsOwner())
            SorterNet.Poke(nv.GetZDO().m_uid);
    }
}
