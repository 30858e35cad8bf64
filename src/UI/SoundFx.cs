using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace ValdeTra.UI
{
    /// <summary>
    /// The pack's own sounds, each read from a file in the pack's
    /// <c>data/sounds/</c> folder or the plugin's folder, as ogg, wav or mp3.
    /// A name with no file falls back to a sound of the game, and one with
    /// neither stays silent.
    /// </summary>
    internal sealed class SoundFx : MonoBehaviour
    {
        /// <summary>The formats read, in the order of their looking.</summary>
        private static readonly (string Ext, AudioType Type)[] Formats =
        {
            (".ogg", AudioType.OGGVORBIS), (".wav", AudioType.WAV), (".mp3", AudioType.MPEG),
        };
        /// <summary>
        /// Only these names are looked for on disk, so a cue outside this list can only ever use a
        /// borrowed game sound.
        /// </summary>
        private static readonly string[] Names = { "alarm", "march", "howl", "legend",
            "triumph", "blessing", "contract", "caravan", "dawn", "toast", "feast", "celebration", "title" };
        /// <summary>
        /// A name with no file of its own that uses another's: the march and the
        /// legend use the alarm's.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> StandIn = new()
        {
            ["march"] = "alarm", ["legend"] = "alarm",
        };

        internal static string Folder => DataFiles.PathOf("sounds");

        internal static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("ValdeTra_SoundFx");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<SoundFx>();
            _instance._source = go.AddComponent<AudioSource>();
            _instance._source.spatialBlend = 0f;
            _instance._source.playOnAwake = false;
            // The folder is made so that users have a place to drop files; failing to make it only
            // leaves the plugin's folder to search.
            try { System.IO.Directory.CreateDirectory(Folder); }
            catch { /* the plugin's folder is still looked in */ }
            var dll = System.IO.Path.GetDirectoryName(typeof(SoundFx).Assembly.Location) ?? "";
            foreach (var name in Names)
            {
                // The folder of data first, then the folder of the plugin.
                var hit = new[] { Folder, dll }.SelectMany(dir => Formats.Select(f => (
                    File: System.IO.Path.Combine(dir, name + f.Ext), f.Type
                ))).FirstOrDefault(f => System.IO.File.Exists(f.File));
                if (hit.File != null)
                    _instance.StartCoroutine(Load(name, hit.File, hit.Type));
            }
        }

        private static IEnumerator Load(string name, string path, AudioType type)
        {
            using var request = UnityWebRequestMultimedia.GetAudioClip(
                "file:///" + path.Replace('\\', '/'), type);
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogWarning($"Sound \"{name}\": {path} not loaded: {request.error}");
                yield break;
            }
            var clip = DownloadHandlerAudioClip.GetContent(request);
            if (clip == null) yield break;
            clip.name = "LC_" + name;
            // Loads are asynchronous; a Play that comes before the file is done falls back to a
            // borrowed clip.
            Own[name] = clip;
            Plugin.Log.LogInfo($"Sound \"{name}\": {System.IO.Path.GetFileName(path)} loaded ({clip.length:0.0} s)");
        }

        /// <summary>
        /// Plays it: the pack's file if it loaded, a game sound otherwise.
        /// Nothing when neither exists: silent, and the interface carries on.
        /// </summary>
        internal static void Play(string sound)
        {
            if (_instance == null || _instance._source == null) return;
            // A name with no file of its own may use another's.
            if (!Own.TryGetValue(sound, out var clip)
                && StandIn.TryGetValue(sound, out var stand))
                Own.TryGetValue(stand, out clip);
            if (clip == null)
            {
                var clips = Borrow(sound);
                clip = clips.Length == 0 ? null : clips[Random.Range(0, clips.Length)];
            }
            if (clip == null) return;
            _instance._source.outputAudioMixerGroup = SfxMixer();
            _instance._source.PlayOneShot(clip);
        }

        /// <summary>
        /// The game clips used in place of the pack's file: the level-up fanfare
        /// for "triumph", the wolf's alert for "howl", and Eikthyr's alert for
        /// the rest. Looked up once per name.
        /// </summary>
        private static AudioClip[] Borrow(string sound)
        {
            // An empty result is cached too, so a name with no game sound is looked up and logged
            // only once.
            if (Borrowed.TryGetValue(sound, out var done)) return done;
            done = new AudioClip[0];
            // Before the scene exists this returns early without caching, so a later call tries
            // again.
            if (ZNetScene.instance == null) return done;
            (string Prefab, System.Func<GameObject, EffectList> Effect)[] from =
                sound == "triumph"
                    ? new[] { ("Player", (System.Func<GameObject, EffectList>)(go => go.GetComponent<Player>()?.m_skillLevelupEffects)) }
                : sound == "howl"
                    ? new[] { ("Wolf", (System.Func<GameObject, EffectList>)(go => go.GetComponent<BaseAI>()?.m_alertedEffects)) }
                : new[] { ("Eikthyr", (System.Func<GameObject, EffectList>)(go => go.GetComponent<BaseAI>()?.m_alertedEffects)) };
            foreach (var source in from)
            {
                var prefab = ZNetScene.instance.GetPrefab(source.Prefab);
                var fx = (prefab != null ? source.Effect(prefab) : null)?.m_effectPrefabs?
                    .Where(e => e?.m_prefab != null)
                    .Select(e => e.m_prefab.GetComponentInChildren<ZSFX>(true))
                    .FirstOrDefault(z => z != null && z.m_audioClips != null && z.m_audioClips.Length > 0);
                if (fx != null)
                {
                    // Null clips are dropped so that the random pick in Play can never come up
                    // with a null entry.
                    done = fx.m_audioClips.Where(c => c != null).ToArray();
                    break;
                }
            }
            Borrowed[sound] = done;
            Plugin.Log.LogInfo($"Sound \"{sound}\": no file, " + (done.Length > 0 ? "a game sound is used" : "silent"));
            return done;
        }

        /// <summary>
        /// The mixer group of the game's level-up sound, looked up once; the GUI
        /// mixer of the game otherwise.
        /// </summary>
        private static AudioMixerGroup _sfxMixer;
        private static bool _mixerLooked;
        private static AudioMixerGroup SfxMixer()
        {
            // The mixer is searched for only once a scene exists; if none is found, the result is
            // a cached null and the GUI mixer is used from then on.
            if (!_mixerLooked && ZNetScene.instance != null)
            {
                _mixerLooked = true;
                _sfxMixer = ZNetScene.instance.GetPrefab("Player")?
                    .GetComponent<Player>()?.m_skillLevelupEffects?.m_effectPrefabs?
                    .Where(e => e?.m_prefab != null)
                    .Select(e => e.m_prefab.GetComponentInChildren<AudioSource>(true))
                    .FirstOrDefault(a => a != null && a.outputAudioMixerGroup != null)?
                    .outputAudioMixerGroup;
            }
            return _sfxMixer != null ? _sfxMixer : AudioMan.instance?.m_guiMixer;
        }

        private static SoundFx _instance;
        private AudioSource _source;
        /// <summary>The pack's own clips, by name.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, AudioClip> Own = new();
        /// <summary>The borrowed game clips, filled once on the first fallback.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, AudioClip[]> Borrowed = new();
    }
}
