/*
 * Loads legend definitions from a YAML file in the BepInEx config folder. It also provides a
 * console command to list, spawn and reload them, and drops enchanted gear for a legend through a
 * reflected EpicLoot API. Init first writes the embedded YAML resource to disk unless the disk
 * copy's version is equal or higher, then Load deserializes it into the shared All list. Get, the
 * command and other callers read that list. LegendLoot picks gear from contract targets of the
 * legend's tier, falling back to lower tiers, and looks up the EpicLoot methods once and caches
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using ValdeTra.Contracts;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValdeTra.Legends
{
    /// <summary>
    /// Root of the YAML document; under the underscored naming convention its keys are version and
    /// legends.
    /// </summary>
    internal sealed class LegendFile
    {
        /// <summary>
        /// EnsureFile does not read this property; it compares versions with a regex over the raw
        /// text instead.
        /// </summary>
        public int Version { get; set; }
        public List<LegendDef> Legends { get; set; } = new List<LegendDef>();
    }

    internal sealed class LegendDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string NameEn { get; set; }
        /// <summary>
        /// Passes Name as the first choice to Loc.T, and NameEn as the second, or Name again when
        /// NameEn is null.
        /// </summary>
        public string LocalName => Loc.T(Name, NameEn ?? Name);
        public string Epithet { get; set; }
        public string EpithetEn { get; set; }
        public string LocalEpithet => Loc.T(Epithet, EpithetEn ?? Epithet);
        public int Tier { get; set; }
        public string Biome { get; set; }
        public string Prefab { get; set; }
        /// <summary>
        /// These initializers are the values used when an entry leaves the key out.
        /// </summary>
        public int Level { get; set; } = 3;
        public int Stars { get; set; }
        public float MaxHealth { get; set; }
        public float Health { get; set; } = 3f;
        /// <summary>
        /// The list command prints Health and Damage as multipliers, for example "health ×3".
        /// </summary>
        public float Damage { get; set; } = 1.5f;
        public float Scale { get; set; } = 1.3f;
        public string Color { get; set; } = "#ffffff";

        /// <summary>
        /// Parsing ignores case; a missing or unknown biome yields 0, which Load reports as a
        /// warning.
        /// </summary>
        public Heightmap.Biome BiomeValue =>
            Enum.TryParse(Biome, true, out Heightmap.Biome b) ? b : 0;
        /// <summary>
        /// Expects an HTML-style colour such as "#ffffff"; an unparsable value gives white.
        /// </summary>
        public UnityEngine.Color GlowColor =>
            ColorUtility.TryParseHtmlString(Color, out UnityEngine.Color c) ? c : UnityEngine.Color.white;

        public List<string> Minions { get; set; } = new List<string>();
        public List<int> MinionCount { get; set; } = new List<int>();

        public float Points { get; set; } = 50f;
        public string RewardRarity { get; set; }

        public string LootRarity { get; set; } = "Rare";
        /// <summary>
        /// Minimum and maximum item count; Drop reads a missing element as 0 and raises a smaller
        /// maximum to the minimum.
        /// </summary>
        public List<int> LootCount { get; set; } = new List<int> { 1, 1 };
    }

    internal static class LegendCatalog
    {
        private const string FileName = "legends.yaml";
        private const string ResourceName = "ValdeTra.legends.yaml";

        /// <summary>
        /// Load replaces this list as a whole and never edits it in place, so a reader holding the
        /// old list keeps the old set.
        /// </summary>
        internal static List<LegendDef> All { get; private set; } = new List<LegendDef>();

        /// <summary>
        /// Resolves to the ValdeTra subfolder of the BepInEx config folder, file legends.yaml.
        /// </summary>
        internal static string FilePath => Path.Combine(
            Paths.ConfigPath, "ValdeTra", FileName);

        /// <summary>
        /// Matches Id exactly and case-sensitively and returns null when nothing matches; with
        /// duplicate ids only the first is reachable.
        /// </summary>
        internal static LegendDef Get(string id) => All.FirstOrDefault(l => l.Id == id);

        internal static void Init()
        {
            // Must run before Load so the file exists on a first start.
            EnsureFile();
            Load();
        }

        internal static void Load()
        {
            try
            {
                var deserializer = new DeserializerBuilder()
                    .WithNamingConvention(UnderscoredNamingConvention.Instance)
                    .Build();
                var parsed = deserializer.Deserialize<LegendFile>(File.ReadAllText(FilePath));
                // Entries without an Id or Prefab are dropped without a message; a null document
                // or null legends list gives an empty catalog.
                All = parsed?.Legends?.Where(l => !string.IsNullOrEmpty(l.Id)
                    && !string.IsNullOrEmpty(l.Prefab)).ToList() ?? new List<LegendDef>();

                // Entries with an unknown biome stay in the catalog and only produce a warning.
                foreach (var def in All.Where(l => l.BiomeValue == 0))
                    Plugin.Log.LogWarning($"Legends: {def.Id} has an unknown biome \"{def.Biome}\"");
                Plugin.Log.LogInfo($"Legends: {All.Count} loaded");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Legends: file not read: {e.Message}");
                // Any read or parse error leaves an empty catalog rather than keeping the previous
                // one.
                All = new List<LegendDef>();
            }
        }

        /// <summary>
        /// Writes the bundled YAML when no file exists, or when the bundled version is higher.
        /// Before overwriting, it backs the disk file up; disk version 1 against bundled 2 gives
        /// legends.yaml.v1.bak. Equal versions keep user edits, and a file without a version line
        /// counts as 0.
        /// </summary>
        private static void EnsureFile()
        {
            string bundled;
            using (Stream s = typeof(LegendCatalog).Assembly.GetManifestResourceStream(ResourceName))
            using (StreamReader r = new StreamReader(s))
                bundled = r.ReadToEnd();

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            if (File.Exists(FilePath))
            {
                int disk = VersionOf(File.ReadAllText(FilePath)), shipped = VersionOf(bundled);
                if (disk >= shipped) return;
                // The true argument overwrites an older backup with the same version suffix.
                File.Copy(FilePath, FilePath + $".v{disk}.bak", true);
            }
            File.WriteAllText(FilePath, bundled);
        }

        private static int VersionOf(string yaml)
        {
            // Multiline makes ^ match at every line start, so only an unindented "version:" line
            // counts and the first one wins; "version: 2" gives 2.
            Match m = Regex.Match(yaml, @"^version:\s*(\d+)", RegexOptions.Multiline);
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }
    }

    /// <summary>
    /// Subcommands ignore case; no argument or an unknown one prints the host's status instead.
    /// </summary>
    internal sealed class LegendCommand : ConsoleCommand
    {
        public override string Name => "lc_legend";
        public override string Help => Loc.T(
            "Именные чудовища: lc_legend [list | spawn [id] | reload]",
            "Legends: lc_legend [list | spawn [id] | reload]");

        internal static void Register() => CommandManager.Instance.AddConsoleCommand(new LegendCommand());

        public override void Run(string[] args)
        {
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            switch (sub)
            {
                case "list":
                {
                    // OrderBy is stable, so legends of the same tier keep their file order.
                    foreach (var def in LegendCatalog.All.OrderBy(l => l.Tier))
                    {
                        Print($"{def.Id}: {def.LocalName} — {def.Biome}, " + Loc.T(
                            $"ступень {def.Tier}, {def.Prefab} ур.{def.Level}, звёзд {def.Stars}, здоровье ×{def.Health}, урон ×{def.Damage}",
                            $"tier {def.Tier}, {def.Prefab} lvl {def.Level}, {def.Stars} stars, health ×{def.Health}, damage ×{def.Damage}"));
                    }

                    break;
                }
                case "spawn":
                {
                    // A null LegendServer.Instance is treated as not being the host, and spawn is
                    // refused.
                    if (LegendServer.Instance == null)
                    {
                        Print(Loc.T("Команда работает только у хоста", "This command only works for the host"));
                        break;
                    }

                    // A missing or blank id is passed as null rather than as an empty string.
                    string id = args.Length > 1 && !string.IsNullOrWhiteSpace(args[1])
                        ? args[1].Trim() : null;
                    Print(LegendServer.Instance.TrySpawn(id, ZRoutedRpc.instance.m_id, true));
                    break;
                }
                case "reload":
                {
                    if (LegendServer.Instance == null)
                    {
                        Print(Loc.T("Команда работает только у хоста", "This command only works for the host"));
                        break;
                    }

                    // Reload only re-reads the file and does not run EnsureFile, so a deleted file
                    // leaves an empty catalog.
                    LegendCatalog.Load();
                    Print(Loc.T($"Загружено легенд: {LegendCatalog.All.Count}", $"Legends loaded: {LegendCatalog.All.Count}"));
                    break;
                }
                default:
                {
                    string status = LegendServer.Instance != null
                        ? LegendServer.Instance.Status()
                        : Loc.T("Состояние легенд знает только хост", "Only the host knows the legend state");
                    Print(status);
                    break;
                }
            }
        }

        private static void Print(string text)
        {
            // Console.instance may be absent; the text is written to the log in every case.
            Console.instance?.Print(text);
            Plugin.Log.LogInfo(text);
        }
    }

    // Нет EpicLoot или его API — легенда ничего не роняет.
    internal static class LegendLoot
    {
        /// <summary>
        /// Players within this distance of the legend's position count toward extra items.
        /// </summary>
        private const float NearbyRadius = 60f;
        /// <summary>
        /// Integer division gives one extra item per three nearby players: 0–2 add none, 3–5 add
        /// one.
        /// </summary>
        private const int PlayersPerExtraItem = 3;

        private static System.Reflection.MethodInfo _makeMagic;
        private static System.Reflection.MethodInfo _canBeMagic;
        /// <summary>
        /// Set on the first lookup even when the API is missing, so an EpicLoot that becomes
        /// available later is never found.
        /// </summary>
        private static bool _lookedUp;

        internal static void Drop(Character legend, LegendDef def)
        {
            if (!ResolveEpicLoot()) return;
            // An unparsable LootRarity falls back to Rare.
            if (!Enum.TryParse(def.LootRarity, true, out LootRarity rarity)) rarity = LootRarity.Rare;

            var gear = GearFor(def.Tier);
            if (gear.Count == 0)
            {
                Plugin.Log.LogWarning($"Legend loot: no gear in the catalog for tier {def.Tier}");
                return;
            }

            int low = def.LootCount.ElementAtOrDefault(0);
            int high = Mathf.Max(low, def.LootCount.ElementAtOrDefault(1));
            int nearby = Player.GetAllPlayers().Count(p =>
                Vector3.Distance(p.transform.position, legend.transform.position) <= NearbyRadius);
            // Random.Range with ints excludes the upper bound, hence high + 1. With LootCount [1,
            // 2] and 4 players near, this gives 1 or 2 items plus 1, so 2 or 3 in total.
            int count = UnityEngine.Random.Range(low, high + 1) + nearby / PlayersPerExtraItem;

            var body = legend.GetCenterPoint();
            var dropped = new List<string>();
            // Items whose prefab lookup or enchanting fails are skipped and not replaced, so fewer
            // than count may drop.
            for (int i = 0; i < count; i++)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(gear[UnityEngine.Random.Range(0, gear.Count)]);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;

                // Changes to stack, quality and durability are made on a clone, not on the
                // prefab's item data.
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = 1;
                item.m_quality = 1;
                item.m_durability = item.GetMaxDurability();
                if (!MakeMagic(item, (int)rarity)) continue;

                // Spreads drops evenly on a ring of radius 1.2 around the body centre, one unit
                // up; four items land at 0, 90, 180 and 270 degrees.
                var at = body + (Quaternion.Euler(0f, i * 360f / Mathf.Max(1, count), 0f) * Vector3.forward * 1.2f)
                    + Vector3.up;
                LootBeam.Mark(ItemDrop.DropItem(item, 1, at,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)), (int)rarity);
                dropped.Add(prefab.name);
            }
            Plugin.Log.LogInfo($"Legend loot: {def.Id} dropped {dropped.Count} {rarity} items ({string.Join(", ", dropped)}), {nearby} players near");
        }

        internal static bool EpicLootReady => ResolveEpicLoot();

        internal static List<string> Gear(int tier) =>
            ResolveEpicLoot() ? GearFor(tier) : new List<string>();

        internal static bool Enchant(ItemDrop.ItemData item, int rarity)
            => ResolveEpicLoot() && MakeMagic(item, rarity);

        /// <summary>
        /// Uses personal craft contracts with a maximum amount of 1. It searches from the given
        /// tier down to 0 and returns the first tier's deduplicated prefabs that EpicLoot can
        /// enchant. A negative tier skips the loop and returns an empty list.
        /// </summary>
        private static List<string> GearFor(int tier)
        {
            var targets = ContractCatalog.TargetsById.Values
                .Where(t => t.Kind == "craft" && t.Scope == "personal" && t.MaxAmount == 1)
                .ToList();

            for (int at = tier; at >= 0; at--)
            {
                var wearable = targets.Where(t => t.Tier == at)
                    .SelectMany(g => g.Targets)
                    .Where(CanBeMagic)
                    .Distinct()
                    .ToList();
                if (wearable.Count > 0) return wearable;
            }
            return new List<string>();
        }

        private static bool CanBeMagic(string prefabName)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return false;
            // A missing ObjectDB, prefab or ItemDrop, or any exception from the reflected call,
            // counts as not enchantable.
            try { return (bool)_canBeMagic.Invoke(null, new object[] { drop.m_itemData }); }
            catch { return false; }
        }

        private static bool MakeMagic(ItemDrop.ItemData item, int rarity)
        {
            try
            {
                // Arguments are passed by position to EpicLoot's TryMakeMagicItem.
                return (bool)_makeMagic.Invoke(null, new object[] { item, rarity, 0f, null });
            }
            catch (Exception e)
            {
                // GetBaseException unwraps the reflection wrapper so the log shows EpicLoot's own
                // error message.
                Plugin.Log.LogWarning($"Legend loot: EpicLoot could not enchant {item.m_dropPrefab?.name}: {e.GetBaseException().Message}");
                return false;
            }
        }

        private static bool ResolveEpicLoot()
        {
            if (!_lookedUp)
            {
                _lookedUp = true;
                var api = AccessTools.TypeByName("EpicLoot.API");
                _makeMagic = api != null ? AccessTools.Method(api, "TryMakeMagicItem") : null;
                _canBeMagic = api != null ? AccessTools.Method(api, "CanBeMagicItem") : null;
                if (_makeMagic == null || _canBeMagic == null)
                    Plugin.Log.LogInfo("Legend loot: EpicLoot API not found, legends drop no enchanted gear");
            }
            return _makeMagic != null && _canBeMagic != null;
        }

        /// <summary>
        /// Drop and Enchant pass the enum value as an int (Magic is 0, Ancient is 5), so the member
        /// order must not change.
        /// </summary>
        private enum LootRarity { Magic, Rare, Epic, Legendary, Mythic, Ancient }
    }
}
