/*
 * Adds a console command that previews contracts without touching the board. It builds a generator
 * for the current world with a fresh Random, prints the unlocked tiers and the online player
 * count, then prints generated contracts for the chosen mode. Output goes to both the in-game
 * console and the plugin log.
 */
using System;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ValdeTra.Contracts
{
    internal sealed class ContractsCommand : ConsoleCommand
    {
        public override string Name => "lc_contracts";

        public override string Help => Loc.T(
            "Показать пример контрактов: lc_contracts [personal|group|weekly|chains] [количество]",
            "Preview contracts: lc_contracts [personal|group|weekly|chains] [count]");

        internal static void Register() => CommandManager.Instance.AddConsoleCommand(new ContractsCommand());

        public override void Run(string[] args)
        {
            // Nothing is generated until a catalog is loaded.
            if (ContractCatalog.Current == null)
            {
                Print(Loc.T("Каталог не загружен — см. lc_catalog", "Catalog not loaded — see lc_catalog"));
                return;
            }
            // Any unrecognized mode falls to the personal case below.
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "personal";
            // The count defaults to 6 and is clamped to 1..20. Worked: "lc_contracts group 50"
            // prints 20 contracts, and a count of 0 prints 1.
            int count = args.Length > 1 && int.TryParse(args[1], out int n) ? Math.Max(1, Math.Min(n, 20)) : 6;
            ContractGenerator gen = ContractGenerator.ForCurrentWorld(new Random());
            Print(Loc.T(
                "Открытые ступени: " + string.Join(", ", ContractCatalog.Current.Tiers
                    .Where(t => gen.UnlockedTiers.Contains(t.Id)).Select(t => t.LocalName)) +
                ". Игроков онлайн: " + gen.Online,
                "Unlocked tiers: " + string.Join(", ", ContractCatalog.Current.Tiers
                    .Where(t => gen.UnlockedTiers.Contains(t.Id)).Select(t => t.LocalName)) +
                ". Players online: " + gen.Online));

            switch (mode)
            {
                case "group":
                    foreach (Contract c in gen.GenerateSet(ContractScope.Group, count))
                        PrintContract(c);
                    break;
                case "weekly":
                    Contract w = gen.GenerateWeekly();
                    if (w == null) Print(Loc.T("Нет доступных контрактов недели", "No weekly contract available"));
                    else PrintContract(w);
                    break;
                case "chains":
                    var chains = gen.AvailableChains();
                    if (chains.Count == 0) Print(Loc.T("Нет доступных цепочек", "No chains available"));
                    // Every step of every available chain is generated and printed in step order.
                    foreach (CatalogChain chain in chains)
                        for (int i = 0; i < chain.Steps.Count; i++)
                            PrintContract(gen.GenerateChainStep(chain, i));
                    break;
                default:
                    foreach (Contract c in gen.GenerateSet(ContractScope.Personal, count))
                        PrintContract(c);
                    break;
            }
        }

        private static void PrintContract(Contract c)
        {
            // Null contracts are skipped silently.
            if (c == null) return;
            // Each line shows the title, coins, materials as prefab×amount, an optional runestone
            // chance, the target ID and the points with at most one decimal.
            string mats = string.Join(", ", c.Materials.Select(m => m.Prefab + "×" + m.Amount));
            string runestone = c.Runestone != null ? Loc.T(", шанс " + c.Runestone, ", chance of " + c.Runestone) : "";
            Print("• " + Loc.Render(c.Title) + "  — " + Loc.T(c.Coins + " монет", c.Coins + " coins") + ", " +
                mats + runestone + "  (" + c.TargetId + ", " + Loc.T("очков", "points") +
                " " + c.Points.ToString("0.#") + ")");
        }

        private static void Print(string text)
        {
            // The console may be absent, as on a dedicated server, but the log line is still
            // written.
            Console.instance?.Print(text);
            Plugin.Log.LogInfo(text);
        }
    }
}
