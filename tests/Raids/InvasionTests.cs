/*
 * Runs whole invasions against bases built at their own points around x = 3200, through the shared
 * host's console. Where the console cannot reach, it goes through reflection and the game's own
 * network objects. Base stops any invasion, builds a base and waits the 121 seconds the raids take
 * to notice it. Warband and Standing read the warband's position and survivors back from
 * lc_invasion. Each test moves the player, waits out the warband's stages and asserts the notices,
 * HUD, map pins and board rewards, then stops the invasion, clears its base and restores settings
 * in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>Invasions, each test at its own base around z = 3000..3400.</summary>
    [Collection("host")]
    public sealed class InvasionTests
    {
        private readonly HostFixture _host;

        /// <summary>
        /// Unlike the other classes, this constructor does not calm the world; Base stops any
        /// running invasion instead.
        /// </summary>
        public InvasionTests(HostFixture host) => _host = host;

        /// <summary>A base of its own, known to the raids once their two-minute look round the world has passed.</summary>
        private void Base(int x, int z)
        {
            _host.Run("lc_invasion stop");
            RaidsWorld.Base(_host, x, z);
            // 121 seconds is just past the two minutes the raids take to find bases.
            _host.Run("wait 121");
        }

        /// <summary>Where the warband is, as the console tells it.</summary>
        private Vector3 Warband() => RaidsWorld.At(_host.Run("lc_invasion"));

        /// <summary>How many of the warband still stand, as the console tells it.</summary>
        private int Standing() => RaidsWorld.Number(_host.Run("lc_invasion"), @"(\d+)/\d+ left");

        [Fact]
        public void InvasionCommandStartsRefusesStopsAndReloads()
        {
            _host.Run("lc_invasion stop");
            _host.Run("wait 121");
            // Before any base exists, start is refused because the world has no storage table.
            Assert.Contains("There is no storage table in the world — nothing to invade", _host.Run("lc_invasion start"));
            Assert.Contains("Warbands loaded: 2", _host.Run("lc_invasion reload"));
            Base(3200, 3000);
            try
            {
                long before = DateTime.UtcNow.Ticks;
                // The number after start picks the warband: 1 sends Host of the Black Forest and 0
                // sends Raiders from the forest edge. The target lies one metre past the base in
                // z.
                Assert.Contains("Invasion: \"Host of the Black Forest\" marches on the base at (3200.00, 32.00, 3001.00)", _host.Run("lc_invasion start 1"));
                Assert.Contains("An invasion is already under way", _host.Run("lc_invasion start"));
                Assert.Contains("\"Host of the Black Forest\": Announced", _host.Run("lc_invasion"));
                string stop = _host.Run("lc_invasion stop");
                Assert.Contains("Invasion stopped", stop);
                // Stopping an announced raid says the warband left and writes no saga entry.
                Assert.Contains("The warband has left", stop);
                Assert.DoesNotContain("Saga:", stop);
                Assert.Contains("No invasion under way", _host.Run("lc_invasion"));
                // The cooldown counts from the raid's end, kept with the world.
                string file = Path.Combine(_host.Folder, "ValdeTra", "boards", "invasions_HostWorld_42.bin");
                Assert.InRange(new ZPackage(File.ReadAllBytes(file)).ReadLong(), before, DateTime.UtcNow.Ticks);

                // Where no invasion server runs, as on a client, only the host is said to know.
                Type server = RaidsWorld.Src("Invasions.InvasionServer");
                // Destroying the InvasionServer object makes the host answer as a client would.
                // Unity destroys objects at the end of the frame, so the short wait lets it go
                // first.
                UnityEngine.Object.Destroy(((Component)RaidsWorld.Get(server, "Instance")).gameObject);
                _host.Run("wait 0.1");
                try
                {
                    Assert.Contains("Only the host knows the invasion state", _host.Run("lc_invasion"));
                    Assert.Contains("This command only works for the host", _host.Run("lc_invasion start"));
                }
                finally { RaidsWorld.Call(server, "Start", ZNet.instance); }
            }
            finally { _host.Run("lc_invasion stop"); RaidsWorld.Clear(_host, 3200, 3000); }
        }

        [Fact]
        public void RaidComesByItselfOnlyAfterTheCooldown()
        {
            Base(3100, 3000);
            try
            {
                // One player, a certain raid and a check every five minutes, so only the cooldown
                // can hold a raid back.
                foreach (string setting in new[] { "InvasionMinPlayers 1", "InvasionChance 1", "InvasionCheckMinutes 5" })
                    _host.Run("setting " + setting);
                // A raid has just ended: the next check, five minutes on, finds the cooldown running.
                _host.Run("lc_invasion start");
                _host.Run("lc_invasion stop");
                // 310 seconds covers one check. With the cooldown running from the raid just
                // stopped, no invasion begins.
                Assert.DoesNotContain("Invasion!", _host.Run("wait 310"));
                // With the cooldown at zero, the next check starts one.
                Assert.Contains("Invasion!", _host.Run("setting InvasionCooldownHours 0") + _host.Run("wait 310"));
            }
            finally
            {
                // Puts back two players, chance 0.15, a check every 120 minutes and a 12-hour
                // cooldown.
                foreach (string setting in new[] { "InvasionMinPlayers 2", "InvasionChance 0.15", "InvasionCheckMinutes 120", "InvasionCooldownHours 12" })
                    _host.Run("setting " + setting);
                _host.Run("lc_invasion stop");
                RaidsWorld.Clear(_host, 3100, 3000);
            }
        }

        [Fact]
        public void RaidIsInterceptedFoughtRepelledAndRewarded()
        {
            Base(3200, 3100);
            try
            {
                // The board is placed first because the reward is claimed from it at the end.
                Assert.Contains("place", _host.Run("place LC_ContractBoard 5"));
                _host.Run("lc_invasion start 0");
                _host.Run("wait 0.5");
                string hud = _host.Run("hud");
                Assert.Contains("INVASION", hud);
                Assert.Contains("Raiders from the forest edge", hud);
                string map = _host.Run("map");
                Assert.Contains("[pin EventArea] Raiders from the forest edge (", map);
                Assert.Contains("[pin Icon3] Target of Raiders from the forest edge at (3200.00, 32.00, 3101.00)", map);
                // After 185 seconds the announced warband sets off, with a sound.
                string setOff = _host.Run("wait 185");
                Assert.Contains("The warband has set off", setOff);
                Assert.Contains("[Sound]", setOff);

                // Out to meet it in the field.
                Vector3 band = Warband();
                // Stands 20 m off the warband in x and z, close enough that battle starts within
                // two seconds.
                _host.Run($"goto {band.x + 20f:0} {band.z + 20f:0}");
                // They close in on the player at once: the fight is quick, or the player falls.
                Assert.Contains("Battle!", _host.Run("wait 2"));
                int total = Standing();
                Assert.InRange(total, 7, 10);
                // Three and four stars: the warband, its leader and its legend.
                Assert.True(Regex.Matches(_host.Run("creatures"), @"level [45] ").Count >= total);
                Assert.Contains($"Felled: 0 of {total}", _host.Run("hud"));

                _host.Run("kill all 1000");
                // Twelve seconds after the last one falls, the raid is judged repelled, with the
                // player as its one fighter.
                string end = _host.Run("wait 12");
                Assert.Contains("Invasion repelled", end);
                Assert.Contains("Invasion ended: Repelled, fighters 1, bystanders 0", end);
                Assert.Contains("RaidRepelled", end);
                Assert.Contains("Tavern: a celebration", end);
                // Banners come one at a time: the tavern's feast may be shown first.
                string banner = _host.Run("hud");
                // Waits up to eight more seconds for the repelled banner.
                for (int i = 0; i < 8 && !banner.Contains("INVASION REPELLED"); i++)
                {
                    _host.Run("wait 1");
                    banner = _host.Run("hud");
                }
                Assert.Contains("INVASION REPELLED", banner);
                Assert.DoesNotContain("Raiders from the forest edge", _host.Run("map"));

                // The reward waits at the contract board.
                _host.Run("goto 3200 3100");
                _host.Run("look LC_ContractBoard");
                Assert.Contains("Rewards to claim", _host.Run("hover"));
                _host.Run("use");
                _host.Run("click Rewards");
                // A lone fighter takes the whole reward.
                Assert.Contains("Invasion repelled: Raiders from the forest edge (share 100 %)", _host.Run("window"));
                _host.Run("click Close");
            }
            finally { _host.Run("lc_invasion stop"); RaidsWorld.Clear(_host, 3200, 3100); }
        }

        [Fact]
        public void RaidReachesTheBaseAndEndsRepelledWhenOnlyAStragglerIsLeft()
        {
            Base(3200, 3200);
            try
            {
                _host.Run("lc_invasion start 0");
                _host.Run("wait 1");
                // Away on the far side, where the warband's road never passes.
                Vector3 home = new Vector3(3200f, 32f, 3201f);
                // The point 400 m from home, directly away from the warband.
                Vector3 away = home - (Warband() - home).normalized * 400f;
                _host.Run($"goto {away.x:0} {away.z:0}");
                Assert.Contains("The warband has set off", _host.Run("wait 185"));
                // 185 seconds to set off, 460 more to halfway and 460 more to reach the walls.
                Assert.Contains("The warband is halfway", _host.Run("wait 460"));
                Assert.Contains("The enemy is at the walls!", _host.Run("wait 460"));
                Assert.Contains("AtBase", _host.Run("lc_invasion"));

                // Home to defend it: the fight starts at the base's edge, near the defender.
                _host.Run("goto 3200 3200");
                Assert.Contains("Battle!", _host.Run("wait 2"));
                Vector3 band = Warband();
                // The battle starts 60 to 100 m from home.
                Assert.InRange(Vector3.Distance(band, home), 60f, 100f);
                _host.Run($"goto {band.x:0} {band.z:0}");
                // All but one of the rank and file fall; the leader and the legend with them.
                foreach (string kind in new[] { "Greydwarf", "Boar" })
                    while (_host.Run($"kill {kind} 1000").Contains("killed")) { }
                // Kills Necks at most five times, stopping once only one member stands.
                for (int i = 0; i < 5 && Standing() > 1; i++) _host.Run("kill Neck 1000");
                Assert.Equal(1, Standing());
                // Out of the straggler's reach while it is judged.
                _host.Run($"goto {band.x + 300f:0} {band.z:0}");
                _host.Run("wait 20");
                Assert.Contains(": Fighting", _host.Run("lc_invasion"));
                Assert.Contains("Invasion repelled", _host.Run("wait 30"));
                Assert.DoesNotContain("Neck level 4", _host.Run("creatures 400"));
            }
            finally { _host.Run("lc_invasion stop"); RaidsWorld.Clear(_host, 3200, 3200); }
        }

        [Fact]
        public void RaidNobodyMeetsWaitsAtTheBaseAndLeaves()
        {
            Base(3200, 3300);
            try
            {
                _host.Run("lc_invasion start 0");
                _host.Run("wait 1");
                Vector3 home = new Vector3(3200f, 32f, 3301f);
                Vector3 away = home - (Warband() - home).normalized * 400f;
                _host.Run($"goto {away.x:0} {away.z:0}");
                // 1700 seconds covers the march, the wait at the walls and the departure with
                // nobody near, so the raid fails with no fighters.
                string wait = _host.Run("wait 1700");
                Assert.Contains("The enemy is at the walls!", wait);
                Assert.Contains("The warband has left", wait);
                Assert.Contains("RaidFailed", wait);
                Assert.Contains("Invasion ended: Left, fighters 0, bystanders 0", wait);
            }
            finally { _host.Run("lc_invasion stop"); RaidsWorld.Clear(_host, 3200, 3300); }
        }

        [Fact]
        public void RaidWhoseNearestPlayerJoinedIsSpawnedForThemAndFought()
        {
            Base(3200, 3500);
            try
            {
                _host.Run("lc_invasion start 0");
                _host.Run("wait 185");
                // The player stays home; Bob, on his own computer, meets the warband in the field.
                Vector3 band = Warband();
                // The join output and the next two seconds are checked together, since Battle! may
                // come in either.
                Assert.Contains("Battle!", _host.Run($"join Bob {band.x + 20f:0} {band.z + 20f:0}") + _host.Run("wait 2"));
                Assert.InRange(Standing(), 7, 10);
                // Bob kills the warband alone, so he is the raid's one fighter.
                Assert.Contains("killed", _host.Run("as Bob kill all 1000"));
                Assert.Contains("Invasion ended: Repelled, fighters 1, bystanders 0", _host.Run("wait 12"));
            }
            finally { _host.Run("leave Bob"); _host.Run("lc_invasion stop"); RaidsWorld.Clear(_host, 3200, 3500); }
        }

        [Fact]
        public void RewardGoesToTheFighterInFullAndAQuarterShareToABystander()
        {
            Base(3200, 3400);
            // A network peer for a second player named Bystander, uid 9001. It is removed from the
            // peers in finally.
            var peer = new ZNetPeer { m_uid = 9001, m_playerName = "Bystander" };
            try
            {
                Assert.Contains("place", _host.Run("place LC_ContractBoard 5"));
                _host.Run("lc_invasion start 0");
                _host.Run("wait 185");
                Vector3 band = Warband();
                _host.Run($"goto {band.x + 20f:0} {band.z + 20f:0}");
                Assert.Contains("Battle!", _host.Run("wait 2"));
                // A second player comes up and watches.
                ZDO body = ZDOMan.instance.CreateNewZDO(band, "RaidsBystander".GetStableHashCode());
                body.Set(ZDOVars.s_playerID, 9001L);
                peer.m_characterID = body.m_uid;
                peer.m_refPos = band;
                ZNet.instance.m_peers.Add(peer);
                _host.Run("kill all 1000");
                Assert.Contains("Invasion ended: Repelled, fighters 1, bystanders 1", _host.Run("wait 12"));

                _host.Run("goto 3200 3400");
                _host.Run("look LC_ContractBoard");
                _host.Run("use");
                _host.Run("click Rewards");
                // 1 : 0.25 of the reward.
                Assert.Contains("Invasion repelled: Raiders from the forest edge (share 80 %)", _host.Run("window"));
                _host.Run("click Close");
            }
            finally
            {
                // Removed even on failure, so later tests see no extra peer.
                ZNet.instance.m_peers.Remove(peer);
                _host.Run("lc_invasion stop");
                RaidsWorld.Clear(_host, 3200, 3400);
            }
        }
    }
}
