/*
 * Maps item prefab names to localized display names and searches among stackable items. Both
 * lookups are built lazily from ObjectDB's item list the first time Get or Search runs while that
 * list is populated. Until then, Get returns the prefab name unchanged and Search returns an empty
 * list.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValdeTra.Storage
{
    internal static class ItemNames
    {
        private static Dictionary<string, string> _names;
        /// <summary>
        /// Holds only items whose max stack size is above 1 and whose localized name does not still
        /// start with "$". It is sorted by localized name in the current culture, ignoring case.
        /// </summary>
        private static List<KeyValuePair<string, string>> _requestable;

        internal static string Get(string prefab)
        {
            EnsureLoaded();
            return _names != null && _names.TryGetValue(prefab, out var name) ? name : prefab;
        }

        internal static List<KeyValuePair<string, string>> Search(string query, int limit)
        {
            EnsureLoaded();
            if (_requestable == null || string.IsNullOrWhiteSpace(query)) return new List<KeyValuePair<string, string>>();
            string q = query.Trim();
            // A query matches the localized name (current culture, ignoring case) or the prefab
            // name (ordinal, ignoring case). Shorter display names come first, so a 4-letter match
            // ranks above a 9-letter one. OrderBy is stable, so names of equal length keep the
            // alphabetical order set in EnsureLoaded.
            return _requestable
                .Where(p => p.Value.IndexOf(q, System.StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                            p.Key.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(p => p.Value.Length)
                .Take(limit)
                .ToList();
        }

        private static void EnsureLoaded()
        {
            // Builds the tables once. It bails out while ObjectDB is missing or empty, so an early
            // call retries later instead of caching empty tables.
            if (_names != null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
            _names = new Dictionary<string, string>();
            _requestable = new List<KeyValuePair<string, string>>();
            foreach (var go in ObjectDB.instance.m_items)
            {
                var item = go != null ? go.GetComponent<ItemDrop>() : null;
                // When two game objects share a name, the first one seen is kept.
                if (item == null || _names.ContainsKey(go.name)) continue;
                string loc = Localization.instance.Localize(item.m_itemData.m_shared.m_name);
                _names[go.name] = loc;
                if (item.m_itemData.m_shared.m_maxStackSize > 1 && !loc.StartsWith("$"))
                    _requestable.Add(new KeyValuePair<string, string>(go.name, loc));
            }
            _requestable.Sort((a, b) => string.Compare(a.Value, b.Value, System.StringComparison.CurrentCultureIgnoreCase));
        }
    }
}
