/*
 * Exercises lc_legend and the legends it summons on the line at z = -3200, through console
 * commands on the shared host. A test may leave a legend alive, so the constructor kills any that
 * lc_legend reports roaming. Escorts are counted as deer within 300 m, before and after a legend
 * appears. Health, blows and notices are compared against numbers worked from the legend's
 * multipliers. Settings a test changes are put back at its end, in finally blocks where the test
 * could fail midway.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>lc_legend and legends, at z = -3200 (mountains; plains from x = 2400).</summary>
    [Collection("host")]
    public sealed class LegendTests
    {
        private readonly HostFixture _host;

        public LegendTests(HostFixture host)
        {
            _host = host;
            _host.Calm();
            _host.AddLegends();
            // A legend another test left roaming is slain first.
            Match roaming = Regex.Match(_host.Run("lc_legend"), "\"(.+)\" roams");
            if (roaming.Success) _host.Run("hit " + roaming.Groups[1].Value + " 1000000");
        }

        [Fact]
        public void LegendCommandListsByTierSpawnsReloadsAndAnswersMistakes()
        {
            Assert.Contains("Legends loaded: 4", _host.Run("lc_legend reload"));
            string list = _host.Run("lc_legend list");
            Assert.Contains("frostfang: Frostfang — Mountain, tier 0, Wolf lvl 2, 1 stars, health ×2, damage ×1.5", list);
            // Checks the list's order: frostfang before stonehide before sandking. The list is
            // passed as the message so that a failure prints it.
            Assert.True(list.IndexOf("frostfang:") < list.IndexOf("stonehide:") && list.IndexOf("stonehide:") < list.IndexOf("sandking:"), list);

            _host.Run("goto 0 -3000"); // the swamp: no legend lives there
            Assert.Contains("No player stands in a biome with an available legend", _host.Run("lc_legend spawn"));
            Assert.Contains("No legend \"nosuch\"", _host.Run("lc_legend spawn nosuch"));
            Assert.Contains("No legend is alive", _host.Run("lc_legend"));

            _host.Run("goto -1800 -3200");
            Assert.Contains("Summoning \"Frostfang\"", _host.Run("lc_legend spawn"));
            Assert.Matches("\"Frostfang\" roams near .*, leaves in 2 days", _host.Run("lc_legend"));
            // Only one legend roams at a time, so a second spawn is refused while Frostfang lives.
            Assert.Contains("A legend already roams: Frostfang", _host.Run("lc_legend spawn frostfang"));
            _host.Run("hit Frostfang 1000000");
            Assert.Contains("No legend is alive", _host.Run("lc_legend"));
        }

        [Fact]
        public void LegendComesWithEscortsScaledAndNamedAndItsDeathIsTold()
        {
            _host.Run("goto -1500 -3200");
            // Deer within 300 m are counted first, so the legend's two deer escorts show as the
            // difference.
            int deer = Regex.Matches(_host.Run("creatures 300"), "Deer level").Count;
            string spawned = _host.Run("lc_legend spawn frostfang") + _host.Run("wait 1");
            Assert.Contains("A legend appeared: Frostfang: Howl of the peaks\nMountains — the area is marked on the map", spawned);
            Assert.Contains("[ValdeTra_Banner] A LEGEND APPEARS", _host.Run("hud"));
            Assert.Contains("[pin EventArea] Legend: Frostfang", _host.Run("map"));
            // Wolf 80 × level 2 (one star), × health 2, × legend power 1.1.
            Assert.Contains("<color=#a0d8ff>Frostfang</color> level 2: health 352 of 352", _host.Run("health Frostfang"));
            Assert.Equal(deer + 2, Regex.Matches(_host.Run("creatures 300"), "Deer level").Count);
            // It fights back whoever strikes it, harder than a wolf.
            Match at = Regex.Match(_host.Run("creatures 200"), @"Wolf level 2 health 352/352 at \(([-0-9.]+), [-0-9.]+, ([-0-9.]+)\)");
            _host.Run($"goto {at.Groups[1].Value} {at.Groups[2].Value}");
            _host.Run("respawn");
            float before = _host.Health();
            _host.Run("hit Frostfang 1");
            _host.Run("wait 2.1");
            // One blow after striking it costs 5 × 1.5 × 1.1 = 8.25 health, within 0.06.
            Assert.Equal(before - 5f * 1.5f * 1.1f, _host.Health(), 0.06f);

            string death = _host.Run("hit Frostfang 1000000");
            Assert.Contains("Legend slain: Frostfang: Slain by: Host. Rewards are waiting at the contract board", death);
            Assert.Contains("A legend has fallen: Frostfang", death);
            // Its banner follows the one that told of its coming.
            _host.Until("hud", "[ValdeTra_Banner] LEGEND SLAIN", "wait 0.5", 20);
            Assert.Contains("Saga: day", death);
            Assert.DoesNotContain("Legend: Frostfang", _host.Run("map"));
            // Without EpicLoot it leaves no enchanted loot under a beam.
            Assert.DoesNotContain("beam of light", _host.Run("ground 10"));
            Assert.Contains("No legend is alive", _host.Run("lc_legend"));
            // Dies and respawns so the next test starts from a fresh player.
            _host.Play("die", "respawn");
        }

        [Fact]
        public void UnkilledLegendLeavesWithItsEscortsAfterItsLifetime()
        {
            // A lifetime of one day lets sleep carry the legend past it.
            _host.Play("goto -2100 -3200", "setting LegendLifetimeDays 1");
            int deer = Regex.Matches(_host.Run("creatures 300"), "Deer level").Count;
            _host.Play("lc_legend spawn frostfang", "wait 1");
            Assert.Equal(deer + 2, Regex.Matches(_host.Run("creatures 300"), "Deer level").Count);
            // Tries sleep, waiting 60 between tries, at most 25 times, until the answer reads
            // slept until.
            string slept = _host.Until("sleep", "slept until", "wait 60", 25);
            Assert.Contains("Legend gone: Frostfang: Nobody came to fight — it has gone", slept + _host.Run("wait 1"));
            Assert.Contains("No legend is alive", _host.Run("lc_legend"));
            Assert.Contains("nothing called that", _host.Run("health Frostfang"));
            // The escorts leave with it: the deer count is back to where it was.
            Assert.Equal(deer, Regex.Matches(_host.Run("creatures 300"), "Deer level").Count);
            // Restores the two-day lifetime that spawned legends report.
            _host.Run("setting LegendLifetimeDays 2");
        }

        [Fact]
        public void ServerLoopPicksALegendOfThePlayersBiomeAndOpenTiers()
        {
            // Chance 1 with a one-minute check means each check sends a legend wherever the biome
            // and open tiers allow one.
            _host.Play("setting LegendSpawnChance 1", "setting LegendCheckMinutes 1");
            try
            {
                // In the mountains it sends the mountain legend (the next check is at most 20 min away).
                _host.Run("goto -1200 -3200");
                _host.Until("lc_legend", "\"Frostfang\" roams", "wait 20", 65);
                _host.Run("hit Frostfang 1000000");
                // The plains have only a legend of a tier not yet open: two checks leave them alone.
                _host.Play("goto 2600 -3200", "wait 130");
                Assert.Contains("No legend is alive", _host.Run("lc_legend"));
                // The command may call a legend of a closed tier to the plains.
                Assert.Contains("Summoning \"Sandking\"", _host.Run("lc_legend spawn"));
                _host.Run("hit Sandking 1000000");
            }
            finally
            {
                // Puts back chance 0 and a 20-minute check, so later tests see no legend arrive by
                // itself.
                _host.Play("setting LegendSpawnChance 0", "setting LegendCheckMinutes 20");
            }
        }
    }
}
