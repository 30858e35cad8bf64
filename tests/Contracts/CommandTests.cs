/*
 * Checks the two console commands that report on the contract catalog. Each test writes a catalog
 * file into the host folder, runs a command through the shared host and matches the printed text.
 * The catalog test reads a file full of mistakes, then a sound one. The preview test fills the
 * catalog with 25 kill targets and counts the contract lines each scope prints.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValdeTra.Tests
{
    [Collection("host")]
    public sealed class CommandTests
    {
        private readonly HostFixture _host;

        public CommandTests(HostFixture host) => _host = host;

        /// <summary>
        /// Every test here overwrites this one catalog file, so each test installs its own catalog
        /// before it runs a command.
        /// </summary>
        private void Install(string yaml) =>
            File.WriteAllText(Path.Combine(_host.Folder, "ValdeTra", "contracts_catalog.yaml"), yaml);

        [Fact]
        public void CatalogCommandPrintsPathSummaryAndTheErrorsItFinds()
        {
            // These are five entries, with one repeated id and one unknown kind among them. The
            // summary expects 5 subcategories but only 4 targets, with kill at 1. The eight
            // problems listed below make the count of 8.
            string bad = Play.Yaml(Play.T("kill_x", "kill", "Boarr", 2) + Play.T("kill_x", "kill", "Boar", 2) + Play.T("dance_x", "dance", "Boar", 1)
                + Play.T("find_x", "explore", "Atlantis", 1) + Play.T("make_x", "craft", "Torch", 0),
                chains: "[{id: c, tier: 9, steps: [{target: nope, amount: 1}]}]", materials: "Amber, DustMagic");
            Install(bad);
            string output = _host.Run("lc_catalog");
            Assert.Contains("Catalog: " + Path.Combine(_host.Folder, "ValdeTra", "contracts_catalog.yaml"), output);
            Assert.Contains("1 categories, 5 subcategories, 4 targets (kill 1, dance 1, explore 1, craft 1), 0 modifiers, 1 chains, 0 weekly contracts", output);
            foreach (string error in new[] { "kill_x: duplicate id", "unknown kind \"dance\"", "make_x: invalid amount", "chain c: no tier 9",
                         "chain c: no target \"nope\"", "kill_x: Boarr — no such creature", "find_x: Atlantis — no such location",
                         "tier 0: DustMagic — no such item", "Errors and warnings: 8" })
                Assert.Contains(error, output);

            // A catalog with a known creature and a known location gives the clean report, which
            // has no count line.
            Install(Play.Yaml(Play.T("kill_y", "kill", "Boar", 2) + Play.T("find_y", "explore", "Crypt2", 1)));
            output = _host.Run("lc_catalog");
            Assert.Contains("No errors.", output);
            Assert.DoesNotContain("Errors and warnings", output);
        }

        [Theory]
        [InlineData("lc_contracts", 6)]
        [InlineData("lc_contracts personal 2", 2)]
        [InlineData("lc_contracts personal 0", 1)]
        [InlineData("lc_contracts personal 50", 20)]
        [InlineData("lc_contracts group 3", 3)]
        [InlineData("lc_contracts weekly", 1)]
        [InlineData("lc_contracts chains", 2)]
        public void ContractsCommandPreviewsTheAskedScopeAndCount(string line, int count)
        {
            // Twenty-five kill targets of three boars, one two-step chain and one weekly contract
            // give every scope enough to fill its count. Personal 50 prints 20 and personal 0
            // prints 1, so the asked count is held within 1..20.
            Install(Play.Yaml(string.Concat(Enumerable.Range(1, 25).Select(i => Play.T("kill_" + i, "kill", "Boar", 3))),
                chains: "[{id: c, name: Ц, name_en: Hunt, tier: 0, steps: [{target: kill_1, amount: 1}, {target: kill_2, amount: 2, reward: 2}]}]",
                weekly: "[{id: w, tier: 0, target: kill_3, amount: 30, title: Н, title_en: \"Week: {n} boars\"}]"));
            // The catalog command runs on the file just written, before the preview is asked for.
            _host.Run("lc_catalog");
            string output = _host.Run(line);
            Assert.Contains("Unlocked tiers: Meadows. Players online: 1", output);
            // A contract line is a bullet, the title, two spaces, a dash and the coins. It ends
            // with the target id and its points in brackets.
            var contracts = Regex.Matches(output, @"(?m)^• (.+)  — (\d+) coins, .*\((kill_\d+), points ([\d.]+)\)$");
            Assert.Equal(count, contracts.Count);
            // A personal kill of 3 boars at 10 points each: 30 points, 30 coins at one coin a point.
            if (line == "lc_contracts personal 2") Assert.All(contracts, m => Assert.Equal("30", m.Groups[2].Value));
            if (line.EndsWith("weekly")) Assert.Contains("• Week: 30 boars  — 900 coins", output);
            // The second chain step has reward 2: two boars at ten points make 20, and doubling
            // gives 40 coins.
            if (line.EndsWith("chains")) Assert.Contains("• Hunt (2/2): kill_2 2  — 40 coins", output);
        }
    }
}
