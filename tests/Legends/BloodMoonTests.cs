/*
 * Checks lc_bloodmoon scheduling and what a risen blood moon changes, through console commands on
 * the shared host. Tests first measure a baseline, such as a wolf's blow or a deer's hides. They
 * then schedule a blood moon tonight, wait until it has risen and compare. Every test stops any
 * blood moon and restores the settings it changed in finally blocks, because later tests share the
 * world.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>lc_bloodmoon and blood moons.</summary>
    [Collection("host")]
    public sealed class BloodMoonTests
    {
        private readonly HostFixture _host;

        public BloodMoonTests(HostFixture host)
        {
            _host = host;
            _host.Calm();
        }

        [Fact]
        public void BloodMoonCommandSchedulesStopsAndTells()
        {
            // Stopping with nothing scheduled answers No blood moon and changes nothing.
            Assert.Contains("No blood moon", _host.Run("lc_bloodmoon stop"));
            Assert.Matches(@"No blood moon; the last one on day -?\d+, today is \d+", _host.Run("lc_bloodmoon"));
            Assert.Contains("Blood moon — tonight", _host.Run("lc_bloodmoon tonight"));
            _host.Run("wait 6");
            Assert.Matches(@"Blood moon: (Announced|Risen), the night of day \d+", _host.Run("lc_bloodmoon"));
            Assert.Contains("Blood moon cancelled", _host.Run("lc_bloodmoon stop"));
            _host.Run("wait 6");
            Assert.StartsWith("No blood moon; the last one on day", _host.Run("lc_bloodmoon"));
        }

        /// <summary>How much one blow of a wolf the player struck takes off the player's health.</summary>
        private float WolfBlow()
        {
            // The wolf is struck once so that it fights back. The drop in health over the next 2.1
            // seconds is one blow. The wolf is then killed and the player respawned, so each
            // measurement starts alike.
            _host.Play("respawn", "spawn Wolf 1 2", "hit Wolf 1");
            float before = _host.Health();
            _host.Run("wait 2.1");
            float blow = before - _host.Health();
            _host.Play("kill Wolf 1000", "die", "respawn");
            return blow;
        }

        private string DeerLoot(int x)
        {
            _host.Play($"goto {x} -3300", "spawn Deer", "kill Deer");
            return _host.Run("ground 5");
        }

        [Fact]
        public void RisenMoonMakesWildCreaturesFiercerAndRicherAndKeepsEveryoneAwake()
        {
            _host.Run("goto 1800 -3200");
            float blow = WolfBlow();
            Assert.Contains("DeerHide x1", DeerLoot(1810));

            try
            {
                // Notices from scheduling and the first second are kept, since the risen message
                // is checked only after the wait below.
                string notices = _host.Run("goto 1800 -3200") + _host.Run("lc_bloodmoon tonight") + _host.Run("wait 1");
                Assert.Contains("[ValdeTra_Banner] BLOOD MOON", _host.Run("hud"));
                // Waits in steps of 60, at most 25 of them, until the status reads Risen.
                _host.Until("lc_bloodmoon", "Blood moon: Risen", "wait 60", 25);
                Assert.Matches(@"The blood moon has risen|The moon fills with blood", notices);
                Assert.Matches("fog #[0-9A-F]{6}", _host.Run("sky"));
                Assert.DoesNotContain("fog #FFFFFF", _host.Run("sky"));
                Assert.Contains("cannot sleep now", _host.Run("sleep"));
                // The risen moon multiplies the wolf's blow by 1.5, within 0.06.
                Assert.Equal(blow * 1.5f, WolfBlow(), 0.06f);
                Assert.Contains("DeerHide x2", DeerLoot(1820));
                // Ten times the star chance: every wolf that spawns tonight has both stars.
                _host.Play("setting BloodMoonStarChance 10", "goto 2200 -3200", "wait 31");
                string wolves = _host.Run("creatures 100");
                // The star chance goes back to 2 before asserting, so a failure does not leave it
                // raised.
                _host.Run("setting BloodMoonStarChance 2");
                Assert.Matches("Wolf level 3", wolves);
                Assert.DoesNotMatch("Wolf level [12]", wolves);

                // Trophies count triple for the gods tonight; the gods' own offerings do not.
                _host.Play("goto 1850 -3200", "lc_altar reset", "place piece_workbench 3", "place LC_GodsAltar 6", "look LC_GodsAltar", "use",
                    "give TrophyDeer 1", "give Amber 1", "click Make an offering");
                Assert.Matches(@"Thor accepts the offering: .+ ×1 \(\+15\)", _host.Run("click All"));
                Assert.Matches(@"Thor accepts the offering: .+ ×1 \(\+30\)", _host.Run("click All"));
                _host.Play("click Close", "lc_altar reset");

                // Stopping a risen moon brings dawn: the unlock message and the tavern feast both
                // arrive within six seconds.
                string dawn = _host.Run("lc_bloodmoon stop") + _host.Run("wait 6");
                Assert.Contains("[Unlock] Dawn: The blood moon has set.", dawn);
                Assert.Contains("A feast at the tavern: The blood moon is survived!", dawn);
                Assert.Contains("fog #FFFFFF", _host.Run("wait 6") + _host.Run("sky"));
            }
            finally
            {
                // Stops the moon, waits and clears favour even when an assertion fails midway.
                _host.Play("lc_bloodmoon stop", "wait 12", "lc_altar reset");
            }
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(100, false)]
        public void EveningRollSchedulesTheNightOnlyAfterTheLeastGap(int minDays, bool rises)
        {
            // A night cancelled now is the last blood moon the gap counts from.
            _host.Play("lc_bloodmoon tonight", "lc_bloodmoon stop", "wait 6");
            // Chance 1 makes every evening roll a blood moon, so only the least gap decides. One
            // day lets the next evening announce it; 100 days forbid it.
            _host.Play("setting BloodMoonChance 1", $"setting BloodMoonMinDays {minDays}");
            try
            {
                // Within two days every evening has had its roll.
                string seen = "";
                // At most 40 steps of 60 seconds, stopping as soon as Announced appears.
                for (int i = 0; i < 40 && !seen.Contains("Blood moon: Announced"); i++)
                    seen = _host.Run("wait 60") + _host.Run("lc_bloodmoon");
                Assert.Equal(rises, seen.Contains("Blood moon: Announced"));
                if (rises) Assert.Contains("The moon fills with blood", seen);
            }
            finally
            {
                // Puts back chance 0.12 and a seven-day gap.
                _host.Play("lc_bloodmoon stop", "wait 6", "setting BloodMoonChance 0.12", "setting BloodMoonMinDays 7");
            }
        }
    }
}
