/*
 * Derives a storage table's level from the extensions near it and reads settings that depend on
 * the level. Tables and extensions are matched by distance against ExtensionRange. Attached picks
 * at most one extension per kind, from 2 to MaxLevel, for each table, and the level is 1 plus the
 * number of kinds found. Radius and Requests read comma-separated config lists indexed by level
 * and fall back to built-in defaults. Reserves unlock at level 2, request contracts at 3 and ready
 * notices at 4.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Storage
{
    /// <summary>
    /// Table levels. A table starts at level 1 and gains one level for each kind
    /// of extension in range, up to MaxLevel.
    /// </summary>
    internal static class StorageLevels
    {
        internal const int MaxLevel = 4;

        internal static string ExtensionName(int level)
        {
            // Level 1 and any unlisted value give the table's own name.
            switch (level)
            {
                case 2: return Loc.T("Счётные весы", "Counting scales");
                case 3: return Loc.T("Сундук-сейф", "Strongbox");
                case 4: return Loc.T("Стеллаж с картой", "Map shelf");
                default: return Loc.T("Стол склада", "Storage table");
            }
        }

        internal static string ExtensionMaterial(int level)
        {
            switch (level)
            {
                case 2: return Loc.T("бронза", "bronze");
                case 3: return Loc.T("железо", "iron");
                case 4: return Loc.T("серебро", "silver");
                // Level 1 and any unlisted value have no material.
                default: return "";
            }
        }

        internal static List<StorageTable> TablesInRange(Vector3 point)
        {
            float range = PackConfig.ExtensionRange.Value;
            // Sorted nearest first, so callers using FirstOrDefault get the closest table.
            return StorageTable.Loaded
                .Where(t => t != null && t.IsValid && Vector3.Distance(t.transform.position, point) <= range)
                .OrderBy(t => Vector3.Distance(t.transform.position, point))
                .ToList();
        }

        internal static StorageTable NearestTable(Vector3 point) => TablesInRange(point).FirstOrDefault();

        /// <summary>Extensions in range by kind. The nearest of each kind wins on duplicates.</summary>
        internal static Dictionary<int, StorageExtension> Attached(Vector3 tablePosition)
        {
            float range = PackConfig.ExtensionRange.Value;
            var result = new Dictionary<int, StorageExtension>();
            foreach (var e in StorageExtension.Loaded
                .Where(e => e != null && e.IsValid && e.Grants >= 2 && e.Grants <= MaxLevel)
                .Select(e => new { Ext = e, Dist = Vector3.Distance(e.transform.position, tablePosition) })
                .Where(x => x.Dist <= range)
                .OrderBy(x => x.Dist)
                .Select(x => x.Ext))
            {
                // Candidates arrive sorted by distance, so the first of each kind is the nearest.
                // With level-3 extensions at 4 m and 9 m, the one at 4 m is attached.
                if (!result.ContainsKey(e.Grants)) result[e.Grants] = e;
            }
            return result;
        }

        /// <summary>
        /// The table an extension of the given kind grants to: the nearest table that lacks
        /// this kind, otherwise the nearest table, flagged as a duplicate.
        /// </summary>
        internal static StorageTable TableFor(int grants, Vector3 point, out bool duplicate)
        {
            var tables = TablesInRange(point);
            // Example: if the nearest table A already has this kind and B does not, B is returned
            // with duplicate false. If every table has it, A is returned with duplicate true. With
            // no tables in range, the result is null with duplicate false.
            var free = tables.FirstOrDefault(t => !Attached(t.transform.position).ContainsKey(grants));
            duplicate = free == null && tables.Count > 0;
            return free ?? tables.FirstOrDefault();
        }

        /// <summary>
        /// Attached holds at most three kinds, so two kinds give level 3 and the clamp keeps the
        /// result between 1 and 4.
        /// </summary>
        internal static int LevelAt(Vector3 tablePosition) => Mathf.Clamp(1 + Attached(tablePosition).Count, 1, MaxLevel);

        internal static List<int> MissingExtensions(Vector3 tablePosition)
        {
            var present = Attached(tablePosition);
            // Yields the kinds 2, 3 and 4 that have no attached extension.
            return Enumerable.Range(2, MaxLevel - 1).Where(l => !present.ContainsKey(l)).ToList();
        }

        // ---------- config helpers ----------

        internal static float Radius(int level) => Pick(PackConfig.LevelRadii.Value, level, new[] { 30f, 40f, 55f, 70f });
        /// <summary>
        /// Rounds the configured value, so "2.6" becomes 3.
        /// </summary>
        internal static int Requests(int level) => Mathf.RoundToInt(Pick(PackConfig.LevelRequests.Value, level, new[] { 2f, 4f, 6f, 8f }));
        internal static bool HasReserve(int level) => level >= 2;
        internal static bool HasRequestContracts(int level) => level >= 3;
        internal static bool HasReadyNotice(int level) => level >= 4;

        private static float Pick(string list, int level, float[] defaults)
        {
            var values = (list ?? "").Split(',')
                .Select(s => float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : float.NaN)
                .ToArray();
            int index = Mathf.Clamp(level, 1, MaxLevel) - 1;
            // The level is clamped to 1–4, and an entry is used only if it exists, parses with the
            // invariant culture and is positive. With "30,,abc,-5", level 2 hits an empty entry
            // and gets 40, and level 4 is negative and gets 70.
            if (index < values.Length && !float.IsNaN(values[index]) && values[index] > 0f) return values[index];
            return defaults[index];
        }
    }
}
