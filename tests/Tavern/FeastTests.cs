/*
 * Plays the feast table through the shared host. Each test empties the bag, moves to the next day,
 * builds a tavern at a spot of its own and lays dishes, then raises a cup and waits for the toast
 * to settle. NextDay comes first because a second feast on the same day is refused. The toast's
 * outcome is read from a wait of 11 s after the cup is raised. Joined players are removed with
 * Leave in a finally block, so later tests see only the host.
 */
using System;
using System.Linq;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>The feast table, its toasts and feasts, and the celebrations.</summary>
    [Collection("host")]
    public sealed class FeastTests
    {
        /// <summary>
        /// These are the three different dishes that a feast needs at the least.
        /// </summary>
        private static readonly string[] Dishes = { "CookedMeat", "Bread", "FishCooked" };

        private readonly HostFixture _host;

        public FeastTests(HostFixture host) => _host = host;

        [Fact]
        public void AToastWithAMeadAtALevel3TavernBecomesAFeastThatEatsTheDishes()
        {
            TavernWorld.EmptyBag();
            _host.NextDay();
            _host.Tavern(5200, 5000, 3);
            _host.Lay(Dishes);
            Assert.Contains("Dishes: 3/3", _host.Do("give LC_Mead_Plains 2", "look LC_FeastTable", "hover"));

            string toast = _host.Run("altuse");
            Assert.Contains("Host raises a cup!", toast);
            Assert.Contains("You raise your cup!", toast);
            // What the others' screens read to show the raised cup: until when, on the player's ZDO.
            Assert.True(Player.m_localPlayer.m_nview.GetZDO().GetLong("LC_CupUntil") > ZNet.instance.GetTimeSeconds() * 1000);
            // Of the two meads given, one was spent on the raised cup.
            Assert.Contains("LC_Mead_Plains x1", _host.Run("items"));

            // Waiting 11 s lets the toast settle into a feast, announced in chat.
            string feast = _host.Run("wait 11");
            Assert.Contains("[Say] Sigrun: ", feast);
            Assert.Contains("Sigrun raised a cup with you, 3 dishes. For 40 min: Comfort +3, +14 health and stamina", feast);
            Assert.Contains("Saga: day", feast);
            Assert.DoesNotContain("dishes not removed", feast);
            Assert.Contains("Feast (LC_Feast), 40 min left", _host.Run("effects"));
            // The feast eats every dish on the table.
            Assert.Contains("Dishes: 0/3", _host.Run("hover"));

            _host.Lay(Dishes);
            // A second feast on the same day is refused even with new dishes laid.
            Assert.Contains("You have already feasted today", _host.Do("look LC_FeastTable", "altuse"));
        }

        [Fact]
        public void ARaisedCupIsRefusedWithItsReason()
        {
            TavernWorld.EmptyBag();
            _host.NextDay();
            _host.Tavern(5200, 5100, 1);
            _host.Lay("CookedMeat", "Bread");
            // Each refusal is checked in turn by removing its cause: first the mead, then the
            // counter level (a barrel and a hearth are added), then the third dish, then the
            // distance. The refused toasts never spend the mead.
            Assert.Contains("You need a tavern mead to raise a cup", _host.Do("look LC_FeastTable", "altuse"));
            _host.Run("give LC_Mead_Plains 1");
            Assert.Contains("A feast needs a tavern counter of level 3", _host.Run("altuse"));
            _host.Do("place LC_TavernBarrel 4", "place LC_TavernHearth 6", "look LC_FeastTable");
            Assert.Contains("The table needs at least 3 different dishes", _host.Run("altuse"));
            _host.Lay("FishCooked");
            Assert.Contains("Come closer to the table", _host.Do("goto 5200 5140", "look LC_FeastTable", "altuse"));
            Assert.Contains("LC_Mead_Plains x1", _host.Run("items"));
        }

        [Fact]
        public void WithoutSoloFeastsOneRaisedCupIsNotEnoughAndTheMeadComesBack()
        {
            TavernWorld.EmptyBag();
            _host.NextDay();
            _host.Tavern(5200, 5200, 3);
            _host.Lay(Dishes);
            try
            {
                // With solo feasts off, a single player's cup is refused outright. A second player
                // present lets the cup be raised, but the toast still fails when only one cup is
                // up, and the mead is given back.
                _host.Do("setting SoloFeast false", "give LC_Mead_Plains 1", "look LC_FeastTable");
                Assert.Contains("A toast needs at least 2 at the table (within 12 m)", _host.Run("altuse"));
                _host.Run("join Ulf");
                Assert.Contains("Host raises a cup!", _host.Run("altuse"));
                string failed = _host.Run("wait 11");
                Assert.Contains("The toast fell through: fewer than 2 raised their cups", failed);
                Assert.Contains("Your mead is back in your bag", failed);
                Assert.Contains("LC_Mead_Plains x1", _host.Run("items"));
            }
            finally
            {
                // Solo feasts are switched back on so the other tests feast alone.
                _host.Run("setting SoloFeast true");
                Leave("Ulf");
            }
        }

        [Theory]
        [InlineData(false, 3, 14)]
        [InlineData(true, 3, 20)]
        [InlineData(true, 5, 24)]
        public void TheFeastGrowsWithTheCupsAndTheDishes(bool friend, int dishes, int bonus)
        {
            TavernWorld.EmptyBag();
            _host.NextDay();
            // Each case gets its own spot. For example, the solo 3-dish case builds at z 5150, the
            // friend with 3 dishes at 5175, and the friend with 5 dishes at 5275.
            int z = 5000 + 50 * dishes + (friend ? 25 : 0);
            _host.Tavern(5400, z, 3);
            _host.Lay(new[] { "CookedMeat", "Bread", "FishCooked", "Honey", "Raspberry" }.Take(dishes).ToArray());
            _host.Do("give LC_Mead_Plains 1", "look LC_FeastTable");
            try
            {
                if (friend)
                {
                    // Sven raises his cup on his own computer first.
                    _host.Do("join Sven", "as Sven give LC_Mead_Plains 1", "as Sven look LC_FeastTable");
                    Assert.Contains("Sven raises a cup!", _host.Run("as Sven altuse"));
                    // The plug-in keeps a client's raised cups once a process (README), so Sven's
                    // would read as the player's own: forgotten, as the player's computer never knew it.
                    ((System.Collections.Generic.HashSet<ZDOID>)TavernWorld.Internal("TavernNet").GetField("Joined", TavernWorld.Any).GetValue(null)).Clear();
                }
                Assert.Contains("You raise your cup!", _host.Run("altuse"));
                string feast = _host.Run("wait 11");
                Assert.Contains(friend ? "2 at the table" : "Sigrun raised a cup with you", feast);
                // The bonus grows with cups and dishes: +14 alone with 3 dishes, +20 with two cups
                // and 3 dishes, and +24 with two cups and 5 dishes.
                Assert.Contains($"{dishes} dishes. For 40 min: Comfort +3, +{bonus} health and stamina", feast);
                if (friend) Assert.Contains("Feast (LC_Feast), 40 min left", _host.Run("as Sven effects"));
            }
            finally { Leave("Sven"); }
        }

        [Fact]
        public void AJoinedPlayersToastAloneGivesThatPlayerTheFeast()
        {
            TavernWorld.EmptyBag();
            _host.NextDay();
            _host.Tavern(5500, 5000, 3);
            _host.Lay(Dishes);
            try
            {
                _host.Do("join Bob", "as Bob give LC_Mead_Plains 1", "as Bob look LC_FeastTable");
                string toast = _host.Run("as Bob altuse");
                Assert.Contains("Bob raises a cup!", toast);
                Assert.Contains("You raise your cup!", toast);
                // The joined player's mead is spent, and the feast is then credited to that
                // player.
                Assert.DoesNotContain("LC_Mead_Plains", _host.Run("as Bob items"));
                Assert.Contains("Sigrun raised a cup with you, 3 dishes", _host.Run("wait 11"));
                Assert.Contains("Feast (LC_Feast), 40 min left", _host.Run("as Bob effects"));
                // A feast of the player's own from an earlier day would have less time left.
                Assert.DoesNotContain("Feast (LC_Feast), 40 min left", _host.Run("effects"));
            }
            finally { Leave("Bob"); }
        }

        [Fact]
        public void ABloodMoonsDawnCelebratesOnceForEachPlayerNearALevel3Counter()
        {
            // The tavern is built without a table, and the player waits 100 m from the counter.
            // The dawn announcement then comes without a celebration. The loop waits up to 40
            // steps of 60 s and stops early once the announcement arrives.
            _host.Tavern(5300, 5000, 3, table: false);
            _host.Do("goto 5300 5100", "lc_bloodmoon tonight");
            string night = "";
            for (int i = 0; i < 40 && !night.Contains("A feast at the tavern"); i++) night += _host.Run("wait 60");
            Assert.Contains("A feast at the tavern: The blood moon is survived!", night);
            Assert.Contains(", BloodMoon ", night);
            Assert.DoesNotContain("Celebration! Comfort +3", night);

            // Walking up to the counter gives the celebration once. Leaving and coming back does
            // not give it again.
            Assert.Contains("Celebration! Comfort +3, and you feel rested", _host.Do("goto 5300 5000", "wait 3"));
            string effects = _host.Run("effects");
            Assert.Contains("Celebration (LC_Celebration)", effects);
            Assert.Contains("(Rested)", effects);
            Assert.DoesNotContain("Celebration!", _host.Do("goto 5300 5100", "wait 3", "goto 5300 5000", "wait 3"));
        }

        /// <summary>The joined player leaves the world again.</summary>
        private static void Leave(string name)
        {
            // An unknown name does nothing. Otherwise the player's peer entry is removed and the
            // player's object destroyed.
            Player player = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName() == name);
            if (player == null) return;
            ZNet.instance.m_peers.RemoveAll(p => p.m_playerName == name);
            UnityEngine.Object.Destroy(player.gameObject);
        }
    }
}
