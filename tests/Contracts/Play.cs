using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>What the contract tests do as a player: write a catalog and reload it, open a board.</summary>
    internal static class Play
    {
        /// <summary>One target a subcategory, so a generated set holds every one of them.</summary>
        public static string T(string id, string kind, string target, int amount, float points = 10, string scope = "both") =>
            $"      - name: {id}\n        targets:\n          - {{id: {id}, kind: {kind}, tier: 0, targets: [{target}], amount: [{amount}], " +
            $"points: {points.ToString(System.Globalization.CultureInfo.InvariantCulture)}, scope: {scope}, title: \"{id} {{n}}\", title_en: \"{id} {{n}}\"}}\n";

        public static string Yaml(string targets, string modifiers = "[]", string chains = "[]", string weekly = "[]", string materials = "Amber, Ruby") =>
            "version: 1\ntiers:\n  - {id: 0, name: \"Луга\", name_en: \"Meadows\", coins_per_point: 1, materials: [" + materials + "]}\n" +
            "rewards: {points_per_material: 10, max_materials: 8, hard_points: 1000}\n" +
            $"modifiers: {modifiers}\ncategories:\n  - name: Test\n    subcategories:\n{targets}chains: {chains}\nweekly: {weekly}\n";

        /// <summary>
        /// Installs the catalog as an admin edits it (file, then lc_catalog), clears the board of
        /// what earlier tests left (every shared contract declined, every personal one abandoned)
        /// and starts a new day, so the board hands out offers and shared contracts from the new
        /// catalog; then opens a board built at x z.
        /// </summary>
        public static string Fresh(HostFixture host, string yaml, int x, int z)
        {
            File.WriteAllText(Path.Combine(host.Folder, "ValdeTra", "contracts_catalog.yaml"), yaml);
            Assert.Contains("No errors.", host.Run("lc_catalog"));
            // The daily material cap is for the whole day of real time: tests should not run into it.
            host.Run("setting DailyMaterialCapPerPlayer 500");
            Open(host, x, z);
            Tab(host, "Personal");
            for (int i = 0; i < 20 && host.Run("click Abandon").Contains("clicked"); i++) host.Run("wait 2");
            Tab(host, "Shared");
            for (int i = 0; i < 30 && host.Run("click Decline").Contains("clicked"); i++) host.Run("wait 2");
            host.Run("wait 1200");
            Open(host, x, z);
            return Tab(host, "Shared");
        }

        public static void Open(HostFixture host, int x, int z)
        {
            host.Run($"goto {x} {z}");
            if (!host.Run("look LC_ContractBoard").Contains($"({x}.00"))
            {
                host.Run("place piece_workbench 6");
                Assert.Contains("placed LC_ContractBoard", host.Run("place LC_ContractBoard"));
                host.Run("look LC_ContractBoard");
            }
            Assert.Contains("used: True", host.Run("use"));
            host.Run("wait 1");
        }

        /// <summary>Clicks a tab (or a button; "text / label" presses one in a row) and returns the window
        /// once the host's next snapshot is in.</summary>
        public static string Tab(HostFixture host, string label)
        {
            host.Run((label.Contains(" / ") ? "press " : "click ") + label);
            host.Run("wait 2");
            return host.Run("window");
        }

        /// <summary>How many coins the player carries.</summary>
        public static int Coins(HostFixture host) =>
            Regex.Matches(host.Run("items"), @"Coins x(\d+)").Sum(m => int.Parse(m.Groups[1].Value));

        /// <summary>The progress line under a contract's title in the window, e.g. "1 / 2".</summary>
        public static string Progress(string window, string title)
        {
            string[] lines = window.Split('\n');
            int at = System.Array.FindIndex(lines, l => l.Contains(title));
            Assert.True(at >= 0, title + " not on the board:\n" + window);
            return lines.Skip(at + 1).Select(l => Regex.Match(l, @"\] (\d+ / \d+)\s*$")).First(m => m.Success).Groups[1].Value;
        }

        /// <summary>Runs the lines and returns what they printed together.</summary>
        public static string Do(HostFixture host, params string[] lines) => string.Concat(lines.Select(host.Run));
    }
}
