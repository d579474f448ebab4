/*
 * Engine-free rules that the Unity layer calls and tests can check directly. They cover damage and
 * energy arithmetic, volume and icon choices, a C4 trigger test, and a time-driven icon animation
 * curve. No method keeps shared state; only the boss-damage helper writes back to its caller,
 * through a ref remainder.
 */
using System;

namespace CFChallenge.Plugin.Runtime;

/// <summary>
/// One sampled animation state. ShakeEnvelope falls from 1 to 0 during the settle shake and is 0 in
/// every other phase.
/// </summary>
internal readonly struct IconAnimationFrame
{
    public IconAnimationFrame(float alpha, float scale, float brightness, float shakeEnvelope)
    {
        Alpha = alpha; Scale = scale; Brightness = brightness; ShakeEnvelope = shakeEnvelope;
    }

    public float Alpha { get; }
    public float Scale { get; }
    public float Brightness { get; }
    public float ShakeEnvelope { get; }
}

/// <summary>Small deterministic game rules extracted from the Unity layer for regression tests.</summary>
internal static class CfChallengeBehavior
{
    private const float EntryScale = 1.5f;
    private const float ExitScale = 0.94f;
    private const float EntryBrightness = 3f;
    private const float SettlePulse = 0.025f;
    private const float ShakeDuration = 0.13f;

    /// <summary>
    /// Converts damage into whole chunks, carrying the leftover in remainder to the next call.
    /// Example: remainder 30, damage 50 and chunk 40 give a total of 80, which returns 2 and leaves
    /// remainder 0. A chunk of zero or less counts as 1.
    /// </summary>
    public static int AddBossDamage(ref int remainder, int damage, int chunk)
    {
        if (damage <= 0) return 0;
        var divisor = Math.Max(1, chunk);
        // Widening to long keeps remainder plus a large damage from overflowing. A negative
        // remainder is treated as zero.
        var total = (long)Math.Max(0, remainder) + damage;
        var growth = (int)Math.Min(int.MaxValue, total / divisor);
        remainder = (int)(total % divisor);
        return growth;
    }

    /// <summary>
    /// Full volume by default, lowered to 0.5 when a multi-kill voice also plays and to 0.3 for a
    /// special voice. The special case wins if both flags are set.
    /// </summary>
    public static float GetComboKillVolume(bool playsSpecialVoice, bool playsMultiKillVoice)
    {
        if (playsSpecialVoice) return .3f;
        return playsMultiKillVoice ? .5f : 1f;
    }

    // The headshot/knife/grenade assets must always come from their named clips. Never replace them
    // with a high combo number when a different configured combo mapping shares the same file.
    public static string GetKillIconName(AttackKind kind, int streak) => kind switch
    {
        AttackKind.Headshot => "Headshot",
        AttackKind.Knife => "KnifeKill",
        AttackKind.Grenade => "GrenadeKill",
        _ => $"Kill{Math.Clamp(streak, 1, 8)}"
    };

    /// <summary>
    /// Example: 250 damage, melee, against a boss gives 20 × 5 × 1.5 = 150, while 19 damage with
    /// neither flag gives 1.
    /// </summary>
    public static float GetEnergyGain(int damage, bool isBoss, bool isMelee)
    {
        var baseGain = damage >= 200 ? 20f : damage >= 20 ? 2f : 1f;
        var meleeMultiplier = isMelee ? 5f : 1f;
        var bossMultiplier = isBoss ? 1.5f : 1f;
        return baseGain * meleeMultiplier * bossMultiplier;
    }

    /// <summary>
    /// The threshold is floored at 1, so zero loose explosives never start C4, and nothing starts
    /// while an active C4 is nearby.
    /// </summary>
    public static bool ShouldStartC4(int looseExplosiveCount, int configuredThreshold, bool hasNearbyActiveC4) =>
        !hasNearbyActiveC4 && looseExplosiveCount >= Math.Max(1, configuredThreshold);

    /// <summary>
    /// Non-positive damage passes through unchanged. Positive damage is rounded but never drops
    /// below 1, even with a multiplier of 0; for example, 3 × 0.1 = 0.3 rounds to 0 and is returned
    /// as 1.
    /// </summary>
    public static int ScalePositiveDamage(int damage, float multiplier)
    {
        if (damage <= 0) return damage;
        return Math.Max(1, (int)Math.Round(damage * Math.Max(0f, multiplier)));
    }

    /// <summary>
    /// The multiplier is clamped to 0..1, so incoming damage can only shrink, and Ceiling rounds
    /// up. Example: 7 × 0.5 = 3.5 becomes 4.
    /// </summary>
    public static int ScaleIncomingDamage(int damage, float multiplier)
    {
        if (damage <= 0) return damage;
        return Math.Max(1, (int)Math.Ceiling(damage * Math.Clamp(multiplier, 0f, 1f)));
    }

    /// <summary>
    /// Positive overshoot settles back to scale one and gives a subtle shake-end bounce. Exit keeps
    /// the original punchier shrink.
    /// </summary>
    public static IconAnimationFrame EvaluateIconAnimation(float elapsed, float fadeIn, float hold, float fadeOut)
    {
        // Phases run entry, hold, exit in sequence. Each length is floored at 0.01 s so a zero
        // setting cannot divide by zero.
        var value = Math.Max(0f, elapsed);
        var entry = Math.Max(.01f, fadeIn);
        var stay = Math.Max(.01f, hold);
        var exit = Math.Max(.01f, fadeOut);
        if (value < entry)
        {
            var progress = Clamp01(value / entry);
            // Alpha reaches 1 at 2/7 of the entry time. Meanwhile scale eases from 1.5 to 1 and
            // brightness from 3 to 1.
            var alpha = Clamp01(progress * 3.5f);
            var scale = Lerp(EntryScale, 1f, EaseOutCubic(progress));
            var brightness = Lerp(EntryBrightness, 1f, EaseOut(progress));
            return new(alpha, scale, brightness, 0f);
        }
        if (value < entry + stay)
        {
            var settle = value - entry;
            // The envelope falls linearly to 0 over the first 0.13 s of hold, after which frames
            // are exactly scale 1. A hold shorter than 0.13 s enters exit mid-shake.
            var envelope = 1f - Clamp01(settle / ShakeDuration);
            // Deterministic scale-only settle: ends exactly at 1, with no linear drift or position shake.
            var wobble = MathF.Sin(settle * 78f);
            return new(1f, 1f + wobble * SettlePulse * envelope, 1f, envelope);
        }

        // After entry and hold, alpha falls linearly to 0 and scale shrinks to 0.94. t is clamped,
        // so later times repeat the final frame.
        var t = Clamp01((value - entry - stay) / exit);
        return new(1f - t, Lerp(1f, ExitScale, t), 1f, 0f);
    }

    private static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    private static float Lerp(float from, float to, float value) => from + (to - from) * Clamp01(value);
    /// <summary>
    /// Both easings take progress in 0..1, start fast and finish flat at exactly 1.
    /// </summary>
    private static float EaseOut(float value) => 1f - (1f - value) * (1f - value);
    private static float EaseOutCubic(float value)
    {
        var inverse = 1f - value;
        return 1f - inverse * inverse * inverse;
    }
}
