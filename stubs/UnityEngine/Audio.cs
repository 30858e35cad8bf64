// Stand-in for the engine's audio, web requests and asset bundles: silent, and nothing ever loads.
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

        public void PlayOneShot(AudioClip clip)
        {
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
        public static AudioClip GetContent(UnityWebRequest www) => null;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    // Every request completes at once with an error result: no files or network are read.
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        public Result result = Result.InProgress;
        public string error;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.ConnectionError;
            error = "Cannot connect to destination host";
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest();
    }
}
