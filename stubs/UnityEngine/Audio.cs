// Stand-in for Unity's audio and its file:// audio request: an AudioSource that keeps its play
// position, clips with sample counts, and UnityWebRequestMultimedia.GetAudioClip decoding the file
// with NVorbis (ogg), NLayer (mp3) or NAudio (wav). Nothing is heard.
using System;
using System.IO;
using NAudio.Wave;
using NLayer;
using NVorbis;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1, minDistance = 1, maxDistance = 500, spatialBlend, dopplerLevel = 1, time;
        public bool playOnAwake = true, loop;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = clip;

        public void Stop()
        {
            isPlaying = false;
            time = 0;
        }

        void Update()
        {
            if (!isPlaying) return;
            time += Time.deltaTime;
            if (time < clip.length) return;
            if (loop) time %= clip.length;
            else Stop();
        }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public abstract class DownloadHandler
    {
        internal abstract void Receive(string path);
    }

    public sealed class DownloadHandlerAudioClip(string uri, AudioType audioType) : DownloadHandler
    {
        public bool compressed;
        AudioClip audioClip;

        public static AudioClip GetContent(UnityWebRequest request) =>
            (request.downloadHandler as DownloadHandlerAudioClip)?.audioClip;

        /// <summary>Decodes every sample, so a file that does not decode throws.</summary>
        internal override void Receive(string path)
        {
            using var file = File.OpenRead(path);
            var name = Path.GetFileNameWithoutExtension(path);
            switch (audioType)
            {
                case AudioType.OGGVORBIS:
                    using (var vorbis = new VorbisReader(file, false))
                        audioClip = Decode(name, vorbis.ReadSamples, vorbis.Channels, vorbis.SampleRate);
                    break;
                case AudioType.MPEG:
                    var mpeg = new MpegFile(file);
                    audioClip = Decode(name, mpeg.ReadSamples, mpeg.Channels, mpeg.SampleRate);
                    break;
                case AudioType.WAV:
                    using (var wave = new WaveFileReader(file))
                    {
                        var samples = wave.ToSampleProvider();
                        audioClip = Decode(name, samples.Read, samples.WaveFormat.Channels, samples.WaveFormat.SampleRate);
                    }
                    break;
                default:
                    throw new NotSupportedException($"{audioType} from {uri}");
            }
        }

        static AudioClip Decode(string name, Func<Span<float>, int> read, int channels, int frequency)
        {
            var buffer = new float[4096];
            long total = 0;
            for (int count; (count = read(buffer)) > 0;) total += count;
            return AudioClip.Create(name, (int)(total / channels), channels, frequency, false);
        }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url;
        public int timeout, redirectLimit = 32;
        public DownloadHandler downloadHandler;
        public Result result;

        /// <summary>Reads the file that the file:// URI names at once; the operation is done when it returns.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                downloadHandler.Receive(new Uri(url).LocalPath);
                result = Result.Success;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                result = Result.ConnectionError;
            }
            catch (Exception)
            {
                result = Result.DataProcessingError;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() => downloadHandler = null;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new() { url = uri, downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
