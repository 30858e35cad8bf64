/*
 * Loads the invading side's warband definitions from a YAML file into a static list and picks one
 * by world tier. Init first makes sure the file exists, writing it from the embedded resource if
 * needed, and then loads it. Load can be called again later, as the console reload does, to
 * replace the list. A read or parse failure logs an error and leaves an empty list instead of
 * throwing. ForTier always searches whichever list is current, so it returns null whenever nothing
 * is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValdeTra.Invasions;

/// <summary>
/// The warbands the invading side mounts, read from <c>invasions.yaml</c>. The file is
/// written from the embedded copy when it is missing.
/// </summary>
internal static class InvasionCatalog
{
    /// <summary>
    /// Load assigns a new list each time instead of clearing this one, so a list a caller already
    /// holds is not changed under it.
    /// </summary>
    internal static List<Warband> All { get; private set; } = new();

    private const string FileName = "invasions.yaml";
    private const string ResourceName = "ValdeTra.invasions.yaml";

    internal static void Init()
    {
        DataFiles.Ensure(FileName, ResourceName);
        Load();
    }

    internal static void Load()
    {
        try
        {
            // The underscored convention maps YAML keys onto these properties, so local_name fills
            // LocalName and the root key warbands fills InvasionFile.Warbands.
            var de = new DeserializerBuilder().WithNamingConvention(UnderscoredNamingConvention.Instance).Build();
            var file = de.Deserialize<InvasionFile>(System.IO.File.ReadAllText(DataFiles.PathOf(FileName)));
            // Warbands with no units are dropped. An empty file or a missing warbands key gives an
            // empty list rather than null.
            All = file?.Warbands?.Where(w => w.Units.Count > 0).ToList() ?? new List<Warband>();
            Plugin.Log.LogInfo($"Invasions: {All.Count} warbands loaded");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Invasions: file not read: {e.Message}");
            // A failed reload does not keep the previous warbands; the catalog becomes empty.
            All = new List<Warband>();
        }
    }

    /// Biggest warband that still may invade at <paramref name="tier"/> — weaker realms get
    /// weaker enemies; a tier below every warband gets the weakest one.
    internal static Warband? ForTier(int tier) =>
        All.Where(w => w.Tier <= tier).OrderByDescending(w => w.Tier).FirstOrDefault()
        ?? All.OrderBy(w => w.Tier).FirstOrDefault();
}

/// <summary>An invading horde: who they are and what they bring, from invasions.yaml.</summary>
internal sealed class Warband
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// Name shown in announcements and on the map.
    public string LocalName { get; set; } = "";

    public int Period { get; set; }

    /// The world tier the warband is strong enough for.
    public int Tier { get; set; }

    /// <summary>
    /// A warband left with no entries here is filtered out by Load and can never be picked.
    /// </summary>
    public List<WarbandUnit> Units { get; set; } = new();
    /// <summary>
    /// Optional: when null, no captain is spawned.
    /// </summary>
    public WarbandLeader? Leader { get; set; }
}

/// <summary>One line of a warband.</summary>
internal sealed class WarbandUnit
{
    /// <summary>
    /// Looked up by name in the network scene when spawning; an unknown name spawns nothing and is
    /// skipped quietly.
    /// </summary>
    public string Prefab { get; set; } = "";

    /// [low, high]; the upper number never goes below the lower.
    public List<int> Count { get; set; } = new();
}

/// <summary>The warband's captain.</summary>
internal sealed class WarbandLeader
{
    public string Prefab { get; set; } = "";
    /// <summary>
    /// Only a floor: at spawn the captain gets at least the configured minimum plus two.
    /// </summary>
    public int Stars { get; set; }
}

/// <summary>The file root: <c>warbands:</c>.</summary>
internal sealed class InvasionFile
{
    /// <summary>
    /// Null when the file has no warbands key; Load turns that into an empty list.
    /// </summary>
    public List<Warband>? Warbands { get; set; }
}
