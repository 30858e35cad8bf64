/*
 * Drives the gods' altar through the shared host's console: each test sends commands such as
 * lc_altar, place, give and click, then checks the text they return. The constructor clears favour
 * and blessings, so every test starts at zero. OpenAltar reuses one altar at a given x across
 * tests instead of building a new one each time. A boar trophy is worth 16 favour to Thor against
 * a threshold of 100, so the expected numbers below are multiples of 16. Tests that edit gods.yaml
 * or bless a god undo it before they end.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>lc_altar and the gods' altar, its window, offerings and blessings.</summary>
    [Collection("host")]
    public sealed class AltarTests
    {
        /// <summary>
        /// Shared by every test class in the host collection, so anything left in the world carries
        /// over to later tests.
        /// </summary>
        private readonly HostFixture _host;

        public AltarTests(HostFixture host)
        {
            _host = host;
            _host.Calm();
            // lc_altar reset clears favour and blessings, so each test begins with every god at
            // zero.
            _host.Play("lc_altar reset", "wait 3");
        }

        /// <summary>An altar (with the workbench it needs) at x on the test line, its window opened.</summary>
        private string OpenAltar(int x)
        {
            _host.Run($"goto {x} -3200");
            // The look answer includes the altar's position. If no altar stands at this x yet, a
            // workbench is placed first because the altar needs one, then the altar, then it is
            // looked at so that use acts on it.
            if (!_host.Run("look LC_GodsAltar").Contains($"({x}.00,"))
                _host.Play("place piece_workbench 3", "place LC_GodsAltar 6", "look LC_GodsAltar");
            // use must succeed before window can return the altar's window text.
            Assert.Contains("used: True", _host.Run("use"));
            return _host.Run("window");
        }

        [Fact]
        public void AltarCommandBlessesChecksReloadsAndResets()
        {
            Assert.Contains("Favour needed: 100\n  thor: 0\n  freyr: 0\n  skadi: 0\n  odin: 0", _host.Run("lc_altar"));
            Assert.Contains("No god \"loki\". There are: thor, freyr, skadi, odin", _host.Run("lc_altar bless loki"));
            Assert.Contains("Every item in gods.yaml exists in the game", _host.Run("lc_altar check"));
            Assert.Contains("Odin blesses the group", _host.Run("lc_altar bless odin"));
            Assert.Contains("odin: 0, blessing for 30 more min", _host.Run("lc_altar"));
            Assert.Contains("Favour and blessings reset", _host.Run("lc_altar reset"));
            Assert.DoesNotContain("blessing for", _host.Run("lc_altar"));

            string path = Path.Combine(_host.Folder, "ValdeTra", "gods.yaml");
            string original = File.ReadAllText(path);
            try
            {
                // Frigg asks for GoldenApple, which check reports as absent from the game; she
                // still loads and can be blessed.
                File.AppendAllText(path, "  - id: frigg\n    name: Frigg\n    offerings: {Wood: 1, GoldenApple: 5}\n    effects: {speed: 0.1}\n");
                Assert.Contains("Gods loaded: 5", _host.Run("lc_altar reload"));
                Assert.Contains("Not in the game (never accepted): GoldenApple", _host.Run("lc_altar check"));
                Assert.Contains("Frigg blesses the group", _host.Run("lc_altar bless frigg"));
            }
            finally
            {
                // Restoring the text and reloading runs even if an assertion above fails, so the
                // next test sees four gods again.
                File.WriteAllText(path, original);
                Assert.Contains("Gods loaded: 4", _host.Run("lc_altar reload"));
            }
        }

        [Fact]
        public void OfferingsThroughTheWindowBlessTheGroup()
        {
            string gods = OpenAltar(-1000);
            Assert.Contains("Thor  <size=15><color=#b8b2a6>— Thunder and battle</color></size>", gods);
            Assert.Contains("Blessing: +10% lightning damage on attacks, +15% melee damage, +5 armour, lightning resistance", gods);
            Assert.Contains("Favour 0 / 100", gods);
            _host.Run("give TrophyBoar 10");
            _host.Run("click Make an offering");
            string offerings = _host.Run("window");
            Assert.Contains("Thor accepts from your inventory:", offerings);
            // Boar trophies are Thor's favourite, doubled to +16 each. The buttons offer 1, 10 or
            // all of the stack.
            Assert.Matches(@"(?i)trophy.boar .*favourite ×2.*\n.*you have 10\n.*\+16\n.*\[button\] 1\n.*\[button\] 10\n.*\[button\] All", offerings);

            string given = _host.Run("click 10");
            // Ten trophies at 16 each give +160, past the 100 needed, so the blessing comes in the
            // same answer.
            Assert.Matches(@"Thor accepts the offering: .+ ×10 \(\+160\)", given);
            Assert.Contains("[Unlock] Thor blesses you: For 30 min:", given);
            _host.Run("wait 3");
            Assert.Contains("Blessing of Thor (LC_Blessing_thor), 29.9 min left: Lightning 0.1, Melee 0.15, m_addArmor 5, m_mods Lightning=Resistant", _host.Run("effects"));
            Assert.Contains("Blessing: Thor", _host.Play("look LC_GodsAltar", "hover"));
            Assert.Contains("thor: 50, blessing for 30 more min", _host.Run("lc_altar"));
            // All ten trophies are gone, so the window has nothing left to offer.
            Assert.Contains("Nothing in your inventory this god accepts.", _host.Run("window"));
            _host.Play("click Close");
        }

        [Theory]
        [InlineData(6, 96f, false)]
        [InlineData(7, 12f, true)]
        public void FavourBlessesAtItsThresholdAndKeepsTheRest(int trophies, float favour, bool blessed)
        {
            OpenAltar(-1000);
            _host.Play($"give TrophyBoar {trophies}", "click Make an offering");
            string given = _host.Run("click All");
            Assert.Contains($"(+{16 * trophies})", given);
            Assert.Equal(blessed, given.Contains("Thor blesses you"));
            // Six trophies give 6 × 16 = 96, short of 100, and all of it stays. Seven give 112,
            // which blesses Thor and keeps the 12 left over.
            Assert.Equal(favour, World.Number(_host.Run("lc_altar"), "thor:"));
            // The pantheon names the givers until the god blesses.
            string pantheon = _host.Play("wait 1", "click Gods", "window");
            Assert.Contains($"Favour {favour:0} / 100", pantheon);
            Assert.Equal(!blessed, pantheon.Contains($"Offerings: Host {16 * trophies}"));
            _host.Play("click Close");
        }

        [Theory]
        [InlineData("thor", "spawn Troll 1 3|hit Troll 10", "hit Troll for 12.7")]
        [InlineData("freyr", "self", "carry weight 350")]
        [InlineData("skadi", "effects", "skill Sneak 10")]
        [InlineData("odin", "effects", "map explore radius 150")]
        public void BlessingsChangeThePlayerWhileTheyLast(string god, string lines, string effect)
        {
            _host.Run("goto -700 -3200");
            _host.Play($"lc_altar bless {god}", "wait 3");
            // lines holds one or more commands split on '|': thor spawns and hits a troll, while
            // the others read a single command. The effect text must show during the blessing and
            // vanish after the reset.
            Assert.Contains(effect, _host.Play(lines.Split('|')));
            _host.Play("lc_altar reset", "wait 3");
            Assert.DoesNotContain(effect, _host.Play(lines.Split('|')));
            // Kills anything spawned and sends the player through death and respawn, so the next
            // test starts from a fresh respawn.
            _host.Play("kill all 100000", "die", "respawn");
        }

        [Fact]
        public void FreyrsBlessingSometimesDoublesCropsButNothingElse()
        {
            _host.Run("goto -400 -3200");
            int Picked(string pickable, string item)
            {
                // Spawns and harvests the pickable 30 times and returns how many of the item were
                // gained.
                int before = Count(item);
                for (int i = 0; i < 30; i++) _host.Play($"spawn {pickable}", $"look {pickable}", "use");
                return Count(item) - before;
            }
            _host.Play("lc_altar bless freyr", "wait 3");
            // Under Freyr's blessing 30 carrot pickings yield 31 to 60: at least one doubled, none
            // more than doubled. Flint is never doubled.
            Assert.InRange(Picked("Pickable_Carrot", "Carrot"), 31, 60);
            Assert.Equal(30, Picked("Pickable_Flint", "Flint"));
            _host.Play("lc_altar reset", "wait 3");
            // Once the blessing is gone, each carrot picking yields exactly one carrot again.
            Assert.Equal(30, Picked("Pickable_Carrot", "Carrot"));
        }

        private int Count(string item)
        {
            int count = 0;
            // Sums every inventory line that names the item, since several lines may match.
            foreach (Match m in Regex.Matches(_host.Run("items"), $@"\] {item} x(\d+)")) count += int.Parse(m.Groups[1].Value);
            return count;
        }
    }
}
