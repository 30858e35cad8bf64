/*
 * Checks the saga through the shared host. The parts with no command are reached by reflection
 * into the plug-in's types through TavernWorld.Internal. The title tests call the worn-title rule
 * directly with a 16-slot count array, so they need no world state.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>The saga's counts, its titles and what wearing one shows.</summary>
    [Collection("host")]
    public sealed class SagaTests
    {
        private readonly HostFixture _host;

        public SagaTests(HostFixture host) => _host = host;

        [Fact]
        public void ThirtyMeadsEarnTheBottomlessGulletWhichTheNameThenShows()
        {
            TavernWorld.EmptyBag();
            _host.Do("goto 5100 5200", "give LC_Mead_Meadows 30");
            // Thirty drinks in a row. All the answers are joined, because the title announcement
            // may come from any of them.
            string drunk = string.Concat(Enumerable.Range(0, 30).Select(_ => _host.Run("drink LC_Mead_Meadows")));
            Assert.Contains("[Chat] Saga: Host earns the title \"Bottomless Gullet\"!", drunk);
            string hud = "";
            // The HUD is polled once a second, for up to 10 s, until the new-title popup shows.
            for (int i = 0; i < 10 && !hud.Contains("NEW TITLE"); i++) hud = _host.Do("wait 1", "hud");
            Assert.Contains("Bottomless Gullet. When worn: drunkenness wears off 1.5× faster", hud);
            _host.Run("wait 5");
            Assert.Contains("Host, Bottomless Gullet: ", _host.Run("self"));
            // The saga is saved per world in the boards folder.
            Assert.True(File.Exists(Path.Combine(_host.Folder, "ValdeTra", "boards", "saga_HostWorld_42.bin")));
        }

        [Fact]
        public void ThePlayersBuildsAndDeathsReachTheSagaAsTheProfileCountsThem()
        {
            // The 320 s wait gives the saga time to pick up the profile's counts after the build.
            _host.Do("goto 5200 5300", "place wood_pole", "wait 320");
            var stats = Game.instance.GetPlayerProfile().m_playerStats[0].m_stats;
            object me = TavernWorld.Internal("SagaNet").GetProperty("Me", TavernWorld.Any).GetValue(null);
            var counts = (int[])me.GetType().GetField("Counts").GetValue(me);
            Assert.True(stats[PlayerStatType.Builds] > 0);
            // Builds is expected at slot 13 of the counts and deaths at slot 15. A profile with no
            // death entry counts as 0.
            Assert.Equal((int)stats[PlayerStatType.Builds], counts[13]);
            Assert.Equal(stats.TryGetValue(PlayerStatType.Deaths, out float deaths) ? (int)deaths : 0, counts[15]);
        }

        [Theory]
        [InlineData("", 3, 4, null)]
        [InlineData("", 3, 5, "feast_soul")]
        [InlineData("", 0, 1, "legend_hunter")]
        [InlineData("", 0, 3, "legend_slayer")]
        [InlineData("legend_hunter", 0, 3, "legend_hunter")]
        [InlineData("feast_soul", 0, 3, "legend_slayer")]
        [InlineData("-", 0, 3, null)]
        public void TheWornTitleIsTheChosenOneWhileEarnedElseTheRarest(string choice, int stat, int count, string worn)
        {
            // Only one slot is set. For example, slot 3 at 5 earns feast_soul but at 4 earns
            // nothing. A chosen title is worn only while it is earned, "-" wears none, and
            // otherwise the rule picks among the earned titles.
            var counts = new int[16];
            counts[stat] = count;
            object title = TavernWorld.Internal("SagaTitles").GetMethod("Worn", TavernWorld.Any).Invoke(null, new object[] { choice, counts });
            Assert.Equal(worn, title?.GetType().GetField("Id").GetValue(title));
        }
    }
}
