using Xunit;

namespace ValdeTra.Tests.Mods
{
    /// <summary>SmartContainers and MultiUserChest loaded: neither touches what the sorter owns.</summary>
    [Collection("mods")]
    public sealed class StorageModsTests
    {
        private readonly ModsFixture _m;

        public StorageModsTests(ModsFixture m) => _m = m;

        [Fact]
        public void SmartContainers_DoesNotRouteToStorageChestsTheSorterOrLockedChests_NorOutOfAnOpenStorageChest()
        {
            // Chests 2 m ahead of x = 8004 (holds Flint), 8010 (A, where things are put), 8016 (holds Stone), 8022 (storage chest).
            _m.Base(8000, 0);
            _m.Run("goto 8010 10", "place piece_chest_wood 2", "goto 8004 10", "place piece_chest 2",
                "goto 8016 10", "place piece_chest 2", "goto 8022 10", "place piece_chest 2", "wait 25");
            _m.Run("give Stone 20", "give Flint 20", "give Wood 20", "give Torch 2");
            _m.Open(8016, 10, "piece_chest", "put Stone 5", "close");
            _m.Open(8004, 10, "piece_chest", "put Flint 5", "close");
            Assert.Contains("This is now a storage chest", _m.Run("goto 8022 10", "look piece_chest", "altuse", "wait 2"));
            // The storage chest takes Wood; the Torch finds no room and stays in the sorting chest.
            _m.Run("goto 8000 0", "look LC_StorageSorter", "use", "put Wood 10", "wait 6", "put Torch 1", "wait 6", "close");
            // Taking Flint at the table locks the Flint chest while the sorter takes from it.
            _m.Run("look LC_StorageTable", "use", "cell Flint", "click 1", "click Close");

            // Stone goes on to the chest with Stone; Wood, Torch and Flint find only reserved chests and stay.
            Assert.Contains("put Stone x0", _m.Open(8010, 10, "piece_chest_wood", "put Stone 5"));
            _m.Run("put Wood", "put Torch", "put Flint 5");
            Assert.Matches(@"chest \S+: Wood x10, Torch x1, Flint x5\n", _m.Run("chest"));
            // Once the lock is over, Flint goes on to the Flint chest again.
            Assert.Contains("put Flint x0", _m.Run("close", "wait 8") + _m.Open(8010, 10, "piece_chest_wood", "put Flint 5"));
            _m.Run("close");

            // What is put into an open storage chest stays there, though another chest holds Stone.
            Assert.Contains("put Stone x5", _m.Open(8022, 10, "piece_chest", "put Stone 5"));
            _m.Run("close");
        }

        [Fact]
        public void MultiUserChest_RequestsOnALockedChest_AreRefusedAndTheirItemsReturned()
        {
            _m.Base(8000, 100);
            _m.Run("goto 8010 100", "place piece_chest 2", "give Wood 50", "give Stone 10");
            // With MultiUserChest, putting into the open chest is its request to the chest's owner.
            Assert.Contains("chest $piece_chest: Wood x50", _m.Open(8010, 100, "piece_chest", "put Wood", "chest", "close"));
            // Taking Wood at the table locks the chest while the sorter takes from it.
            _m.Run("wait 25", "goto 8000 100", "look LC_StorageTable", "use", "cell Wood", "click 1", "click Close");

            _m.Run("goto 8010 100", "look piece_chest");
            Assert.Contains("answer: refused, 5 returned", _m.Run("request put Stone 5"));
            Assert.Contains("answer: refused", _m.Run("request take Wood 3"));
            Assert.Contains("Stone x10", _m.Run("items"));
            Assert.Contains("answer: added", _m.Run("wait 8", "request put Stone 5"));
            Assert.Contains("answer: removed 3", _m.Run("request take Wood 3"));
            Assert.Contains("Wood x46, Stone x5", _m.Run("use", "chest", "close"));
        }
    }
}
