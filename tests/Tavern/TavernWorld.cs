using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ValdeTra.Tests
{
    /// <summary>What the tavern tests do again and again in the shared world, as a player does it.</summary>
    internal static class TavernWorld
    {
        /// <summary>Every line typed in turn; what they printed, together.</summary>
        internal static string Do(this HostFixture host, params string[] lines)
        {
            var all = new StringBuilder();
            foreach (string line in lines) all.Append(host.Run(line));
            return all.ToString();
        }

        /// <summary>The player's bag emptied, so a test counts only its own items.</summary>
        internal static void EmptyBag() => Player.m_localPlayer.GetInventory().GetAllItems().Clear();

        /// <summary>Waits into the morning of a later day, at least 700 s on (past a celebration); no
        /// blood moon comes by chance meanwhile.</summary>
        internal static string NextDay(this HostFixture host)
        {
            host.Run("setting BloodMoonChance 0");
            double length = EnvMan.instance.m_dayLengthSec, now = ZNet.instance.GetTimeSeconds();
            double wait = length - now % length + length * 0.3;
            if (wait < 700) wait += length;
            return host.Run("wait " + Math.Ceiling(wait));
        }

        /// <summary>A tavern at x z: the workbench behind the player, the counter 2 m ahead, the
        /// barrel (level 2) and the hearth (level 3) further on, and the feast table at 8 m.</summary>
        internal static string Tavern(this HostFixture host, int x, int z, int level, bool table = true)
        {
            string built = host.Do($"goto {x} {z}", "place piece_workbench -3", "place LC_TavernCounter");
            if (level >= 2) built += host.Run("place LC_TavernBarrel 4");
            if (level >= 3) built += host.Run("place LC_TavernHearth 6");
            if (table) built += host.Run("place LC_FeastTable 8");
            return built;
        }

        /// <summary>One of each dish given and put on the feast table.</summary>
        internal static string Lay(this HostFixture host, params string[] dishes) =>
            host.Do(dishes.Select(d => "give " + d).Concat(new[] { "look LC_FeastTable", "use" })
                .Concat(dishes.Select(d => "put " + d + " 1")).Concat(new[] { "close" }).ToArray());

        /// <summary>A class of the plug-in's own, for the rules the host cannot reach.</summary>
        internal static Type Internal(string name) => typeof(Plugin).Assembly.GetType("ValdeTra.Tavern." + name, true);

        internal const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    }
}
