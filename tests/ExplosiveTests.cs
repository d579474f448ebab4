/*
 * Runs the host from text commands and reads the printed audio lines to check when dropped
 * explosives turn into a single C4 plant and when that can happen again. It then calls the static
 * start rule directly with boundary values.
 */
using CFChallenge.Plugin.Runtime;
using Xunit;

namespace CFChallenge.Tests;

public sealed class ExplosiveTests
{
    [Fact]
    public void ThreeLooseExplosivesTogetherBecomeOneC4UntilTheyAreDestroyed()
    {
        using var harness = new Harness(["character/GrenadeThrow.wav", "character/Bomb_Plant.wav"],
            (Harness.Pack + "config.cfg", "[Character]\nGrenadeThrow = character/GrenadeThrow.wav\n"));

        // Two drops print two grenadethrow lines on source 0 and no bomb_plant line.
        var output = harness.Run("drop 0 0", "wait 0.1", "drop 1 0", "wait 0.1");
        Assert.Equal(2, Harness.Lines(output, "grenadethrow volume 1 source 0").Length);
        Assert.DoesNotContain("bomb_plant", output);
        // Only one bomb_plant line on source 1 is allowed even though more drops follow, so the
        // plant is not replayed while it stands.
        Assert.Single(Harness.Lines(harness.Run("drop 0 1", "wait 0.1", "drop 1 1", "wait 0.1", "drop 20 20", "drop 20 21"), "bomb_plant volume 1 source 1"));
        // After explode, a new group of drops must produce exactly one plant again.
        Assert.Single(Harness.Lines(harness.Run("explode", "drop 0 0", "wait 0.1", "drop 1 0", "wait 0.1", "drop 0 1"), "bomb_plant"));
    }

    [Fact]
    public void C4StartRule()
    {
        // A count of 3 meets a threshold of 3 and a count of 2 does not. A true third argument
        // blocks even 5 of 3. A threshold of 0 passes with 1, but 0 still fails against -2.
        Assert.True(CfChallengeBehavior.ShouldStartC4(3, 3, false));
        Assert.False(CfChallengeBehavior.ShouldStartC4(2, 3, false));
        Assert.False(CfChallengeBehavior.ShouldStartC4(5, 3, true));
        Assert.True(CfChallengeBehavior.ShouldStartC4(1, 0, false));
        Assert.False(CfChallengeBehavior.ShouldStartC4(0, -2, false));
    }
}
