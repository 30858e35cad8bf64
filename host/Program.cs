// The example host's start: argument 1 is the config folder (default host-data), then one command a line.
using ValdeTra.Host;

GameHost.Start(args.Length > 0 ? args[0] : "host-data");
string line;
while ((line = System.Console.ReadLine()) != null && GameHost.Handle(line)) { }
GameHost.Stop();
