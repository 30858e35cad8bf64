/*
 * Console command lc_invasion, which starts, stops or reloads invasions, or prints their state.
 * Run lowercases the first argument and switches on it. A named action is refused when
 * InvasionServer.Instance is null. Every result goes both to the in-game console and to the plugin
 * log.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValdeTra.Invasions
{
	internal sealed class InvasionCommand : ConsoleCommand
	{
		public override string Name => "lc_invasion";

		public override string Help => Loc.T(
			"Вторжения: lc_invasion [start [ступень] | stop | reload]",
			"Invasions: lc_invasion [start [tier] | stop | reload]");

		internal static void Register() => CommandManager.Instance.AddConsoleCommand(new InvasionCommand());

		public override void Run(string[] args)
		{
			InvasionServer server = InvasionServer.Instance;
			string action = args.Length > 0 ? args[0].ToLowerInvariant() : "";

			// An empty action skips this check and falls to the default branch, which handles a
			// null server itself; an unknown word with a server present also falls to default and
			// prints the status.
			if (action != "" && server == null)
			{
				Print(Loc.T("Команда работает только у хоста", "This command only works for the host"));
				return;
			}

			string result;
			switch (action)
			{
				case "start":
					// The second argument is an optional tier: "start 3" passes 3, while "start"
					// or "start x" passes null and leaves the choice to Begin.
					int? tier = args.Length > 1 && int.TryParse(args[1], out int t) ? (int?)t : null;
					result = server.Begin(tier);
					break;
				case "stop":
					result = server.Stop();
					break;
				case "reload":
					// Reload re-reads the YAML only on this machine; it does not change an
					// invasion that is already running.
					InvasionCatalog.Load();
					result = Loc.T($"Загружено отрядов: {InvasionCatalog.All.Count}", $"Warbands loaded: {InvasionCatalog.All.Count}");
					break;
				default:
					result = server == null
						? Loc.T("Состояние вторжения знает только хост", "Only the host knows the invasion state")
						: server.Status();
					break;
			}

			Print(result);
		}

		private static void Print(string text)
		{
			// The console may not exist yet, so the text is also always written to the log.
			global::Console.instance?.Print(text);
			Plugin.Log.LogInfo(text);
		}
	}
}
