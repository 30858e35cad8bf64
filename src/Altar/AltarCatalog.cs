/*
 * Loads the altar's gods and trophy point table from YAML and keeps the raw text and the parsed
 * result as shared static state. Other code reads that state through Current and scores offerings
 * with PointsOf. Init makes sure the data file exists before the first Load. Parse replaces any
 * null collections, and Load falls back to an empty catalog when the file cannot be read. A client
 * swaps in its host's text through Receive. The lc_altar console command checks prefab names
 * against the game, reloads the file or hands subcommands to the host's altar server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValdeTra.Altar;

// The gods and the points, read from gods.yaml.
internal sealed class GodsFile
{
    public int Version { get; set; }
    public List<God> Gods { get; set; } = new();
    public float FavorBase { get; set; } = 100f;
    public float FavorPerTier { get; set; } = 80f;

    // trophy prefab -> points, for every god.
    public Dictionary<string, float> Trophies { get; set; } = new();

    // Worth of this thing for that god: the god's own entry wins, otherwise a trophy counts at its
    // global score, doubled if the god favours it.
    internal float PointsOf(God god, string prefab)
    {
        // A null god or an empty prefab scores 0 instead of throwing.
        if (god == null || string.IsNullOrEmpty(prefab)) return 0f;
        // A god's own entry beats even a favoured trophy: with Offerings at 5, Trophies at 20 and
        // the prefab favoured, the result is 5, not 40.
        if (god.Offerings.TryGetValue(prefab, out float own)) return own;
        if (!Trophies.TryGetValue(prefab, out float global)) return 0f;
        // Favored is a list matched by exact, case-sensitive string, so a trophy worth 20 that is
        // favoured returns 40.
        return god.Favored.Contains(prefab) ? global * 2f : global;
    }

    /// <summary>
    /// Exact, case-sensitive match on Id. With duplicate ids the first one wins, and null is
    /// returned when none matches.
    /// </summary>
    internal God Find(string id) => Gods.FirstOrDefault(g => g.Id == id);
}

internal sealed class God
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string NameEn { get; set; }
    public string Domain { get; set; }
    public string DomainEn { get; set; }
    public string Icon { get; set; }
    public List<string> Favored { get; set; } = new();        // trophies that count double for this god
    // This god's own offerings and their points.
    public Dictionary<string, float> Offerings { get; set; } = new();
    public Dictionary<string, float> Effects { get; set; } = new();
    public string LocalName => Loc.T(Name, NameEn ?? Name);
    public string LocalDomain => Loc.T(Domain ?? "", DomainEn ?? Domain ?? "");
}

internal static class AltarCatalog
{
    private const string FileName = "gods.yaml";
    private const string ResourceName = "ValdeTra.gods.yaml";

    /// <summary>
    /// The YAML that Current was parsed from; Receive compares incoming text against it to skip
    /// reparsing the same file.
    /// </summary>
    internal static string Text { get; private set; } = "";
    internal static GodsFile Current { get; private set; } = new();

    internal static void Init()
    {
        DataFiles.Ensure(FileName, ResourceName);
        Load();
    }

    internal static void Load()
    {
        try
        {
            Text = File.ReadAllText(DataFiles.PathOf(FileName));
            Current = Parse(Text);
            Plugin.Log.LogInfo($"Altar: {Current.Gods.Count} gods, {Current.Trophies.Count} trophies loaded");
        }
        catch (Exception e)
        {
            // Text and Current are reset together so they stay in step; the altar then knows no
            // gods until a good file is read.
            Plugin.Log.LogError($"Altar: file not read: {e.Message}");
            Text = "";
            Current = new GodsFile();
        }
    }

    internal static GodsFile Parse(string text)
    {
        // Underscored keys such as favor_per_tier map to FavorPerTier, and unknown keys are
        // skipped rather than failing. An empty document deserializes to null and becomes an empty
        // file.
        GodsFile file = new DeserializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties().Build().Deserialize<GodsFile>(text) ?? new GodsFile();
        // Gods without an id are dropped, since Find matches on Id; a null list in the YAML
        // becomes an empty one.
        file.Gods = file.Gods?.Where(g => !string.IsNullOrEmpty(g.Id)).ToList() ?? new List<God>();
        file.Trophies = file.Trophies ?? new Dictionary<string, float>();
        foreach (God god in file.Gods)
        {
            // A key present but empty in the YAML overrides the property initialisers with null,
            // so each collection is restored here.
            god.Favored = god.Favored ?? new List<string>();
            god.Offerings = god.Offerings ?? new Dictionary<string, float>();
            god.Effects = god.Effects ?? new Dictionary<string, float>();
        }
        return file;
    }

    // A client's reading of its host's file.
    internal static void Receive(string text)
    {
        // The host and a game with no network keep their own file; only a connected client takes
        // the host's text.
        if (ZNet.instance == null || ZNet.instance.IsServer()) return;
        if (text == Text) return;
        // Text is assigned only after Parse succeeds, so a bad host file leaves the previous
        // catalog and text in place.
        try { Current = Parse(text); Text = text; }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Altar: the host's gods.yaml could not be read: {e.Message}");
        }
    }
}

internal sealed class AltarCommand : Jotunn.Entities.ConsoleCommand
{
    public override string Name => "lc_altar";
    public override string Help => Loc.T("Алтарь: lc_altar [bless <бог> | reset | reload | check]",
        "Altar: lc_altar [bless <god> | reset | reload | check]");

    internal static void Register() => CommandManager.Instance.AddConsoleCommand(new AltarCommand());

    public override void Run(string[] args)
    {
        AltarServer server = AltarServer.Instance;
        // The subcommand is lower-cased; with no arguments it is empty and falls through to the
        // status branch.
        string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        if (sub == "check")
        {
            // The whole file against the game on this side: one misspelt prefab silently never counts.
            GodsFile file = AltarCatalog.Current;
            // Collects every prefab the file names: global trophies plus each god's offerings,
            // favoured trophies and icon. Empty names are dropped and duplicates removed before
            // each is looked up in ObjectDB.
            List<string> unknown = file.Trophies.Keys.Concat(file.Gods.SelectMany(
                g => g.Offerings.Keys.Concat(g.Favored).Append(g.Icon)))
                .Where(p => !string.IsNullOrEmpty(p))
                .Distinct().Where(p => ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(p) == null).ToList();
            Print(unknown.Count == 0
                ? Loc.T("Все предметы gods.yaml есть в игре", "Every item in gods.yaml exists in the game")
                : Loc.T("Нет в игре (не принимаются): " + string.Join(", ", unknown),
                    "Not in the game (never accepted): " + string.Join(", ", unknown)));
            return;
        }
        // check runs on any machine. Any other named subcommand needs the host's server, while an
        // empty one reaches the status branch, which handles a null server itself.
        if (sub != "" && server == null)
        {
            Print(Loc.T("Команда работает только у хоста", "This command only works for the host"));
            return;
        }
        if (sub == "reload")
        {
            // Order matters: the file is reread first, then the server is reset and told of the
            // new file. The text Reset returns is discarded here.
            AltarCatalog.Load();
            server.Reset();
            server.FileReloaded();
            Print(Loc.T($"Загружено богов: {AltarCatalog.Current.Gods.Count}",
                $"Gods loaded: {AltarCatalog.Current.Gods.Count}"));
            return;
        }
        // bless without a god name prints the help text, and the god name is lower-cased before
        // ForceBless. Any unknown subcommand shows the status.
        Print(sub switch
        {
            "bless" => args.Length > 1 ? server.ForceBless(args[1].ToLowerInvariant()) : Help,
            "reset" => server.Reset(),
            _ => server != null
                ? server.Status()
                : Loc.T("Состояние алтаря знает только хост", "Only the host knows the altar state")
        });
    }

    private static void Print(string text)
    {
        // The console may not exist, for example on a dedicated server, so the text is always
        // logged as well.
        Console.instance?.Print(text);
        Plugin.Log.LogInfo(text);
    }
}
