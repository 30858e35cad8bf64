/*
 * Holds the tavern's prefab names and level thresholds, finds tavern counters among crafting
 * stations, and wires up registration. LevelNear and CounterNear both scan
 * CraftingStation.m_allStations through IsCounter. LevelNear returns the highest counter level
 * within a radius, and CounterNear returns the nearest counter that meets a minimum level.
 * Register adds the pieces only when the tavern is enabled, but it always hooks the meads and the
 * feast to the vanilla-prefab event and to their config changes.
 */
using Jotunn.Managers;
using UnityEngine;

namespace ValdeTra.Tavern;

/// <summary>
/// The Tavern: the counter, barrel, hearth and feast table pieces, plus the meads
/// and the feast.
/// </summary>
internal static class Tavern
{
    internal const string CounterPrefab = "LC_TavernCounter";
    internal const string BarrelPrefab = "LC_TavernBarrel";
    internal const string HearthPrefab = "LC_TavernHearth";
    internal const string FeastTablePrefab = "LC_FeastTable";
    internal const string MeadPrefix = "LC_Mead_";
    internal const string MeadBasePrefix = "LC_MeadBase_";

    // Counter levels the meads and the feast need.
    internal const int MeadsLevel = 2;
    internal const int FeastLevel = 3;

    /// <summary>
    /// Both the pack's master switch and the tavern switch must be on.
    /// </summary>
    internal static bool Enabled =>
        PackConfig.Enabled.Value && PackConfig.TavernEnabled.Value;

    /// <summary>
    /// A null item or an item without a drop prefab is never treated as a mead.
    /// </summary>
    internal static bool IsTavernMead(ItemDrop.ItemData item) =>
        item?.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith(MeadPrefix);

    /// <summary>Highest counter level within <paramref name="radius"/> of a point, or 0.</summary>
    internal static int LevelNear(Vector3 point, float radius)
    {
        int level = 0;
        foreach (CraftingStation station in CraftingStation.m_allStations)
        {
            if (station == null || !IsCounter(station.gameObject)) continue;
            if (Vector3.Distance(station.transform.position, point) <= radius)
                level = Mathf.Max(level, station.GetLevel());
        }
        return level;
    }

    /// <summary>
    /// The nearest counter within <paramref name="radius"/> of a point that has at
    /// least <paramref name="level"/>, or null.
    /// </summary>
    internal static CraftingStation CounterNear(Vector3 point, float radius, int level = 1)
    {
        CraftingStation best = null;
        // Starting bestDist at the radius ignores farther stations, and because the test is <=,
        // the later station in the list wins a tie.
        float bestDist = radius;
        foreach (CraftingStation station in CraftingStation.m_allStations)
        {
            if (station == null || !IsCounter(station.gameObject)
                || station.GetLevel() < level) continue;
            float dist = Vector3.Distance(station.transform.position, point);
            if (dist <= bestDist) { bestDist = dist; best = station; }
        }
        return best;
    }

    /// <summary>
    /// Matches on the prefab name, so placed instances of the counter are found.
    /// </summary>
    internal static bool IsCounter(GameObject go) =>
        go != null && Utils.GetPrefabName(go) == CounterPrefab;

    internal static void Register()
    {
        RegisterPieces();
        RegisterMeads();
        RegisterFeast();
    }

    private static void RegisterPieces()
    {
        // Only the pieces are gated here; the meads and the feast are hooked up whether or not the
        // tavern is enabled.
        if (!Enabled) return;
        TavernPieces.Register();
    }

    private static void RegisterMeads()
    {
        // The items are added once the vanilla prefabs exist, and their duration is reapplied
        // whenever the MeadMinutes setting changes.
        PrefabManager.OnVanillaPrefabsAvailable += Meads.AddItems;
        PackConfig.MeadMinutes.SettingChanged += (_, __) => Meads.ApplyDuration();
        Drunk.Ensure();
    }

    private static void RegisterFeast()
    {
        PrefabManager.OnVanillaPrefabsAvailable += FeastTable.AddPiece;
        PackConfig.FeastTableRecipe.SettingChanged += (_, __) => FeastTable.ApplySettings();
    }

    internal static bool CelebrationActive;
    internal static int LocalDrunkenness;
}
