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
            Assert.Contains("Skald's Board 1.7.2 loaded", _host.StartLog);
            Assert.Contains("started in world", _host.StartLog);
            Assert.DoesNotContain("[Error", _host.StartLog);
            Assert.DoesNotContain("failed to start", _host.StartLog);

            string config = File.ReadAllText(Path.Combine(_host.Folder, Plugin.Guid + ".cfg"));
            Assert.Matches(@"(?m)^\[.+\]$", config);
            Assert.Contains("## ", config);
            Assert.Contains("StorageTableRecipe = ", config);
            foreach (string code in new[] { "uk", "fr", "de", "pl" })
                Assert.True(File.Exists(Path.Combine(_host.Folder, "ValdeTra", "lang", code + ".yaml")), code);
        }

        [Theory]
        [InlineData("lc_storage", "Categories:")]
        [InlineData("lc_catalog", "Catalog:")]
        [InlineData("lc_contracts personal 2", "")]
        [InlineData("lc_caravan", "")]
        [InlineData("lc_invasion", "")]
        [InlineData("lc_legend list", "")]
        [InlineData("lc_altar", "")]
        [InlineData("lc_bloodmoon", "")]
        [InlineData("lc_pieces", "")]
        public void EachConsoleCommandAnswers(string line, string expected)
        {
            string output = _host.Run(line);
            Assert.DoesNotContain("Unknown command", output);
            Assert.False(string.IsNullOrWhiteSpace(output), line);
            Assert.Contains(expected, output);
        }
    }
}
