using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>What the tests of this folder share: typed lines, waiting for an answer, and the
    /// legends file a user edits (a mountain legend of tier 0 and a plains legend of tier 9).</summary>
    internal static class World
    {
        internal const string ExtraLegends = @"
  - id: frostfang
    name: ""Frostfang""
    epithet_en: ""Howl of the peaks""
    tier: 0
    biome: Mountain
    prefab: Wolf
    level: 2
    stars: 1
    health: 2
    damage: 1.5
    color: ""#a0d8ff""
    minions: [Deer]
    minion_count: [2, 2]
  - id: sandking
    name: ""Sandking""
    tier: 9
    biome: Plains
    prefab: Troll
    level: 2
";

        /// <summary>Runs the lines one after another and gives all they printed.</summary>
        internal static string Play(this HostFixture host, params string[] lines) =>
            string.Concat(lines.Select(host.Run));

        /// <summary>Runs the step until the check line prints the text (at most max times); what the check printed last.</summary>
        internal static string Until(this HostFixture host, string check, string text, string step, int max)
        {
            string seen = host.Run(check);
            for (int i = 0; i < max && !seen.Contains(text); i++)
            {
                host.Run(step);
                seen = host.Run(check);
            }
            Assert.Contains(text, seen);
            return seen;
        }

        /// <summary>No blood moon or raid now or to come (none left over from another test), so sleep is allowed
        /// at night and creatures hit as they do on a quiet day.</summary>
        internal static void Calm(this HostFixture host) =>
            host.Play("setting BloodMoonChance 0", "setting InvasionChance 0", "lc_bloodmoon stop", "lc_invasion stop", "wait 6");

        /// <summary>The user adds two legends to legends.yaml in the config folder and reloads it.</summary>
        internal static string AddLegends(this HostFixture host)
        {
            string path = Path.Combine(host.Folder, "ValdeTra", "legends.yaml");
            if (!File.ReadAllText(path).Contains("frostfang")) File.AppendAllText(path, ExtraLegends);
            return host.Run("lc_legend reload");
        }

        /// <summary>The first number after the words in the text.</summary>
        internal static float Number(string text, string before) =>
            float.Parse(Regex.Match(text, Regex.Escape(before) + @"\s*(-?[0-9.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The player's health.</summary>
        internal static float Health(this HostFixture host) => Number(host.Run("health"), "health");
    }
}
