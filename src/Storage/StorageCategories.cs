/*
 * Loads a YAML catalog of storage categories and decides which category each item prefab belongs
 * to. Load reads the file, replaces null lists with empty ones, and builds lookup tables for exact
 * prefab names, prefix and suffix rules, item types and item roles, then picks the fallback
 * category. Player-made categories and per-prefab overrides are kept apart from the file tables,
 * and Load does not clear them. Resolve tries layers in a fixed order: override, exact list, name
 * rule, role inferred from game stations or item stats, item type, then fallback. It caches
 * results once ObjectDB and ZNetScene are ready, and EnsureInferred rebuilds the station-based
 * table once per ObjectDB instance. A console command reloads the file on the host or reports
 * missing items and how many items each layer placed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValdeTra.Storage
{
    /// <summary>Одна категория склада из storage_categories.yaml или своя категория мира.</summary>
    internal sealed class StorageCategory
    {
        /// <summary>
        /// Key for every lookup table. Load drops categories whose Id is null or empty, and keeps
        /// only the first category for each repeated Id.
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>Английское имя; без него показывается Name.</summary>
        public string NameEn { get; set; }

        /// <summary>Префаб значка; варианты через «|».</summary>
        public string Icon { get; set; }

        /// <summary>Мод, к которому относится категория; пусто — игра.</summary>
        public string Mod { get; set; }

        /// <summary>Своя категория мира, заведённая игроком.</summary>
        [YamlIgnore]
        public bool Custom { get; set; }

        /// <summary>
        /// Exact prefab names. Load records each name for the first category, in file order, that
        /// lists it, so a later category naming the same prefab does not get it.
        /// </summary>
        public List<string> Items { get; set; } = new List<string>();

        /// <summary>
        /// Matched against the start of the prefab name with ordinal, case-sensitive comparison.
        /// </summary>
        public List<string> Prefixes { get; set; } = new List<string>();

        /// <summary>
        /// Matched against the end of the prefab name with ordinal, case-sensitive comparison.
        /// </summary>
        public List<string> Suffixes { get; set; } = new List<string>();

        /// <summary>
        /// Load merges the items, prefixes and suffixes of every set into this category's tables
        /// whether or not the set's mod is loaded. Only Missing looks at ModLoaded.
        /// </summary>
        public List<StorageModSet> Mods { get; set; } = new List<StorageModSet>();

        /// <summary>
        /// The first text is Name, or Id when Name is missing. The second is NameEn, then Name,
        /// then Id. For a category with only Id "ores", both texts are "ores".
        /// </summary>
        public string DisplayName => Loc.T(Name ?? Id, NameEn ?? Name ?? Id);
    }

    /// <summary>Предметы категории, которые приносит отдельный мод.</summary>
    internal sealed class StorageModSet
    {
        /// <summary>
        /// Compared with loaded plugins by ModLoaded: spaces removed, case ignored, substring
        /// match.
        /// </summary>
        public string Mod { get; set; }

        public List<string> Items { get; set; } = new List<string>();

        public List<string> Prefixes { get; set; } = new List<string>();

        public List<string> Suffixes { get; set; } = new List<string>();
    }

    /// <summary>Файл storage_categories.yaml целиком.</summary>
    internal sealed class StorageCategoryFile
    {
        /// <summary>
        /// Order matters: the first category that lists a prefab claims it, name rules are checked
        /// in file order, and the last category becomes the fallback when none is named.
        /// </summary>
        public List<StorageCategory> Categories { get; set; } = new List<StorageCategory>();

        /// <summary>Тип предмета игры → id категории.</summary>
        public Dictionary<string, string> Types { get; set; }

        /// <summary>Роль предмета ("seed", "food"…) → id категории.</summary>
        public Dictionary<string, string> Infer { get; set; }

        /// <summary>
        /// Used only if it names an existing category. Otherwise the last category in the file is
        /// used, or "misc" when there are none.
        /// </summary>
        public string Fallback { get; set; }
    }

    /// <summary>
    /// Каталог категорий склада из storage_categories.yaml: списки предметов,
    /// префиксы и суффиксы имён, наборы для отдельных модов, категории по типу
    /// и по роли предмета в игре.
    /// </summary>
    internal static class StorageCategories
    {
        private const string FileName = "storage_categories.yaml";
        private const string ResourceName = "ValdeTra.storage_categories.yaml";
        /// <summary>
        /// When the cache reaches this size, the whole cache is cleared before the new entry is
        /// added. Entries are not removed one at a time.
        /// </summary>
        private const int MaxResolved = 20000;

        /// <summary>Каким способом предмет получил категорию.</summary>
        internal enum Layer { Override, List, Prefix, Inferred, Type, Fallback }

        /// <summary>
        /// Replaced as a whole on every Load, deduplicated by Id with the first entry kept.
        /// </summary>
        internal static List<StorageCategory> All { get; private set; } = new List<StorageCategory>();

        /// <summary>Категория, которая принимает всё остальное; по умолчанию — последняя в файле.</summary>
        internal static string Fallback { get; private set; } = "misc";

        /// <summary>
        /// Категории, которые игрок завёл себе сам. Они лежат отдельно от файла.
        /// </summary>
        internal static List<StorageCategory> Custom { get; private set; } = new List<StorageCategory>();

        /// <summary>
        /// Exact prefab name to category id, filled from category items and mod set items.
        /// </summary>
        private static readonly Dictionary<string, string> ByPrefab = new Dictionary<string, string>();
        /// <summary>
        /// Rules are in file order. Within one category, its own and its mod sets' prefixes come
        /// first, then its suffixes. Resolve takes the first match, so if category A has suffix
        /// "_x" and later category B has prefix "Bar", then "Bar_x" goes to A.
        /// </summary>
        private static readonly List<(string Part, bool Suffix, string Id)> ByName =
            new List<(string, bool, string)>();
        /// <summary>
        /// Filled from the file's types section. Each entry is used only after the name layers and
        /// role inference have found nothing.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.ItemType, string> ByType
            = new Dictionary<ItemDrop.ItemData.ItemType, string>();
        /// <summary>Куда уже положили предмет.</summary>
        private static readonly Dictionary<string, (string Id, Layer Layer)> Resolved
            = new Dictionary<string, (string, Layer)>();

        /// <summary>
        /// Предметы, которые игрок переложил сам. Ключ — имя префаба.
        /// </summary>
        private static readonly Dictionary<string, string> Overrides = new Dictionary<string, string>();

        /// <summary>
        /// Категория для каждой роли предмета ("seed", "food", "smelter_input"…),
        /// если такая категория есть в каталоге.
        /// </summary>
        private static readonly Dictionary<string, string> InferIds = new Dictionary<string, string>();

        /// <summary>
        /// Категории по тому, как предмет используют станции игры: заполняет
        /// EnsureInferred.
        /// </summary>
        private static readonly Dictionary<string, string> InferredByUse = new Dictionary<string, string>();
        /// <summary>
        /// The ObjectDB instance InferredByUse was built for. Load sets it to null so the next
        /// Resolve scans the stations again with the new role ids, and a new ObjectDB instance also
        /// triggers a rescan.
        /// </summary>
        private static ObjectDB _inferredFor;

        /// <summary>Значения по умолчанию называют категории из этого списка.</summary>
        private static readonly Dictionary<string, string> InferDefaults =
            new Dictionary<string, string>
            {
                ["seed"] = "seeds",
                ["cooking_input"] = "meat_fish", ["oven_input"] = "ingredients",
                ["cooking_output"] = "food_cooked",
                ["fermenter"] = "potions",
                ["smelter_input"] = "ores", ["smelter_output"] = "bars",
                ["spinning_input"] = "textiles", ["spinning_output"] = "textiles",
                ["windmill_input"] = "plants", ["windmill_output"] = "ingredients",
                ["mill_input"] = "", ["mill_output"] = "",
                ["food"] = "food_cooked", ["potion"] = "potions",
                ["valuable"] = "valuables",
            };

        /// <summary>
        /// Старые имена прялки и ветряка: до разделения категория для них была
        /// одна. Если в infer записано старое имя и нового нет, берём старое.
        /// </summary>
        private static readonly Dictionary<string, string> InferLegacy =
            new Dictionary<string, string>
            {
                ["spinning_input"] = "mill_input", ["spinning_output"] = "mill_output",
                ["windmill_input"] = "mill_input", ["windmill_output"] = "mill_output",
            };

        /// <summary>
        /// Passes the file name and embedded resource name to DataFiles.Ensure before Load reads
        /// the file at DataFiles.PathOf.
        /// </summary>
        internal static void Init()
        {
            DataFiles.Ensure(FileName, ResourceName);
            Load();
        }

        /// <summary>Поколение каталога: растёт при каждой загрузке.</summary>
        internal static int Generation { get; private set; }

        /// <summary>
        /// Clears every table built from the file, plus the cache and the station table. Custom and
        /// Overrides are left alone, so player choices survive a reload.
        /// </summary>
        internal static void Load()
        {
            // Incremented before reading, so it also grows when the read fails.
            Generation++;
            ByPrefab.Clear();
            ByName.Clear();
            ByType.Clear();
            Resolved.Clear();
            InferIds.Clear();
            InferredByUse.Clear();
            // InferIds may change with the file, so the station scan has to run again.
            _inferredFor = null;
            try
            {
                // With the underscored convention, a YAML key such as name_en fills NameEn. Keys
                // with no matching property are ignored instead of failing the read.
                StorageCategoryFile file = new DeserializerBuilder()
                    .WithNamingConvention(UnderscoredNamingConvention.Instance)
                    .IgnoreUnmatchedProperties()
                    .Build()
                    .Deserialize<StorageCategoryFile>(File.ReadAllText(DataFiles.PathOf(FileName)));

                // If the file is empty or has no categories section, All becomes an empty list
                // rather than null.
                All = file?.Categories?.Where(c => !string.IsNullOrEmpty(c.Id))
                        .GroupBy(c => c.Id).Select(g => g.First()).ToList() ?? new List<StorageCategory>();
                foreach (var category in All)
                {
                    // A key written with an empty value in YAML can set these lists to null
                    // despite the initializers. Replacing them lets the later code enumerate
                    // without null checks.
                    category.Items = category.Items ?? new List<string>();
                    category.Prefixes = category.Prefixes ?? new List<string>();
                    category.Suffixes = category.Suffixes ?? new List<string>();
                    category.Mods = (category.Mods ?? new List<StorageModSet>())
                        .Where(m => m != null).ToList();
                    foreach (var set in category.Mods)
                    {
                        set.Items = set.Items ?? new List<string>();
                        set.Prefixes = set.Prefixes ?? new List<string>();
                        set.Suffixes = set.Suffixes ?? new List<string>();
                    }
                    // Первая категория, назвавшая предмет, выигрывает.
                    foreach (var item in category.Items.Concat(category.Mods.SelectMany(m => m.Items)))
                        if (!string.IsNullOrEmpty(item) && !ByPrefab.ContainsKey(item))
                            ByPrefab[item] = category.Id;
                }
                // Runs as a separate pass so all rules are appended in file order, after every
                // category has been normalized.
                foreach (var category in All)
                {
                    foreach (var part in category.Prefixes.Concat(category.Mods.SelectMany(m => m.Prefixes)))
                        if (!string.IsNullOrEmpty(part))
                            ByName.Add((part, false, category.Id));
                    foreach (var part in category.Suffixes.Concat(category.Mods.SelectMany(m => m.Suffixes)))
                        if (!string.IsNullOrEmpty(part))
                            ByName.Add((part, true, category.Id));
                }
                // If the same type appears twice under different spellings or casing, the later
                // pair overwrites the earlier one.
                if (file?.Types != null)
                    foreach (var pair in file.Types)
                        if (Enum.TryParse(pair.Key, true, out ItemDrop.ItemData.ItemType type) && Exists(pair.Value))
                            ByType[type] = pair.Value;
                // Each role starts from its default. If the file has an infer section, an explicit
                // key wins, then the old mill_* key. A null value becomes "", which fails Exists
                // and turns the role off. For example, infer with only mill_input: ores gives
                // spinning_input and windmill_input the value ores.
                foreach (var pair in InferDefaults)
                {
                    string id = pair.Value;
                    if (file?.Infer != null)
                    {
                        if (file.Infer.TryGetValue(pair.Key, out string chosen))
                            id = chosen ?? "";
                        else if (InferLegacy.TryGetValue(pair.Key, out string legacy) &&
                                 file.Infer.TryGetValue(legacy, out chosen))
                            id = chosen ?? "";
                    }
                    // Only roles whose category exists get an entry, and the other roles are
                    // skipped by InferredOf and EnsureInferred. Exists also checks Custom, so a
                    // role can point to a player category that is already set.
                    if (Exists(id))
                        InferIds[pair.Key] = id;
                }
                // Default categories: the file's own fallback if it exists, otherwise the last
                // loaded category, otherwise "misc".
                Fallback = file != null && Exists(file.Fallback)
                    ? file.Fallback
                    : (All.Count > 0 ? All[All.Count - 1].Id : "misc");
                Plugin.Log.LogInfo($"Storage categories: {All.Count} loaded");
            }
            catch (Exception e)
            {
                // On any read or parse error the catalog becomes empty and the fallback is "misc",
                // so Resolve ends at overrides, custom categories or "misc".
                Plugin.Log.LogError($"Storage categories: file not read: {e.Message}");
                All = new List<StorageCategory>();
                Fallback = "misc";
            }
        }

        /// <summary>
        /// Looks in both the file categories and the player categories. A null or empty id is never
        /// valid.
        /// </summary>
        internal static bool Exists(string id) =>
            !string.IsNullOrEmpty(id) && (All.Any(c => c.Id == id) || Custom.Any(c => c.Id == id));

        /// <summary>
        /// File categories are searched first, so a file category with the same id hides a custom
        /// one.
        /// </summary>
        internal static StorageCategory Get(string id) =>
            All.FirstOrDefault(c => c.Id == id) ?? Custom.FirstOrDefault(c => c.Id == id);

        /// <summary>
        /// «u» и номер — id своей категории игрока.
        /// </summary>
        internal static bool IsCustomId(string id)
        {
            // "u12" is true. "u", "U12" and "u1a" are false. char.IsDigit also accepts non-ASCII
            // decimal digits.
            return !string.IsNullOrEmpty(id) && id.Length > 1
                && id[0] == 'u' && id.Skip(1).All(char.IsDigit);
        }

        /// <summary>
        /// Null input gives an empty list. Null entries and ids that fail IsCustomId are dropped,
        /// the first entry per id is kept, and every kept entry is marked Custom.
        /// </summary>
        internal static void SetCustom(IEnumerable<StorageCategory> custom)
        {
            Custom = (custom?.Where(c => c != null && IsCustomId(c.Id))
                       .GroupBy(c => c.Id).Select(g => g.First()).ToList() ?? new List<StorageCategory>());
            foreach (var category in Custom)
                category.Custom = true;
        }

        /// <summary>
        /// Builds a category only. It does not add it to Custom and does not check the id, because
        /// PutCustom does that. Both name fields get the same text.
        /// </summary>
        internal static StorageCategory NewCustom(string id, string name, string icon) =>
            new StorageCategory
            {
                Id = id, Name = name, NameEn = name, Icon = icon, Custom = true,
            };

        /// <summary>
        /// Replaces an existing category in place or appends a new one. With Custom [u1, u2, u3],
        /// putting a new u2 gives rest [u1, u3] and index 1, so the result is [u1, u2new, u3]. A
        /// new u4 gets index -1 and is appended.
        /// </summary>
        internal static void PutCustom(StorageCategory category)
        {
            if (category == null || !IsCustomId(category.Id))
                return;

            // The old entry is removed first because SetCustom keeps the first entry per id, which
            // would otherwise keep the old object.
            var rest = Custom.Where(c => c.Id != category.Id).ToList();
            int index = Custom.FindIndex(c => c.Id == category.Id);
            rest.Insert(index >= 0 ? index : rest.Count, category);
            SetCustom(rest);
        }

        internal static void RemoveCustom(string id)
        {
            SetCustom(Custom.Where(c => c.Id != id).ToList());
            // Выбор игроков, указывающий на удалённую категорию, тоже убираем.
            foreach (string prefab in Overrides
                         .Where(p => p.Value == id).Select(p => p.Key).ToList())
                Overrides.Remove(prefab);
        }

        /// <summary>
        /// A read-only view of the live dictionary, so later changes show through it.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> OverrideMap => Overrides;

        /// <summary>
        /// Returns the stored choice even if its category no longer exists. Resolve, by contrast,
        /// ignores such a choice.
        /// </summary>
        internal static string OverrideOf(string prefab) =>
            prefab != null && Overrides.TryGetValue(prefab, out string category) ? category : null;

        /// <summary>
        /// Replaces all choices. Pairs with an empty key or value are dropped, and for a repeated
        /// key the last pair wins.
        /// </summary>
        internal static void SetOverrides(IEnumerable<KeyValuePair<string, string>> map)
        {
            Overrides.Clear();
            if (map == null)
                return;
            foreach (var pair in map)
                if (!string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value))
                    Overrides[pair.Key] = pair.Value;
        }

        /// <summary>
        /// An empty category clears the player's choice for that prefab.
        /// </summary>
        internal static void SetOverride(string prefab, string category)
        {
            if (string.IsNullOrEmpty(prefab))
                return;
            if (string.IsNullOrEmpty(category))
                Overrides.Remove(prefab);
            else
                Overrides[prefab] = category;
        }

        /// <summary>
        /// Uses StorageScanner.Key(item) as the prefab key and passes the item's shared data, so
        /// every layer can apply.
        /// </summary>
        internal static string Of(ItemDrop.ItemData item) =>
            Resolve(StorageScanner.Key(item), item.m_shared, out _);

        /// <summary>
        /// Includes the player's override.
        /// </summary>
        internal static string Of(string prefab) => Of(prefab, true);

        /// <summary>
        /// Ignores overrides and gives the category the file and the game alone would choose.
        /// </summary>
        internal static string BaseOf(string prefab) => Of(prefab, false);

        /// <summary>
        /// If ObjectDB is absent or does not know the prefab, shared is null. Then only overrides,
        /// lists, name rules and the station table can match before the fallback, and the result is
        /// not cached.
        /// </summary>
        private static string Of(string prefab, bool withOverride)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return Resolve(prefab, drop != null ? drop.m_itemData.m_shared : null, out _, withOverride);
        }

        /// <summary>
        /// Предметы и иконки из файла, которых нет в игре. Проверяются только
        /// категории и наборы подключённых модов.
        /// </summary>
        internal static List<string> Missing()
        {
            // Without ObjectDB no prefab can be looked up, so nothing is reported.
            if (ObjectDB.instance == null)
                return new List<string>();
            var gone = new List<string>();
            foreach (var category in All)
            {
                // Categories of mods that are not loaded are skipped, together with all their
                // sets, even if a set's own mod is loaded.
                bool modLoaded = ModLoaded(category.Mod);
                if (modLoaded)
                {
                    gone.AddRange(category.Items);
                    // An icon is reported only when none of its "|" alternatives exists.
                    if (!string.IsNullOrEmpty(category.Icon) && IconPrefab(category.Icon) == null)
                        gone.Add(category.Icon);
                }
                foreach (var set in category.Mods)
                    if (modLoaded && ModLoaded(set.Mod))
                        gone.AddRange(set.Items);
            }
            // A name containing "|" is reported without a lookup. Icons reach the list only when
            // no alternative exists, and Items entries are single prefab names. Duplicates and
            // empty names are removed first.
            return gone.Where(p => !string.IsNullOrEmpty(p))
                       .Distinct()
                       .Where(p => p.Contains('|')
                                   || ObjectDB.instance.GetItemPrefab(p) == null)
                       .ToList();
        }

        /// <summary>
        /// Мод подключён, если его имя без пробелов входит в GUID или имя
        /// одного из плагинов BepInEx.
        /// </summary>
        internal static bool ModLoaded(string mod)
        {
            // A category with no mod belongs to the base game and always counts as loaded.
            if (string.IsNullOrEmpty(mod))
                return true;
            // Spaces are removed from the wanted name and from each plugin name, but not from the
            // GUID. The match is a case-insensitive substring check, so "My Mod" matches any GUID
            // or name containing "mymod".
            string want = mod.Replace(" ", "");
            foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                var data = info?.Metadata;
                if (data != null
                    && (data.GUID.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0
                        || (data.Name ?? "").Replace(" ", "")
                            .IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0))
                    return true;
            }
            return false;
        }

        /// <summary>Сколько предметов игры получили категорию каждым способом.</summary>
        internal static Dictionary<Layer, int> LayerCounts()
        {
            // Every layer starts at zero, so the console command can read each key even when
            // ObjectDB is missing.
            var counts = Enum.GetValues(typeof(Layer)).Cast<Layer>().ToDictionary(l => l, l => 0);
            if (ObjectDB.instance == null)
                return counts;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    // Each call also fills the cache as a side effect.
                    Resolve(prefab.name, drop.m_itemData.m_shared, out Layer layer);
                    counts[layer]++;
                }
            }
            return counts;
        }


        /// <returns>Первый существующий префаб из вариантов через «|» или null.</returns>
        internal static string IconPrefab(string icon)
        {
            // Each alternative is trimmed, so "Foo | Bar" tries "Foo" and then "Bar" and returns
            // the trimmed name.
            if (string.IsNullOrEmpty(icon) || ObjectDB.instance == null)
                return null;
            foreach (string alt in icon.Split('|'))
                if (alt.Length > 0 && ObjectDB.instance.GetItemPrefab(alt.Trim()) != null)
                    return alt.Trim();
            return null;
        }

        /// <summary>
        /// Куда лежит предмет. Первым идёт выбор игрока, потом списки,
        /// префиксы и суффиксы, роль в игре, тип и категория «прочее».
        /// </summary>
        internal static string Resolve(string prefab, ItemDrop.ItemData.SharedData shared,
            out Layer layer, bool withOverride = true)
        {
            // Overrides are checked before the cache, so SetOverride and SetOverrides take effect
            // without clearing Resolved. A choice naming a missing category falls through to the
            // other layers.
            if (withOverride && Overrides.TryGetValue(prefab, out string pinned) && Exists(pinned))
            {
                layer = Layer.Override;
                return pinned;
            }
            // Runs before the cache lookup so a new ObjectDB clears stale entries first. Its
            // result also decides whether this answer may be cached.
            bool ready = EnsureInferred();
            // Cached layers are never Override, because overrides return before caching.
            if (Resolved.TryGetValue(prefab, out var hit))
            {
                layer = hit.Layer;
                return hit.Id;
            }

            // The layer is set before each attempt, so when an id is found the layer names the
            // step that produced it.
            layer = Layer.List;

            string id;
            if (!ByPrefab.TryGetValue(prefab, out id))
            {
                layer = Layer.Prefix;
                // Only runs when the prefab is not listed exactly. The first matching rule in
                // ByName order wins.
                foreach (var rule in ByName)
                {
                    bool match = rule.Suffix
                        ? prefab.EndsWith(rule.Part, StringComparison.Ordinal)
                        : prefab.StartsWith(rule.Part, StringComparison.Ordinal);
                    if (match)
                    {
                        id = rule.Id;
                        break;
                    }
                }
            }

            // Reached when neither lists nor name rules matched.
            if (id == null)
            {
                layer = Layer.Inferred;
                id = InferredOf(prefab, shared);
            }

            if (id == null)
            {
                layer = Layer.Type;
                // Unknown prefabs, where shared is null, and types missing from the file both go
                // straight to the fallback.
                if (shared == null || !ByType.TryGetValue(shared.m_itemType, out id))
                {
                    layer = Layer.Fallback;
                    id = Fallback;
                }
            }

            // Пока ObjectDB и ZNetScene не готовы, результат не кэшируем.
            if (ready && shared != null)
            {
                // Потолок, чтобы кэш не рос без конца за длинную сессию.
                if (Resolved.Count >= MaxResolved)
                    Resolved.Clear();
                // Only results computed with station data and item stats are cached. Calls with
                // null shared data are computed again every time.
                Resolved[prefab] = (id, layer);
            }
            return id;
        }

        /// <summary>
        /// The station table comes first. Next, a Consumable with any food, stamina or eitr value
        /// goes to the food role, and a Consumable with none of these but with a consume effect
        /// goes to the potion role. Any other item with a positive value goes to valuable. Missing
        /// roles give null, so Resolve moves on to the type layer.
        /// </summary>
        private static string InferredOf(string prefab, ItemDrop.ItemData.SharedData shared)
        {
            if (InferredByUse.TryGetValue(prefab, out string byUse))
                return byUse;
            if (shared == null)
                return null;
            // For example, m_food 0, m_foodStamina 20 and m_foodEitr 0 still count as food.
            bool food = shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            {
                if (food && InferIds.TryGetValue("food", out byUse))
                    return byUse;
                // Без питания, но с эффектом — зелье.
                if (!food && shared.m_consumeStatusEffect != null && InferIds.TryGetValue("potion", out byUse))
                    return byUse;
            }
            // For a Consumable with no food stats and no effect but m_value 5, this returns the
            // valuable category if that role is set.
            return shared.m_value > 0 && InferIds.TryGetValue("valuable", out byUse) ? byUse : null;
        }

        /// <summary>
        /// Один раз на ObjectDB разбирает станции игры: что они берут и что
        /// выдают. Пока ObjectDB и ZNetScene не готовы, возвращает false.
        /// </summary>
        private static bool EnsureInferred()
        {
            // An ObjectDB with no items yet is treated as not ready, so nothing is scanned or
            // cached.
            var db = ObjectDB.instance;
            if (db == null || ZNetScene.instance == null || db.m_items.Count == 0)
                return false;

            // Same instance as the last scan, so the table is current.
            if (_inferredFor == db)
                return true;
            _inferredFor = db;
            InferredByUse.Clear();
            // Cached answers belong to the previous ObjectDB or role set, so they are dropped
            // along with the station table.
            Resolved.Clear();

            try
            {
                // One list for every role key, so each index used below exists. Every station
                // group name plus _input or _output is also a key.
                var groups = new Dictionary<string, List<ItemDrop>>();
                foreach (string role in InferDefaults.Keys)
                    groups[role] = new List<ItemDrop>();

                // Only registered scene prefabs are scanned. Null entries, such as empty
                // requirements or conversions, are added as null and skipped when the table is
                // filled.
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null)
                        continue;

                    // 1. Посадки: их ресурсы — семена.
                    Piece piece = prefab.GetComponent<Piece>();
                    // Applies only to pieces that also have a Plant component. Every build
                    // requirement of such a piece counts as a seed.
                    if (piece != null && prefab.GetComponent<Plant>() != null && piece.m_resources != null)
                        foreach (Piece.Requirement requirement in piece.m_resources)
                            groups["seed"].Add(requirement?.m_resItem);

                    // 2. Печка и коптильня.
                    var station = prefab.GetComponent<CookingStation>();
                    // Only conversions that produce a Consumable count. Stations that use fuel
                    // feed the oven role, and the rest feed the cooking role.
                    if (station != null && station.m_conversion != null)
                        foreach (var conversion in station.m_conversion)
                            if (Is(conversion?.m_to, ItemDrop.ItemData.ItemType.Consumable))
                            {
                                groups[station.m_useFuel ? "oven_input" : "cooking_input"].Add(conversion.m_from);
                                groups["cooking_output"].Add(conversion.m_to);
                            }

                    // 3. Чан для брожения.
                    var fermenter = prefab.GetComponent<Fermenter>();
                    // Both the input and the output of each conversion go to the fermenter role.
                    if (fermenter != null && fermenter.m_conversion != null)
                        foreach (var conversion in fermenter.m_conversion)
                        {
                            groups["fermenter"].Add(conversion?.m_from);
                            groups["fermenter"].Add(conversion?.m_to);
                        }

                    // 4. Плавильни (с топливом), прялки, ветряки и прочие мельницы.
                    var smelter = prefab.GetComponent<Smelter>();
                    if (smelter != null && smelter.m_conversion != null)
                    {
                        // A station counts as smelting when it has a fuel item and a positive fuel
                        // capacity. Otherwise the lowercased prefab name decides: "spinning", then
                        // "windmill", else "mill". Only conversions with a Material output are
                        // used.
                        bool smelting = smelter.m_fuelItem != null && smelter.m_maxFuel > 0;
                        string pname = prefab.name.ToLowerInvariant();
                        string group = smelting ? "smelter"
                            : pname.Contains("spinning") ? "spinning"
                            : pname.Contains("windmill") ? "windmill"
                            : "mill";
                        foreach (var conversion in smelter.m_conversion)
                            if (Is(conversion?.m_to, ItemDrop.ItemData.ItemType.Material))
                            {
                                groups[group + "_input"].Add(conversion.m_from);
                                groups[group + "_output"].Add(conversion.m_to);
                            }
                    }
                }

                // Roles are taken in the order the InferDefaults dictionary enumerates them, and
                // an item keeps the first role that claims it. Roles without a category in
                // InferIds are skipped.
                foreach (string role in InferDefaults.Keys)
                    if (InferIds.TryGetValue(role, out string id))
                        // Первый выигрывает.
                        foreach (ItemDrop drop in groups[role])
                            if (drop != null && !InferredByUse.ContainsKey(drop.gameObject.name))
                                InferredByUse[drop.gameObject.name] = id;

                Plugin.Log.LogInfo($"Storage categories: {InferredByUse.Count} items placed by how the game uses them");
            }
            catch (Exception e)
            {
                // After an error, the partly built table stays and true is still returned, so this
                // ObjectDB is not scanned again.
                Plugin.Log.LogError($"Storage categories: could not look at the game's stations: {e.Message}");
            }
            return true;
        }

        /// <summary>
        /// False for a null drop or item data, so broken conversions are skipped.
        /// </summary>
        private static bool Is(ItemDrop drop, ItemDrop.ItemData.ItemType type) =>
            drop != null && drop.m_itemData?.m_shared != null && drop.m_itemData.m_shared.m_itemType == type;
    }

    /// <summary>
    /// Console command for inspecting or reloading the storage catalog.
    /// </summary>
    internal sealed class StorageCommand : ConsoleCommand
    {
        public override string Name => "lc_storage";
        public override string Help => Loc.T(
            "Склад: lc_storage [reload | check]",
            "Storage: lc_storage [reload | check]");

        /// <summary>
        /// Must be called once during startup for the command to exist.
        /// </summary>
        internal static void Register() => CommandManager.Instance.AddConsoleCommand(new StorageCommand());

        /// <summary>
        /// The first argument is case-insensitive. "check" works for anyone, "reload" only on the
        /// server, and anything else, including no argument, prints the category count plus the
        /// sorter status on the host.
        /// </summary>
        public override void Run(string[] args)
        {
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (sub == "check")
            {
                var missing = StorageCategories.Missing();
                Print(missing.Count == 0
                    ? Loc.T("Все предметы storage_categories.yaml есть в игре", "Every item in storage_categories.yaml exists in the game")
                    : Loc.T("Нет в игре (пропускаются): " + string.Join(", ", missing),
                        "Not in the game (skipped): " + string.Join(", ", missing)));
                // Resolving every game item here also fills the cache.
                var counts = StorageCategories.LayerCounts();
                Print(Loc.T(
                    $"Предметов игры по способу: выбрано в мире {counts[StorageCategories.Layer.Override]}, список {counts[StorageCategories.Layer.List]}, префиксы {counts[StorageCategories.Layer.Prefix]}, по использованию в игре {counts[StorageCategories.Layer.Inferred]}, по типу {counts[StorageCategories.Layer.Type]}, «прочее» {counts[StorageCategories.Layer.Fallback]}",
                    $"Game items by how they are placed: chosen in the world {counts[StorageCategories.Layer.Override]}, list {counts[StorageCategories.Layer.List]}, prefixes {counts[StorageCategories.Layer.Prefix]}, inferred from use {counts[StorageCategories.Layer.Inferred]}, by type {counts[StorageCategories.Layer.Type]}, fallback {counts[StorageCategories.Layer.Fallback]}"));
                return;
            }
            // Host means this instance runs the server, which is checked through ZNet.
            bool host = ZNet.instance != null && ZNet.instance.IsServer();
            if (sub == "reload")
            {
                if (!host)
                {
                    Print(Loc.T("Команда работает только у хоста", "This command only works for the host"));
                    return;
                }
                // Reloads only this process's catalog. Custom categories and overrides are kept.
                StorageCategories.Load();
                Print(Loc.T($"Загружено категорий: {StorageCategories.All.Count}", $"Categories loaded: {StorageCategories.All.Count}"));
                return;
            }
            Print(Loc.T($"Категорий: {StorageCategories.All.Count}", $"Categories: {StorageCategories.All.Count}")
                + (host && SorterServer.Instance != null ? "\n" + SorterServer.Instance.Status() : ""));
        }

        /// <summary>
        /// Writes to the in-game console when it exists and always to the plugin log.
        /// </summary>
        private static void Print(string text)
        {
            Console.instance?.Print(text);
            Plugin.Log.LogInfo(text);
        }
    }
}
