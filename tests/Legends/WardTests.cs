/*
 * Tests what a lesser ward does to creatures near it. It places wards at fixed x on the test line
 * and compares the same action inside and outside their 75 m radius. AtWard places each ward only
 * once, and later tests at the same x reuse it. Counts come from the creatures command's text, one
 * match per creature line.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>Wards: lesser wards (75 m) at x = 600, 1000 and 1300 on the test line, places without one beside them.</summary>
    [Collection("host")]
    public sealed class WardTests
    {
        private readonly HostFixture _host;

        public WardTests(HostFixture host)
        {
            _host = host;
            _host.Calm();
        }

        /// <summary>Stands at x, with a lesser ward 5 m ahead (placed once, with the workbench it needs).</summary>
        private void AtWard(int x)
        {
            _host.Run($"goto {x} -3200");
            // The ward stands 5 m ahead at z = -3195. A look answer with that position shows it
            // was placed earlier.
            if (!_host.Run("look LC_Ward").Contains($"({x}.00, 32.00, -3195.00)"))
                _host.Play("place piece_workbench 3", "place LC_Ward 5");
        }

        /// <summary>
        /// Counts lines of the form "name level", one per creature listed.
        /// </summary>
        private static int Count(string creatures, string name) => Regex.Matches(creatures, name + " level").Count;

        [Fact]
        public void NoCreatureSpawnsInsideAWardAndOneInsideIsReported()
        {
            // Outside any ward, wolves spawn within 100 seconds; this is the baseline.
            _host.Play("goto 200 -3200", "wait 100");
            Assert.True(Count(_host.Run("creatures 80"), "Wolf") > 0);

            AtWard(600);
            Assert.Contains("Lesser ward\nRadius 75 m: creatures do not spawn here\nWeak creatures flee\nCreature damage to buildings −50%",
                _host.Play("look LC_Ward", "hover"));
            _host.Run("wait 150");
            // After 150 seconds beside the ward, no wolf stands within 70 m.
            Assert.Equal(0, Count(_host.Run("creatures 70"), "Wolf"));
            // A deer spawned 3 m away, inside the ward, is reported as an enemy in the base.
            Assert.Contains("Ward: an enemy in the base — ", _host.Play("spawn Deer 1 3", "wait 2.1"));
            _host.Run("hit Deer 1000");
        }

        [Theory]
        [InlineData(75, true)]
        [InlineData(85, false)]
        public void WeakCreaturesInsideTheRadiusFlee(int metres, bool flees)
        {
            AtWard(1000);
            _host.Play($"spawn Deer 1 {metres}", "wait 2");
            float distance = float.Parse(Regex.Match(_host.Run("creatures 200"), @"Deer level 1 .*\((\d+) m\)").Groups[1].Value);
            // At 75 m the deer is inside the radius and must end more than 77 m away. At 85 m it
            // is outside and stays put.
            Assert.Equal(flees, distance > metres + 2);
            _host.Play("spawn Deer 2 3", "wait 2");
            // A level 2 deer is not weak, so it stays 2 to 4 m off.
            Assert.Matches(@"Deer level 2 .*\([2-4] m\)", _host.Run("creatures 200"));
            _host.Play("hit Deer 1000", "hit Deer 1000");
        }

        [Fact]
        public void CreaturesDoLessDamageToBuildingsInsideAWard()
        {
            float WallAfterGreydwarf(int x)
            {
                _host.Play($"goto {x} -3200", "place woodwall 2", "spawn Greydwarf 2 2", "wait 4.1");
                float health = World.Number(_host.Run("health woodwall"), "health");
                _host.Run("kill Greydwarf 1000");
                return health;
            }
            AtWard(1300);
            // The same greydwarf attack leaves the wall at 95 inside the ward and 90 outside,
            // matching the −50% on the hover text.
            Assert.Equal(95f, WallAfterGreydwarf(1300));
            Assert.Equal(90f, WallAfterGreydwarf(1700));
        }

        [Fact]
        public void SpawnersAndNestsInsideAWardStayStill()
        {
            string Spawned(int x)
            {
                // Both spawners stand within 8 m. After 31 seconds whatever they produced is
                // counted, then everything is killed.
                _host.Play($"goto {x} -3200", "spawn Spawner_Wolf 1 3", "spawn Spawner_GreydwarfNest 1 4", "wait 31");
                string near = _host.Run("creatures 8");
                _host.Run("kill all 1000");
                return near;
            }
            AtWard(1300);
            string inside = Spawned(1300);
            Assert.Equal(0, Count(inside, "Wolf") + Count(inside, "Greydwarf"));
            string outside = Spawned(1500);
            // Outside, the wolf spawner yields exactly one wolf and the nest at least one
            // greydwarf.
            Assert.Equal(1, Count(outside, "Wolf"));
            Assert.True(Count(outside, "Greydwarf") > 0);
        }

        [Fact]
        public void EventCreaturesArePushedOutsideButStillComeIn()
        {
            AtWard(600);
            // The event is centred on the ward, whose radius (90 m) holds all of the event's spawn band (40-80 m).
            _host.Play("setting WardRadii 90,100,125,150", "goto 600 -3195");
            try
            {
                Assert.Contains("Event army_eikthyr started", _host.Run("event army_eikthyr"));
                // First seen beyond the ward's 90 m, less the metre it may have walked.
                string seen = _host.Until("creatures 200", "Neck level", "wait 0.2", 200);
                Match at = Regex.Match(seen, @"Neck level .* at \(([-0-9.]+), [-0-9.]+, ([-0-9.]+)\)");
                float dx = float.Parse(at.Groups[1].Value) - 600f, dz = float.Parse(at.Groups[2].Value) + 3195f;
                // Its distance from the ward's centre at (600, -3195) must be at least 91 m.
                Assert.True(System.MathF.Sqrt(dx * dx + dz * dz) >= 91f, seen);
                // Within 15 waits of 5 seconds a Neck reaches within 5 m, so the ward does not
                // keep event creatures out.
                _host.Until("creatures 5", "Neck level", "wait 5", 15);
            }
            finally
            {
                // Ends the event, clears its creatures and restores the lesser ward's 75 m radius.
                _host.Play("stopevent", "kill all 1000", "die", "respawn", "setting WardRadii 75,100,125,150");
            }
        }
    }
}
