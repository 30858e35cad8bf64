/*
 * Registers a console command that lets the host drive the invasion server. With no argument it
 * prints the current state; start takes an optional numeric tier, stop ends the invasion, and
 * reload rereads the catalog. Every reply goes to the in-game console when it exists and always to
 * the log.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValdeTra.Invasions;

/// The host's control of an invasion: force, stop or reload one, or ask for its state.
internal sealed class InvasionCommand : ConsoleCommand
{
    public override string Name => "lc_invasion";

    public override string Help => Loc.T(
        "Вторжения: lc_invasion [start [ступень] | stop | reload]",
        "Invasions: lc_invasion [start [tier] | stop | reload]");

    internal static void Register()
    {
        CommandManager.Instance.AddConsoleCommand(new InvasionCommand());
    }

    public override void Run(string[] args)
    {
        var server = InvasionServer.Instance;
        var sub = args.Length == 0 ? "" : args[0].ToLowerInvariant();

        // Any named subcommand, even an unknown one, stops here on a client. With no argument the
        // default branch still runs there to say that only the host knows the state.
        if (sub != "" && server == null)
        {
            Print(Loc.T("Команда работает только у хоста", "This command only works for the host"));

            return;
        }

        switch (sub)
        {
            case "start":
                // A tier that is missing or not a number is passed on as null rather than
                // rejected.
                Print(server!.Begin(args.Length > 1 && int.TryParse(args[1], out var tier) ? tier : null));
                break;
            case "stop":
                Print(server!.Stop());
                break;
            case "reload":
                // The printed count is what survived the unit filter, and it is zero after a read
                // error.
                InvasionCatalog.Load();
                Print(Loc.T($"Загружено отрядов: {InvasionCatalog.All.Count}",
                    $"Warbands loaded: {InvasionCatalog.All.Count}"));
                break;
            // Unknown subcommands land here too and just print the status.
            default:
                Print(server == null
                    ? Loc.T("Состояние вторжения знает только хост", "Only the host knows the invasion state")
                    : server.Status());
                break;
        }
    }

    private static void Print(string text)
    {
        // The console may not exist yet, so the log line is the reply that is always kept.
        Console.instance?.Print(text);
        Plugin.Log.LogInfo(text);
    }
}
