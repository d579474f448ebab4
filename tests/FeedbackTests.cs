/*
 * Checks kill, hit and boss feedback by running command scripts through a fresh Harness and
 * matching the printed [Audio] and [GUI] lines. The static rules behind those lines are checked
 * with direct calls: combo volume, icon name, icon animation and boss damage chunks. WithVoices
 * gives every test the same base set of voice WAVs plus any extra files it asks for.
 */
using System.Linq;
using CFChallenge.Plugin.Runtime;
using UnityEngine;
using Xunit;

namespace CFChallenge.Tests;

public sealed class FeedbackTests
{
    /// <summary>
    /// Extra names are spread after the fixed set, and Harness writes image bytes for any name
    /// ending in .png.
    /// </summary>
    private static Harness WithVoices(params string[] more) => new(["combo/Combo_Kill.wav", "combo/MultiKill_2.wav", "character/Headshot.wav",
        "character/Round_start_1.wav", "character/Round_start_2.wav", "character/Round_End_Win.wav", "character/Round_End_Lose.wav", .. more]);

    [Fact]
    public void TwoQuickKillsPlayTheStreakAndQueueTheirIconsWhileOtherDeathsGiveNothing()
    {
        using var harness = WithVoices("icons/Kill1.png");
        // Target 9 takes an "other" hit and dies, and target 8 dies without a hit; neither death
        // may print any audio.
        Assert.DoesNotContain("[Audio]", harness.Run("spawn 9", "hit 9 30 other", "die 9", "spawn 8", "die 8", "wait 0.1"));

        var output = harness.Run("spawn 1", "spawn 2", "hit 1 40", "die 1", "wait 0.1", "hit 2 40", "die 2", "wait 2");

        // The order is fixed: the first kill plays combo_kill at 1. The second kill plays
        // multikill_2 and then combo_kill at 0.5, which is the value GetComboKillVolume(false,
        // true) returns below.
        Assert.Equal(["[Audio] combo_kill volume 1 source 0", "[Audio] multikill_2 volume 1 source 0", "[Audio] combo_kill volume 0.5 source 0"],
            Harness.Lines(output, "[Audio]"));
        // Kill1 has a PNG in the pack, so it is drawn as a texture. Kill2 has none and shows only
        // as a label.
        Assert.Contains("[GUI] texture Kill1 (x:832, y:152, width:256, height:128) RGBA(1, 1, 1, 1)", output);
        // Kill1 is drawn before the Kill2 label, so the second icon waits in a queue and does not
        // replace the first.
        Assert.True(output.IndexOf("texture Kill1") < output.IndexOf("label \"Kill2\""));
    }

    [Fact]
    public void OfficialHeadshotCountedAfterTheDeathMakesAHeadshotKill()
    {
        using var harness = WithVoices();

        // The headshot flag arrives only with the death, after a plain hit.
        var output = harness.Run("spawn 1", "hit 1 40", "die 1 headshot", "wait 0.1");

        // The headshot voice comes first, then combo_kill at 0.3, the value for (true, true).
        Assert.Equal(["[Audio] headshot volume 1 source 0", "[Audio] combo_kill volume 0.3 source 0"], Harness.Lines(output, "[Audio]"));
        Assert.Contains("[GUI] label \"Headshot\"", output);
    }

    [Fact]
    public void IconCardSetsTheGamesBlurPanelToItsRectAndHidesItAfterwards()
    {
        using var harness = WithVoices();
        var output = harness.Run("inventory", "spawn 1", "hit 1 40", "die 1", "wait 0.5");
        // FindObjectsOfTypeAll also returns inactive objects, so the panel is found even after it
        // has been hidden.
        var panel = Resources.FindObjectsOfTypeAll<GameObject>().Single(clone => clone.name == "CFChallenge.KillIcon.BlurPanel").GetComponent<RectTransform>();

        Assert.Contains("Using original", output);
        // Without a Kill1 image the card falls back to a label in the same rect as the texture
        // above.
        Assert.EndsWith("[GUI] label \"Kill1\" (x:832, y:152, width:256, height:128) RGBA(1, 1, 1, 1)", output.Trim());
        Assert.True(panel.gameObject.activeInHierarchy);
        Assert.Equal("(0, 324)", panel.anchoredPosition.ToString());
        Assert.Equal("(1.3, 1.3, 1)", panel.localScale.ToString());
        // Exactly one child Image is enabled, and its alpha is 0.8 to three decimal places.
        Assert.Equal(.8f, panel.GetComponentsInChildren<UnityEngine.UI.Image>(true).Single(image => image.enabled).color.a, 3);
        harness.Run("wait 2");
        // Two seconds later the card has ended and the panel is inactive again.
        Assert.False(panel.gameObject.activeInHierarchy);
    }

