/*
 * Builds request parameters and price figures for two services. Seedream5Contract turns resolution
 * and aspect strings into pixel sizes and picks a per-image price from the area.
 * SpeechToSpeechContract validates voice-clone input and builds the conversion and optional
 * cleanup requests. It also estimates a per-minute cost, preferring live pricing when that is
 * usable.
 */
using TalnoVel.Windows.Models;
using System.Globalization;
namespace TalnoVel.Windows.Services;
public static class Seedream5Contract
{
    /// <summary>
    /// Example: "1K" at "16:9" gives 1365x768, which is below 1048576, so the height becomes
    /// ceil(768.19) = 769. An unreadable aspect gives a ratio of 1, and ratios are clamped to
    /// 1/16–16. An area over 4194304 trims the width by one.
    /// </summary>
    public static IReadOnlyDictionary<string,int> PixelSize(string resolution,string aspect){string[] p=aspect.Split(':');double ratio=p.Length==2&&double.TryParse(p[0],CultureInfo.InvariantCulture,out var a)&&double.TryParse(p[1],CultureInfo.InvariantCulture,out var b)&&b>0?Math.Clamp(a/b,1d/16,16):1,target=resolution=="2K"?2048d*2048:1024d*1024;int width=Math.Max(1,(int)Math.Sqrt(target*ratio)),height=Math.Max(1,(int)Math.Sqrt(target/ratio));if(resolution!="2K"&&width*height<1048576)height=(int)Math.Ceiling(1048576d/width);if(width*height>4194304)width--;return new Dictionary<string,int>{["width"]=width,["height"]=height};}
    /// <summary>
    /// Areas up to 1536x1536 get the lower price.
    /// </summary>
    public static double OutputPrice(string resolution,string aspect){var s=PixelSize(resolution,aspect);return s["width"]*s["height"]<=1536*1536?.0675:.135;}
}
public static class SpeechToSpeechContract
{
    public const string Endpoint = "resemble-ai/chatterboxhd/speech-to-speech", CleanupEndpoint = "veed/clean-audio";
    public const double PricePerMinute = .02, CleanupPricePerMinute = .0125, DefaultCleanupStrength = .874;
    public const long MaximumCleanupBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Checks run in order: mode, source audio, voice sample, then duration. A selected fragment's
    /// duration is preferred over the whole recording's.
    /// </summary>
    public static MediaGenerationRequest Create(AudioGenerationOptions options)
    {
        if (options.Mode != AudioGenerationMode.VoiceClone)
        {
            throw new ArgumentException("Speech-to-Speech requires Voice Clone mode.");
        }
        if (string.IsNullOrWhiteSpace(options.SourceAudioUrl))
        {
            throw new ArgumentException("Record or import the source performance.");
        }
        if (string.IsNullOrWhiteSpace(options.VoiceSampleUrl))
        {
            throw new ArgumentException("Add a target voice sample.");
        }
        ValidateDuration(options.SourceAudioSelection?.DurationSeconds ?? options.SourceAudioDurationSeconds,
            options.SpeechCleanupEnabled && options.SpeechCleanupRequired);
        return new(Endpoint,new Dictionary<string,object?>{["source_audio_url"]=options.SourceAudioUrl,["target_voice_audio_url"]=options.VoiceSampleUrl,["high_quality_audio"]=true},"audio",".wav");
    }
    /// <summary>
    /// A non-finite strength falls back to the default, and any other value is clamped to 0–1.
    /// target_lufs is sent explicitly as null.
    /// </summary>
    public static MediaGenerationRequest Cleanup(string sourceUrl,double strength)=>new(CleanupEndpoint,new Dictionary<string,object?>{["audio_url"]=sourceUrl,["strength"]=double.IsNaN(strength)||double.IsInfinity(strength)?DefaultCleanupStrength:Math.Clamp(strength,0,1),["output_format"]="wav",["target_lufs"]=null},"audio",".wav");
    public static void ValidateDuration(double? seconds,bool cleanup)
    {
        // The !(seconds >= .1) form also rejects NaN. The 30-minute cap applies only when cleanup
        // is requested.
        if (seconds is null || !(seconds >= .1) || double.IsNaN(seconds.Value) || double.IsInfinity(seconds.Value))
        {
            throw new ArgumentException("Choose a non-empty source audio fragment.");
        }
        if (cleanup && seconds > 30 * 60)
        {
            throw new ArgumentException("Trim the source recording to 30 minutes or less before cleaning.");
        }
    }
    public static GenerationCostEstimate? Estimate(AudioGenerationOptions options,FalPricingInfo? live=null)
    {
        var seconds = options.SourceAudioSelection?.DurationSeconds ?? options.SourceAudioDurationSeconds;
        if (seconds is not ( > 0 and var actual) || double.IsNaN(actual) || double.IsInfinity(actual))
        {
            return null;
        }
        // The live price is used only if it is in USD, has a unit mentioning "min", and is finite
        // and non-negative.
        var liveUsable = live is not null && live.Currency == "USD" &&
                         live.Unit.Contains("min", StringComparison.OrdinalIgnoreCase) &&
                         !double.IsNaN(live.UnitPrice) && !double.IsInfinity(live.UnitPrice) && live.UnitPrice >= 0;
        var rate = liveUsable ? live!.UnitPrice : PricePerMinute;
        // Cleanup is billed per started minute, at least one. Example: 90 s at 0.02 costs 0.03,
        // plus 2 × 0.0125 for cleanup, for a total of 0.055.
        var cleanup = options.SpeechCleanupEnabled && options.SpeechCleanupRequired
            ? Math.Max(1, Math.Ceiling(actual / 60))*CleanupPricePerMinute
            : 0;
        return new(rate,actual/60*rate+cleanup,"USD",cleanup>0?"minute + cleanup":"minute",liveUsable);
    }
}
