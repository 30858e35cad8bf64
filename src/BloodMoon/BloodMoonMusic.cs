/*
 * Loads the track once in a coroutine run on a MonoBehaviour and keeps it in the shared static
 * _clip; until loading finishes, Play does nothing. Init creates the music folder and its readme.
 * Load is called when the blood moon component is created, and Play is called to start the track.
 * Play reuses or adds a MusicMan entry under a fixed name and triggers it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ValdeTra.BloodMoon;

// The blood moon's track, one copy per player: bloodmoon.ogg, .wav or .mp3, looked for in the music
// folder and then in the plugin's own folder, and played once through MusicMan under its own entry.
internal static class BloodMoonMusic
{
    private const string MusicName = "LC_BloodMoon";

    /// <summary>
    /// Search order is ogg, then wav, then mp3 in each folder; the music folder is searched before
    /// the plugin folder, so its file wins.
    /// </summary>
    private static readonly (string ext, AudioType type)[] Formats =
    {
        (".ogg", AudioType.OGGVORBIS),
        (".wav", AudioType.WAV),
        (".mp3", AudioType.MPEG)
    };

    private static AudioClip _clip;
    private static bool _loading;

    internal static string Folder => DataFiles.PathOf("music");

    internal static void Init()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            string readme = Path.Combine(Folder, "README.txt");
            // The readme is written only when absent, so an edited copy is kept.
            if (!File.Exists(readme))
            {
                File.WriteAllText(readme,
                    "Skald's Board — blood moon music\n\n" +
                    "Put a track named bloodmoon.ogg (or bloodmoon.wav / bloodmoon.mp3) here. It plays once, at the music\n" +
                    "volume, when a blood moon rises. Each player puts their own copy; restart the game after adding it.\n\n" +
                    "Положите сюда трек bloodmoon.ogg (или bloodmoon.wav / bloodmoon.mp3). Он играет один раз, с громкостью\n" +
                    "музыки, когда восходит кровавая луна. Каждый игрок кладёт свой файл; после этого перезапустите игру.\n");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Blood moon music: folder not created: {e.Message}");
        }
    }

    internal static void Load(MonoBehaviour host)
    {
        // A finished or running load stops a second one from starting.
        if (_clip != null || _loading) return;
        string pluginDir = Path.GetDirectoryName(typeof(BloodMoonMusic).Assembly.Location) ?? "";
        (string path, AudioType type) found = new[] { Folder, pluginDir }
            .SelectMany(dir => Formats.Select(f => (Path.Combine(dir, "bloodmoon" + f.ext), f.type)))
            .FirstOrDefault(f => File.Exists(f.Item1));
        // With no track in either folder the blood moon is simply silent.
        if (found.path == null) return;
        _loading = true;
        host.StartCoroutine(LoadClip(found.path, found.type));
    }

    private static IEnumerator LoadClip(string path, AudioType type)
    {
        using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), type);
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success)
        {
            Plugin.Log.LogWarning($"Blood moon music: {path} not loaded: {request.error}");
            yield break;
        }
        _clip = DownloadHandlerAudioClip.GetContent(request);
        // The clip takes the entry name so it matches the MusicMan entry.
        if (_clip != null) _clip.name = MusicName;
        Plugin.Log.LogInfo($"Blood moon music: {Path.GetFileName(path)} loaded ({_clip?.length:0} s)");
    }

    internal static void Play()
    {
        // Needs a loaded clip, the music option turned on and a music manager.
        if (_clip == null || !PackConfig.BloodMoonMusic.Value || MusicMan.instance == null) return;
        MusicMan man = MusicMan.instance;
        // The entry is added on the first call and reused on later ones.
        MusicMan.NamedMusic music = man.m_music.FirstOrDefault(m => m.m_name == MusicName);
        if (music == null)
        {
            music = new MusicMan.NamedMusic
            {
                m_name = MusicName,
                m_clips = new[] { _clip },
                m_volume = 1f,
                m_fadeInTime = 2f,
                m_alwaysFadeout = true,
                m_loop = false,
                m_resume = false,
                m_enabled = true,
                m_ambientMusic = false
            };
            man.m_music.Add(music);
        }
        // Registered under the stable hash of its name on every call, so the hash table holds the
        // entry whether it was just added or already existed.
        man.m_musicHashes[MusicName.GetStableHashCode()] = music;
        man.TriggerMusic(MusicName);
        Plugin.Log.LogInfo("Blood moon music: playing");
    }
}
