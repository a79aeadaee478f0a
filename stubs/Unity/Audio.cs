// Stand-in for the Unity engine's audio and web-request types (AudioClip, AudioSource, AudioType,
// UnityEngine.Networking.UnityWebRequest, UnityWebRequestMultimedia, DownloadHandlerAudioClip). Clips hold
// real samples; GetAudioClip reads a file:// URI and decodes .wav through NAudio, .ogg through NVorbis and
// .mp3 through NLayer. Nothing is played aloud.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool GetData(float[] dst, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start > data.Length) return false;
            Array.Copy(data, start, dst, 0, Math.Min(dst.Length, data.Length - start));
            return true;
        }
        public bool SetData(float[] src, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start > data.Length) return false;
            Array.Copy(src, 0, data, start, Math.Min(src.Length, data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Only records a flag: isPlaying stays true until Stop is called, whereas in Unity it
        /// turns false by itself once a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal readonly AudioType type;
        internal AudioClip clip;
        public bool streamAudio;
        public DownloadHandlerAudioClip(string uri, AudioType type) { this.type = type; }
        public AudioClip audioClip => clip;
        public static AudioClip GetContent(UnityWebRequest r) => (r.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public UnityWebRequest(string url) { this.url = url; }

        /// <summary>
        /// The request finishes within this call and the returned operation is already done, unlike
        /// Unity, where the request runs in the background and isDone turns true on a later frame.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            // Only file: URLs are read; any other scheme ends as ConnectionError here, while Unity
            // would fetch it over the network.
            string path = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? "/" + url.Substring(5).TrimStart('/') : null;
            if (path == null || !File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            else if (downloadHandler is DownloadHandlerAudioClip h)
            {
                try { h.clip = Decode(path, h.type); result = Result.Success; }
                catch (Exception e) { result = Result.DataProcessingError; error = "Error: Cannot create FMOD::Sound instance for clip \"" + url + "\" (" + e.Message + ")"; }
            }
            op.isDone = true;
            return op;
        }

        private static AudioClip Decode(string path, AudioType type)
        {
            var samples = new List<float>();
            int channels, rate;
            var buf = new float[4096];
            int n;
            if (type == AudioType.WAV)
            {
                using (var r = new NAudio.Wave.WaveFileReader(path)) { var p = NAudio.Wave.WaveExtensionMethods.ToSampleProvider(r); channels = r.WaveFormat.Channels; rate = r.WaveFormat.SampleRate; while ((n = p.Read(buf, 0, buf.Length)) > 0) for (int i = 0; i < n; i++) samples.Add(buf[i]); }
            }
            else if (type == AudioType.OGGVORBIS)
            {
                using (var r = new NVorbis.VorbisReader(path)) { channels = r.Channels; rate = r.SampleRate; while ((n = r.ReadSamples(buf, 0, buf.Length)) > 0) for (int i = 0; i < n; i++) samples.Add(buf[i]); }
            }
            else if (type == AudioType.MPEG)
            {
                using (var r = new NLayer.MpegFile(path)) { channels = r.Channels; rate = r.SampleRate; while ((n = r.ReadSamples(buf, 0, buf.Length)) > 0) for (int i = 0; i < n; i++) samples.Add(buf[i]); }
            }
            else throw new NotSupportedException(type.ToString());
            if (samples.Count == 0) throw new InvalidDataException("no samples");
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Count / channels, channels, rate, false);
            clip.SetData(samples.ToArray(), 0);
            return clip;
        }

        /// <summary>
        /// Does nothing, unlike Unity, which frees the request's native resources here.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType type) =>
            new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, type) };
    }
}
