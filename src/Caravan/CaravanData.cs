/*
 * Loads the caravan catalog from a YAML data file into two static lists: goods the caravan sells
 * and resources it buys. It also provides a console command that checks or drives the caravan.
 * Init makes sure the data file exists and then calls Load. Load replaces Goods and Wants
 * wholesale, and on any read or parse error it falls back to empty lists. The command's check
 * subcommand only reads the catalog, so it works on any machine. Every other non-empty subcommand
 * goes through CaravanServer.Instance and is refused when that is null.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValdeTra.Caravan
{
    /// <summary>
    /// Содержимое caravan.yaml: товары каравана и то, что он закупает.
    /// </summary>
    internal sealed class CaravanFile
    {
        public int Version { get; set; }
        public List<CaravanGood> Goods { get; set; } = new();
        public List<CaravanWant> Wants { get; set; } = new();
    }

    internal sealed class CaravanGood
    {
        public string Prefab { get; set; }
        public int Tier { get; set; }
        /// <summary>
        /// Pack and Price defaults apply when a YAML entry omits those keys, so a good with only a
        /// prefab still loads at pack 1, price 10.
        /// </summary>
        public int Pack { get; set; } = 1;
        public int Price { get; set; } = 10;
        /// <summary>
        /// Default stock list used when the entry gives no stock key.
        /// </summary>
        public List<int> Stock { get; set; } = new() { 1, 2 };
    }

    internal sealed class CaravanWant
    {
        public string Prefab { get; set; }
        public int Tier { get; set; }
        public int Pack { get; set; } = 10;
        public int Price { get; set; } = 5;
        public int Limit { get; set; } = 5;
    }

    /// <summary>
    /// Каталог каравана: список товаров и закупок из data/caravan.yaml.
    /// </summary>
    internal static class CaravanCatalog
    {
        internal static void Init()
        {
            DataFiles.Ensure(FileName, ResourceName);
            Load();
        }

        internal static void Load()
        {
            try
            {
                // The underscored naming convention maps each property name to a snake_case YAML
                // key. Unknown keys are ignored instead of failing the whole file.
                var deserializer = new DeserializerBuilder().WithNamingConvention(UnderscoredNamingConvention.Instance).IgnoreUnmatchedProperties().Build();
                var file = deserializer.Deserialize<CaravanFile>(File.ReadAllText(DataFiles.PathOf(FileName)));
                // Entries with an empty prefab or a non-positive pack or price are dropped. For
                // example, an entry with pack: 0 never reaches the list. If the document yields
                // null or has no goods section, Goods becomes an empty list.
                Goods = file?.Goods?.Where(g => !string.IsNullOrEmpty(g.Prefab) && g.Pack > 0 && g.Price > 0).ToList() ?? new List<CaravanGood>();
                // Wants are filtered the same way, and a limit of zero or less also drops the
                // entry.
                Wants = file?.Wants?.Where(w => !string.IsNullOrEmpty(w.Prefab) && w.Pack > 0 && w.Price > 0 && w.Limit > 0).ToList() ?? new List<CaravanWant>();
                Plugin.Log.LogInfo($"Caravan: {Goods.Count} goods, {Wants.Count} wanted resources loaded");
            }
            catch (System.Exception e)
            {
                // A broken file clears the previously loaded catalog rather than keeping it.
                Plugin.Log.LogError($"Caravan: file not read: {e.Message}");
                Goods = new List<CaravanGood>();
                Wants = new List<CaravanWant>();
            }
        }

        internal static bool Exists(string prefab)
        {
            // Before ObjectDB exists every prefab counts as existing, so a check run outside a
            // loaded world reports nothing missing.
            return ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(prefab) != null;
        }

        private const string FileName = "caravan.yaml";
        private const string ResourceName = "ValdeTra.caravan.yaml";

        internal static List<CaravanGood> Goods { get; private set; } = new();
        internal static List<CaravanWant> Wants { get; private set; } = new();
    }

    /// <summary>
    /// Консольная команда каравана.
    /// </summary>
    internal sealed class CaravanCommand : ConsoleCommand
    {
        public override string Name => "lc_caravan";
        public override string Help => Loc.T("Караван: lc_caravan [come | leave | reload | check]", "Caravan: lc_caravan [come | leave | reload | check]");

        internal static void Register()
        {
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new CaravanCommand());
        }

        public override void Run(string[] args)
        {
            var server = CaravanServer.Instance;
            // With no arguments, sub is empty and the switch falls through to the status branch.
            var sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (sub == "check")
            {
                // Collects every distinct prefab named in goods or wants, then keeps those the
                // game does not know.
                var unknown = CaravanCatalog.Goods.Select(g => g.Prefab).Concat(CaravanCatalog.Wants.Select(w => w.Prefab)).Distinct().Where(p => !CaravanCatalog.Exists(p)).ToList();
                Print(unknown.Count == 0 ? Loc.T("Все предметы caravan.yaml есть в игре", "Every item in caravan.yaml exists in the game") : Loc.T("Нет в игре (пропускаются): " + string.Join(", ", unknown), "Not in the game (skipped): " + string.Join(", ", unknown)));
                return;
            }

            // This guard means come, leave and reload reach the switch only when server is
            // non-null. An unknown subcommand on a client also gets this message.
            if (sub != "" && server == null)
            {
                Print(Loc.T("Команда работает только у хоста", "This command only works for the host"));
                return;
            }

            var text = sub switch
            {
                "come" => server.Announce(true),
                "leave" => server.Leave(),
                "reload" => ReloadCatalog(),
                _ => server != null ? server.Status() : Loc.T("Состояние каравана знает только хост", "Only the host knows the caravan state")
            };
            Print(text);
        }

        private static string ReloadCatalog()
        {
            CaravanCatalog.Load();
            return Loc.T($"Загружено: товаров {CaravanCatalog.Goods.Count}, закупок {CaravanCatalog.Wants.Count}",
                $"Loaded: {CaravanCatalog.Goods.Count} goods, {CaravanCatalog.Wants.Count} wanted resources");
        }

        private static void Print(string text)
        {
            // The text goes to the in-game console when it exists and always goes to the log.
            Console.instance?.Print(text);
            Plugin.Log.LogInfo(text);
        }
    }
}
