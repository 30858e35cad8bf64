/*
 * Contract-board behaviour is checked end to end against one host shared by the "host" collection:
 * each test sends text commands through _host.Run or the Play helpers and asserts on the text they
 * return, mostly the rendered window with its "[button]" labels. Each test sets up its board at
 * its own x position (-1000, -1050, -1100). The first and third tests undo their player-wide
 * effects at the end, by abandoning taken contracts or making the joined players leave, because
 * the host keeps its state from one test to the next.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValdeTra.Tests
{
    [Collection("host")]
    public sealed class BoardTests
    {
        private readonly HostFixture _host;

        public BoardTests(HostFixture host) => _host = host;

        /// <summary>
        /// Counts non-overlapping literal matches; Regex.Escape keeps the brackets and parentheses
        /// of button labels from being read as pattern syntax.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void BoardNeedsAWorkbenchAndItsOffersAreTakenAbandonedDeclinedAndRerolled()
        {
            _host.Run("goto -1000 -300");
            // This place command runs before Play.Fresh has set up the spot, so the reply must say
            // the board was not placed.
            Assert.Contains("not placed", _host.Run("place LC_ContractBoard"));
            // Builds five personal targets, take_a to take_e, each asking for 5 Boar kills, and
            // joins them into one YAML text.
            string targets = string.Concat(new[] { "a", "b", "c", "d", "e" }.Select(n => Play.T("take_" + n, "kill", "Boar", 5, scope: "personal")));
            Play.Fresh(_host, Play.Yaml(targets), -1000, -300);
            Assert.Contains("Open", _host.Run("hover"));

            string window = Play.Tab(_host, "Personal");
            Assert.Contains("Offers", window);
            // "[button] Take" also matches "[button] Take (disabled)", so this counts all five
            // offers, whatever their state.
            Assert.Equal(5, Count(window, "[button] Take"));
            for (int i = 0; i < 3; i++) Play.Tab(_host, "Take");
            window = _host.Run("window");
            // The limit of three is reached: what is left cannot be taken (a harmless mistake the
            // window refuses).
            Assert.Contains("Personal contracts: 3 / 3", window);
            Assert.Equal(2, Count(window, "[button] Take (disabled)"));
            Assert.Contains("disabled: Take", _host.Run("click Take"));

            // Abandoning one of the three drops the count to 2 / 3, so both remaining offers
            // become takeable again: two Take matches and no disabled ones.
            window = Play.Tab(_host, "Abandon");
            Assert.Contains("Personal contracts: 2 / 3", window);
            Assert.Equal(2, Count(window, "[button] Take"));
            Assert.Equal(0, Count(window, "[button] Take (disabled)"));
            window = Play.Tab(_host, "Decline");
            Assert.Equal(1, Count(window, "[button] Decline"));

            Assert.Contains("Rerolls today: 1 / 1", window);
            window = Play.Tab(_host, "Reroll");
            Assert.Contains("Rerolls today: 0 / 1", window);
            Assert.Contains("[button] Reroll (0) (disabled)", window);
            // The two taken stay; the new offers leave out their targets.
            Assert.Equal(2, Count(window, "[button] Abandon"));
            Assert.Equal(3, Count(window, "[button] Take"));
            while (_host.Run("click Abandon").Contains("clicked")) _host.Run("wait 1");
        }

        [Fact]
        public void AChainGoesStepByStepResumesWhereItStoppedAndItsRewardIsClaimedOnlyWhenAlive()
        {
            // The chain's second step asks for 4 Wood, not the target's own 5, as the "chain_wood
            // 4" lines below show.
            Play.Fresh(_host, Play.Yaml(Play.T("chain_kill", "kill", "Boar", 1, scope: "personal") + Play.T("chain_wood", "deliver", "Wood", 5, scope: "personal"),
                chains: "[{id: hunt, name: Охота, name_en: The hunt, tier: 0, steps: [{target: chain_kill, amount: 1}, {target: chain_wood, amount: 4}]}]"), -1050, -300);
            string window = Play.Tab(_host, "Chains");
            Assert.Contains("The hunt", window);
            window = Play.Tab(_host, "Start");
            Assert.Contains("The hunt (1/2): chain_kill 1", window);
            // The offer of the chain's target can no longer be taken: one target at a time.
            Assert.Contains("[button] Take (disabled)", Play.Tab(_host, "Personal"));

            Assert.Contains("Chain step completed", Play.Do(_host, "spawn Boar", "kill Boar"));
            window = Play.Tab(_host, "Chains");
            Assert.Contains("The hunt (2/2): chain_wood 4", window);
            window = Play.Tab(_host, "Abandon chain");
            Assert.Contains("stopped at step 2", window);
            window = Play.Tab(_host, "Resume");
            Assert.Contains("The hunt (2/2): chain_wood 4", window);
            Play.Do(_host, "give Wood 4", "wait 1");
            Play.Tab(_host, "Hand in 4");
            Assert.Contains("completed", Play.Tab(_host, "Chains"));

            Assert.Contains("The hunt (2/2): chain_wood 4", Play.Tab(_host, "Rewards"));
            Assert.Matches(@"Rewards to claim: [1-9]", _host.Run("hover"));
            int coins = Play.Coins(_host);
            _host.Run("die");
            // A dead player's claim is not sent: the reward stays on the board.
            Assert.Contains("The hunt (1/2): chain_kill 1", Play.Tab(_host, "The hunt (1/2) / Claim"));
            Assert.Equal(coins, Play.Coins(_host));
            _host.Run("respawn");
            Assert.Contains("Reward: The hunt (1/2): chain_kill 1", _host.Run("press The hunt (1/2) / Claim"));
            // Step one pays 10 coins and step two another 40, so after both claims the total is
            // coins + 50.
            Assert.Equal(coins + 10, Play.Coins(_host));
            _host.Run("press The hunt (2/2) / Claim");
            Assert.Equal(coins + 50, Play.Coins(_host));
        }

        [Fact]
        public void ASharedContractIsDroppedOnceHalfThePlayersOnlineDeclineIt()
        {
            Play.Fresh(_host, Play.Yaml(Play.T("vote_kill", "kill", "Boar", 9, scope: "group")), -1100, -300);
            Play.Do(_host, "join Bob", "join Cid", "wait 1");
            string window = Play.Tab(_host, "Personal");
            window = Play.Tab(_host, "Shared");
            // With three players online, half is 1.5, so 2 declines are needed.
            Assert.Contains("[button] Decline 0/2", window);
            window = Play.Tab(_host, "vote_kill / Decline");
            Assert.Contains("vote_kill", window);
            // After its own vote the first player sees the button disabled at 1/2, so one player
            // cannot give both votes.
            Assert.Contains("disabled: Decline 1/2", _host.Run("press vote_kill / Decline"));
            // Bob, at the board on his own computer, gives the second vote.
            Play.Do(_host, "as Bob look LC_ContractBoard", "as Bob use", "as Bob wait 2");
            Assert.Contains("clicked Decline 1/2", _host.Run("as Bob press vote_kill / Decline"));
            _host.Run("wait 2");
            Assert.DoesNotContain("vote_kill", _host.Run("window"));
            Play.Do(_host, "leave Bob", "leave Cid");
        }
    }
}
