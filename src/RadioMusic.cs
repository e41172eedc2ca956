/*
 * Loads the radio's tracks from a Music folder beside the plugin DLL. Files are sorted
 * case-insensitively by path and loaded one at a time through UnityWebRequest. Each clip that
 * loads is stored under its file name and appended in load order. FirstTrack and NextTrack step
 * through that list cyclically, and GetTrack looks clips up by name. The list grows while the
 * coroutine runs, so an early caller may see fewer tracks, or an empty FirstTrack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace IxviZo;

internal static class RadioMusic
{
    private static readonly List<string> Tracks = new();
    private static readonly Dictionary<string, AudioClip> Clips = new(StringComparer.Ordinal);

    internal static string FirstTrack => Tracks.Count > 0 ? Tracks[0] : string.Empty;

    internal static string NextTrack(string track)
    {
        // An unknown track gives IndexOf = -1, so index 0, which is the first track. With three
        // tracks, the last one gives index 3, which wraps back to the first. With no tracks, the
        // result is the empty string.
        var index = Tracks.IndexOf(track) + 1;
        return index < Tracks.Count ? Tracks[index] : FirstTrack;
    }

    internal static AudioClip GetTrack(string track) =>
        Clips.TryGetValue(track, out var clip) ? clip : null;

    private static AudioType GetAudioType(string path)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".ogg":
                return AudioType.OGGVORBIS;
            case ".mp3":
                return AudioType.MPEG;
            case ".wav":
                return AudioType.WAV;
            default:
                // Any extension other than these three is skipped by Load.
                return AudioType.UNKNOWN;
        }
    }

    internal static IEnumerator Load()
    {
        var pluginFolder = Path.GetDirectoryName(Plugin.Instance.Info.Location);
        var musicFolder = Path.Combine(pluginFolder, "Music");
        // A missing folder simply leaves the track list empty, with no warning.
        if (!Directory.Exists(musicFolder)) yield break;

        string[] files;
        try
        {
            // GetFiles reads only the top level, so the names are unique within the folder and
            // Clips.Add never meets a duplicate during a single Load.
            files = Directory.GetFiles(musicFolder).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch (IOException)
        {
            files = Array.Empty<string>();
            Plugin.Instance.LogWarning($"Could not read radio music from {musicFolder}");
        }
        catch (UnauthorizedAccessException)
        {
            files = Array.Empty<string>();
            Plugin.Instance.LogWarning($"Cannot access radio music in {musicFolder}");
        }

        foreach (var path in files)
        {
            var type = GetAudioType(path);
            if (type == AudioType.UNKNOWN) continue;

            // Yielding the nested enumerator makes Unity wait for each clip before starting the
            // next one, which keeps the tracks in sorted order.
            yield return LoadClip(new Uri(path), type, Path.GetFileName(path));
        }
    }

    private static IEnumerator LoadClip(Uri uri, AudioType type, string label)
    {
        // A Uri built from the absolute path is a file URI. The using statement disposes the
        // request when the coroutine finishes.
        using var request = UnityWebRequestMultimedia.GetAudioClip(uri.AbsoluteUri, type);
        request.timeout = 15;
        request.redirectLimit = 0;
        ((DownloadHandlerAudioClip)request.downloadHandler).compressed = true;
        yield return request.SendWebRequest();
        var clip = request.result == UnityWebRequest.Result.Success
            ? DownloadHandlerAudioClip.GetContent(request)
            : null;
        // Clips with zero samples are rejected as well as failed requests, so every stored track
        // has audio.
        if (clip && clip.samples > 0)
        {
            Tracks.Add(label);
            Clips.Add(label, clip);
            Plugin.Instance.LogDebug($"Loaded radio track: {label}");
        }
        else Plugin.Instance.LogWarning($"Could not load radio track: {label}");
    }
}
