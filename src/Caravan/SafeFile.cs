using System;
using System.IO;

namespace ValdeTra.Caravan;

/// <summary>
/// Writes that survive dying in the middle of a save (a .tmp is left behind, never a
/// half-written file under the real name), and reads that don't take the whole plugin with
/// them: an unreadable save is kept aside as <c>.bad-&lt;timestamp&gt;</c> and the caller
/// starts fresh.
/// </summary>
internal static class SafeFile
{
    internal static void WriteAtomic(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // The full data is on disk under .tmp before the real file is touched.
        File.WriteAllBytes(tmp, data);
        if (!File.Exists(path))
        {
            // With no old file there is nothing to swap; Move fails if the target appeared in
            // between.
            File.Move(tmp, path);
            return;
        }
        try
        {
            // Null keeps no backup of the replaced file.
            File.Replace(tmp, path, null);
        }
        catch (IOException)
        {
            // not every filesystem takes the swap: the old file goes, the .tmp is ours —
            // and if we die between the two lines, the .tmp is still whole
            File.Delete(path);
            File.Move(tmp, path);
        }
    }

    internal static void Quarantine(string path, string tag, string reason)
    {
        try
        {
            if (!File.Exists(path)) return;
            // Seconds in the name keep repeated failures apart; a second failure within the same
            // second overwrites the copy.
            var copy = $"{path}.bad-{DateTime.Now:yyyyMMdd-HHmmss}";
            // Copied, not moved, so the bad file stays where it is until the next save overwrites
            // it.
            File.Copy(path, copy, true);
            Plugin.Log.LogError($"{tag}: could not read {path} ({reason}); kept a copy as {copy}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"{tag}: could not read {path} ({reason}), nor back it up: {e.Message}");
        }
    }
}
