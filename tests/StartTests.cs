/*
 * Checks, against the one host that every test in the "host" collection shares, that the plug-in
 * came up cleanly and that each console command answers in the expected shape. The fixture's start
 * log and folder are read after the world has already started, so nothing here starts anything
 * itself. The command cases match regexes against whatever the world holds at that moment, which
 * is why several of them accept either of two states.
 */
using System.IO;
using Xunit;

namespace ValdeTra.Tests
{
    [Collection("host")]
    public sealed class StartTests
    {
        private readonly HostFixture _host;

        public StartTests(HostFixture host) => _host = host;

        [Fact]
        public void PluginStartsWritesItsFilesAndLogsNoError()
        {
            // The start log must show both the load and the world start, and it must have no error
            // line. Matching "[Error" without its closing bracket catches any line whose prefix
            // begins that way.
            Assert.Contains("Skald's Board 1.7.2 loaded", _host.StartLog);
            Assert.Contains("started in world", _host.StartLog);
            Assert.DoesNotContain("[Error", _host.StartLog);
            Assert.DoesNotContain("failed to start", _host.StartLog);

            string config = File.ReadAllText(Path.Combine(_host.Folder, Plugin.Guid + ".cfg"));
            // The config must hold at least one section header line, at least one described
            // setting (a "## " line) and the storage table recipe key, so the file was written out
            // in full.
            Assert.Matches(@"(?m)^\[.+\]$", config);
            Assert.Contains("## ", config);
            Assert.Contains("StorageTableRecipe = ", config);
            // The four language files must have been unpacked into the plug-in's lang folder. The
            // language code is passed as the message, so a failure names the file that is missing.
            foreach (string code in new[] { "uk", "fr", "de", "pl" })
                Assert.True(File.Exists(Path.Combine(_host.Folder, "ValdeTra", "lang", code + ".yaml")), code);
        }

        /// <summary>Each command's own answer: what it reckons from the data files and the world's state.</summary>
        [Theory]
        [InlineData("lc_storage", @"Categories: 13\nStorage tables: \d+, with a sorter: \d+, storage chests: \d+")]
        [InlineData("lc_catalog", @"4 categories, 8 subcategories, 21 targets \(kill 5, deliver 4, .*\), 6 modifiers, 2 chains, 2 weekly contracts")]
        [InlineData("lc_contracts personal 2", @"(?m)Players online: \d+$(.|\n)*^• .+ — \d+ coins.* \(\w+, points [\d.]+\)$(.|\n)*^• .+ — \d+ coins.* \(\w+, points [\d.]+\)$")]
        [InlineData("lc_caravan", @"No caravan; (it comes as soon as players are on|the next one on in-game day \d+ \(today is \d+\))|Caravan: \w+, at \(")]
        [InlineData("lc_invasion", @"No invasion under way|«.+»: \w+, at \(")]
        [InlineData("lc_legend list", @"tusker: Tusker — Meadows, tier 0, Boar lvl 3, 2 stars, health ×10, damage ×2\n(.+\n)?stonehide: Stonehide — BlackForest, tier 1")]
        [InlineData("lc_altar", @"Favour needed: 100\n  thor: \d+\n  freyr: \d+\n  skadi: \d+\n  odin: \d+")]
        [InlineData("lc_bloodmoon", @"No blood moon; the last one on day -?\d+, today is \d+|Blood moon: \w+, the night of day \d+")]
        [InlineData("lc_pieces", "Mod pieces: lc_pieces cleanup — remove ones hanging in the sky")]
        public void EachConsoleCommandAnswers(string line, string expected)
        {
            // Each answer is matched as a regex. Because of this, alternatives in the pattern can
            // cover both states of world-dependent commands such as the caravan or the blood moon.
            Assert.Matches(expected, _host.Run(line));
        }
    }
}
