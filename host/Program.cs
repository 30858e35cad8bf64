// The example host's start: `[config-folder] [--mods A,B]`, the config folder (default host-data) and
// the optional mods' stand-ins to load; then one command a line from standard input.
using System;
using System.Collections.Generic;
using ValdeTra.Host;

var rest = new List<string>(args);
string[] mods = new string[0];
int at = rest.IndexOf("--mods");
if (at >= 0 && at + 1 < rest.Count)
{
    mods = rest[at + 1].Split(',', StringSplitOptions.RemoveEmptyEntries);
    rest.RemoveRange(at, 2);
}
GameHost.Start(rest.Count > 0 ? rest[0] : "host-data", "Host", mods);
string line;
while ((line = System.Console.ReadLine()) != null && GameHost.Handle(line)) { }
GameHost.Stop();
