using Xunit;

namespace ValdeTra.Tests.Mods
{
    /// <summary>One host a test run, started as `--mods EpicLoot,SmartContainers,MultiUserChest,PathOfValheiman`
    /// does it: the four stand-ins load before the plug-in.</summary>
    public sealed class ModsFixture : HostFixture
    {
        public ModsFixture() : base(new[] { "EpicLoot", "SmartContainers", "MultiUserChest", "PathOfValheiman" })
        {
        }

        /// <summary>What the lines print, one after another.</summary>
        public string Run(params string[] lines)
        {
            var all = new System.Text.StringBuilder();
            foreach (string line in lines) all.Append(base.Run(line));
            return all.ToString();
        }

        /// <summary>A workbench and a level 5 storage table (with its sorting chest) 2 m ahead of (x, z),
        /// and an empty inventory; the server knows the table some 25 s later.</summary>
        public string Base(int x, int z)
        {
            Player.m_localPlayer.GetInventory().m_inventory.Clear();
            return Run($"goto {x} {z}", "place piece_workbench 5", "place LC_StorageTable", "place LC_StorageScales 3",
                "place LC_StorageVault 1", "place LC_StorageShelf 0.5", "place LC_StorageSorter 3.5");
        }

        /// <summary>Goes to (x, z), opens the nearest chest of that prefab there, then runs the lines.</summary>
        public string Open(int x, int z, string chest, params string[] then) => Run($"goto {x} {z}", "look " + chest, "use") + Run(then);
    }

    [CollectionDefinition("mods")]
    public sealed class ModsCollection : ICollectionFixture<ModsFixture>
    {
    }
}
