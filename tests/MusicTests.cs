/*
 * Checks that the plugin loads WAV tracks from the Music folder beside it, orders them by name and
 * steps through them. Each test boots a fresh world with its own files and runs the engine briefly
 * before querying RadioMusic.
 */
using System.IO;
using IxviZo;
using NAudio.Wave;
using UnityEngine;
using Xunit;

public class MusicTests
{
    /// <summary>A silent mono WAV file of the given length.</summary>
    internal static byte[] Wav(float seconds)
    {
        var stream = new MemoryStream();
        // The writer must be disposed before ToArray so the WAV header is complete; at 8000
        // samples of two bytes per second, one second is 16000 data bytes.
        using (var writer = new WaveFileWriter(stream, new WaveFormat(8000, 16, 1)))
            writer.Write(new byte[(int)(seconds * 8000) * 2]);
        return stream.ToArray();
    }

    [Fact]
    public void TracksLoadFromTheMusicFolderBesideThePlugin()
    {
        World.Start("", ("B.WAV", Wav(2)), ("a.wav", Wav(1)), ("notes.txt", "not music"u8.ToArray()), ("silent.wav", Wav(0)));
        Engine.Run(0.1f);

        // a.wav comes before B.WAV, so ordering ignores case; the text file is skipped without a
        // message, while the zero-length WAV gets a warning.
        Assert.Equal("a.wav", RadioMusic.FirstTrack);
        Assert.Equal("B.WAV", RadioMusic.NextTrack("a.wav"));
        Assert.Equal(1f, RadioMusic.GetTrack("a.wav").length, 3);
        Assert.Equal(2f, RadioMusic.GetTrack("B.WAV").length, 3);
        Assert.Null(RadioMusic.GetTrack("notes.txt"));
        Assert.DoesNotContain("notes.txt", World.Output.ToString());
        Assert.Contains("[Warning:MA Portable Radio] Could not load radio track: silent.wav", World.Output.ToString());
    }

    [Fact]
    public void NextTrackWrapsAndTakesAnUnknownNameToTheFirst()
    {
        World.Start("", ("one.wav", Wav(0.1f)), ("two.wav", Wav(0.1f)));
        Engine.Run(0.1f);

        // The step after the last track wraps to the first, and a name not in the list also gives
        // the first.
        Assert.Equal("one.wav", RadioMusic.NextTrack("two.wav"));
        Assert.Equal("one.wav", RadioMusic.NextTrack("gone.wav"));
    }
}
