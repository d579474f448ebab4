/*
 * Loads WAV files named in an audio pack's own config file into Unity AudioClips and plays them
 * through two AudioSources on a persistent host object. LoadPack binds each clip-table entry to a
 * path in the pack's config.cfg and resolves that path inside the pack folder. A small RIFF parser
 * then decodes it, accepting only 16-bit PCM or 32-bit float data. TryPlay looks clips up by
 * trimmed, lower-cased name and asks the playback limiter whether another overlapping copy may
 * start. Dispose destroys the host and every loaded clip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CFChallenge.Plugin.Runtime;

internal sealed class CfChallengeAudioLibrary
{
    /// <summary>
    /// Each entry gives the config section, the logical clip name used by TryPlay, and the default
    /// pack-relative path. An empty default resolves to null, so that clip stays unloaded unless
    /// the pack config names a file.
    /// </summary>
    private static readonly (string Category, string Clip, string DefaultPath)[] ClipMappings =
    {
        ("Combo", "Combo_Kill", "combo/Combo_Kill.wav"), ("Combo", "MultiKill_1", ""), ("Combo", "MultiKill_2", "combo/MultiKill_2.wav"),
        ("Combo", "MultiKill_3", "combo/MultiKill_3.wav"), ("Combo", "MultiKill_4", "combo/MultiKill_4.wav"),
        ("Combo", "MultiKill_5", "combo/MultiKill_5.wav"), ("Combo", "MultiKill_6", "combo/MultiKill_6.wav"),
        ("Combo", "MultiKill_7", "combo/MultiKill_7.wav"), ("Combo", "MultiKill_8", "combo/MultiKill_8.wav"),
        ("Character", "Headshot", "character/Headshot.wav"), ("Character", "Knifekill", "character/Knifekill.wav"),
        ("Character", "Grenadekill", "character/Grenadekill.wav"),
        ("Character", "Round_start_1", "character/Round_start_1.wav"), ("Character", "Round_start_2", "character/Round_start_2.wav"),
        ("Character", "Round_start_3", "character/Round_start_3.wav"), ("Character", "Round_start_4", "character/Round_start_4.wav"),
        ("Character", "Round_start_5", "character/Round_start_5.wav"),
        ("Character", "Round_End_Win", "character/Round_End_Win.wav"), ("Character", "Round_End_Lose", "character/Round_End_Lose.wav"),
        ("Character", "Bomb_Plant", "character/Bomb_Plant.wav"), ("Character", "GrenadeThrow", "")
    };

    private readonly ManualLogSource _log;
    private readonly GameObject _host;
    private readonly AudioSource _localSource;
    private readonly AudioSource _globalSource;
    /// <summary>
    /// Keys are normalized names, so two mappings that trim and lower-case to the same text would
    /// overwrite each other, and the later one wins.
    /// </summary>
    private readonly Dictionary<string, AudioClip> _clips = new(StringComparer.OrdinalIgnoreCase);
    // A per-Unity-frame fingerprint alone is not enough: a caller may intentionally play the same
    // clip again in the very next DSP tick. Limit concurrent clip playback by true overlap instead.
    private readonly ConcurrentPlaybackLimiter _playbackLimiter = new();

    public CfChallengeAudioLibrary(ManualLogSource log)
    {
        _log = log;
        // Marked DontDestroyOnLoad so the sources and any clips they are playing survive scene
        // changes.
        _host = new GameObject("CFChallengeAudio");
        Object.DontDestroyOnLoad(_host);
        // Two independent sources are required: "global" means independent of the selected player.
        _localSource = _host.AddComponent<AudioSource>();
        _globalSource = _host.AddComponent<AudioSource>();
        ConfigureSource(_localSource);
        ConfigureSource(_globalSource);
    }

    public void Dispose()
    {
        if (_host != null) Object.Destroy(_host);
        // Distinct skips repeated references so each clip object is destroyed once.
        foreach (var clip in _clips.Values.Distinct()) Object.Destroy(clip);
        _clips.Clear();
        _playbackLimiter.Clear();
    }

    public void LoadPack(string packRoot)
    {
        if (!Directory.Exists(packRoot))
        {
            _log.LogWarning($"Audio pack folder was not found: {packRoot}");
            return;
        }

        // The separate pack file keeps audio mappings next to the WAVs, and every write is
        // confined to the selected pack folder.
        var packConfig = new ConfigFile(Path.Combine(packRoot, "config.cfg"), true);
        foreach (var mapping in ClipMappings)
        {
            // Bind adds the entry with its default path when the pack config lacks it and
            // otherwise returns the stored value, so a pack can remap or blank any clip.
            var relative = packConfig.Bind(mapping.Category, mapping.Clip, mapping.DefaultPath,
                $"WAV path relative to this audio pack for {mapping.Clip}.").Value;
            var path = ResolvePackFile(packRoot, relative, ".wav");
            // Absent or rejected paths leave the clip unloaded. GrenadeThrow and MultiKill_1 have
            // empty defaults, so their warnings are suppressed.
            if (path == null || !File.Exists(path))
            {
                if (!mapping.Clip.Equals("GrenadeThrow", StringComparison.OrdinalIgnoreCase) &&
                    !mapping.Clip.Equals("MultiKill_1", StringComparison.OrdinalIgnoreCase))
                    _log.LogWarning($"Audio mapping '{mapping.Clip}' does not resolve to a WAV inside the selected pack: {relative}");
            }
            else TryLoadClip(mapping.Clip, path);
        }
        // Persists the bound entries, including defaults first added on this run, to the pack's
        // config file.
        packConfig.Save();
    }

    public bool TryPlay(string clipName, float volume, bool global, int maxSimultaneousPerClip)
    {
        // Zero or negative volume is rejected before a limiter slot is taken, so silent requests
        // never count against the limit.
        if (volume <= 0f) return false;
        var normalized = NormalizeName(clipName);
        if (!_clips.TryGetValue(normalized, out var clip)) return false;
        var source = global ? _globalSource : _localSource;
        // An inactive or disabled source reports failure without consuming a limiter slot.
        if (!source.isActiveAndEnabled) return false;

        // Local and global plays are limited separately, so the same clip may overlap up to the
        // limit on each source.
        var playbackKey = (global ? "global:" : "local:") + normalized;
        // Playback speed changes wall-clock duration. Clip.length remains the true audio duration.
        var duration = clip.length / Math.Max(.01f, Math.Abs(source.pitch));
        // dspTime is the audio clock, so overlap is measured against audio playback rather than
        // frame timing.
        if (!_playbackLimiter.TryAcquire(playbackKey, AudioSettings.dspTime, duration, maxSimultaneousPerClip)) return false;

        // Volume above 1 is capped here. PlayOneShot lets several instances overlap on one source,
        // which is why the limiter is needed.
        source.PlayOneShot(clip, Mathf.Clamp01(volume));
        return true;
    }

    public bool HasClip(string clipName) => _clips.ContainsKey(NormalizeName(clipName));

    /// <summary>
    /// spatialBlend 0 makes playback fully 2D, and priority 0 is Unity's highest priority, so these
    /// cues are the last to be dropped when voices run short.
    /// </summary>
    private static void ConfigureSource(AudioSource source)
    {
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 0f;
        source.dopplerLevel = 0f;
        source.priority = 0;
        source.volume = 1f;
    }

    private void TryLoadClip(string logicalName, string path)
    {
        // Any read or decode exception is logged and swallowed, so one bad file leaves only that
        // clip missing while the rest of the pack loads.
        try
        {
            var clipName = NormalizeName(logicalName);
            var clip = LoadWavClip(path, clipName);
            if (clip == null)
            {
                _log.LogWarning($"Skipped unsupported WAV file: {path}");
                return;
            }
            _clips[clipName] = clip;
            _log.LogInfo($"Loaded audio mapping '{logicalName}' from '{path}'.");
        }
        catch (Exception ex)
        {
            _log.LogWarning($"Could not load WAV '{path}': {ex.Message}");
        }
    }

    /// <summary>
    /// Returns an absolute path only when the relative path is non-empty, stays under the pack root
    /// and has the required extension. Example: with root C:\pack, "../x.wav" resolves to C:\x.wav,
    /// which fails the prefix test and yields null.
    /// </summary>
    internal static string? ResolvePackFile(string packRoot, string relativePath, string requiredExtension)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) return null;
        // The trailing separator stops a sibling folder such as pack2 from passing a prefix check
        // against pack.
        var rootFull = Path.GetFullPath(packRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(rootFull, relativePath));
        return candidate.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) &&
            Path.GetExtension(candidate).Equals(requiredExtension, StringComparison.OrdinalIgnoreCase)
                ? candidate : null;
    }
    private static string NormalizeName(string value) => value.Trim().ToLowerInvariant();

    /// <summary>
    /// Returns null for files that are not RIFF/WAVE, that lack fmt or data chunks, or whose sample
    /// format is anything other than 16-bit integer PCM or 32-bit IEEE float.
    /// </summary>
    private static AudioClip? LoadWavClip(string path, string clipName)
    {
        var bytes = File.ReadAllBytes(path);
        // 44 bytes is the minimal canonical WAV header. Bytes 0–3 hold the RIFF tag and bytes 8–11
        // hold the WAVE tag.
        if (bytes.Length < 44 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE") return null;

        short audioFormat = 0, channels = 0, bitsPerSample = 0; int sampleRate = 0, dataOffset = -1, dataSize = 0;
        // Chunks are walked from offset 12. Each has a 4-byte id followed by a 4-byte size, and
        // the walk stops at the first data chunk.
        for (var cursor = 12; cursor + 8 <= bytes.Length;)
        {
            var id = Encoding.ASCII.GetString(bytes, cursor, 4); var size = BitConverter.ToInt32(bytes, cursor + 4); var content = cursor + 8;
            // Within fmt, the format tag sits at +0, the channel count at +2, the sample rate at
            // +4 and bits per sample at +14.
            if (id == "fmt ") { audioFormat = BitConverter.ToInt16(bytes, content); channels = BitConverter.ToInt16(bytes, content + 2); sampleRate = BitConverter.ToInt32(bytes, content + 4); bitsPerSample = BitConverter.ToInt16(bytes, content + 14); }
            else if (id == "data") { dataOffset = content; dataSize = size; break; }
            // Odd-sized chunks are followed by one pad byte, hence size & 1. Example: a 7-byte
            // chunk at 12 moves the cursor to 12+8+7+1 = 28.
            cursor += 8 + size + (size & 1);
        }
        if (dataOffset < 0 || channels <= 0 || sampleRate <= 0 || bitsPerSample <= 0) return null;

        var bytesPerSample = bitsPerSample / 8;
        if (bytesPerSample <= 0) return null;
        // Example: 88,200 bytes of 16-bit data give 44,100 samples, counted across all channels.
        var totalSamples = dataSize / bytesPerSample;
        var samples = new float[totalSamples];
        // Format 1 is integer PCM scaled by 32768 into -1..1. Format 3 is IEEE float and is copied
        // as is.
        if (audioFormat == 1 && bitsPerSample == 16)
            for (var i = 0; i < totalSamples; i++) samples[i] = BitConverter.ToInt16(bytes, dataOffset + i * 2) / 32768f;
        else if (audioFormat == 3 && bitsPerSample == 32)
            for (var i = 0; i < totalSamples; i++) samples[i] = BitConverter.ToSingle(bytes, dataOffset + i * 4);
        else return null;

        // Unity takes the length in frames, one sample per channel: 44,100 stereo samples make
        // 22,050 frames.
        var sampleFrames = totalSamples / channels;
        if (sampleFrames <= 0) return null;
        var clip = AudioClip.Create(clipName, sampleFrames, channels, sampleRate, false);
        // The interleaved samples are handed over in file order.
        clip.SetData(samples, 0);
        return clip;
    }
}
