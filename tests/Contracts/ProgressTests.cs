/*
 * Plays contract progress in the shared host. Each test installs a catalog with Play.Fresh at its
 * own coordinates, takes contracts through the board's tabs, performs deeds as console commands
 * and reads progress, failures or rewards back from the window text. Settings a test raises are
 * set back at its end. WaitUntil moves the clock to a share of the day. Deeds runs a
 * semicolon-separated script, so a theory row can mix deeds with day and night.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValdeTra.Tests
{
    [Collection("host")]
    public sealed class ProgressTests
    {
        private readonly HostFixture _host;

        public ProgressTests(HostFixture host) => _host = host;

        /// <summary>
        /// Builds a catalog list holding one modifier, named by its id, with chance 1 and reward 2,
        /// for a single kind. With reward 2, a one-boar kill at ten points pays the 20 coins
        /// checked in the theory below.
        /// </summary>
        private static string Modifier(string id, string kind) =>
            $"[{{id: {id}, name: {id}, name_en: {id}, chance: 1, reward: 2, kinds: [{kind}]}}]";

        /// <summary>Waits until that share of the raw day clock (0.15 is dawn, 0.85 dusk).</summary>
        private void WaitUntil(double fraction)
        {
            // The wait of 0 seconds leaves the clock where it is and only prints the time in
            // seconds.
            double time = double.Parse(Regex.Match(_host.Run("wait 0"), @"time (\d+)s").Groups[1].Value);
            // The day is 1200 seconds. The distance forward to the target share is taken modulo a
            // day, and the added 1200 keeps it from going negative. At time 1500 and share 0.3 it
            // is (360 - 300 + 1200) % 1200 = 60, so 61 seconds are waited.
            double left = (fraction * 1200 - time % 1200 + 1200) % 1200;
            // Rounding up and adding one second lands just past the target share rather than on
            // it.
            _host.Run("wait " + Math.Ceiling(left + 1));
        }

        private void Deeds(string lines)
        {
            // The part "day" waits until 0.3 and "night" until 0.9, which is past the 0.85 dusk.
            // Any other part is run as a host command.
            foreach (string line in lines.Split(';'))
                if (line == "day") WaitUntil(0.3);
                else if (line == "night") WaitUntil(0.9);
                else _host.Run(line);
        }

        [Fact]
        public void EachDeedCountsForItsContractAndACompletedContractPaysIntoTheRewards()
        {
            // This catalog has eight group targets, so the board is made to show eight; it is set
            // back to 4 at the end.
            Play.Do(_host, "setting GroupContractsOnBoard 8");
            string group = Play.T("deed_kill", "kill", "Boar", 2, scope: "group") + Play.T("deed_craft", "craft", "Torch", 1, scope: "group") + Play.T("deed_pick", "harvest", "Flint", 2, scope: "group")
                + Play.T("deed_build", "build", "Wood", 1, scope: "group") + Play.T("deed_station", "station", "piece_cookingstation", 1, scope: "group")
                + Play.T("deed_tame", "tame", "Boar", 1, scope: "group") + Play.T("deed_fish", "fish", "Fish1", 1, scope: "group") + Play.T("deed_sail", "sail", "Karve", 100, 0.1f, "group");
            string personal = Play.T("deed_find", "explore", "Crypt2", 1, scope: "personal") + Play.T("deed_boss", "boss", "Eikthyr", 1, scope: "personal")
                + Play.T("deed_wood", "deliver", "Wood", 3, scope: "personal");
            Play.Fresh(_host, Play.Yaml(group + personal), -1000, -500);
            Play.Tab(_host, "Personal");
            // One Take for each of the three personal contracts.
            for (int i = 0; i < 3; i++) Play.Tab(_host, "Take");

            string said = Play.Do(_host, "spawn Boar", "kill Boar", "wait 2");
            Assert.Contains("[Message TopLeft] deed_kill 2: 1 / 2", said);
            // One run of deeds covers every remaining kind: the second boar, a crafted torch,
            // harvested flint, a placed pole, a cooking station, a tamed boar, a caught fish, an
            // explored crypt and a killed boss.
            said = Play.Do(_host, "spawn Boar", "kill Boar", "give Wood 4", "give Resin 1", "craft Torch", "spawn Flint 2", "look Flint", "use",
                "place wood_pole 3", "place piece_cookingstation 4", "spawn Boar", "look Boar", "tame", "spawn Fish1 1 -2", "look Fish1", "use",
                "spawn Crypt2", "wait 4", "spawn Eikthyr", "kill Eikthyr", "wait 1");
            Play.Tab(_host, "deed_wood 3 / Hand in");
            // Sailing 100 completes the sail contract. The player then goes back to the board so
            // the Rewards tab can be read.
            Play.Do(_host, "place Karve 6", "look Karve", "sail 100", "goto -1000 -500", "look LC_ContractBoard");

            string rewards = Play.Tab(_host, "Rewards");
            foreach (string title in new[] { "deed_kill 2", "deed_craft 1", "deed_pick 2", "deed_build 1", "deed_station 1", "deed_tame 1",
                         "deed_fish 1", "deed_sail 100", "deed_find 1", "deed_boss 1", "deed_wood 3" })
                Assert.True(rewards.Contains("[Host] " + title), title + " in\n" + rewards + said);
            // Ten points a unit at one coin a point: two boars pay 20 coins and two materials.
            Assert.Matches(@"deed_kill 2 \(contribution 100 ?%\)\s+\[Host\] \[button\] Claim\s+\[Host\] Reward: 20 coins, \w+ ×\d", rewards);
            Play.Do(_host, "setting GroupContractsOnBoard 4");
        }

        [Theory]
        [InlineData("bows", "spawn Boar;hit Boar 50", "spawn Boar;hit Boar 50 Bows")]
        [InlineData("unarmed", "spawn Boar;hit Boar 50 Bows", "spawn Boar;hit Boar 50 Unarmed")]
        [InlineData("magic", "spawn Boar;hit Boar 50 Unarmed", "spawn Boar;hit Boar 50 BloodMagic")]
        [InlineData("melee", "spawn Boar;hit Boar 50 Crossbows", "spawn Boar;hit Boar 50 Axes")]
        [InlineData("starred", "spawn Boar 1;hit Boar 50", "spawn Boar 2;hit Boar 50")]
        [InlineData("night", "day;spawn Boar;hit Boar 50", "night;spawn Boar;hit Boar 50")]
        [InlineData("together", "spawn Boar;hit Boar 50", "join Bob;spawn Boar;hit Boar 50;leave Bob")]
        public void AModifiedContractCountsOnlyTheDeedsItsModifierAllows(string modifier, string wrong, string right)
        {
            // Each row takes one modified kill contract of a single boar. The wrong script does a
            // kill that the modifier rules out. The right script does the same kill in the allowed
            // way, such as a bow hit, a higher star, night, or a second player joined.
            Play.Fresh(_host, Play.Yaml(Play.T("mod_" + modifier, "kill", "Boar", 1, scope: "personal"), Modifier(modifier, "kill")), -1100, -500);
            Play.Tab(_host, "Personal");
            string window = Play.Tab(_host, "Take");
            Assert.Contains($"mod_{modifier} 1 [{modifier}]", window);
            Assert.Contains("Reward: 20 coins", window);
            Deeds(wrong);
            // After the wrong deeds nothing has been counted.
            Assert.Equal("0 / 1", Play.Progress(Play.Tab(_host, "Personal"), "mod_" + modifier));
            Deeds(right);
            // The contract showing under Rewards means the one allowed kill completed it.
            Assert.Contains($"mod_{modifier} 1 [{modifier}]", Play.Tab(_host, "Rewards"));
        }

        [Fact]
        public void ANoDeathContractFailsWhenThePlayerDiesAndADeadlineOneAtDawn()
        {
            // Starting at 0.3 of the day means the deadline contract is taken before the next
            // dawn.
            WaitUntil(0.3);
            Play.Fresh(_host, Play.Yaml(Play.T("fail_death", "deliver", "Wood", 5, scope: "personal") + Play.T("fail_dawn", "craft", "Torch", 5, scope: "personal"),
                "[{id: no_death, name: n, name_en: no deaths, chance: 1, kinds: [deliver]}, {id: deadline, name: d, name_en: before dawn, chance: 1, kinds: [craft]}]"), -1200, -500);
            Play.Tab(_host, "Personal");
            Play.Tab(_host, "Take");
            // Two Takes, one for each contract; the window after the second lists both with their
            // modifier names.
            string window = Play.Tab(_host, "Take");
            Assert.Contains("fail_death 5 [no deaths]", window);
            Assert.Contains("fail_dawn 5 [before dawn]", window);
            Assert.Contains("You died", Play.Do(_host, "die", "wait 1", "respawn"));
            window = Play.Tab(_host, "Personal");
            // The death removed the no-death contract, while the other one stays at 0 of 5.
            Assert.DoesNotContain("fail_death", window);
            Assert.Equal("0 / 5", Play.Progress(window, "fail_dawn"));
            // A full 1200-second day passes dawn, which fails the deadline contract.
            Assert.Contains("Not done before dawn", _host.Run("wait 1200"));
            Assert.DoesNotContain("fail_dawn", Play.Tab(_host, "Personal"));
        }

        [Fact]
        public void AKillCountsForWhoDealtEnoughDamageAndASharedRewardIsSplitByContributionUnderTheDailyCap()
        {
            Play.Fresh(_host, Play.Yaml(Play.T("share_kill", "kill", "Boar", 3, scope: "group")), -1300, -500);
            // With this setting a kill counts only for a player who dealt at least half its
            // damage. A cap of 0 turns every reward material into coins.
            Play.Do(_host, "setting MinDamageShareForKill 0.5", "setting DailyMaterialCapPerPlayer 0", "join Bob", "join Cid");
            // Bob deals two thirds, the player finishes: Bob's kill. Then the player deals two thirds.
            Play.Do(_host, "spawn Boar 3", "as Bob hit Boar 20", "hit Boar 10", "spawn Boar 3", "as Bob hit Boar 10", "hit Boar 20");
            // Nobody has half: nobody's kill.
            Play.Do(_host, "spawn Boar 5", "as Bob hit Boar 20", "hit Boar 20", "as Cid hit Boar 10", "wait 2");
            string window = Play.Tab(_host, "Shared");
            // Two of the three boars counted, one for each player.
            Assert.Equal("2 / 3", Play.Progress(window, "share_kill"));
            // The two contributions may be printed in either order.
            Assert.Matches(@"Contributions: (Bob 1, Host 1|Host 1, Bob 1)", window);

            // A fourth boar, killed by the player alone, completes the contract with the player
            // holding two of the three kills.
            Play.Do(_host, "spawn Boar", "kill Boar");
            string rewards = Play.Tab(_host, "Rewards");
            // Two thirds of 30 coins, and the player's two materials over the cap of 0 as 10 coins each.
            Assert.Matches(@"share_kill 3 \(contribution 67 ?%\)\s+\[Host\] \[button\] Claim\s+\[Host\] Reward: 40 coins\s", rewards);
            Play.Do(_host, "leave Bob", "leave Cid", "setting MinDamageShareForKill 0", "setting DailyMaterialCapPerPlayer 500");
        }

        [Fact]
        public void WhatIsHandedBackToADeadPlayerIsOwedAndGivenOnceTheyLiveAgain()
        {
            Play.Fresh(_host, Play.Yaml(Play.T("owed_wood", "deliver", "Wood", 10, scope: "personal")), -1000, -700);
            Play.Tab(_host, "Personal");
            Play.Tab(_host, "owed_wood / Take");
            // Sums every Wood stack held before the test gives any; this is the base for the last
            // check.
            int before = Regex.Matches(_host.Run("items"), @"Wood x(\d+)").Sum(m => int.Parse(m.Groups[1].Value));
            // The second hand-in is pressed only after the death, so what it gives back cannot
            // reach a living player.
            Play.Do(_host, "give Wood 6", "wait 1", "press owed_wood / Hand in", "give Wood 6", "wait 0.6", "die");
            // The window still counts the first hand-in out, so it offers six: four are credited, two come back.
            Assert.Contains("Handed back: Wood ×2", _host.Run("press owed_wood / Hand in"));
            string owed = Directory.GetFiles(Path.Combine(_host.Folder, "ValdeTra", "owed")).Single();
            // The owed record is one tab-separated line: the item, the count of 2 and a third
            // field of -1.
            Assert.Equal("Wood\t2\t-1", File.ReadAllText(owed).Trim());
            Assert.Contains("You received what you were owed", Play.Do(_host, "respawn", "wait 1"));
            // Paying out on respawn deletes the record, and the inventory ends two wood above the
            // starting count.
            Assert.False(File.Exists(owed));
            Assert.Contains($"Wood x{before + 2}", _host.Run("items"));
        }

        [Fact]
        public void WoodTakenFromAChestAndHandedInWithinTheGuardsWindowIsHandedBackAndCountsOnlyAfterIt()
        {
            // Wood taken out of storage gets a one-minute window; the finally sets it back to 0.
            Play.Do(_host, "setting DepositCooldownMinutes 1");
            try
            {
                Play.Fresh(_host, Play.Yaml(Play.T("guard_wood", "deliver", "Wood", 10, scope: "personal")), -1400, -900);
                Play.Tab(_host, "Personal");
                Play.Tab(_host, "guard_wood / Take");
                Inventory inventory = Player.m_localPlayer.GetInventory();
                // Removes all wood, so the only wood held is what passes through the chest.
                inventory.RemoveItem("$item_wood", inventory.CountItems("$item_wood"));
                // Five wood go into the chest and straight back out, which marks those five as
                // taken from storage.
                Play.Do(_host, "place piece_chest 3", "give Wood 5", "look piece_chest", "use", "put Wood 5", "take Wood 5", "close");

                Play.Open(_host, -1400, -900);
                Play.Tab(_host, "Personal");
                // The five marked wood come back instead of counting.
                Assert.Contains("Handed back: Wood ×5", _host.Run("press guard_wood / Hand in"));
                // Handed in again, it is still what was taken out.
                Assert.Contains("Handed back: Wood ×5", Play.Do(_host, "wait 1", "press guard_wood / Hand in"));
                // Wood not taken from storage counts.
                Assert.Contains("Handed back: Wood ×5", Play.Do(_host, "give Wood 3", "wait 1", "press guard_wood / Hand in"));
                // Only the three given wood have been credited so far.
                Assert.Equal("3 / 10", Play.Progress(Play.Tab(_host, "Personal"), "guard_wood"));
                // After 61 seconds the one-minute window has passed, so the five marked wood count
                // too: 3 + 5 = 8.
                Play.Do(_host, "wait 61", "press guard_wood / Hand in");
                Assert.Equal("8 / 10", Play.Progress(Play.Tab(_host, "Personal"), "guard_wood"));
            }
            finally { Play.Do(_host, "setting DepositCooldownMinutes 0"); }
        }

        [Fact]
        public void TheServerRotatesTheWeeklyContractAndTopsTheBoardUp()
        {
            // A three-day week and two group contracts on the board; both are set back at the end.
            Play.Do(_host, "setting WeeklyLengthDays 3", "setting GroupContractsOnBoard 2");
            string yaml = Play.Yaml(Play.T("loop_wood", "deliver", "Wood", 9, scope: "personal") + Play.T("loop_a", "kill", "Neck", 3, scope: "group")
                + Play.T("loop_b", "kill", "Neck", 3, scope: "group"), weekly: "[{id: w, tier: 0, target: loop_wood, amount: 20, title: Н, title_en: \"loop week {n}\"}]");
            // Three 1200-second days pass before the catalog is installed and three more after it.
            // The announcement is looked for across both outputs.
            string said = Play.Do(_host, "wait 3600");
            Play.Fresh(_host, yaml, -1100, -700);
            said += Play.Do(_host, "wait 3600");
            // The {n} in the weekly title takes the amount of 20.
            Assert.Contains("New weekly contract: loop week 20", said);
            Play.Do(_host, "give Wood 5", "wait 1", "press loop week / Hand in", "spawn Neck", "kill Neck");
            string window = Play.Tab(_host, "Shared");
            // Any nonzero progress passes; the check only asks that the handed-in wood counted
            // toward the weekly contract.
            Assert.Matches(@"^[1-9]\d* / 20$", Play.Progress(window, "loop week 20"));
            Assert.Contains("1 / 3", window);

            // The Shared text from before the wait is joined with the window printed after it.
            // LastIndexOf below then picks the later board.
            window = Play.Tab(_host, "Shared") + Play.Do(_host, "wait 3600", "window");
            // Three days on: a new weekly contract, the group contract under way kept, the board full.
            Assert.Equal("0 / 20", Play.Progress(window.Substring(window.LastIndexOf("Contract board")), "loop week 20"));
            Assert.Contains("1 / 3", window.Substring(window.LastIndexOf("Contract board")));
            Play.Do(_host, "setting WeeklyLengthDays 7", "setting GroupContractsOnBoard 4");
        }
    }
}
