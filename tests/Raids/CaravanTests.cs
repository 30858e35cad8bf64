using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>The merchant caravan, each test at its own base around z = 3000..3300.</summary>
    [Collection("host")]
    public sealed class CaravanTests
    {
        private readonly HostFixture _host;

        public CaravanTests(HostFixture host) => _host = host;

        private static Type Server => RaidsWorld.Src("Caravan.CaravanServer");

        [Fact]
        public void CaravanCommandSendsRefusesAndEndsAVisit()
        {
            _host.Run("lc_caravan leave");
            Assert.Contains("There is no storage table in the world", _host.Run("lc_caravan come"));
            Assert.Contains("Every item in caravan.yaml exists in the game", _host.Run("lc_caravan check"));
            Assert.Contains("Loaded: 7 goods, 6 wanted resources", _host.Run("lc_caravan reload"));
            RaidsWorld.Base(_host, 3000, 3000);
            try
            {
                // A game without the merchant's prefab: nobody to trade with, so nobody comes.
                ZNetScene scene = ZNetScene.instance;
                int hash = "LC_CaravanMerchant".GetStableHashCode();
                GameObject merchant = scene.GetPrefab(hash);
                scene.m_namedPrefabs.Remove(hash);
                scene.m_prefabs.Remove(merchant);
                try { Assert.Contains("The merchant is missing from the game", _host.Run("lc_caravan come")); }
                finally
                {
                    scene.m_namedPrefabs[hash] = merchant;
                    scene.m_prefabs.Add(merchant);
                }

                Assert.Contains("The caravan heads for the base at (3000.00, 32.00, 3001.00)", _host.Run("lc_caravan come"));
                Assert.Contains("The caravan is already here or on its way", _host.Run("lc_caravan come"));
                Assert.Contains("Caravan: Announced", _host.Run("lc_caravan"));
                Assert.Contains("The caravan has left", _host.Run("lc_caravan leave"));
                Assert.Contains("No caravan around", _host.Run("lc_caravan leave"));
            }
            finally { _host.Run("lc_caravan leave"); RaidsWorld.Clear(_host, 3000, 3000); }
        }

        [Fact]
        public void VisitArrivesAndTradesBothWaysAtTheMerchant()
        {
            _host.Run("lc_caravan leave");
            RaidsWorld.Base(_host, 3000, 3100);
            try
            {
                // The player has spent every coin and brings 150 wood; resin has been found before.
                RaidsWorld.Empty("$item_coins", "$item_wood");
                _host.Run("give Wood 150");
                _host.Run("give Resin 10");
                string arrival = _host.Run("lc_caravan come") + _host.Run("wait 15");
                Assert.Contains("A caravan is on its way", arrival);
                Assert.Contains("The caravan is at the base", arrival);
                Assert.Contains("[pin Icon3] Merchant caravan, leaves in 60 min", _host.Run("map"));
                Vector3 merchant = RaidsWorld.At(_host.Run("look LC_CaravanMerchant"));
                // Made 10 m off the table with no owner, he is handed to the player near him and settles on open ground 9 m off.
                Assert.Equal(9f, Vector3.Distance(merchant, new Vector3(3000f, 32f, 3101f)), 1);
                string hover = _host.Run("hover");
                Assert.Contains("Caravan merchant", hover);
                Assert.Contains("] Trade", hover);

                Assert.Contains("used: True", _host.Run("use"));
                // The tab first (drawn in colour once it is open); a good's own button by its row.
                _host.Run("click Buy");
                // Buying without a coin: the button does nothing.
                Assert.Contains("disabled: Buy", _host.Run("press Amber / Buy"));
                string window = _host.Run("window");
                Assert.Contains("Merchant caravan", window);
                Assert.Contains("Your coins: 0", window);
                // What the player has found is no longer "new".
                Assert.Matches(@"(?i)flint ×10 [^\n]*new", window);
                Assert.DoesNotMatch(@"(?i)resin ×10 [^\n]*new", window);

                _host.Run("click Sell");
                Assert.Contains("The merchant has 300 coins left", _host.Run("window"));
                Assert.Matches(@"Sold: (?i)\S*wood ×50 for 10 coins", _host.Run("press Wood / Sell"));
                Assert.Matches(@"Sold: (?i)\S*wood ×100 for 20 coins", _host.Run("click All"));
                window = _host.Run("window");
                Assert.Contains("The merchant has 270 coins left", window);
                Assert.Contains("Your coins: 30", window);

                _host.Run("give Coins 100");
                _host.Run("click Buy");
                window = _host.Run("window");
                int amberLeft = Left(window, "amber"), flintLeft = Left(window, "flint");
                // Amber is the first thing never found; once bought it is known and goes down the list.
                Assert.Matches(@"Bought: \S*(?i)amber ×1 for 30 coins", _host.Run("press Amber / Buy"));
                Assert.Matches($@"Bought: \S*(?i)flint ×{flintLeft * 10} for {flintLeft * 20} coins", _host.Run("click ×5"));
                window = _host.Run("window");
                Assert.Contains("Your coins: " + (100 - flintLeft * 20), window);
                Assert.Equal(amberLeft - 1, Left(window, "amber"));
                Assert.Equal(0, Left(window, "flint"));

                Assert.Contains("The caravan has left", _host.Run("lc_caravan leave"));
                Assert.DoesNotContain("Merchant caravan", _host.Run("window"));
            }
            finally { _host.Run("lc_caravan leave"); RaidsWorld.Clear(_host, 3000, 3100); }
        }

        /// <summary>Waits a minute at a time, at most that long, until the words are printed.</summary>
        private string Until(string words, int seconds)
        {
            string printed = "";
            for (int waited = 0; waited < seconds && !printed.Contains(words); waited += 60) printed += _host.Run("wait 60");
            return printed;
        }

        /// <summary>The packs of a good still for sale, as its window line says.</summary>
        private static int Left(string window, string good) =>
            RaidsWorld.Number(window, @"(?i)" + good + @" ×\d+[^\n]*\n\[Host\] (\d+) left");

        [Fact]
        public void OfferHoldsTheOpenTiersGoodsWithinTheirStockAndPrices()
        {
            _host.Run("lc_caravan leave");
            RaidsWorld.Base(_host, 3000, 3150);
            try
            {
                _host.Run("lc_caravan come");
                _host.Run("wait 15");
                _host.Run("look LC_CaravanMerchant");
                _host.Run("use");
                string goods = _host.Run("window");
                if (!goods.Contains("Packs of goods"))
                {
                    _host.Run("click Buy");
                    goods = _host.Run("window");
                }
                // tier 0 of caravan.yaml: pack, price, stock [min, max]
                foreach ((string good, int pack, int price, int min, int max) in new[]
                         { ("resin", 10, 15, 2, 4), ("flint", 10, 20, 2, 4), ("leather[ _]?scraps", 10, 25, 1, 3), ("amber", 1, 30, 1, 2) })
                {
                    Assert.Matches($@"(?i){good} ×{pack}\b[^\n]*\n\[Host\] \d+ left\n\[Host\] {price} coins", goods);
                    Assert.InRange(Left(goods, good), min, max);
                }
                _host.Run("click Sell");
                string wants = _host.Run("window");
                foreach ((string want, int pack, int price, int limit) in new[]
                         { ("wood", 50, 10, 5), ("stone", 50, 8, 5), ("deer[ _]?hide", 10, 12, 3), ("trophy[ _]?deer", 1, 5, 5) })
                    Assert.Matches($@"(?i){want} ×{pack}\n\[Host\] you have \d+\n\[Host\] takes {limit}\n\[Host\] {price} coins", wants);
                // Without EpicLoot nothing enchanted is offered.
                Assert.DoesNotMatch(@"\b(Magic|Rare|Epic|Legendary)\b", goods);
                // The world has opened tier 0 only: nothing of tier 1 is sold or bought.
                foreach (string tier1 in new[] { "bronze", "ruby", "troll[ _]?hide", "greydwarf[ _]?eye" })
                    Assert.DoesNotMatch("(?i)" + tier1, goods + wants);
                _host.Run("click Buy");
                _host.Run("click Close");
            }
            finally { _host.Run("lc_caravan leave"); RaidsWorld.Clear(_host, 3000, 3150); }
        }

        [Fact]
        public void TradesAgainstAnotherOfferAreRefusedAndHandedBack()
        {
            _host.Run("lc_caravan leave");
            RaidsWorld.Base(_host, 3000, 3250);
            try
            {
                _host.Run("lc_caravan come");
                string announced = Key();
                // Announced: nothing is on the table yet.
                Assert.Contains("That is sold out", Trade(announced, true, "Resin", 1, 10, 15));
                _host.Run("wait 15");
                string key = Key();
                object resin = Line("Goods", "Resin");
                int left = (int)RaidsWorld.Get(resin, "Left");
                int pack = (int)RaidsWorld.Get(resin, "Pack"), price = (int)RaidsWorld.Get(resin, "Price");

                Assert.Contains("That is sold out", Trade("another visit", true, "Resin", 1, pack, price));
                Assert.Contains("That is sold out", Trade(key, true, "Resin", 1, pack, price + 1));
                Assert.Contains("That is sold out", Trade(key, true, "Resin", 1, pack + 1, price));
                Assert.Contains("That is sold out", Trade(key, true, "Resin", 0, pack, price));
                // More than the stock: the rest is handed back, then there is none.
                Assert.Matches($@"Bought: \S*(?i)resin ×{left * pack} for {left * price} coins", Trade(key, true, "Resin", left + 2, pack, price));
                Assert.Contains("That is sold out", Trade(key, true, "Resin", 1, pack, price));
                // The purse: 25 coins pay for two packs of wood at 10, and then no more.
                Offer().GetType().GetField("Purse").SetValue(Offer(), 25);
                Assert.Matches(@"Sold: \S*(?i)wood ×100 for 20 coins", Trade(key, false, "Wood", 5, 50, 10));
                Assert.Contains("The merchant takes no more of that", Trade(key, false, "Wood", 1, 50, 10));
                Assert.Equal(5, (int)Offer().GetType().GetField("Purse").GetValue(Offer()));

                _host.Run("lc_caravan leave");
                Assert.Contains("That is sold out", Trade(key, true, "Flint", 1, 10, 20));
            }
            finally { _host.Run("lc_caravan leave"); RaidsWorld.Clear(_host, 3000, 3250); }
        }

        private static object Visit() => RaidsWorld.Get(RaidsWorld.Get(Server, "Instance"), "_visit");

        private static string Key() => (string)RaidsWorld.Get(Visit(), "Key");

        private static object Offer() => RaidsWorld.Get(Visit(), "Offer");

        private static object Line(string list, string prefab) =>
            ((IEnumerable)RaidsWorld.Get(Offer(), list)).Cast<object>().First(l => (string)RaidsWorld.Get(l, "Prefab") == prefab);

        /// <summary>A trade as a client sends it, and what it prints when the answer comes back.</summary>
        private string Trade(string key, bool buy, string prefab, int packs, int pack, int price)
        {
            var package = new ZPackage();
            package.Write(key);
            package.Write(buy);
            package.Write(prefab);
            package.Write(packs);
            package.Write(pack);
            package.Write(price);
            package.Write(-1);
            return RaidsWorld.Capture(() => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "LC_CaravanTrade", package));
        }

        [Fact]
        public void AnUnacknowledgedTradeResultIsResentAndPaidOnce()
        {
            // A reply that never got through: the server keeps it and sends it again.
            var reply = new ZPackage();
            reply.Write(true);
            reply.Write("Resin");
            reply.Write(1);
            reply.Write(1);
            reply.Write(10);
            reply.Write(15);
            reply.Write(-1);
            reply.Write(0);
            reply.Write("raids-resend");
            int before = Player.m_localPlayer.GetInventory().CountItems("$item_resin");
            RaidsWorld.Call(RaidsWorld.Get(Server, "Instance"), "KeepResult", ZRoutedRpc.instance.m_id, "raids-resend", reply.GetArray());
            // Swept for every 15 s, sent once it is 15 s old.
            Assert.Contains("Bought: ", _host.Run("wait 35"));
            Assert.Equal(before + 10, Player.m_localPlayer.GetInventory().CountItems("$item_resin"));
            // Acknowledged: not sent again.
            Assert.DoesNotContain("Bought: ", _host.Run("wait 35"));
        }

        [Fact]
        public void CaravanComesByItselfOnlyWhenDueWithEnoughPlayersOnline()
        {
            _host.Run("lc_caravan leave");
            RaidsWorld.Base(_host, 3000, 3350);
            try
            {
                _host.Run("setting CaravanIntervalGameDays 1");
                _host.Run("setting CaravanMinPlayers 2");
                // A day on, it is due, but one player is not enough.
                Assert.DoesNotContain("A caravan is on its way", _host.Run("wait 1300"));
                Assert.Contains("it comes as soon as players are on", _host.Run("lc_caravan"));
                Assert.Contains("A caravan is on its way", _host.Run("setting CaravanMinPlayers 1") + _host.Run("wait 70"));
            }
            finally
            {
                _host.Run("setting CaravanMinPlayers 1");
                _host.Run("setting CaravanIntervalGameDays 14");
                _host.Run("lc_caravan leave");
                RaidsWorld.Clear(_host, 3000, 3350);
            }
        }

        [Fact]
        public void VisitIsSavedTurnsToLeavingAndTheNextComesAfterTheInterval()
        {
            _host.Run("lc_caravan leave");
            RaidsWorld.Base(_host, 3000, 3200);
            try
            {
                _host.Run("lc_caravan come");
                int arrived = RaidsWorld.Number(_host.Run("wait 15"), @"\[Host\] day (\d+),");
                Assert.Contains("Caravan: Here", _host.Run("lc_caravan"));

                // The world closes (the visit is saved) and a client asks: only the host knows.
                UnityEngine.Object.Destroy(((Component)RaidsWorld.Get(Server, "Instance")).gameObject);
                _host.Run("wait 0.1");
                Assert.Contains("Only the host knows the caravan state", _host.Run("lc_caravan"));
                Assert.Contains("This command only works for the host", _host.Run("lc_caravan come"));
                // The world opens again: the visit goes on from the file.
                Assert.Contains("the visit goes on, 60 min left", RaidsWorld.Capture(() => RaidsWorld.Call(Server, "Start", ZNet.instance)));
                Assert.Contains("Caravan: Here", _host.Run("lc_caravan"));

                // The visit's clock ticks once a second of play, a little behind the day's clock.
                _host.Run("wait 2900");
                Assert.Contains("Caravan: Here", _host.Run("lc_caravan"));
                Assert.Contains("The caravan leaves soon", Until("The caravan leaves soon", 600));
                Assert.Contains("Caravan: Leaving", _host.Run("lc_caravan"));
                Assert.Contains("The caravan has left", Until("The caravan has left", 900));
                Assert.Contains($"the next one on in-game day {arrived + 14}", _host.Run("lc_caravan"));
                // Not due yet: the minute's check sends nobody.
                Assert.DoesNotContain("A caravan is on its way", _host.Run("wait 130"));
            }
            finally { _host.Run("lc_caravan leave"); RaidsWorld.Clear(_host, 3000, 3200); }
        }
    }
}
