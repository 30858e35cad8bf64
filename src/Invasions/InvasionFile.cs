using System.Collections.Generic;

namespace ValdeTra.Invasions
{
    // The warband definitions, as read from a data file.
    internal sealed class InvasionFile
    {
        public int Version { get; set; }
        public List<Warband> Warbands { get; set; } = new List<Warband>();
    }

    internal sealed class Warband
    {
        public int Tier { get; set; }
        public string Name { get; set; }
        public string NameEn { get; set; }
        /// <summary>
        /// Falls back to Name when no English name is given.
        /// </summary>
        public string LocalName => Loc.T(Name, NameEn ?? Name);

        // The creatures of the warband, each with its own count.
        public List<WarbandUnit> Units { get; set; } = new List<WarbandUnit>();

        /// <summary>
        /// Defaults apply when the data file omits a field.
        /// </summary>
        public float Points { get; set; } = 100;
        public string RewardRarity { get; set; } = "Rare";
        public WarbandLeader Leader { get; set; }
    }

    internal sealed class WarbandUnit
    {
        public string Prefab { get; set; }

        // [minimum, maximum]
        public List<int> Count { get; set; } = new List<int> { 1, 1 };
    }

    internal sealed class WarbandLeader
    {
        public string Prefab { get; set; }

        // The leader's star count.
        public int Stars { get; set; }
    }
}
