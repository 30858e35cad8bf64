/*
 * Drives the storage features end to end by sending console lines to the shared host and checking
 * the text that each one returns. Each test lays out its base and chests with Base and Chest, then
 * waits for the server to index the table before it opens the window. The order goto, build, wait,
 * use therefore matters throughout. The world, the player's inventory, the role and the data files
 * are shared by every test in the collection. That is why tests that change the role, the category
 * file or a world-wide category choice put it back in a finally block.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>
    /// The storage jobs played through the host: the lc_storage command, the table and its
    /// extensions, the storage window's tabs, the sorting chest, and the rules they rest on. Each
    /// test builds its own base at its own spot, 200 m or more from the others.
    /// </summary>
    [Collection("host")]
    public sealed class StorageTests
    {
        private readonly HostFixture _host;

        public StorageTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// Runs each line in order and joins every answer into one string, so an assertion can find
        /// text produced by any of the lines.
        /// </summary>
        private string Run(params string[] lines) => string.Concat(lines.Select(_host.Run));

        /// <summary>
        /// A workbench and a storage table 2 m ahead of (x, z), with the extensions up to the level
        /// (scales, strongbox, shelf, sorting chest), all within 5 m of it; the player's inventory
        /// is emptied first.
        /// </summary>
        private string Base(int x, int z, int level)
        {
            // Clearing the inventory keeps items left by earlier tests from changing weights,
            // counts or what "put" finds.
            Player.m_localPlayer.GetInventory().m_inventory.Clear();
            // Level n takes the first n − 1 of these extensions. For example, level 1 is the bare
            // table, level 3 adds the scales and the strongbox, and level 5 adds all four.
            string[] parts = { "place LC_StorageScales 3", "place LC_StorageVault 1", "place LC_StorageShelf 0.5", "place LC_StorageSorter 3.5" };
            // The workbench is placed before the table because the table is refused without one,
            // as the table test shows.
            return Run(new[] { $"goto {x} {z}", "place piece_workbench 5", "place LC_StorageTable" }.Concat(parts.Take(level - 1)).ToArray());
        }

        // The server indexes the tables it sorts for in passes of about 7 s every 10 s: after building,
        // a test waits 25 s before the server knows the table.

        /// <summary>A plain chest 2 m ahead of (x, z) holding the given items, put in by hand.</summary>
        private string Chest(int x, int z, params string[] items)
        {
            // With no items given, the chest stays empty, ready to be marked as a storage chest.
            string log = Run($"goto {x} {z}", "place piece_chest 2");
            if (items.Length == 0) return log;
            log += Run(items.Select(i => "give " + i).ToArray());
            log += Run("look piece_chest", "use");
            // Only the name part of an entry such as "Wood 100" is used. The count of 1000 is
            // above any amount these tests give.
            log += Run(items.Select(i => "put " + i.Split(' ')[0] + " 1000").ToArray());
            // Closing the chest leaves none open for the next command.
            return log + Run("close");
        }

        [Fact]
        public void Command_CountsCategories_ChecksTheFile_AndReloadsIt()
        {
            Assert.Contains("Categories: 13", Run("lc_storage"));
            Assert.Contains("Storage tables:", Run("lc_storage"));
            string file = Path.Combine(_host.Folder, "ValdeTra", "storage_categories.yaml");
            // The shipped text is kept so the finally block can write it back even if an assertion
            // fails, because every later test reads the same file.
            string shipped = File.ReadAllText(file);
            try
            {
                // Adds one category at the head of the list. Its icon and one of its items do not
                // exist in the game, while Lantern does. So reload counts 14, and check must name
                // both missing entries as skipped.
                File.WriteAllText(file, shipped.Replace("categories:\n",
                    "categories:\n  - {id: odd, name: \"Странное\", name_en: \"Odd things\", icon: NoSuchIcon, items: [NoSuchItem, Lantern]}\n"));
                Assert.Contains("Categories loaded: 14", Run("lc_storage reload"));
                string check = Run("lc_storage check");
                Assert.Contains("Not in the game (skipped): NoSuchItem, NoSuchIcon", check);
                // "chosen in the world 0" holds only while no test has left a world-wide choice
                // behind. The categories test resets its own choice for this reason.
                Assert.Contains("Game items by how they are placed: chosen in the world 0, list ", check);
            }
            finally
            {
                File.WriteAllText(file, shipped);
                // The reload after the restore is asserted too, so a failed restore stops here
                // instead of breaking later tests.
                Assert.Contains("Categories loaded: 13", Run("lc_storage reload"));
            }
            Assert.Contains("Every item in storage_categories.yaml exists in the game", Run("lc_storage check"));
            try
            {
                // In the player role the reload is refused. The finally block switches back so
                // later commands run as the host.
                Assert.Contains("This command only works for the host", Run("role player", "lc_storage reload"));
            }
            finally
            {
                Run("role host");
            }
        }

        [Fact]
        public void Table_NeedsAWorkbench_ExtensionsNeedATable_AndEachRaisesItsLevel()
        {
            Player.m_localPlayer.GetInventory().m_inventory.Clear();
            // This spot has no workbench yet. So the scales are refused for lacking a table, and
            // the table is refused for lacking a workbench.
            Run("goto 1000 0");
            Assert.Contains("Must be placed within 5 m of a storage table", Run("place LC_StorageScales"));
            Assert.Contains("not placed", Run("place LC_StorageTable"));
            Run("place piece_workbench 5");
            Assert.Contains("placed LC_StorageTable", Run("place LC_StorageTable"));
            string hover = Run("look LC_StorageTable", "hover");
            Assert.Contains("level 1", hover);
            Assert.Contains("Base radius 30 m", hover);

            Assert.Contains("placed LC_StorageScales", Run("place LC_StorageScales 3"));
            // A second set of scales near the same table is refused, so each kind of extension
            // counts once per table.
            Assert.Contains("This storage table already has: Counting scales", Run("place LC_StorageScales 4"));
            // The level is read after a one-second wait, which gives the table time to count the
            // new extension.
            Assert.Contains("level 2", Run("wait 1", "hover"));
            Run("place LC_StorageVault 1", "place LC_StorageShelf 0.5", "place LC_StorageSorter 3.5", "wait 1");
            hover = Run("hover");
            Assert.Contains("level 5", hover);
            // The radius grows with the level: 30 m at level 1 and 85 m at level 5.
            Assert.Contains("Base radius 85 m", hover);
            foreach (string part in new[] { "Counting scales", "Strongbox", "Map shelf", "Sorting chest" })
                Assert.Contains("<color=#8fe070>" + part + "</color>", hover);
            Assert.Contains("Connected to a storage table (level 5)", Run("look LC_StorageShelf", "hover"));
        }

        [Fact]
        public void StorageTab_ShowsCategoriesSearchesAndTakesWithinTheWeightLimit()
        {
            Base(1200, 0, 5);
            Chest(1210, 0, "Wood 100", "Stone 20");
            // The 25 s wait covers the server's indexing pass. Opening the window earlier would
            // show no stock.
            Run("goto 1200 0", "wait 25", "look LC_StorageTable", "use");
            string cells = Run("cells");
            // The All chip sums every category: 100 wood plus 20 stone gives 120.
            Assert.Contains("[chip] All | 120", cells);
            Assert.Contains("[chip] Wood | 100", cells);
            Assert.Contains("[chip] Stone | 20", cells);
            // Typing "sto" filters the cells by name, leaving Stone and hiding Wood.
            cells = Run("type sto", "wait 1", "cells");
            Assert.Contains("[cell] Stone", cells);
            Assert.DoesNotContain("[cell] Wood", cells);

            // An empty "type" clears the search before the Wood cell is opened.
            string details = Run("type", "wait 1", "cell Wood", "window");
            Assert.Contains("In storage: 100", details);
            Assert.Contains("Category: Wood (auto)", details);
            // After 30 is typed into the second field, Take moves 30 wood into the bag, as the
            // items check confirms.
            Run("type 2 30", "click Take", "wait 2");
            Assert.Contains("Wood x30", Run("items"));
            // 60 carried and 230 of scrap leave room for 5 wood of 2 each.
            Run("give IronScrap 23");
            // Take All gives only what fits under the weight limit, here 5 wood, which fills the
            // bag to 300 of 300.
            Assert.Contains("Received: Wood ×5", Run("click All", "wait 2"));
            Assert.Contains("weight 300 of 300", Run("items"));
            // With the bag full, even a single item is refused.
            Assert.Contains("Too heavy: you can't carry that much", Run("click 1", "wait 1"));
            // Where? marks the one chest that holds the wood.
            Assert.Contains("1 chests marked with pillars of light", Run("click Where?"));
        }

        [Fact]
        public void ChestsTab_SetsAChestsCategory_ResortsOnce_AndManagesCustomCategories()
        {
            Base(1400, 0, 5);
            Chest(1410, 0);
            Chest(1420, 0);
            // Using altuse on each chest marks it as a storage chest. The sorter then spreads the
            // wood and the stone over the two, and each chest takes its category automatically.
            Run("wait 25", "look piece_chest", "altuse", "goto 1410 0", "look piece_chest", "altuse", "wait 2");
            Run("give Wood 50", "give Stone 50", "goto 1400 0", "look LC_StorageSorter", "use", "put Wood", "put Stone", "wait 3", "close");
            string chests = Run("look LC_StorageTable", "use", "click Chests", "window");
            Assert.Contains("Storage chests: 2", chests);
            Assert.Contains("Wood (auto)", chests);
            Assert.Contains("Stone (auto)", chests);
            // One stack sits in a chest of 24 slots.
            Assert.Contains("1 of 24 slots", chests);

            // Fixing the chest's category to Ores turns it from auto to fixed. The re-sort then
            // moves stacks that no longer belong, and its button stays disabled for 10 minutes
            // afterwards.
            Run("click Category: auto", "chip Ores", "wait 3");
            Assert.Contains("Ores (fixed)", Run("window"));
            Assert.Contains("Storage tidied up, stacks moved:", Run("click Re-sort", "wait 5"));
            Assert.Contains("Re-sort (in 10 min) (disabled)", Run("window"));

            Run("click New category", "type Lights", "type 2 Torch", "wait 1", "cell Torch", "click Create", "wait 1");
            // A world may hold up to 20 categories of its own. Creating the same name a second
            // time is refused.
            Assert.Contains("The world's own categories: 1 of 20", Run("window"));
            Assert.Contains("A category with this name already exists",
                Run("click New category", "type Lights", "type 2 Torch", "wait 1", "cell Torch", "click Create", "wait 1"));
            Assert.Contains("Category renamed", Run("click Rename", "type Lamps", "click Save", "wait 1"));
            Assert.Contains("Lamps", Run("window"));
            Assert.Contains("Category icon changed", Run("click Icon", "type Resin", "wait 1", "cell Resin", "wait 1"));
            // Delete asks for confirmation, and the press line answers that dialog. The count then
            // returns to 0, so other tests start with no custom categories.
            Assert.Contains("Category deleted", Run("click Delete", "press Delete \"Lamps\" / Delete", "wait 1"));
            Assert.Contains("The world's own categories: 0 of 20", Run("window"));
            Run("click Close");
        }

        [Fact]
        public void Requests_ShowWhatIsMissing_ReserveIt_AndGoOnTheTable()
        {
            Base(1000, 250, 5);
            Chest(1010, 250, "Wood 100");
            Run("goto 1000 250", "wait 25", "look LC_StorageTable", "use", "click Requests", "click New request");
            // The request asks for 150 wood and for stone with no amount typed. With 100 wood
            // stored, it reads 100 / 150 with 50 missing, and stone stands at 0 / 10.
            Run("type Bridge", "type 2 Wood", "wait 1", "click Wood", "type 3 150", "type 2 Stone", "wait 1", "click Stone", "click Create request", "wait 1");
            string requests = Run("window");
            Assert.Contains("Bridge", requests);
            Assert.Contains("100 / 150", requests);
            Assert.Contains("50 missing", requests);
            Assert.Contains("0 / 10", requests);
            Assert.Contains("Open requests: 1", Run("hover"));

            // Reserving holds the 100 stored wood for the request. Lifting the reserve removes the
            // notice, and closing the request leaves the list empty.
            requests = Run("click Reserve", "wait 1", "window");
            Assert.Contains("Reserve active, lifts in", requests);
            Assert.Contains("100 / 150  ·  reserved 100", requests);
            Assert.DoesNotContain("Reserve active", Run("click Lift reserve", "wait 1", "window"));
            Assert.Contains("No requests.", Run("click Close request", "wait 1", "window"));
            Run("click Close");
        }

        [Fact]
        public void Reserve_RefusesOthersTakingAndDismantling_AndLimitsTheWindowsTake()
        {
            Base(1200, 250, 5);
            Chest(1210, 250, "Wood 50");
            Run("goto 1200 250", "wait 25", "join Astrid");
            // A joined player reserves 40 of the 50 stored wood for a request. The host's Take All
            // therefore receives only the 10 that are left free.
            Run("as Astrid look LC_StorageTable", "as Astrid use", "as Astrid click Requests", "as Astrid click New request", "as Astrid type Wall",
                "as Astrid type 2 Wood", "wait 1", "as Astrid click Wood", "as Astrid type 3 40", "as Astrid click Create request", "wait 1",
                "as Astrid click Reserve", "wait 1", "as Astrid click Close");

            Assert.Contains("Received: Wood ×10\n(the rest is reserved for other players' requests)",
                Run("look LC_StorageTable", "use", "cell Wood", "click All", "wait 2", "click Close"));
            try
            {
                // In the player role, a hand take from the chest is refused and shows which
                // request holds the wood. Dismantling is refused while the chest holds reserved
                // goods.
                Run("wait 8", "role player", "look piece_chest", "use");
                Assert.Contains("request \"Wall\" (Astrid).\nFree: 0", Run("take Wood 5"));
                Assert.Contains("Free: 0", Run("takeall"));
                Assert.Contains("The chest can't be dismantled", Run("close", "remove"));
            }
            finally
            {
                // Returning to the host role in finally keeps later tests' commands allowed.
                Run("close", "role host");
            }
            // Back in the host role, the same hand take goes through.
            Assert.Contains("took Wood x5", Run("use", "take Wood 5", "close"));
        }

        [Fact]
        public void SortingChest_RoutesStacks_ReturnsLeftovers_AndMarksChests()
        {
            Base(1400, 250, 5);
            Chest(1410, 250);
            Chest(1420, 250);
            Run("wait 25", "look piece_chest");
            // An unmarked chest offers to become a storage chest.
            Assert.Contains("Make a storage chest", Run("hover"));
            Assert.Contains("This is now a storage chest", Run("altuse", "goto 1410 250", "look piece_chest", "altuse", "wait 2"));

            Run("give Wood 50", "give Coins 20", "give Torch 1", "goto 1400 250", "look LC_StorageSorter", "use");
            // The two storage chests go to wood and to coins. The torch therefore finds no room
            // and stays in the sorter, which the 6 s wait lets it settle.
            string routed = Run("put Wood", "put Coins", "put Torch", "wait 6");
            Assert.Contains("Wood ×50 → Wood", routed);
            Assert.Contains("Coins ×20 → Valuables", routed);
            Assert.Contains("No room: Torch ×1 — mark more chests", routed);
            Assert.Contains("chest Sorting chest: Torch x1", Run("chest"));
            Run("close", "goto 1410 250", "look piece_chest");
            string hover = Run("hover");
            Assert.Contains("Storage chest · Wood (auto)", hover);
            Assert.Contains("Wood ×50", hover);

            // The leftover is sorted later, once a chest has room for it.
            Chest(1430, 250);
            // Marking a third chest gives the leftover a place. After the wait, the sorter has
            // moved the torch into it.
            Run("look piece_chest", "altuse", "wait 8");
            Assert.Contains("Torch ×1", Run("hover"));
            // Unmarking the chest removes the storage-chest line from its hover.
            Assert.Contains("No longer a storage chest", Run("altuse", "wait 2"));
            Assert.DoesNotContain("Storage chest ·", Run("hover"));
        }

        [Fact]
        public void Lock_RefusesOpeningStackingTakingAllAndDismantling_WhileTheSorterTakes()
        {
            Base(1000, 500, 5);
            Chest(1010, 500, "Wood 50");
            // Taking one wood through the table window starts a move that locks the chest. While
            // it is locked, opening, stacking, taking all and dismantling are all refused.
            Run("goto 1000 500", "wait 25", "look LC_StorageTable", "use", "cell Wood", "click 1", "click Close", "look piece_chest");
            Assert.Contains("$msg_inuse", Run("use"));
            Assert.Contains("no chest open", Run("chest"));
            Assert.Contains("$msg_inuse", Run("stackall"));
            Assert.Contains("$msg_inuse", Run("takeall"));
            Assert.Contains("The sorter is moving things in this chest: dismantle it a little later", Run("remove"));
            // After 8 s the lock is gone, and the chest holds 49: the 50 put in, less the one
            // taken.
            Assert.Contains("Wood x49", Run("wait 8", "use", "chest", "close"));
        }

        [Fact]
        public void Categories_ResolveByWorldChoiceListPrefixUseTypeAndFallback()
        {
            Base(1200, 500, 5);
            // Five items, each expected under a different chip with a count of 1. The torch falls
            // to Miscellaneous.
            Chest(1210, 500, "Wood 1", "TrophyWolf 1", "Raspberry 1", "Fish1 1", "Torch 1");
            string cells = Run("goto 1200 500", "wait 25", "look LC_StorageTable", "use", "cells");
            foreach (string chip in new[] { "Wood", "Trophies", "Cooked food", "Meat and fish", "Miscellaneous" })
                Assert.Contains($"[chip] {chip} | 1", cells);
            try
            {
                // Coins is the icon of Valuables in the details' category picker.
                Assert.Contains("Item category changed for the whole world", Run("cell Torch", "cell Coins", "wait 1"));
                // The world-wide choice moves the torch from Miscellaneous to Valuables, and check
                // counts one chosen item.
                cells = Run("cells");
                Assert.Contains("[chip] Valuables | 1", cells);
                Assert.DoesNotContain("[chip] Miscellaneous | 1", cells);
                Assert.Contains("chosen in the world 1", Run("lc_storage check"));
            }
            finally
            {
                // Choosing Auto in finally sets the torch back, so later checks see no world
                // choice.
                Assert.Contains("back to its automatic category", Run("cell Auto", "wait 1"));
            }
            Assert.Contains("[chip] Miscellaneous | 1", Run("cells", "click Close"));
        }
    }
}
