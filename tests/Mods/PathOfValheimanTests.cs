using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValdeTra.Tests.Mods
{
    /// <summary>PathOfValheiman loaded: the plug-in's own stars are not capped at the game's maximum, and the
    /// modifiers a legend or raider must not carry are taken off.</summary>
    [Collection("mods")]
    public sealed class PathOfValheimanTests
    {
        private readonly ModsFixture _m;

        public PathOfValheimanTests(ModsFixture m) => _m = m;

        [Fact]
        public void RaidersAndTheirLegend_KeepStarsAboveTheGamesCap_WithoutBannedModifiers()
        {
            // A base of its own; the raid picks one of the world's storage tables, and the player goes to it.
            _m.Run("goto 8000 600", "give Wood 20", "give Stone 10", "place piece_workbench 3", "place LC_StorageTable 6", "wait 130");
            Match target = Regex.Match(_m.Run("lc_invasion start"), @"marches on the base at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
            Assert.True(target.Success);
            _m.Run("goto " + target.Groups[1].Value + " " + target.Groups[2].Value);

            // Each raider's stars are set a frame after it appears and logged with its modifiers; the
            // raid is stopped (its raiders gone) as soon as they are, before they fell the player.
            string log = "";
            for (int i = 0; i < 1000 && !Regex.IsMatch(log, @"Legend \w+\(Clone\): level"); i++) log += _m.Run("wait 2");
            log += _m.Run("wait 0.5");
            var raiders = Regex.Matches(log, @"Legend (\w+)\(Clone\): level \d+ \((\d+) stars\), [^\n]*?(?:PathOfValheiman modifiers: ([^\n]*)|not installed)").ToList();
            _m.Run("lc_invasion stop");
            Assert.NotEmpty(raiders);
            // At least InvasionMinStars (5) each, past the caps that hold without PathOfValheiman (3 for the
            // ranks, 4 for the leader and the legend); the legend (Tusker, a Boar) 2 more.
            Assert.All(raiders, r => Assert.True(int.Parse(r.Groups[2].Value) >= 5, r.Value));
            Assert.Contains(raiders, r => r.Groups[1].Value == "Boar" && int.Parse(r.Groups[2].Value) >= 7);
            // PathOfValheiman gave one modifier a star, the banned among them first; those are gone, the rest stay.
            Assert.All(raiders, r => Assert.DoesNotMatch("Splitting|Unbreakable|Heir|Mirror|Bound|Blink|Runecarver", r.Groups[3].Value));
            Assert.All(raiders, r => Assert.StartsWith("ModA, ModB", r.Groups[3].Value));
        }
    }
}
