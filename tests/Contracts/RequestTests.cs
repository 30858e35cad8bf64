/*
 * Drives building requests and the saving of the board. Request fills the storage table's request
 * form in the shared host. The first test watches which requests reach the contract board, wait in
 * a queue and leave it. The second test starts the host as a separate program twice on a fresh
 * folder, so the board written in the first run is read back in the second.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ValdeTra.Tests
{
    [Collection("host")]
    public sealed class RequestTests
    {
        private readonly HostFixture _host;

        public RequestTests(HostFixture host) => _host = host;

        /// <summary>
        /// Opens the table's requests and types the title, item and amount into fields 1, 2 and 3.
        /// It clicks the item in the list shown after the one-second wait, then creates the
        /// request.
        /// </summary>
        private void Request(string title, string item, int amount) =>
            Play.Do(_host, "look LC_StorageTable", "use", "click Requests", "click New request", $"type 1 {title}", $"type 2 {item}", "wait 1",
                $"click {item}", $"type 3 {amount}", "click Create request", "wait 2");

        [Fact]
        public void ARequestOfALevelThreeTableGoesOnTheBoardQueuedBeyondTheMaximumAndLeavesWhenClosed()
        {
            Play.Fresh(_host, Play.Yaml(Play.T("req_stone", "deliver", "Stone", 50, 1, "personal")), -1300, -700);
            // Only one request may be on the board. A storage table, scales and a wooden chest
            // stand near the new spot.
            Play.Do(_host, "setting RequestContractsMax 1", "goto -1300 -680", "place LC_StorageTable 2", "place LC_StorageScales 4", "place piece_chest_wood 5");
            Request("Bridge", "Stone", 5);
            // With only the table and scales beside it, the Bridge request does not reach the
            // board.
            Assert.DoesNotContain("Request \"Bridge\"", Play.Do(_host, "close", "look LC_ContractBoard", "use", "wait 2", "window"));

            // Once a vault is placed, new requests do appear; Bridge stays off the board.
            _host.Run("place LC_StorageVault 3");
            Request("Wall", "Stone", 4);
            Request("Gate", "Stone", 6);
            string window = Play.Do(_host, "look LC_ContractBoard", "use", "wait 2", "window");
            Assert.Contains("Request \"Wall\": Stone ×4", window);
            // The board holds one request, so Gate waits behind Wall.
            Assert.DoesNotContain("Request \"Gate\"", window);

            Play.Do(_host, "look LC_StorageTable", "use", "click Requests", "press Wall / Close request", "wait 2");
            window = Play.Do(_host, "look LC_ContractBoard", "use", "wait 2", "window");
            Assert.DoesNotContain("Request \"Wall\"", window);
            // Closing Wall lets the queued Gate take its place.
            Assert.Contains("Request \"Gate\": Stone ×6", window);

            // Handed in into the base chests: the stone goes into the chest and the request is done.
            Play.Do(_host, "give Stone 6", "wait 1", "press Request \"Gate\" / Into base chests", "wait 2");
            Assert.Contains("Request \"Gate\": Stone ×6", Play.Tab(_host, "Rewards"));
            // The chest now holds the six stone that were handed in.
            Assert.Contains("Stone x6", Play.Do(_host, "look piece_chest_wood", "use", "chest", "close"));
            Play.Do(_host, "setting RequestContractsMax 6");
        }

        /// <summary>Runs the host as its own program on a folder, one line at a time, and returns what it printed.</summary>
        private static string RunHost(string folder, params string[] lines)
        {
            string dll = Path.Combine(Path.GetDirectoryName(typeof(HostFixture).Assembly.Location), "ValdeTra.Host.dll");
            var start = new ProcessStartInfo("dotnet", $"\"{dll}\" \"{folder}\"") { RedirectStandardInput = true, RedirectStandardOutput = true };
            using Process host = Process.Start(start);
            // The output is read asynchronously before any input is written, so a full output pipe
            // cannot stall the child while the test writes.
            var output = host.StandardOutput.ReadToEndAsync();
            foreach (string line in lines) host.StandardInput.WriteLine(line);
            // Closing standard input ends the host's command stream. The host then gets two
            // minutes to exit.
            host.StandardInput.Close();
            Assert.True(host.WaitForExit(120000));
            return output.Result;
        }

        [Fact]
        public void TheBoardIsSavedWithTheWorldAndReadAgainAtTheNextStart()
        {
            // A new folder under the temp path, unique per run, holding the catalog the host reads
            // at start.
            string folder = Path.Combine(Path.GetTempPath(), "valdetra-save-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "ValdeTra"));
            File.WriteAllText(Path.Combine(folder, "ValdeTra", "contracts_catalog.yaml"), Play.Yaml(Play.T("save_boar", "kill", "Boar", 2, scope: "personal")));
            // The same lines open the board in both runs, placing a workbench before the board.
            string[] board = { "goto -1200 -900", "place piece_workbench 6", "place LC_ContractBoard", "look LC_ContractBoard", "use", "wait 1", "click Personal", "wait 1" };
            RunHost(folder, board[0], board[1], board[2], board[3], board[4], board[5], board[6], board[7], "click Take", "spawn Boar", "kill Boar", "wait 2");
            // The first run counts one boar kill and writes the board file under boards.
            Assert.True(File.Exists(Path.Combine(folder, "ValdeTra", "boards", "HostWorld_42.bin")));
            string again = RunHost(folder, board[0], board[1], board[2], board[3], board[4], board[5], board[6], board[7], "window");
            // The second run only opens the board, so a progress of 1 of 2 must come from the
            // saved file.
            Assert.Equal("1 / 2", Play.Progress(again, "save_boar 2"));
            Assert.Contains("Contract board: world HostWorld, 0 group contracts, 1 players", again);
            Directory.Delete(folder, true);
        }
    }
}
