namespace TalnoVel.Windows.Services;

/// <summary>
/// Decides whether a Unity-reported duration is complete enough for import and
/// provider handoff.  A file can be opened and hashed while Unity's AVPro trim
/// writer is still flushing; duration is the decoder's authoritative indication.
/// </summary>
public static class BridgeVideoReadinessPolicy
{
    /// <summary>
    /// A missing, non-positive or non-finite actual duration is never ready, even when no duration
    /// is expected.
    /// </summary>
    public static bool HasCompleteDuration(double? actual, double? expected)
    {
        if (actual is not > 0 || !double.IsFinite(actual.Value)) return false;
        // Legacy Unity requests may omit DURATION.  In that case stable bytes
        // and a decodable container remain the best readiness signal.
        if (expected is not > 0 || !double.IsFinite(expected.Value)) return true;

        // 150 ms covers one 24 fps frame plus container rounding while rejecting
        // a partially flushed preview that is otherwise decodable.
        return Math.Abs(actual.Value - expected.Value) <= 0.15;
    }
}