    [Fact]
    public void KillRules()
    {
        Assert.Equal((.3f, .5f, 1f), (CfChallengeBehavior.GetComboKillVolume(true, true), CfChallengeBehavior.GetComboKillVolume(false, true), CfChallengeBehavior.GetComboKillVolume(false, false)));
        // The non-normal kinds ignore the count. For Normal, count 0 gives Kill1 and 12 gives
        // Kill8, so the count is held within 1 to 8.
        Assert.Equal(["Headshot", "KnifeKill", "GrenadeKill", "Kill1", "Kill3", "Kill8"],
            new[] { (AttackKind.Headshot, 5), (AttackKind.Knife, 5), (AttackKind.Grenade, 5), (AttackKind.Normal, 0), (AttackKind.Normal, 3), (AttackKind.Normal, 12) }
                .Select(pair => CfChallengeBehavior.GetKillIconName(pair.Item1, pair.Item2)));
        // With .2, 1 and .4 fixed, time 1.4 gives alpha .5 and scale .97, halfway from the settled
        // 1 toward the final .94. Time 9 stays at alpha 0 and scale .94.
        var entry = CfChallengeBehavior.EvaluateIconAnimation(0f, .2f, 1f, .4f);
        var settled = CfChallengeBehavior.EvaluateIconAnimation(.5f, .2f, 1f, .4f);
        var exit = CfChallengeBehavior.EvaluateIconAnimation(1.4f, .2f, 1f, .4f);
        var over = CfChallengeBehavior.EvaluateIconAnimation(9f, .2f, 1f, .4f);
        Assert.Equal((0f, 1.5f, 3f), (entry.Alpha, entry.Scale, entry.Brightness));
        Assert.Equal((1f, 1f, 0f), (settled.Alpha, settled.Scale, settled.ShakeEnvelope));
        Assert.Equal(.5f, exit.Alpha, 4);
        Assert.Equal(.97f, exit.Scale, 4);
        Assert.Equal((0f, .94f), (over.Alpha, over.Scale));
    }

    [Fact]
    public void HitsFloatTheirDamageUpOnceEachWhenServerAndClientReportThem()
    {
        using var harness = WithVoices();

        // The seen report matches the earlier 40 hit, so that hit still shows three frames of
        // labels, the same as each 25 hit (two hits, six labels). The "other" blast shows no label
        // at all.
        var output = harness.Run("spawn 1", "hit 1 40", "seen 1 40", "hit 1 25", "hit 1 25", "blast 1 7 other", "wait 0.3");

        var forty = Harness.Lines(output, "label \"40\"");
        Assert.Equal(3, forty.Length);
        Assert.Equal(6, Harness.Lines(output, "label \"25\"").Length);
        Assert.Empty(Harness.Lines(output, "label \"7\""));
        // Slicing from '(' keeps only the rect and the colour. Between the first and third frames
        // the 40 label moves up and left and fades from 0.88 to 0.63.
        Assert.Equal(["(x:695.6, y:409.1, width:80, height:30) RGBA(1, 1, 1, 0.88)", "(x:657.1, y:372.6, width:80, height:30) RGBA(1, 1, 1, 0.63)"],
            new[] { forty[0], forty[2] }.Select(line => line[(line.IndexOf('(')..)]));
    }

    [Fact]
    public void BossesAreCalledInTurnOnceAndEndWonOrLost()
    {
        using var harness = WithVoices();

        // Each boss plays its round_start voice in spawn order. Boss 1 dies before its stop and
        // plays the win voice, while boss 2 stops alive and plays the lose voice. The plain target
        // 3 plays nothing.
        var output = harness.Run("spawn 1 boss", "spawn 2 boss", "spawn 3", "die 1", "stop 1", "wait 0.1", "stop 2", "die 3", "stop 3", "wait 0.1");

        Assert.Equal(["[Audio] round_start_1 volume 1 source 1", "[Audio] round_start_2 volume 1 source 1",
            "[Audio] round_end_win volume 1 source 1", "[Audio] round_end_lose volume 1 source 1"], Harness.Lines(output, "[Audio]"));
    }

    [Fact]
    public void EachWholeChunkOfBossDamageCountsAsAKill()
    {
        using var harness = WithVoices();
        harness.Run("spawn 1 boss");

        // The first 60 is not yet a whole chunk. The second 60 completes one chunk. The 80
        // completes another, which plays as the second kill of a streak.
        Assert.Empty(Harness.Lines(harness.Run("hit 1 60", "wait 0.1"), "combo_kill"));
        Assert.Single(Harness.Lines(harness.Run("hit 1 60", "wait 0.1"), "combo_kill volume 1"));
        Assert.Equal(["[Audio] multikill_2 volume 1 source 0", "[Audio] combo_kill volume 0.5 source 0"],
            Harness.Lines(harness.Run("hit 1 80", "wait 0.1"), "source 0"));
    }

    [Fact]
    public void BossDamageChunks()
    {
        // 30 + 50 = 80 makes two chunks of 40 with 0 left over, and negative damage adds nothing.
        // A remainder of -5 is treated as 0, so 50 gives one chunk with 10 left. With a chunk size
        // of 0, 10 + 3 = 13 chunks and the remainder is cleared.
        var remainder = 30;
        Assert.Equal((2, 0), (CfChallengeBehavior.AddBossDamage(ref remainder, 50, 40), remainder));
        Assert.Equal((0, 0), (CfChallengeBehavior.AddBossDamage(ref remainder, -5, 40), remainder));
        remainder = -5;
        Assert.Equal((1, 10), (CfChallengeBehavior.AddBossDamage(ref remainder, 50, 40), remainder));
        Assert.Equal((0, 10), (CfChallengeBehavior.AddBossDamage(ref remainder, 0, 40), remainder));
        Assert.Equal((13, 0), (CfChallengeBehavior.AddBossDamage(ref remainder, 3, 0), remainder));
    }
}
