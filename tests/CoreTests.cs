/*
 * Covers host-wide features outside contracts: recipe settings and the config lock, the language
 * setting and translated templates, the lc_pieces cleanup, the legends top bar, queued banners and
 * sound cues. Each test changes a setting, role or language through the shared host and sets it
 * back in finally, since later tests run in the same host. WithLegend adds a legend, summons it
 * and stands the player beside it while the body runs. Quiet waits out banners so they do not
 * carry into the next check.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>Settings, languages, lc_pieces, top bars, banners and sounds, played in the shared host around x = -5000..-5400.</summary>
    [Collection("host")]
    public sealed class CoreTests
    {
        private readonly HostFixture _host;

        public CoreTests(HostFixture host) => _host = host;

        [Fact]
        public void RecipeSettingChangedOnTheScreenReappliesTheCostAtOnceAndIsSaved()
        {
            // The default storage table cost, checked before it is changed.
            Assert.Contains("LC_StorageTable: FineWood x8, BronzeNails x10", _host.Run("cost LC_StorageTable"));
            try
            {
                Assert.Contains("StorageTableRecipe = Wood:3,Stone:2", _host.Run("setting StorageTableRecipe Wood:3,Stone:2"));
                Assert.Contains("LC_StorageTable: Wood x3, Stone x2", _host.Run("cost LC_StorageTable"));
                // The change is written to the config file in the host folder named after
                // Plugin.Guid.
                Assert.Contains("StorageTableRecipe = Wood:3,Stone:2", File.ReadAllText(Path.Combine(_host.Folder, Plugin.Guid + ".cfg")));
                // A value that is not a number is rejected, and the message names the setting's
                // type.
                Assert.Contains("not a Single value: far", _host.Run("setting ExtensionRange far"));
            }
            finally { _host.Run("setting StorageTableRecipe FineWood:8,BronzeNails:10"); }
        }

        [Theory]
        [InlineData(true, "StorageTableRecipe = FineWood:8,BronzeNails:10 (unchanged)")]
        [InlineData(false, "StorageTableRecipe = Stone:1")]
        public void APlayerWithoutAdminRightsIsHeldByTheLockButKeepsClientOnlySettings(bool locked, string expected)
        {
            try
            {
                // The lock is set while still the host; the role then drops to player for the
                // change.
                _host.Run("setting LockConfig " + locked);
                _host.Run("role player");
                string change = _host.Run("setting StorageTableRecipe Stone:1");
                Assert.Contains(expected, change);
                // Only the locked row reports that the change was held.
                Assert.Equal(locked, change.Contains("is locked by the server"));
                // Nor can the lock itself be lifted; without it, the player may set it.
                string relock = _host.Run("setting LockConfig " + !locked);
                // When locked, lifting the lock is refused and it stays True. When unlocked, the
                // player may set it to True.
                Assert.Contains("LockConfig = True", relock);
                Assert.Equal(locked, relock.Contains("(unchanged)"));
                // BannersEnabled changes in both rows, being client-only.
                Assert.Contains("BannersEnabled = False", _host.Run("setting BannersEnabled false"));
            }
            finally
            {
                _host.Run("setting BannersEnabled true");
                // The host role comes back before the lock and recipe are set back, since a player
                // under the lock could not change them.
                _host.Run("role host");
                _host.Run("setting LockConfig true");
                _host.Run("setting StorageTableRecipe FineWood:8,BronzeNails:10");
            }
        }

        [Theory]
        [InlineData("Ukrainian", "Auto", "Будівлі мода: lc_pieces cleanup")]
        [InlineData("Belarusian", "Auto", "Постройки мода: lc_pieces cleanup")]
        [InlineData("Japanese", "Auto", "Mod pieces: lc_pieces cleanup")]
        [InlineData("Russian", "German", "Bauten der Mod: lc_pieces cleanup")]
        [InlineData("German", "English", "Mod pieces: lc_pieces cleanup")]
        public void AutoFollowsTheGameLanguageAndTheSettingOverridesIt(string game, string setting, string expected)
        {
            try
            {
                // Auto takes the game's language where a translation exists; the Japanese row
                // falls back to English. An explicit Language setting wins over the game language
                // in the last two rows.
                _host.Run("language " + game);
                _host.Run("setting Language " + setting);
                Assert.Contains(expected, _host.Run("lc_pieces"));
            }
            finally
            {
                _host.Run("setting Language Auto");
                _host.Run("language English");
            }
        }

        [Theory]
        [InlineData("French", "Constructions suspendues retirées : 0")]
        [InlineData("Polish", "Usunięto wiszące budowle: 0")]
        [InlineData("English", "Hanging pieces removed: 0")]
        public void TemplatesTranslateAroundTheirValues(string language, string expected)
        {
            try
            {
                // Stands at a spot of its own, where the cleanup finds 0 pieces.
                _host.Run("goto -5400 300");
                _host.Run("setting Language " + language);
                // The count of 0 sits at a different place in each language's sentence.
                Assert.Contains(expected, _host.Run("lc_pieces cleanup"));
            }
            finally { _host.Run("setting Language Auto"); }
        }

        [Fact]
        public void AWindowReopenedAfterALanguageChangeShowsItsTitleAndCloseInTheNewLanguage()
        {
            try
            {
                _host.Run("language English");
                _host.Run("goto -5200 300");
                // A workbench is placed first, and the board is placed beside it.
                _host.Run("place piece_workbench 6");
                Assert.Contains("placed LC_ContractBoard", _host.Run("place LC_ContractBoard"));
                _host.Run("look LC_ContractBoard");
                _host.Run("use");
                // The title is the first line of the window text, after the host tag.
                Assert.Contains("[Host] Contract board\n", _host.Run("window"));
                Assert.Contains("clicked Close", _host.Run("click Close"));
                // The language changes while the window is closed. Reopening it with use must show
                // the new title and Close button.
                _host.Run("language Russian");
                _host.Run("use");
                string window = _host.Run("window");
                Assert.Contains("[Host] Доска контрактов\n", window);
                Assert.Contains("[button] Закрыть", window);
                Assert.Contains("clicked Закрыть", _host.Run("click Закрыть"));
            }
            finally { _host.Run("language English"); }
        }

        [Fact]
        public void CleanupRemovesOnlyPiecesHangingHighAndOnlyForAdmins()
        {
            _host.Run("goto -5000 0");
            try
            {
                Assert.Contains("placed", _host.Run("place piece_workbench 2"));
                Assert.Contains("placed", _host.Run("place LC_StorageTable 1"));
                // The second table is placed after climbing 16, so it hangs high above the ground.
                _host.Run("climb 16");
                Assert.Contains("placed", _host.Run("place LC_StorageTable 1"));
                _host.Run("climb 0");
                Assert.Contains("lc_pieces cleanup", _host.Run("lc_pieces"));
                _host.Run("role player");
                // The player role is refused before the host runs the same cleanup.
                Assert.Contains("for admins and the host only", _host.Run("lc_pieces cleanup"));
                _host.Run("role host");
                Assert.Contains("Hanging pieces removed: 1", _host.Run("lc_pieces cleanup"));
                // The table still found is the one placed before climbing.
                Assert.Contains("at (-5000.00, 32.00, 1.00)", _host.Run("look LC_StorageTable"));
            }
            finally
            {
                _host.Run("role host");
                foreach (string piece in new[] { "LC_StorageTable", "LC_StorageTable", "piece_workbench" })
                    if (_host.Run("look " + piece).Contains("looking at")) _host.Run("remove");
            }
        }

        [Fact]
        public void TheLegendsBarShowsNearTheFightAndHidesWithTheHudTheMenuAndDeath()
        {
            WithLegend(() =>
            {
                _host.Run("wait 1");
                Assert.Contains("Out of the mist", _host.Run("hud"));
                // Each pair hides the bar, and its second part brings the bar back. The show step
                // runs in finally even when the hidden check fails, so the next pair starts with
                // the bar visible.
                foreach (var (hide, show) in new[] { ("hidehud", "hidehud"), ("menu", "menu"), ("die", "respawn"), ("setting TopBarsEnabled false", "setting TopBarsEnabled true") })
                {
                    try
                    {
                        _host.Run(hide);
                        _host.Run("wait 1");
                        Assert.DoesNotContain("Fogmaw", _host.Run("hud"));
                    }
                    finally { _host.Run(show); }
                    _host.Run("wait 1");
                    Assert.Contains("Fogmaw", _host.Run("hud"));
                }
            });
        }

        [Fact]
        public void BannersQueueOneAfterAnotherAndDropRepeats()
        {
            WithLegend(() =>
            {
                try
                {
                    // The blood moon is announced, stopped and announced again.
                    _host.Run("lc_bloodmoon tonight");
                    _host.Run("lc_bloodmoon stop");
                    _host.Run("lc_bloodmoon tonight");
                    _host.Run("wait 1");
                    string first = _host.Run("hud");
                    // With flush false, the legend banner from summoning is still up, and the
                    // blood moon banner waits behind it.
                    Assert.Contains("A LEGEND APPEARS", first);
                    Assert.DoesNotContain("BLOOD MOON", first);
                    _host.Run("wait 4");
                    // After four seconds the blood moon banner follows.
                    Assert.Contains("[ValdeTra_Banner] BLOOD MOON", _host.Run("hud"));
                    _host.Run("wait 4.5");
                    // After 4.5 more seconds nothing is on screen or waiting, so the repeated
                    // announcement added no second banner.
                    Assert.DoesNotContain("[ValdeTra_Banner]", _host.Run("hud"));
                }
                finally { _host.Run("lc_bloodmoon stop"); }
            }, flush: false);
        }

        [Fact]
        public void ACueWithoutItsFileBorrowsAGameSound()
        {
            _host.Run("goto -5100 -300");
            // Banners are cleared first, then the blood moon cue prints the game sound it borrows.
            Quiet();
            try { Assert.Contains("[Sound] sfx_wolf_alerted", _host.Run("lc_bloodmoon tonight")); }
            finally { _host.Run("lc_bloodmoon stop"); }
        }

        /// <summary>
        /// A legend of the tests' own, Fogmaw (a Greyling of level 3 in the Mistlands), added to the
        /// legends file as a user would, summoned and stood next to; killed and taken out again after.
        /// </summary>
        private void WithLegend(Action body, bool flush = true)
        {
            string file = Path.Combine(_host.Folder, "ValdeTra", "legends.yaml");
            string original = File.ReadAllText(file);
            // Appends one legend entry to the legends list. The original text is kept and written
            // back in finally.
            File.WriteAllText(file, original.TrimEnd() + "\n" +
                "  - {id: fogmaw, name: Fogmaw, epithet: Out of the mist, tier: 0, biome: Mistlands, prefab: Greyling, " +
                "level: 3, stars: 2, health: 1, damage: 1, color: \"#8080c0\", points: 1}\n");
            try
            {
                _host.Run("goto -5300 0");
                // Reloading reads the appended legend.
                _host.Run("lc_legend reload");
                // Without flush, banners already queued are left in place for the body to see.
                if (flush) Quiet();
                Assert.Contains("Summoning", _host.Run("lc_legend spawn fogmaw"));
                _host.Run("wait 0.5");
                // Finds the summoned Greyling of level 3 within 200 and captures its x and z.
                Match at = Regex.Match(_host.Run("creatures 200"), @"Greyling level 3 .* at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
                Assert.True(at.Success, "the legend is not about");
                // Stands 5 further along z. The z is parsed with the invariant culture to add the
                // offset, while x is passed on as printed.
                _host.Run($"goto {at.Groups[1].Value} {double.Parse(at.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) + 5}");
                body();
            }
            finally
            {
                // Kills the legend and restores and reloads the file, so later tests see the
                // legends as they were, then waits out any banner.
                _host.Run("kill Greyling");
                File.WriteAllText(file, original);
                _host.Run("lc_legend reload");
                Quiet();
            }
        }

        /// <summary>Waits until no banner is on screen or waiting.</summary>
        private void Quiet()
        {
            // At most ten checks two seconds apart, then 4.5 more seconds so the last banner has
            // ended.
            for (int i = 0; i < 10 && _host.Run("hud").Contains("[ValdeTra_Banner]"); i++) _host.Run("wait 2");
            _host.Run("wait 4.5");
        }
    }
}
