/*
 * Loads warband definitions from a YAML data file into a static list and picks one for a given
 * tier. Init first makes sure the data file exists, using the embedded resource, then calls Load.
 * Load can run again at any time and replaces All as a whole. A read or parse failure is logged
 * and leaves an empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValdeTra.Invasions
{
	internal static class InvasionCatalog
	{
		private const string FileName = "invasions.yaml";
		private const string ResourceName = "ValdeTra.invasions.yaml";

		internal static List<Warband> All { get; private set; } = new List<Warband>();

		internal static void Init()
		{
			DataFiles.Ensure(FileName, ResourceName);
			Load();
		}

		internal static void Load()
		{
			try
			{
				InvasionFile data = new DeserializerBuilder()
					.WithNamingConvention(UnderscoredNamingConvention.Instance)
					.Build()
					.Deserialize<InvasionFile>(File.ReadAllText(DataFiles.PathOf(FileName)));
				// Warbands with no units are dropped, and a file that parses to nothing gives an
				// empty list instead of null.
				All = data?.Warbands?.Where(w => w.Units.Count > 0).ToList() ?? new List<Warband>();
				Plugin.Log.LogInfo($"Invasions: {All.Count} warbands loaded");
			}
			catch (Exception e)
			{
				Plugin.Log.LogError($"Invasions: file not read: {e.Message}");
				All = new List<Warband>();
			}
		}

		// Warband for a tier: the highest one not above it, the lowest one otherwise
		internal static Warband ForTier(int tier) =>
			All.Where(w => w.Tier <= tier).OrderByDescending(w => w.Tier).FirstOrDefault()
			?? All.OrderBy(w => w.Tier).FirstOrDefault();
	}
}
