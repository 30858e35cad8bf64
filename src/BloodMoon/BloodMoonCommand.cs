/*
 * Provides the lc_bloodmoon console command, registered through Jotunn. On the host, tonight
 * forces a blood moon, stop ends one, and any other argument or none prints the status. On a
 * machine without the blood moon server it only reports that the command is host-only. Every reply
 * goes both to the console, when one exists, and to the log.
 */
using Jotunn.Managers;

namespace ValdeTra.BloodMoon;

internal sealed class BloodMoonCommand : Jotunn.Entities.ConsoleCommand
{
    public override string Name => "lc_bloodmoon";
    public override string Help => Loc.T("Кровавая луна: lc_bloodmoon [tonight | stop]",
        "Blood moon: lc_bloodmoon [tonight | stop]");

    internal static void Register() => CommandManager.Instance.AddConsoleCommand(new BloodMoonCommand());

    public override void Run(string[] args)
    {
        BloodMoonServer server = BloodMoonServer.Instance;
        string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        string text;
        if (server == null)
            text = Loc.T("Команда работает только у хоста", "This command only works for the host");
        else if (sub == "tonight")
            text = server.ForceTonight();
        else if (sub == "stop")
            text = server.Stop();
        else
            text = server.Status();
        Console.instance?.Print(text);
        Plugin.Log.LogInfo(text);
    }
}
