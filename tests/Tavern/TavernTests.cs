/*
 * Plays the tavern features through a shared host that runs text commands and returns their
 * output. Each test drives a scenario: brewing and fermenting meads, the keeper's greetings,
 * drunkenness stages, and hangovers from sleeping. Tests then check that output or read game state
 * directly. Settings a test changes are restored in finally blocks, so later tests on the same
 * host see the defaults.
 */
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>The counter, barrel, hearth and meads, drunkenness and hangover, and Sigrun.</summary>
    [Collection("host")]
    public sealed class TavernTests
    {
        private readonly HostFixture _host;

        /// <summary>
        /// xUnit injects the one HostFixture shared by the "host" collection, so these tests drive
        /// the same game and world as the rest of that collection.
        /// </summary>
        public TavernTests(HostFixture host) => _host = host;

        [Fact]
        public void CounterBrewsBasesThatFermentIntoMeadsOfTheirOwnEffect()
        {
            // The bag is emptied first, so item counts such as the six meads below come only from
            // this test.
            TavernWorld.EmptyBag();
            _host.Tavern(5000, 5000, 1, table: false);
            _host.Do("give Honey 8", "give Raspberry 6", "give Dandelion 2", "give Barley 10", "give Cloudberry 4", "look LC_TavernCounter");
            // A level 1 counter refuses the plains base but brews the meadows base; placing the
            // barrel next to it is what lifts it to level 2.
            Assert.Contains("needs Innkeeper's counter level 2 (it is level 1)", _host.Run("brew LC_MeadBase_Plains"));
            Assert.Contains("brewed LC_MeadBase_Meadows x1", _host.Run("brew LC_MeadBase_Meadows"));
            _host.Do("place LC_TavernBarrel 4", "look LC_TavernCounter");
            Assert.Contains("brewed LC_MeadBase_Plains x1", _host.Run("brew LC_MeadBase_Plains"));

            // The fermenter reports its base as fermenting right after it is filled, and as ready
            // only after 2401 units of waiting.
            string fermenting = _host.Do("place fermenter -2", "look fermenter", "use", "hover");
            Assert.Contains("Mead base: honey ale, fermenting", fermenting);
            Assert.Contains("ready", _host.Do("wait 2401", "hover"));
            // Taking the result from one fermented base yields six meads, as the inventory check
            // confirms.
            _host.Do("use", "look LC_Mead_Meadows", "use");
            Assert.Contains("LC_Mead_Meadows x6", _host.Run("items"));

            try
            {
                // With MeadMinutes at 5 the effect reports 5 minutes left, which ties the duration
                // to this setting.
                _host.Run("setting MeadMinutes 5");
                _host.Run("drink LC_Mead_Meadows");
                Assert.Contains("Honey ale (LC_MeadEffect_Meadows), 5 min left: Drunkenness 1, m_staminaRegenMultiplier 1.15", _host.Run("effects"));
                // Drinking a second kind of mead replaces the first mead's effect instead of
                // stacking with it.
                _host.Do("give LC_Mead_Plains 1", "drink LC_Mead_Plains");
                string effects = _host.Run("effects");
                Assert.Contains("Barley beer", effects);
                Assert.DoesNotContain("Honey ale", effects);
            }
            finally { _host.Run("setting MeadMinutes 10"); }

            // The hearth is a real fire: level 3, and its comfort counts.
            int before = SE_Rested.CalculateComfortLevel(Player.m_localPlayer);
            _host.Run("place LC_TavernHearth 6");
            // Placing the hearth raises the player's comfort by exactly one.
            Assert.Equal(before + 1, SE_Rested.CalculateComfortLevel(Player.m_localPlayer));
        }

        [Fact]
        public void SigrunGreetsWhoComesNearTalksWhenUsedAndGreetsNoMoreWhenSwitchedOff()
        {
            // Each approach starts at 5100 5000 and then steps to 5100 5008, near the counter, so
            // a greeting depends on coming close.
            _host.Do("wait 121", "goto 5100 5000", "place piece_workbench -3", "place LC_TavernCounter 10", "wait 1");
            Assert.Contains("[Say] Sigrun: ", _host.Do("goto 5100 5008", "wait 1"));
            Assert.Contains("[Say] Sigrun: ", _host.Do("look LC_TavernCounter", "use"));
            try
            {
                _host.Do("setting KeeperGreets false", "goto 5100 5000", "wait 121");
                // With greetings off, coming close produces no line from Sigrun at all.
                Assert.DoesNotContain("Sigrun", _host.Do("goto 5100 5008", "wait 2"));
            }
            finally { _host.Run("setting KeeperGreets true"); }
        }

        [Fact]
        public void DrunkennessGoesThroughItsStagesAndWearsOffAPointAStep()
        {
            TavernWorld.EmptyBag();
            _host.Do("goto 5000 5200", "wait 1300", "give LC_Mead_Swamp 3");
            try
            {
                // The Bottomless Gullet's title would shorten the steps.
                _host.Run("setting TitlePerks false");
                Assert.Contains("Lively (LC_Drunk)", _host.Do("drink LC_Mead_Swamp", "effects"));
                Assert.Contains("Tipsy (LC_Drunk)", _host.Do("drink LC_Mead_Swamp", "effects"));
                Assert.Contains("Drunk (LC_Drunk)", _host.Do("drink LC_Mead_Swamp", "effects"));
                // What the others' screens read to sway the body: the stage on the player's own ZDO.
                Assert.Equal(3, Player.m_localPlayer.m_nview.GetZDO().GetInt("LC_DrunkStage") & 3);
                // Each wait of 121 drops one stage: Drunk survives the first wait, Tipsy follows,
                // and after 500 more the effect is gone.
                Assert.Contains("Drunk (LC_Drunk)", _host.Do("wait 121", "effects"));
                Assert.Contains("Tipsy (LC_Drunk)", _host.Do("wait 121", "effects"));
                Assert.DoesNotContain("LC_Drunk", _host.Do("wait 500", "effects"));
            }
            finally { _host.Run("setting TitlePerks true"); }
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(2, true)]
        public void SleepingTipsyGivesAHangoverThatAMeadCures(int meads, bool hangover)
        {
            TavernWorld.EmptyBag();
            // One more mead is given than is drunk, so one is left over to cure the hangover after
            // sleeping.
            _host.Do("goto 5000 5300", "setting BloodMoonChance 0", "wait 1300", $"give LC_Mead_Swamp {meads + 1}");
            while (!EnvMan.instance.CanSleep()) _host.Do("lc_bloodmoon stop", "wait 60");
            for (int i = 0; i < meads; i++) _host.Run("drink LC_Mead_Swamp");
            int before = Hangovers();
            Assert.Contains("slept until", _host.Run("sleep"));
            Assert.Equal(hangover, _host.Run("effects").Contains("Hangover"));
            _host.Run("wait 6");
            Assert.Equal(hangover ? before + 1 : before, Hangovers());
            string cured = _host.Do("drink LC_Mead_Swamp", "effects");
            Assert.Equal(hangover, cured.Contains("The hangover is gone"));
            Assert.DoesNotContain("Hangover", cured.Replace("The hangover is gone", ""));
        }

        /// <summary>The hangovers the saga counts for the player.</summary>
        private static int Hangovers()
        {
            object me = TavernWorld.Internal("SagaNet").GetProperty("Me", TavernWorld.Any).GetValue(null);
            // Returns 0 when there is no current saga.
            return me == null ? 0 : ((int[])me.GetType().GetField("Counts").GetValue(me))[12];
        }
    }
}
