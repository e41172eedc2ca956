// Stand-in for Unity's file:// audio request: UnityWebRequestMultimedia.GetAudioClip decodes the file
// with NVorbis (ogg), NLayer (mp3) or NAudio (wav) as the request is sent.
using System;
using System.IO;
using NAudio.Wave;
using NLayer;
using NVorbis;

namespace UnityEngine.Networking;

public sealed class DownloadHandlerAudioClip(AudioType audioType)
{
    public bool compressed;
    AudioClip audioClip;
    public static AudioClip GetContent(UnityWebRequest request) => request.downloadHandler.audioClip;

    /// <summary>Decodes every sample, so a file that does not decode throws.</summary>
    internal void Receive(string path)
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
                throw new NotSupportedException(audioType.ToString());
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
    public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

    public string url;
    public int timeout, redirectLimit = 32;
    public DownloadHandlerAudioClip downloadHandler;
    public Result result;

    /// <summary>Reads the file that the file:// URI names at once, so the operation is done when it returns.</summary>
    public AsyncOperation SendWebRequest()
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
        return new AsyncOperation { isDone = true };
    }

    public void Dispose() => downloadHandler = null;
}

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
        new() { url = uri, downloadHandler = new DownloadHandlerAudioClip(audioType) };
}
