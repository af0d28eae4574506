// Stand-in for the Unity engine: audio clips (decoded OGG/MP3 samples), audio sources on the game clock, and file requests.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        // Interleaved samples from offsetSamples on; a longer buffer wraps to the start, as in Unity.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0 || data == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % this.data.Length];
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0 || data == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }

        // Decodes OGG Vorbis (NVorbis) or MP3 (NLayer); throws on data it cannot read.
        internal static AudioClip Decode(string path, AudioType type)
        {
            var buffer = new float[8192]; var all = new List<float>(); int ch, rate, n;
            if (type == AudioType.MPEG || (type == AudioType.UNKNOWN && path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)))
            {
                using var mp3 = new NLayer.MpegFile(path); ch = mp3.Channels; rate = mp3.SampleRate;
                while ((n = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0) all.AddRange(new ArraySegment<float>(buffer, 0, n));
            }
            else
            {
                using var ogg = new NVorbis.VorbisReader(path); ch = ogg.Channels; rate = ogg.SampleRate;
                while ((n = ogg.ReadSamples(buffer, 0, buffer.Length)) > 0) all.AddRange(new ArraySegment<float>(buffer, 0, n));
            }
            if (ch <= 0 || rate <= 0 || all.Count == 0) throw new InvalidDataException("no audio samples");
            return new AudioClip { name = Path.GetFileNameWithoutExtension(path), channels = ch, frequency = rate, samples = all.Count / ch, data = all.ToArray() };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        internal static readonly List<AudioSource> all = new List<AudioSource>();
        AudioClip c; float t; bool playing, paused; List<float> shots = new List<float>();
        public AudioClip clip { get => c; set { if (value != c) t = 0; c = value; } }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool playOnAwake { get; set; } = true;
        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get => t; set => t = c != null ? Mathf.Clamp(value, 0, c.length) : 0; }
        public bool isPlaying => playing && !paused || shots.Count > 0;

        public void Play() { if (c == null) return; playing = true; paused = false; }
        public void Stop() { playing = paused = false; t = 0; shots.Clear(); }
        public void Pause() => paused = true;
        public void UnPause() => paused = false;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            // Nothing is mixed or heard and volumeScale is ignored. The shot only counts down its
            // clip length, so isPlaying stays true until that runs out.
            shots.Add(clip.length);
        }

        internal override void OnComponentAdded() { all.Add(this); if (playOnAwake && c != null) playing = true; }
        internal override void OnCloned(Func<Object, Object> remap) { shots = new List<float>(); paused = false; t = 0; playing = playOnAwake && c != null; }

        // Each frame sources advance by deltaTime * pitch and stop at the clip end unless looping.
        internal static void Tick()
        {
            all.RemoveAll(a => a == null);
            float dt = Time.deltaTime;
            foreach (var a in all)
            {
                if (!a.playing && a.shots.Count == 0) continue;
                if (!a.isActiveAndEnabled) { a.Stop(); continue; }
                // A negative pitch still moves time forward here, while Unity plays the clip
                // backwards.
                float step = dt * Mathf.Abs(a.pitch);
                for (int i = a.shots.Count - 1; i >= 0; i--) if ((a.shots[i] -= step) <= 0) a.shots.RemoveAt(i);
                if (!a.playing || a.paused) continue;
                if (a.c == null) { a.playing = false; continue; }
                float len = a.c.length; a.t += step;
                if (a.t >= len) { if (a.loop && len > 0) a.t %= len; else { a.playing = false; a.t = 0; } }
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public bool isDone { get; internal set; }
        public virtual byte[] data { get; internal set; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public DownloadHandlerAudioClip(string url, AudioType audioType) { this.url = url; type = audioType; }
        internal string url; internal AudioType type;
        public AudioClip audioClip { get; internal set; }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => result != Result.InProgress;
        public bool isNetworkError => result == Result.ConnectionError || result == Result.DataProcessingError;
        public bool isHttpError => result == Result.ProtocolError;

        // Local files only: the request completes at once.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = url;
            // An http or https URL gives a null path and ends as ConnectionError, while Unity
            // would fetch it over the network.
            try { var u = new Uri(url, UriKind.RelativeOrAbsolute); if (u.IsAbsoluteUri) path = u.IsFile ? u.LocalPath : null; } catch (UriFormatException) { }
            if (path == null || !File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            else
            {
                responseCode = 200;
                try
                {
                    if (downloadHandler is DownloadHandlerAudioClip a) a.audioClip = AudioClip.Decode(path, a.type);
                    else if (downloadHandler != null) downloadHandler.data = File.ReadAllBytes(path);
                    result = Result.Success;
                }
                catch (Exception e) { result = Result.DataProcessingError; error = "Failed to decode audio: " + e.Message; }
            }
            if (downloadHandler != null) downloadHandler.isDone = true;
            return new UnityWebRequestAsyncOperation { webRequest = this, isDone = true };
        }
        public void Abort() { }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
