// Stand-in for Unity's audio: an AudioSource that keeps its play position and clips with sample
// counts. Nothing is heard.
namespace UnityEngine;

public sealed class AudioMixerGroup : Object { }
public enum AudioType { UNKNOWN, MPEG, OGGVORBIS, WAV }
public enum AudioRolloffMode { Logarithmic, Linear }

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
    /// <summary>
    /// playOnAwake is stored but never read by this class. Unity plays the clip of an enabled
    /// source on awake when it is set.
    /// </summary>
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
