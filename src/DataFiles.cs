using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;

namespace ValdeTra
{
    /// <summary>YAML data files of the mod, shipped embedded in the DLL, readable in BepInEx/config/ValdeTra/.</summary>
    internal static class DataFiles
    {
        /// <summary>
        /// Every data file lives under BepInEx/config/ValdeTra; a fileName such as "lang/uk.yaml"
        /// adds a subfolder.
        /// </summary>
        internal static string PathOf(string fileName) =>
            Path.Combine(Paths.ConfigPath, "ValdeTra", fileName);

        /// <summary>
        /// Writes the built-in version of a file into the config folder. When the built-in version is newer
        /// than the one on disk, the old file is kept as .bak and replaced; the same or a newer version on disk is left alone.
        /// </summary>
        /// <returns>true — an existing file was replaced by a newer built-in version</returns>
        internal static bool Ensure(string fileName, string resourceName)
        {
            try
            {
                string builtIn;
                using (var stream = typeof(DataFiles).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) { Plugin.Log.LogError(fileName + ": built-in resource " + resourceName + " not found in the DLL"); return false; }
                    using (var reader = new StreamReader(stream)) builtIn = reader.ReadToEnd();
                }

                var path = PathOf(fileName);
                // Also creates the subfolder of names like "lang/uk.yaml".
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                var changed = false;
                // when the built-in version is newer than the one on disk — keep the old file as .bak and write the new one.
                // No file yet — the built-in one is written as is. Same or newer version on disk — it is not touched.
                if (File.Exists(path))
                {
                    var current = VersionOf(File.ReadAllText(path));
                    var built = VersionOf(builtIn);
                    // A file on disk with the same or a higher version is kept as it is, so edits
                    // made there survive until the built-in version goes up.
                    if (current >= built) return false;
                    // The backup name carries the old version, for example "x.yaml.v3.bak". An
                    // existing backup of that version is overwritten.
                    File.Copy(path, path + $".v{current}.bak", true);
                    changed = true;
                    Plugin.Log.LogInfo($"{fileName} updated from version {current} to {built}; the old file was kept as .bak");
                }
                // Reached both when no file existed, where changed stays false, and on an upgrade.
                File.WriteAllText(path, builtIn);
                return changed;
            }
            catch (Exception e)
            {
                // Any read, write or parse failure lands here and is reported as "not replaced".
                Plugin.Log.LogError(fileName + " not written: " + e.Message);
                return false;
            }
        }

        private static int VersionOf(string yaml)
        {
            // Only a "version:" key at the very start of a line counts, so indented keys are
            // ignored. With no such line the version is 0, and a versioned built-in file then
            // replaces the one on disk.
            var m = Regex.Match(yaml, @"^version:\s*(\d+)", RegexOptions.Multiline);
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }
    }
}
