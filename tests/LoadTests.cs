/*
 * Covers plugin load and unload, WAV decoding and playback limits in the audio library, and one
 * input check on player vitals. The first test disposes its harness partway through so it can read
 * the log and Harmony's patch state after unload. The other tests load a pack into the audio
 * library straight from a harness folder.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using CFChallenge.Plugin.Runtime;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CFChallenge.Tests;

public sealed class LoadTests
{
    [Fact]
    public void LoadWritesTheConfigurationsLoadsThePackAndUnloadRemovesThePatches()
    {
        // The pack config points Round_End_Win at another file inside the pack, Bomb_Plant outside
        // it through "..", and Headshot at a non-WAV file. The settings file presets only
        // DamageChunk.
        var harness = new Harness(["combo/Combo_Kill.wav", "moved/Win.wav", "Outside.wav", "character/Headshot.txt"],
            (Harness.Pack + "config.cfg", "[Character]\nRound_End_Win = moved/Win.wav\nBomb_Plant = ../../Outside.wav\nHeadshot = character/Headshot.txt\n"),
            ("config/cn.melvonor.cffeedback.cfg", "[Boss]\nDamageChunk = 250\n"));
        // Both configs are read before Dispose deletes the folder.
        var packConfig = File.ReadAllText(Path.Combine(harness.Folder, Harness.Pack, "config.cfg"));
        var settings = File.ReadAllText(Path.Combine(harness.Folder, "config/cn.melvonor.cffeedback.cfg"));
        // While the plugin is loaded, 11 methods have at least one patch owner.
        Assert.Equal(11, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Count > 0));
        harness.Dispose();

        Assert.Contains("Loaded audio mapping 'Combo_Kill'", harness.Output);
        // The remapped path resolves against the pack folder.
        Assert.Contains("Loaded audio mapping 'Round_End_Win' from '" + Path.Combine(harness.Folder, Harness.Pack, "moved/Win.wav"), harness.Output);
        Assert.Contains("'Bomb_Plant' does not resolve to a WAV inside the selected pack: ../../Outside.wav", harness.Output);
        Assert.Contains("'Headshot' does not resolve to a WAV inside the selected pack: character/Headshot.txt", harness.Output);
        Assert.Contains("CF反馈 1.0.1 loaded.", harness.Output);
        // The leading "\n" makes each key match at the start of a line. Clips with no WAV, such as
        // MultiKill_8, still get an entry.
        foreach (var clip in new[] { "Combo_Kill", "MultiKill_1", "MultiKill_8", "Round_start_5", "Round_End_Lose", "GrenadeThrow" })
            Assert.Contains($"\n{clip} = ", packConfig);
        // The preset DamageChunk is kept, and the missing C4Threshold is added with 3.
        Assert.Contains("DamageChunk = 250", settings);
        Assert.Contains("C4Threshold = 3", settings);
        // Unload clears the current runtime and leaves no method with any patch owner.
        Assert.Null(CfChallengeRuntime.Current);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Count > 0);
    }

    [Fact]
    public void PackLoadsSixteenBitPcmAndFloatWavsAndWarnsAboutOthers()
    {
        using var harness = new Harness(["combo/Combo_Kill.wav"]);
        // A float file at 32 bits loads, while 8-bit PCM and 60 zero bytes are skipped with a
        // warning.
        harness.WriteWav(Harness.Pack + "character/Headshot.wav", 3, 32);
        harness.WriteWav(Harness.Pack + "combo/MultiKill_2.wav", 1, 8);
        harness.Write(Harness.Pack + "combo/MultiKill_3.wav", new byte[60]);
        var library = new CfChallengeAudioLibrary(new ManualLogSource("Test"));
        library.LoadPack(Path.Combine(harness.Folder, Harness.Pack));

        Assert.True(library.HasClip("Combo_Kill"));
        Assert.True(library.HasClip("Headshot"));
        Assert.False(library.HasClip("MultiKill_2"));
        Assert.False(library.HasClip("MultiKill_3"));
        Assert.Contains("Skipped unsupported WAV file", harness.Output);
        library.Dispose();
    }

    [Fact]
    public void PlaybackIsLimitedPerClipAndSourceWhileInstancesOverlap()
    {
        using var harness = new Harness(["combo/Combo_Kill.wav"]);
        var library = new CfChallengeAudioLibrary(new ManualLogSource("Test"));
        library.LoadPack(Path.Combine(harness.Folder, Harness.Pack));
        // Fixing dspTime makes every play count as the same instant.
        AudioSettings.dspTime = 100;

        // With a limit of 2, a second play is allowed even in different letter case, and a third
        // is refused. The true source keeps its own count, and volume 0 is refused. Each clip
        // holds 32 samples, so it lasts 4 ms, and by 100.1 every instance has ended and a slot is
        // free.
        Assert.True(library.TryPlay("Combo_Kill", 1f, false, 2));
        Assert.True(library.TryPlay("combo_kill", 1f, false, 2));
        Assert.False(library.TryPlay("Combo_Kill", 1f, false, 2));
        Assert.True(library.TryPlay("Combo_Kill", 1f, true, 2));
        Assert.False(library.TryPlay("Combo_Kill", 0f, true, 2));
        AudioSettings.dspTime = 100.1;
        Assert.True(library.TryPlay("Combo_Kill", 1f, false, 2));
        library.Dispose();
    }

    [Fact]
    public void GKeyLeavesTheLocalPlayerUnhurt()
    {
        using var harness = new Harness([]);
        // A second PlayerVitals object must lose 10 health and 5 fullness from key G, while the
        // printed local vitals stay at 100 and 100.
        var otherVitals = new GameObject("Other", typeof(PlayerVitals)).GetComponent<PlayerVitals>();

        Assert.Contains("[Vitals] health 100 fullness 100", harness.Run("key G"));
        Assert.Equal((90, 95), (otherVitals.Health, otherVitals.Fullness));
    }
}
