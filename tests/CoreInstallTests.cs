using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ValdeTra.Host;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>
    /// What the plug-in does with files found at its start (an older settings file, older or edited
    /// language files, sound files): each case starts a host of its own on a prepared folder, as a
    /// player starts the game after an update.
    /// </summary>
    public sealed class CoreInstallTests
    {
        private const string Probe =
            "setting InvasionChance\nsetting InvasionDistance\nsetting IgnoreTamed\nsetting DrunkDecayMinutes\nsetting CaravanOffers\n" +
            "cost LC_StorageTable\ngoto -5100 0\nlc_bloodmoon tonight\nsetting Language German\nlc_pieces cleanup\n";

        private static readonly Lazy<(string log, string folder)> OldInstall = new(() => Start(0, folder =>
        {
            string lang = Path.Combine(folder, "ValdeTra", "lang");
            Directory.CreateDirectory(lang);
            File.WriteAllText(Path.Combine(lang, "fr.yaml"), "version: 0\nlanguage: French\nstrings:\n  \"No errors.\": \"Vieux\"\n");
            File.WriteAllText(Path.Combine(lang, "de.yaml"), "version: 1\nlanguage: German\nstrings:\n  \"Hanging pieces removed: {0}\": \"Weg: {0}\"\n");
            File.WriteAllText(Path.Combine(lang, "uk.yaml"), "version: 7\nlanguage: Ukrainian\nstrings: {}\n");
            string sounds = Path.Combine(folder, "ValdeTra", "sounds");
            Directory.CreateDirectory(sounds);
            foreach (string cue in new[] { "howl", "toast", "feast", "celebration", "title" })
                File.WriteAllBytes(Path.Combine(sounds, cue + ".wav"), Wav());
        }));

        [Theory]
        [InlineData(0, "InvasionChance = 0.15", "InvasionDistance = 700", "IgnoreTamed = False", "DrunkDecayMinutes = 2", "CaravanOffers = 20", "4 old default values moved")]
        [InlineData(2, "InvasionChance = 0.3", "InvasionDistance = 700", "IgnoreTamed = True", "DrunkDecayMinutes = 2", "CaravanOffers = 16", "1 old default values moved")]
        public void ValuesStillAtAnOldDefaultMoveToTheNewOneStepByStep(int version, params string[] expected)
        {
            var (log, folder) = version == 0 ? OldInstall.Value : Start(version, _ => { });
            foreach (string line in expected) Assert.Contains(line, log);
            // The recipe in the file is applied to the piece when the world starts.
            Assert.Contains("LC_StorageTable: Stone x7", log);
            string config = File.ReadAllText(Path.Combine(folder, Plugin.Guid + ".cfg"));
            Assert.Contains("ConfigVersion = 3", config);
        }

        [Fact]
        public void LanguageFilesAreReplacedOnlyWhenOlderAndTheOldOneIsKept()
        {
            var (log, folder) = OldInstall.Value;
            string lang = Path.Combine(folder, "ValdeTra", "lang");
            Assert.Contains("lang/fr.yaml updated from version 0 to 1", log);
            Assert.Contains("\"Vieux\"", File.ReadAllText(Path.Combine(lang, "fr.yaml.v0.bak")));
            Assert.Contains("Aucune erreur.", File.ReadAllText(Path.Combine(lang, "fr.yaml")));
            Assert.Contains("version: 7", File.ReadAllText(Path.Combine(lang, "uk.yaml")));
            // The edited German file, of the same version, is kept and used.
            Assert.Contains("Weg: 0", log);
            Assert.False(File.Exists(Path.Combine(lang, "de.yaml.v1.bak")));
        }

        [Fact]
        public void SoundCuesPlayTheirFilesFromTheSoundsFolder()
        {
            string log = OldInstall.Value.log;
            foreach (string cue in new[] { "toast", "feast", "celebration", "title" })
                Assert.Contains($"Sound \"{cue}\": {cue}.wav loaded (0.5 s)", log);
            Assert.Contains("[Sound] LC_howl", log);
        }

        /// <summary>
        /// A host of its own on a folder holding a settings file of that config version, with values
        /// at the old defaults, one value changed by the player and an edited recipe; what it printed.
        /// </summary>
        private static (string log, string folder) Start(int version, Action<string> prepare)
        {
            string folder = Path.Combine(Path.GetTempPath(), "valdetra-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, Plugin.Guid + ".cfg"),
                $"[1. Общее]\nConfigVersion = {version}\n[2. Склад]\nStorageTableRecipe = Stone:7\n" +
                "[5. Защита от абуза]\nIgnoreTamed = true\n[7. Вторжения]\nInvasionChance = 0.3\nInvasionDistance = 700\n" +
                "[8. Караван]\nCaravanOffers = 16\n[12. Таверна]\nDrunkDecayMinutes = 4\n");
            prepare(folder);
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(typeof(GameHost).Assembly.Location);
            start.ArgumentList.Add(folder);
            using Process host = Process.Start(start);
            host.StandardInput.Write(Probe + "quit\n");
            host.StandardInput.Close();
            string log = host.StandardOutput.ReadToEnd();
            Assert.True(host.WaitForExit(60000), "the host did not stop");
            return (log, folder);
        }

        /// <summary>Half a second of silence: 8000 samples a second, 16 bits, one channel.</summary>
        private static byte[] Wav()
        {
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write("RIFF".ToCharArray()); w.Write(36 + 8000); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(8000); w.Write(new byte[8000]);
            return data.ToArray();
        }
    }
}
