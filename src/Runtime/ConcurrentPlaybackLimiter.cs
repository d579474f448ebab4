using System;
using System.Collections.Generic;

namespace CFChallenge.Plugin.Runtime;

/// <summary>Limits simultaneous instances of the same clip without blocking rapid sequential use.</summary>
internal sealed class ConcurrentPlaybackLimiter
{
    private const int HardMaximum = 5;
    /// <summary>
    /// Case-insensitive keys. Each list holds end times of instances still considered playing.
    /// </summary>
    private readonly Dictionary<string, List<double>> _activeUntil = new(StringComparer.OrdinalIgnoreCase);

    public bool TryAcquire(string playbackKey, double now, double duration, int configuredMaximum)
    {
        // The configured limit is clamped to 1..5.
        var maximum = Math.Clamp(configuredMaximum, 1, HardMaximum);
        if (!_activeUntil.TryGetValue(playbackKey, out var endTimes))
        {
            endTimes = new List<double>(maximum);
            _activeUntil[playbackKey] = endTimes;
        }
        // Completed releases make the next same-name playback immediately allowed, no matter how
        // close together it occurs. Only genuinely overlapping instances count against the limit.
        endTimes.RemoveAll(endTime => endTime <= now);
        if (endTimes.Count >= maximum) return false;
        // Duration is floored at 0.01, so even a zero-length clip briefly occupies a slot.
        endTimes.Add(now + Math.Max(.01, duration));
        return true;
    }

    public void Clear() => _activeUntil.Clear();
}
