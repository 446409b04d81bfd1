/*
 * A single pure check in which every basic condition must hold, after which any expected length is
 * matched within a tolerance.
 */
namespace TalnoVel.Windows.Services;

using TalnoVel.Windows.Models;

/// <summary>
/// Decides whether staged audio reported by Unity is complete enough to import.
/// </summary>
public static class BridgeAudioReadinessPolicy
{
    public static bool IsReady(
        string path,
        long byteCount,
        DateTimeOffset modified,
        uint sampleRate,
        double duration,
        DateTimeOffset? createdAfter,
        double? expectedDuration,
        DateTimeOffset now)
    {
        // Files modified within 350 ms of now may still be in the middle of a write, and files
        // modified more than 2 s before createdAfter count as stale.
        if (!BridgeTransferPayload.IsAudioPath(path) ||
            byteCount <= 0 ||
            now - modified <= TimeSpan.FromMilliseconds(350) ||
            createdAfter is { } cutoff && modified < cutoff.AddSeconds(-2) ||
            sampleRate == 0 ||
            !double.IsFinite(duration) ||
            duration <= 0) return false;

        if (expectedDuration is { } expected)
        {
            // The tolerance is 1% of the expected length but never less than 0.1 s, so an expected
            // 20 s allows ±0.2 s and an expected 5 s allows ±0.1 s.
            return double.IsFinite(expected) && expected > 0 &&
                Math.Abs(duration - expected) <= Math.Max(0.1, expected * 0.01);
        }

        return true;
    }
}
