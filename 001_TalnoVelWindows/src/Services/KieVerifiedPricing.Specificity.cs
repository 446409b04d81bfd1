namespace TalnoVel.Windows.Services;

public static partial class KieVerifiedPricing
{
    /// <summary>
    /// How many conditions a rule sets (resolution, audio, video input, duration, quality); when
    /// several rules match, the one that sets the most wins.
    /// </summary>
    private static int Specificity(KieVerifiedPrice rule) =>
        (rule.Resolution is null ? 0 : 1) + (rule.NativeAudio is null ? 0 : 1) + (rule.HasVideoInput is null ? 0 : 1)
        + (rule.DurationSeconds is null ? 0 : 1) + (rule.Quality is null ? 0 : 1);
}
