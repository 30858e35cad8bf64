using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace ValdeTra.Tests.Mods
{
    /// <summary>EpicLoot loaded: the caravan's enchanted gear, legends' enchanted loot, magic names in the storage window.</summary>
    [Collection("mods")]
    public sealed class EpicLootTests
    {
        private readonly ModsFixture _m;

        public EpicLootTests(ModsFixture m) => _m = m;

        /// <summary>A member of the plug-in's internal code, static or not, by name.</summary>
        internal static object Member(object on, string name, string type = null)
        {
            System.Type t = type != null ? typeof(ValdeTra.Plugin).Assembly.GetType(type, true) : on.GetType();
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            return t.GetField(name, all)?.GetValue(on) ?? t.GetProperty(name, all)?.GetValue(on);
        }

        [Fact]
        public void CaravanSellsEnchantedGear_ButNotToAClientWithoutEpicLoot()
        {
            // The caravan goes to one of the world's storage tables (a visit of its own may be under way: it is sent off first).
            Player.m_localPlayer.GetInventory().m_inventory.Clear();
            _m.Run("goto 8000 300", "give Coins 3000", "place piece_workbench 3", "place LC_StorageTable 6", "lc_caravan leave");
            Match at = Regex.Match(_m.Run("lc_caravan come"), @"heads for the base at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
            Assert.True(at.Success);
            _m.Run($"goto {at.Groups[1].Value} {at.Groups[2].Value}", "wait 40", "look LC_CaravanMerchant", "use");
            // The rarity the line shows (Magic or Rare at the first tier) is the one the bought shield has.
            var gear = Regex.Match(_m.Run("window"), @"Enchanted gear[^\n]*\n\[Host\] <color=#\w+>(\w+)</color> ([^\n]+)");
            string rarity = gear.Groups[1].Value, name = gear.Groups[2].Value;
            Assert.Contains(rarity, new[] { "Magic", "Rare" });

            // A client on another computer whose hello said it has no EpicLoot is refused the same line
            // (the host alone has no second computer, so the server is asked as that client's trade asks it).
            object offer = Member(null, "ClientOffer", "ValdeTra.Caravan.CaravanNet");
            string key = (string)Member(Member(null, "ClientState", "ValdeTra.Caravan.CaravanNet"), "Key");
            object line = ((IEnumerable)Member(offer, "Goods")).Cast<object>().First(l => (int)Member(l, "Magic") >= 0);
            object server = Member(null, "Instance", "ValdeTra.Caravan.CaravanServer");
            MethodInfo hello = server.GetType().GetMethod("OnHello", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo trade = server.GetType().GetMethod("OnTrade", BindingFlags.NonPublic | BindingFlags.Instance);
            hello.Invoke(server, new object[] { 555L, false });
            Assert.Equal(0, trade.Invoke(server, new object[] { 555L, key, true, Member(line, "Prefab"), 1, Member(line, "Pack"), Member(line, "Price"), Member(line, "Magic") }));

            Assert.Contains("Bought: " + name, _m.Run($"press {name} / Buy"));
            Assert.Matches(@"ShieldWood at [^:]*: <color=#\w+>" + rarity + " " + name + @"</color> \| • \w+", _m.Run("tooltip ShieldWood"));
            _m.Run("click Close");
        }

        [Fact]
        public void LegendDropsEnchantedGear()
        {
            // Legends live in the meadows near the world's centre: the player stands there.
            _m.Run("goto 300 -300");
            Assert.Contains("Summoning", _m.Run("lc_legend spawn tusker"));
            Match legend = Regex.Match(_m.Run("wait 1", "creatures 200"), @"Boar level 3 [^\n]* at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
            Assert.True(legend.Success);
            _m.Run("goto " + legend.Groups[1].Value + " " + legend.Groups[2].Value);
            Assert.Contains("killed Boar level 3", _m.Run("kill Boar 1000"));

            // The first tier's gear (the wooden shield), enchanted at the legend's loot rarity (Magic), under a beam.
            Assert.Matches(@"ShieldWood x\d \(with a beam of light\)", _m.Run("ground 5"));
            Assert.Matches(@"<color=#\w+>Magic [^<]+</color>", _m.Run("look ShieldWood", "hover"));
        }

        [Fact]
        public void StorageWindow_ShowsAStoredItemsMagicName()
        {
            // An Epic shield (enchanted through EpicLoot's own API) in a chest of a base.
            _m.Base(8000, 200);
            _m.Run("goto 8010 200", "place piece_chest 2", "give ShieldWood");
            Assert.True(EpicLoot.API.TryMakeMagicItem(Player.m_localPlayer.GetInventory().GetItem("ShieldWood", -1, true), 2, 0f, null));
            _m.Open(8010, 200, "piece_chest", "put ShieldWood", "close");

            // The shield's row among the stored instances shows its name as EpicLoot decorates it.
            string shown = _m.Run("wait 25", "goto 8000 200", "look LC_StorageTable", "use", "cell ShieldWood", "cells");
            _m.Run("click Close");
            Assert.Matches(@"\[chip\] <color=#\w+>Epic [^<]+</color>  ·  100%", shown);
        }
    }
}
