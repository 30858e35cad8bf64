// Stand-in for the engine's audio, web requests and asset bundles: a played sound is printed by name
// (nothing is heard), a file:// request reads an audio file from disk, and nothing else ever loads.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType
    {
        OGGVORBIS = 14,
        WAV = 20,
        MPEG = 13,
    }

    public class AudioClip : Object
    {
        public float length;
    }

    public class AudioSource : Behaviour
    {
        public AudioMixerGroup outputAudioMixerGroup;
        public float spatialBlend;
        public bool playOnAwake = true;

        // What a player would hear, printed as a line: "[Sound] <clip name>".
        public void PlayOneShot(AudioClip clip)
        {
            if (clip != null)
            {
                System.Console.WriteLine("[Sound] " + clip.name);
            }
        }
    }

    // Embedded bundles cannot be read: loading gives null, as for a corrupt bundle.
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromMemory(byte[] binary) => null;

        public string[] GetAllAssetNames() => new string[0];

        public T LoadAsset<T>(string name) where T : Object => null;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandlerAudioClip
    {
        // The clip of a request that read its file: named after the file; a WAV file's header gives its length.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www.result != UnityWebRequest.Result.Success)
            {
                return null;
            }
            byte[] data = www.m_data;
            bool wav = data.Length > 44 && System.Text.Encoding.ASCII.GetString(data, 8, 4) == "WAVE";
            int bytesPerSecond = wav ? BitConverter.ToInt32(data, 28) : 0;
            return new AudioClip
            {
                name = System.IO.Path.GetFileNameWithoutExtension(www.url),
                length = bytesPerSecond > 0 ? (data.Length - 44) / (float)bytesPerSecond : 0f,
            };
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    // Every request completes at once: a file:// one reads its file, any other fails (no network).
    public class UnityWebRequest : IDisposable
    {
        public UnityWebRequest(string url)
        {
            this.url = url ?? "";
        }

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        public string url;
        public Result result = Result.InProgress;
        public string error;
        internal byte[] m_data;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            const string scheme = "file:///";
            string path = url.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) ? url.Substring(scheme.Length) : null;
            if (path != null && !System.IO.File.Exists(path) && System.IO.File.Exists("/" + path))
            {
                path = "/" + path;
            }
            if (path == null || !System.IO.File.Exists(path))
            {
                result = path == null ? Result.ConnectionError : Result.ProtocolError;
                error = path == null ? "Cannot connect to destination host" : "HTTP/1.1 404 Not Found";
                return new UnityWebRequestAsyncOperation();
            }
            m_data = System.IO.File.ReadAllBytes(path);
            result = Result.Success;
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }
}
