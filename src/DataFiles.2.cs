/*
 * Keeps copies of bundled text resources in a folder under the BepInEx config path, and rewrites a
 * copy only when the bundled resource carries a higher version number. PathOf builds the location.
 * Ensure compares the disk file's version line with the embedded resource's and backs up the old
 * file before overwriting. VersionOf reads the number.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;

namespace ValdeTra
{
    internal static class DataFiles
    {
        internal static string PathOf(string fileName)
        {
            return Path.Combine(Paths.ConfigPath, "ValdeTra", fileName);
        }

        /// <summary>
        ///  Writes the bundled resource to the config folder when the file is missing
        ///  or older; an older file is kept as a .bak copy. Returns true when an
        ///  existing file was replaced.
        /// </summary>
        internal static bool Ensure(string fileName, string resourceName)
        {
            string bundled;
            using (var stream = typeof(DataFiles).Assembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                bundled = reader.ReadToEnd();
            }

            var path = PathOf(fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var replaced = false;
            if (File.Exists(path))
            {
                int current = VersionOf(File.ReadAllText(path));
                int shipped = VersionOf(bundled);
                // Equal versions also return here, so a user's edits to a same-version file
                // survive. A file without a version line reads as 0.
                if (current >= shipped)
                    return false;
                // The backup name carries the old version, e.g. uk.yaml.v3.bak, and true
                // overwrites an earlier backup of that same version.
                File.Copy(path, path + string.Format(".v{0}.bak", current), true);
                replaced = true;
                Plugin.Log.LogInfo(string.Format("{0} updated from version {1} to {2}; the old file was kept as .bak", fileName, current, shipped));
            }
            File.WriteAllText(path, bundled);
            return replaced;
        }

        private static int VersionOf(string yaml)
        {
            // Multiline makes ^ match at each line start, so the first line anywhere that begins
            // with "version:" counts, e.g. "version: 7" gives 7.
            var match = Regex.Match(yaml, @"^version:\s*(\d+)", RegexOptions.Multiline);
            if (!match.Success)
                return 0;
            return int.Parse(match.Groups[1].Value);
        }
    }
}
