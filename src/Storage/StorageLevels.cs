using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Storage;

/// Storage property rules, shared by the extension part, the chest marks
/// and the table. Levels:
/// 1 base, 2 +reserve, 3 +contract requests, 4 +ready notice, 5 +sorter.
internal static class StorageLevels
{
    /// <summary>
    /// Upper bound for LevelAt and for the index into the per-level lists in Pick.
    /// </summary>
    internal const int MaxLevel = 5;

    /// A granted upgrade's display name.
    internal static string ExtensionName(int level) => level switch
    {
        2 => Loc.T("Счётные весы", "Counting scales"),
        3 => Loc.T("Сундук-сейф", "Strongbox"),
        4 => Loc.T("Стеллаж с картой", "Map shelf"),
        5 => Loc.T("Распределительный сундук", "Sorting chest"),
        _ => Loc.T("Стол склада", "Storage table"),
    };

    /// The material a graded upgrade is forged from.
    internal static string ExtensionMaterial(int level) => level switch
    {
        2 => Loc.T("бронза", "bronze"),
        3 => Loc.T("железо", "iron"),
        4 => Loc.T("серебро", "silver"),
        5 => Loc.T("чёрный металл", "black metal"),
        _ => "",
    };

    /// Tables within the extension range, nearest first.
    internal static List<StorageTable> TablesInRange(Vector3 point)
    {
        float range = PackConfig.ExtensionRange.Value;
        // OrderBy is stable, so tables at equal distance keep their Loaded order.
        return StorageTable.Loaded
            .Where(t => t != null && t.IsValid
                && Vector3.Distance(t.transform.position, point) <= range)
            .OrderBy(t => Vector3.Distance(t.transform.position, point))
            .ToList();
    }

    internal static StorageTable NearestTable(Vector3 point) =>
        TablesInRange(point).FirstOrDefault();

    /// The upgrade parts mounted to a table - nearest part of each kind within
    /// the extension range. Moving a part off the table detaches the upgrade.
    internal static Dictionary<int, StorageExtension> Attached(Vector3 tablePosition)
    {
        float range = PackConfig.ExtensionRange.Value;
        var result = new Dictionary<int, StorageExtension>();
        // Only kinds 2..5 count. Parts are taken nearest first, so the first part seen of each
        // kind is the nearest one.
        foreach (var ext in StorageExtension.Loaded
            .Where(e => e != null && e.IsValid && e.Grants >= 2 && e.Grants <= MaxLevel)
            .Select(e => (e, d: Vector3.Distance(e.transform.position, tablePosition)))
            .Where(x => x.d <= range)
            .OrderBy(x => x.d).Select(x => x.e))
        {
            // Later parts of a kind already taken are not counted, so duplicates add no level.
            if (!result.ContainsKey(ext.Grants)) result[ext.Grants] = ext;
        }
        return result;
    }

    /// The table a part would mount to - nearest with a free slot for its
    /// kind - and whether tables are there but all taken (duplicate).
    internal static StorageTable TableFor(int grants, Vector3 point,
        out bool duplicate)
    {
        var tables = TablesInRange(point);
        var free = tables.FirstOrDefault(t =>
            !Attached(t.transform.position).ContainsKey(grants));
        // With no table in range this returns null and duplicate is false. When every table has
        // this kind, it falls back to the nearest one with duplicate true.
        duplicate = free == null && tables.Count > 0;
        return free ?? tables.FirstOrDefault();
    }

    /// A table's level from its attached parts.
    internal static int LevelAt(Vector3 tablePosition) =>
        Mathf.Clamp(1 + Attached(tablePosition).Count, 1, MaxLevel);

    /// Upgrade parts (kinds 2..5) not mounted on the table.
    internal static List<int> MissingExtensions(Vector3 tablePosition)
    {
        var present = Attached(tablePosition);
        // Range(2, 4) yields 2, 3, 4, 5.
        return Enumerable.Range(2, 4).Where(l => !present.ContainsKey(l)).ToList();
    }

    // per-level values, comma-separated lists
    internal static float Radius(int level) =>
        Pick(PackConfig.LevelRadii.Value, level, new[] { 30f, 40f, 55f, 70f, 85f });

    /// <summary>
    /// RoundToInt rounds halves to even, so a configured 4.5 gives 4.
    /// </summary>
    internal static int Requests(int level) =>
        Mathf.RoundToInt(Pick(PackConfig.LevelRequests.Value, level,
            new[] { 2f, 4f, 6f, 8f, 10f }));

    // property gates
    internal static bool HasReserve(int level) => level >= 2;
    /// <summary>
    /// The gates are cumulative: each level has every property of the levels below it.
    /// </summary>
    internal static bool HasRequestContracts(int level) => level >= 3;
    internal static bool HasReadyNotice(int level) => level >= 4;
    internal static bool HasSorter(int level) => level >= 5;

    private static float Pick(string list, int level, float[] defaults)
    {
        // A null list counts as having no entries. An entry that does not parse becomes NaN.
        var values = (list ?? "").Split(',')
            .Select(s => float.TryParse(s.Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) ? v : float.NaN)
            .ToArray();
        // Out-of-range levels are clamped: level 0 reads the first entry and level 7 reads the
        // fifth.
        int i = Mathf.Clamp(level, 1, MaxLevel) - 1;
        // A missing, unparsable, zero or negative entry takes the default at the same index. With
        // "30,x,50", level 2 gives 40 and level 4 gives 70.
        return i < values.Length && !float.IsNaN(values[i]) && values[i] > 0
            ? values[i] : defaults[i];
    }
}
