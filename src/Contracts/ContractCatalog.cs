/*
 * Loads, checks and exposes the contract catalog, which is a YAML file of tiers, reward rules,
 * modifiers, categorised targets, chains and weekly contracts. Init first copies the catalog
 * embedded in the dll to the config folder when no file is there or the file's version number is
 * lower, keeping the old one as a backup. It then deserializes the file into the Catalog classes
 * and validates it. Load replaces Current and TargetsById together, and every other member reads
 * those two. ValidateAgainstGame additionally checks prefab names against the running game, and
 * the lc_catalog console command repeats both checks on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValdeTra.Contracts
{
    // Каталог контрактов — внешний YAML, который можно править без компиляции.
    //
    // Каталог — это не плоский список, а именно «категория / подкатегория / цель»:
    // удобно искать контракт, разбираться в составе и дополнять.
    //
    // Почему YAML, а не таблица и не ScriptableObject:
    //   • комментарии и отступы делают файл читаемым — «что тут продают» видно сразу;
    //   • правка идёт в любом текстовом редакторе, без Unity и без пересборки;
    //   • один файл на всё — его легко прислать на проверку или сравнить.

    // Один уровень сложности.
    internal sealed class CatalogTier
    {
        public int Id { get; set; }

        public string Name { get; set; }

        // Английское имя. Не обязательно: если нет, вместо него выводится обычное
        // (LocalName).
        public string NameEn { get; set; }

        /// <summary>
        /// Multiplies the material point value in CoinsPerMaterial; for example 1.5 × the default
        /// 12 points gives 18 coins per material.
        /// </summary>
        public float CoinsPerPoint { get; set; } = 1f;

        public List<string> Materials { get; set; } = new List<string>();

        // Камень EpicLoot. Пусто — этот уровень им не награждается.
        public string Runestone { get; set; }

        /// <summary>
        /// YAML keys are the underscored form of these property names, so this list is read from
        /// requires and CoinsPerPoint is read from coins_per_point.
        /// </summary>
        public List<string> Requires { get; set; } = new List<string>();

        /// <summary>
        /// NameEn falls back to Name, so a tier without an English name shows the same text in both
        /// languages.
        /// </summary>
        public string LocalName => Loc.T(Name, NameEn ?? Name);
    }

    // Матрица выдачи материалов: очки за материал и верхние пределы.
    internal sealed class CatalogRewards
    {
        public float PointsPerMaterial { get; set; } = 12f;

        public int MaxMaterials { get; set; } = 8;

        public float HardPoints { get; set; } = 60f;
    }

    // Модификатор — превратности путешествия.
    internal sealed class CatalogModifier
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string NameEn { get; set; }

        public string LocalName => Loc.T(Name, NameEn ?? Name);

        public float Chance { get; set; }

        public float Reward { get; set; } = 1f;

        /// <summary>
        /// Load checks each entry here against ContractKinds.All and reports any name it doesn't
        /// recognise.
        /// </summary>
        public List<string> Kinds { get; set; } = new List<string>();

        // What the modifier applies to: "personal", "group" or "both".
        public string Scope { get; set; } = "both";

        // Самый дешёвый уровень, на котором модификатор может выпасть.
        public int MinTier { get; set; }

        // На каком уровне модификатор перестаёт выпадать.
        // По умолчанию без верхнего предела (99).
        public int MaxTier { get; set; } = 99;
    }

    // Категория — верхний уровень группировки.
    internal sealed class CatalogCategory
    {
        public string Name { get; set; }

        public List<CatalogSubcategory> Subcategories { get; set; } = new List<CatalogSubcategory>();
    }

    // Подкатегория объединяет цели одного типа.
    internal sealed class CatalogSubcategory
    {
        public string Name { get; set; }

        public List<CatalogTarget> Targets { get; set; } = new List<CatalogTarget>();
    }

    // Цель контракта — конкретный пункт каталога. Категория и подкатегория
    // берутся из файла.
    internal sealed class CatalogTarget
    {
        // Стабильный идентификатор цели.
        public string Id { get; set; }

        // Что игроку нужно сделать: kill, deliver, craft, station…
        public string Kind { get; set; }

        // На каком уровне сложности доступен этот контракт.
        public int Tier { get; set; }

        // Префабы целей — существа, предметы, постройки, локации.
        public List<string> Targets { get; set; } = new List<string>();

        // Нужное количество: [минимум] или [минимум, максимум].
        public List<int> Amount { get; set; } = new List<int>();

        // Базовая ценность очков.
        public float Points { get; set; }

        public string Title { get; set; }

        // Английский вариант описания. Не обязательно: если нет, вместо него
        // выводится обычное название (см. LocalTitle).
        public string TitleEn { get; set; }

        public string LocalTitle => Loc.T(Title, TitleEn ?? Title);

        public string UntilKey { get; set; }

        public bool OnlyIfMissing { get; set; }

        // Кому этот контракт: both — всем, personal — только соло, group — компании.
        public string Scope { get; set; } = "both";

        // Чем чаще цель выдаётся над остальными (1 — как все).
        public float Weight { get; set; } = 1f;

        /// <summary>
        /// Never read from YAML: Load copies the enclosing category and subcategory names onto each
        /// target.
        /// </summary>
        [YamlDotNet.Serialization.YamlIgnore]
        public string Category { get; set; }

        [YamlDotNet.Serialization.YamlIgnore]
        public string Subcategory { get; set; }

        /// <summary>
        /// An empty Amount gives 1; [5] gives 5 for both bounds; [5, 10] gives 5 and 10.
        /// </summary>
        public int MinAmount => Amount.Count > 0 ? Amount[0] : 1;

        /// <summary>
        /// Load rejects a target where this is below MinAmount or MinAmount is 0 or less.
        /// </summary>
        public int MaxAmount => Amount.Count > 1 ? Amount[1] : MinAmount;
    }

    // Цепочка контрактов.
    internal sealed class CatalogChain
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string NameEn { get; set; }

        public string LocalName => Loc.T(Name, NameEn ?? Name);

        public int Tier { get; set; }

        public List<CatalogChainStep> Steps { get; set; } = new List<CatalogChainStep>();
    }

    internal sealed class CatalogChainStep
    {
        public string Target { get; set; }

        public int Amount { get; set; }

        public float Reward { get; set; } = 1f;
    }

    // Контракт недели.
    internal sealed class CatalogWeekly
    {
        public string Id { get; set; }

        public int Tier { get; set; }

        public string Target { get; set; }

        public int Amount { get; set; }

        public string Title { get; set; }

        public string TitleEn { get; set; }
    }

    // Весь каталог: файл contracts_catalog.yaml целиком. Списки никогда не null.
    internal sealed class Catalog
    {
        public int Version { get; set; }

        // Во сколько раз групповой контракт просит больше, чем личный.
        public float GroupAmountMultiplier { get; set; } = 1f;

        public List<CatalogTier> Tiers { get; set; } = new List<CatalogTier>();

        public CatalogRewards Rewards { get; set; } = new CatalogRewards();

        public List<CatalogModifier> Modifiers { get; set; } = new List<CatalogModifier>();

        public List<CatalogCategory> Categories { get; set; } = new List<CatalogCategory>();

        public List<CatalogChain> Chains { get; set; } = new List<CatalogChain>();

        public List<CatalogWeekly> Weekly { get; set; } = new List<CatalogWeekly>();
    }

    /// <summary>
    /// Kind strings used in the catalog's kind fields; All is the set that Load validates against.
    /// </summary>
    internal static class ContractKinds
    {
        // What this kind asks the player to do, and therefore what the target's
        // Targets list names. Go through these rather than comparing the string
        // inline: with a literal the compiler stays silent if a kind is removed.
        public const string Kill = "kill";

        public const string Deliver = "deliver";

        public const string Craft = "craft";

        public const string Harvest = "harvest";

        public const string Build = "build";

        public const string Station = "station";

        public const string Tame = "tame";

        public const string Explore = "explore";

        public const string Boss = "boss";

        public const string Sail = "sail";

        public const string Fish = "fish";

        /// <summary>
        /// Groups kinds by what their Targets list names, which decides how ValidateAgainstGame
        /// looks each prefab up. Sail matches none of these groups, so its targets are never
        /// checked against the game.
        /// </summary>
        public static bool TargetsAreCreatures(string kind) =>
            kind == Kill || kind == Boss || kind == Tame;

        public static bool TargetsAreItems(string kind) =>
            kind == Deliver || kind == Craft || kind == Harvest || kind == Build || kind == Fish;

        public static bool TargetsArePieces(string kind) => kind == Station;

        public static bool TargetsAreLocations(string kind) => kind == Explore;

        // Все виды целей — чтобы проверка каталога ловила опечатку в одном месте.
        public static readonly HashSet<string> All = new HashSet<string>
        {
            Kill, Deliver, Craft, Harvest, Build, Station, Tame, Explore, Boss, Sail, Fish,
        };
    }

    // Загрузка каталога.
    internal static class ContractCatalog
    {
        internal const string FileName = "contracts_catalog.yaml";
        /// <summary>
        /// Name of the embedded resource that holds the shipped default catalog.
        /// </summary>
        private const string ResourceName = "ValdeTra.contracts_catalog.yaml";

        /// <summary>
        /// Resolves under BepInEx's config folder, in a ValdeTra subfolder that EnsureFileExists
        /// creates if it is missing.
        /// </summary>
        internal static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "ValdeTra", FileName);

        /// <summary>
        /// Null until the first Load that reads a non-empty file; a later failed read leaves the
        /// previous catalog in place.
        /// </summary>
        internal static Catalog Current { get; private set; }

        // Файл каталога при этом запуске был заменён более новой версией из dll.
        internal static bool UpgradedThisLaunch { get; private set; }

        internal static void Init()
        {
            // The file has to exist before Load, which reads only from disk and never from the
            // embedded copy.
            EnsureFileExists();

            List<string> errors;
            // At startup a broken catalog is only logged as warnings. Whatever did deserialize is
            // still used.
            Load(out errors);
            foreach (var error in errors)
                Plugin.Log.LogWarning("Contract catalog: " + error);

            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new CatalogCommand());
            ContractsCommand.Register();
        }

        // Кладёт вшитую копию каталога в папку настроек, если файла нет или его версия старее.
        // Старый файл сохраняется рядом как резервная копия.
        private static void EnsureFileExists()
        {
            string bundled;
            // The shipped YAML is read from the assembly's manifest resources before any disk work
            // starts.
            using (var stream = typeof(ContractCatalog).Assembly.GetManifestResourceStream(ResourceName))
            using (var reader = new StreamReader(stream))
                bundled = reader.ReadToEnd();

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            if (File.Exists(FilePath))
            {
                // Versions come from the top-level version line; a file without one counts as 0
                // and so is always replaced by a versioned shipped copy.
                var installed = VersionOf(File.ReadAllText(FilePath));
                var shipped = VersionOf(bundled);
                // An equal or newer local file is left untouched, which keeps hand edits made to
                // the current version.
                if (installed >= shipped)
                    return;
                // For example, an installed version 3 replaced by version 5 is saved as
                // contracts_catalog.yaml.v3.bak, and any earlier backup of version 3 is
                // overwritten.
                var backup = FilePath + $".v{installed}.bak";
                File.Copy(FilePath, backup, true);
                UpgradedThisLaunch = true;
                Plugin.Log.LogInfo($"Contract catalog updated from version {installed} to {shipped}; the old file was kept as {backup}");
            }
            // This runs both for a missing file and for an upgrade. A missing file gets no backup
            // and leaves UpgradedThisLaunch false.
            File.WriteAllText(FilePath, bundled);
            Plugin.Log.LogInfo("Default contract catalog written to " + FilePath);
        }

        private static int VersionOf(string yaml)
        {
            // Multiline makes ^ match at the start of any line, so only a version key at column
            // zero counts, not an indented one inside a nested map.
            var match = Regex.Match(yaml, @"^version:\s*(\d+)", RegexOptions.Multiline);
            return match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }

        /// <summary>
        /// Returns true only when there are no errors at all. Most validation problems are
        /// collected rather than fatal, and the catalog is still published. Only an unreadable or
        /// empty file returns early and keeps the previous Current and TargetsById.
        /// </summary>
        internal static bool Load(out List<string> errors)
        {
            errors = new List<string>();
            Catalog catalog;
            try
            {
                catalog = new DeserializerBuilder()
                    .WithNamingConvention(UnderscoredNamingConvention.Instance)
                    .Build()
                    .Deserialize<Catalog>(File.ReadAllText(FilePath));
            }
            catch (Exception ex)
            {
                errors.Add("file not read: " + ex.Message);
                return false;
            }
            // YamlDotNet yields null for an empty document, so this case gets its own error text.
            if (catalog == null)
            {
                errors.Add("file is empty");
                return false;
            }

            var byId = new Dictionary<string, CatalogTarget>();
            // Tier ids known to the file, used below to check the tier referenced by each target,
            // chain and weekly entry.
            var tiers = new HashSet<int>(catalog.Tiers.Select(t => t.Id));

            foreach (var category in catalog.Categories)
            {
                foreach (var sub in category.Subcategories)
                {
                    foreach (var target in sub.Targets)
                    {
                        // Category and subcategory are set before the id checks, so even a skipped
                        // target carries them.
                        target.Category = category.Name;
                        target.Subcategory = sub.Name;
                        var where = $"«{category.Name} / {sub.Name}» {target.Id}";
                        // Targets without an id or with a repeated id are left out of TargetsById.
                        // With duplicates the first one in file order wins.
                        if (string.IsNullOrEmpty(target.Id))
                        {
                            errors.Add($"\"{category.Name} / {sub.Name}\": target without an id");
                            continue;
                        }
                        if (byId.ContainsKey(target.Id))
                        {
                            errors.Add(where + ": duplicate id");
                            continue;
                        }
                        // The remaining checks only report problems: a target that fails them is
                        // still added to TargetsById and can be used.
                        if (!ContractKinds.All.Contains(target.Kind))
                            errors.Add(where + ": unknown kind \"" + target.Kind + "\"");
                        if (!tiers.Contains(target.Tier))
                            errors.Add($"{where}: no tier {target.Tier}");
                        if (target.MinAmount <= 0 || target.MaxAmount < target.MinAmount)
                            errors.Add(where + ": invalid amount");
                        if (target.Points <= 0f)
                            errors.Add(where + ": points must be above 0");
                        // Sail is the one kind allowed an empty Targets list.
                        if (target.Kind != ContractKinds.Sail && target.Targets.Count == 0)
                            errors.Add(where + ": empty targets");
                        if (target.Scope != "both" && target.Scope != "personal" && target.Scope != "group")
                            errors.Add(where + ": scope must be both, personal or group");
                        if (string.IsNullOrEmpty(target.Title))
                            errors.Add(where + ": no title");
                        byId[target.Id] = target;
                    }
                }
            }

            foreach (var modifier in catalog.Modifiers)
                foreach (var kind in modifier.Kinds.Where(k => !ContractKinds.All.Contains(k)))
                    errors.Add("modifier " + modifier.Id + ": unknown kind \"" + kind + "\"");

            foreach (var chain in catalog.Chains)
            {
                if (!tiers.Contains(chain.Tier))
                    errors.Add($"chain {chain.Id}: no tier {chain.Tier}");
                if (chain.Steps.Count == 0)
                    errors.Add("chain " + chain.Id + ": no steps");
                foreach (var step in chain.Steps)
                {
                    // A missing step target becomes an empty string, because Dictionary lookups
                    // throw on a null key.
                    if (!byId.ContainsKey(step.Target ?? ""))
                        errors.Add("chain " + chain.Id + ": no target \"" + step.Target + "\"");
                    if (step.Amount <= 0)
                        errors.Add("chain " + chain.Id + ", step " + step.Target + ": amount must be above 0");
                }
            }

            foreach (var weekly in catalog.Weekly)
            {
                CatalogTarget target;
                if (!byId.TryGetValue(weekly.Target ?? "", out target))
                    errors.Add("weekly " + weekly.Id + ": no target \"" + weekly.Target + "\"");
                else if (weekly.Tier < target.Tier)
                    errors.Add($"weekly {weekly.Id}: tier {weekly.Tier} is below its target's tier {target.Tier}");
                if (!tiers.Contains(weekly.Tier))
                    errors.Add($"weekly {weekly.Id}: no tier {weekly.Tier}");
                if (weekly.Amount <= 0)
                    errors.Add("weekly " + weekly.Id + ": amount must be above 0");
            }

            // Both are swapped together, so readers never see a catalog paired with another load's
            // target index.
            Current = catalog;
            TargetsById = byId;
            return errors.Count == 0;
        }

        // Проверяет имена префабов каталога по загруженной игре.
        internal static List<string> ValidateAgainstGame()
        {
            var problems = new List<string>();
            // With no catalog loaded there is nothing to check, and an empty list is returned.
            if (Current == null)
                return problems;

            var scene = ZNetScene.instance;
            var db = ObjectDB.instance;
            var zones = ZoneSystem.instance;
            // ZNetScene and ObjectDB exist only in a loaded world, so at the main menu a single
            // notice is returned instead of false errors.
            if (scene == null || db == null)
            {
                problems.Add("prefab names can only be checked in a loaded world");
                return problems;
            }

            // Without ZoneSystem the set stays empty, and the explore check further down is then
            // skipped rather than failing every location.
            var locations = zones != null
                ? new HashSet<string>(zones.m_locations.Where(l => l != null).Select(l => l.m_prefabName))
                : new HashSet<string>();

            foreach (var target in TargetsById.Values)
            {
                foreach (var prefab in target.Targets)
                {
                    string problem = null;
                    // Creatures and pieces must be scene prefabs with a Character or Piece
                    // component. Items must be known to ObjectDB.
                    if (ContractKinds.TargetsAreCreatures(target.Kind))
                    {
                        var go = scene.GetPrefab(prefab);
                        if (go == null || go.GetComponent<Character>() == null)
                            problem = "no such creature";
                    }
                    else if (ContractKinds.TargetsAreItems(target.Kind))
                    {
                        if (db.GetItemPrefab(prefab) == null)
                            problem = "no such item";
                    }
                    else if (ContractKinds.TargetsArePieces(target.Kind))
                    {
                        var go = scene.GetPrefab(prefab);
                        if (go == null || go.GetComponent<Piece>() == null)
                            problem = "no such piece";
                    }
                    else if (ContractKinds.TargetsAreLocations(target.Kind) && locations.Count > 0 && !locations.Contains(prefab))
                    {
                        problem = "no such location";
                    }
                    if (problem != null)
                        problems.Add(target.Id + ": " + prefab + " — " + problem);
                }
            }

            // Tier materials and runestones are reported as missing items, which is expected when
            // EpicLoot isn't installed.
            foreach (var tier in Current.Tiers)
            {
                foreach (var material in tier.Materials.Where(m => db.GetItemPrefab(m) == null))
                    problems.Add($"tier {tier.Id}: {material} — no such item (is EpicLoot installed?)");
                if (!string.IsNullOrEmpty(tier.Runestone) && db.GetItemPrefab(tier.Runestone) == null)
                    problems.Add($"tier {tier.Id}: {tier.Runestone} — no such item (is EpicLoot installed?)");
            }

            // An empty location set means locations were skipped, and this note says so instead of
            // passing silently.
            if (locations.Count == 0)
                problems.Add("locations not checked: only the host has the location list");
            return problems;
        }

        internal static string Summary()
        {
            if (Current == null) return Loc.T("каталог не загружен", "catalog not loaded");
            var categories = Current.Categories.Count;
            var subcategories = Current.Categories.Sum(c => c.Subcategories.Count);
            // Kinds are listed by how many targets use them, most first; for example "kill 40,
            // deliver 12".
            var kinds = TargetsById.Values.GroupBy(t => t.Kind).OrderByDescending(g => g.Count());
            return Loc.T(
                                  $"категорий {categories}, подкатегорий {subcategories}, целей {TargetsById.Count} ({string.Join(", ", kinds.Select(g => $"{g.Key} {g.Count()}"))}), " +
                $"модификаторов {Current.Modifiers.Count}, цепочек {Current.Chains.Count}, контрактов недели {Current.Weekly.Count}",
                $"{categories} categories, {subcategories} subcategories, {TargetsById.Count} targets ({string.Join(", ", kinds.Select(g => $"{g.Key} {g.Count()}"))}), " +
                $"{Current.Modifiers.Count} modifiers, {Current.Chains.Count} chains, {Current.Weekly.Count} weekly contracts");
        }

        /// <summary>
        /// Holds only targets that passed the id checks, keyed by id. Chains and weekly entries are
        /// resolved through it.
        /// </summary>
        internal static Dictionary<string, CatalogTarget> TargetsById { get; private set; } = new Dictionary<string, CatalogTarget>();

        /// <summary>True when the game knows an item by this prefab name.</summary>
        internal static bool ItemExists(string prefab) =>
            ObjectDB.instance != null && !string.IsNullOrEmpty(prefab) && ObjectDB.instance.GetItemPrefab(prefab) != null;

        /// <summary>
        /// The coin value of one material: the tier's coins per point (1 without a tier) times the
        /// points a material is worth.
        /// </summary>
        internal static float CoinsPerMaterial(Catalog catalog, CatalogTier tier) =>
            (tier?.CoinsPerPoint ?? 1f) * catalog.Rewards.PointsPerMaterial;

        /// <summary>
        /// The lc_catalog console command re-reads the file from disk and reports load and in-game
        /// errors together.
        /// </summary>
        private sealed class CatalogCommand : Jotunn.Entities.ConsoleCommand
        {
            public override string Name => "lc_catalog";
            public override string Help => Loc.T("Перечитать и проверить каталог контрактов", "Reload and check the contract catalog");

            public override void Run(string[] args)
            {
                List<string> errors;
                // The game check also runs after a failed read if an older catalog is still
                // loaded, so it checks that older catalog.
                if (Load(out errors) || Current != null)
                    errors.AddRange(ValidateAgainstGame());

                Print(Loc.T("Каталог: ", "Catalog: ") + FilePath);
                Print(Summary());
                if (errors.Count == 0)
                {
                    Print(Loc.T("Ошибок нет.", "No errors."));
                    return;
                }

                Print(Loc.T($"Ошибок и замечаний: {errors.Count} (полный список — в LogOutput.log)",
                    $"Errors and warnings: {errors.Count} (full list in LogOutput.log)"));
                foreach (var e in errors)
                    Plugin.Log.LogWarning("Contract catalog: " + e);
                // The console shows at most 25 entries; all of them were logged above.
                foreach (var e in errors.Take(25))
                    Print("  " + e);
            }

            private static void Print(string text)
            {
                Console.instance?.Print(text);
                Plugin.Log.LogInfo(text);
            }
        }
    }
}
