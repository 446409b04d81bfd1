/*
 * Decides whether a Wan 3 request is acceptable and builds its provider payload. Ten model ids map
 * onto five input modes, each in a standard and a Prime tier. Mode is the shared key that Label,
 * Rate, ValidationMessage and Request switch on, and a null mode means the model is handled
 * elsewhere. Request always runs ValidationMessage first, so the payload code can rely on the
 * frame, reference and URL inputs it reads having passed those checks. Both providers get the same
 * input dictionary; only the endpoint naming, enable_thinking and the KIE.ai wrapper differ.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Wan 3 and Wan 3 Prime on fal.ai and KIE.ai. Each model is one input mode: text, frames (start
/// and end frame), references (images, videos and voices), file (a public document) or link (a
/// public webpage).
/// </summary>
public static class Wan3Contract
{
    /// <summary>
    /// Range(2, 14) yields 14 values starting at 2, so the accepted lengths are 2 through 15
    /// seconds.
    /// </summary>
    public static readonly int[] Durations = Enumerable.Range(2, 14).ToArray();
    public static readonly string[] Resolutions = ["720p", "1080p"];
    public static readonly string[] AspectRatios = ["16:9", "9:16", "1:1", "4:3", "3:4"];
    /// <summary>
    /// The reference caps apply to each kind separately, not to their sum.
    /// </summary>
    private const int MaxImages = 10, MaxVideos = 5, MaxAudios = 5, MaxPromptCharacters = 5000;

    /// <summary>
    /// Any model with no input mode is outside this contract, which lets callers send only Wan 3
    /// requests here.
    /// </summary>
    public static bool IsWan3(VideoModelId model) => Mode(model) is not null;

    private static bool IsPrime(VideoModelId model) => model is VideoModelId.Wan3PrimeText or VideoModelId.Wan3PrimeFrames
        or VideoModelId.Wan3PrimeReferences or VideoModelId.Wan3PrimeFile or VideoModelId.Wan3PrimeLink;

    /// <summary>
    /// The input mode of a Wan 3 model, or null for any other model.
    /// </summary>
    public static string? Mode(VideoModelId model) => model switch
    {
        VideoModelId.Wan3Text or VideoModelId.Wan3PrimeText => "text",
        VideoModelId.Wan3Frames or VideoModelId.Wan3PrimeFrames => "frames",
        VideoModelId.Wan3References or VideoModelId.Wan3PrimeReferences => "references",
        VideoModelId.Wan3File or VideoModelId.Wan3PrimeFile => "file",
        VideoModelId.Wan3Link or VideoModelId.Wan3PrimeLink => "link",
        _ => null
    };

    /// <summary>
    /// For example "3 Prime · Frames"; the catalog puts "Wan " in front.
    /// </summary>
    public static string Label(VideoModelId model) => (IsPrime(model) ? "3 Prime" : "3") + " · " + Mode(model) switch
    {
        "text" => "Text",
        "frames" => "Frames",
        "references" => "References",
        "file" => "Document",
        "link" => "Webpage",
        _ => throw new ArgumentException("Not a Wan 3 model.", nameof(model))
    };

    /// <summary>
    /// USD per output second; NaN for a resolution the model does not offer. Prime costs twice the
    /// standard rate.
    /// </summary>
    public static double Rate(VideoModelId model, AIProvider provider, string resolution)
    {
        if (!IsWan3(model) || provider is not (AIProvider.Fal or AIProvider.Kie)) return double.NaN;
        // The resolution is lower-cased, so "1080P" prices like "1080p"; any other string yields
        // NaN, and NaN stays NaN when doubled. Example: Prime at 1080p is .15 × 2 = .30 USD per
        // second, so 10 seconds cost 3.00.
        var rate = resolution.ToLowerInvariant() switch { "720p" => .10, "1080p" => .15, _ => double.NaN };
        return IsPrime(model) ? rate * 2 : rate;
    }

    public static string? ValidationMessage(AIProvider provider, VideoGenerationOptions o)
    {
        // Null for a non-Wan 3 model means this contract raises no objection, so other models pass
        // through untouched.
        if (Mode(o.Model) is not { } mode) return null;
        if (provider is not (AIProvider.Fal or AIProvider.Kie)) return "Wan 3 is available through fal.ai and KIE.ai.";
        if (!Durations.Contains(o.Duration) || !Resolutions.Contains(o.Resolution, StringComparer.OrdinalIgnoreCase))
            return "Wan 3 supports 2–15 seconds at 720p or 1080p.";
        // Counts runes rather than UTF-16 chars, so a character outside the Basic Multilingual
        // Plane counts once toward the limit.
        if (o.Prompt.EnumerateRunes().Count() > MaxPromptCharacters) return $"Wan 3 prompts are limited to {MaxPromptCharacters} characters.";
        var images = o.ReferenceImageDataUris?.Count ?? 0;
        var videos = o.ReferenceVideoUrls?.Count ?? 0;
        var audios = o.ReferenceAudioUrls?.Count ?? 0;
        var config = o.RequestOptions ?? new VideoRequestOptions();
        // Checks run in a fixed order and the first failure is reported: mode-specific inputs in
        // the wrong mode, then a source video or Elements in any mode, then the aspect ratio.
        if (mode != "frames" && (o.StartImageDataUri is not null || o.EndImageDataUri is not null))
            return "Start and End frames belong to Wan 3 Frames.";
        if (mode != "references" && images + videos + audios > 0) return "References belong to Wan 3 References.";
        if (o.SourceVideoUrl is not null || (o.Elements?.Count ?? 0) > 0) return "Wan 3 does not accept a source video or Elements.";
        // Frames mode is exempt because Request never sends aspect_ratio for it.
        if (mode != "frames" && !AspectRatios.Contains(o.AspectRatio)) return "Choose a supported Wan 3 aspect ratio.";
        // Arms are tried top to bottom, so in references mode an empty set reports the missing
        // reference before the count limits or the prompt. Text and references need a prompt,
        // frames only a Start frame, file and link only their URL.
        return mode switch
        {
            "text" when string.IsNullOrWhiteSpace(o.Prompt) => "Enter a prompt for Wan 3.",
            "frames" when string.IsNullOrWhiteSpace(o.StartImageDataUri) => "Add the Start frame for Wan 3 Frames.",
            "references" when images + videos + audios == 0 => "Add at least one image, video or voice reference.",
            "references" when images > MaxImages || videos > MaxVideos || audios > MaxAudios
                => $"Wan 3 accepts up to {MaxImages} images, {MaxVideos} videos and {MaxAudios} voice references.",
            "references" when string.IsNullOrWhiteSpace(o.Prompt) => "Enter a prompt for Wan 3 References.",
            "file" when !IsPublicUrl(config.WanDocumentURL) => "Enter a public document URL (http or https).",
            "link" when !IsPublicUrl(config.WanWebURL) => "Enter a public webpage URL (http or https).",
            _ => null
        };
    }

    /// <summary>
    /// Validates first and throws ArgumentException with the user-facing message. KIE.ai wraps the
    /// input under "input" and repeats the endpoint as "model"; fal.ai takes the input as the body.
    /// </summary>
    public static MediaGenerationRequest Request(AIProvider provider, VideoGenerationOptions o)
    {
        if (ValidationMessage(provider, o) is { } reason) throw new ArgumentException(reason, nameof(o));
        var mode = Mode(o.Model)!;
        var config = o.RequestOptions ?? new VideoRequestOptions();
        // The mode picks the task suffix shared by both providers' endpoint names; an unmatched
        // mode falls to text-to-video.
        var task = mode switch
        {
            "frames" => "image-to-video", "references" => "reference-to-video", "file" => "document-to-video",
            "link" => "webpage-to-video", _ => "text-to-video"
        };
        // Example: Prime Frames on KIE.ai becomes "wan/3-0-prime-image-to-video", standard Text on
        // fal.ai becomes "fal-ai/wan/v3/text-to-video".
        var endpoint = provider == AIProvider.Kie
            ? (IsPrime(o.Model) ? "wan/3-0-prime-" : "wan/3-0-") + task
            : (IsPrime(o.Model) ? "fal-ai/wan/v3/prime/" : "fal-ai/wan/v3/") + task;
        var input = new Dictionary<string, object?>
        {
            ["prompt"] = o.Prompt,
            ["duration"] = o.Duration,
            ["resolution"] = o.Resolution.ToLowerInvariant(),
            ["generate_audio"] = o.NativeAudio,
            ["enable_prompt_expansion"] = config.WanPromptExpansion,
        };
        if (mode != "frames") input["aspect_ratio"] = o.AspectRatio;
        // Optional settings are added only when set; otherwise the payload omits their keys
        // instead of sending empty values.
        if (!string.IsNullOrWhiteSpace(config.NegativePrompt)) input["negative_prompt"] = config.NegativePrompt;
        if (config.Seed is { } seed) input["seed"] = seed;
        // Thinking is a fal.ai setting.
        if (provider == AIProvider.Fal) input["enable_thinking"] = config.WanThinking;
        switch (mode)
        {
            case "frames":
                input["image_url"] = o.StartImageDataUri;
                // The End frame is optional; validation requires only the Start frame.
                if (o.EndImageDataUri is not null) input["end_image_url"] = o.EndImageDataUri;
                break;
            case "references":
                // Each list is sent only when non-empty; validation guaranteed that at least one
                // is.
                if (o.ReferenceImageDataUris is { Count: > 0 } images) input["reference_image_urls"] = images;
                if (o.ReferenceVideoUrls is { Count: > 0 } videos) input["reference_video_urls"] = videos;
                if (o.ReferenceAudioUrls is { Count: > 0 } audios) input["reference_audio_urls"] = audios;
                break;
            case "file":
                // Trimmed to match IsPublicUrl, which validated the trimmed value.
                input["document_url"] = config.WanDocumentURL.Trim();
                break;
            case "link":
                input["webpage_url"] = config.WanWebURL.Trim();
                break;
        }
        return provider == AIProvider.Kie
            ? new MediaGenerationRequest(endpoint, new Dictionary<string, object?> { ["model"] = endpoint, ["input"] = input }, "video", ".mp4")
            : new MediaGenerationRequest(endpoint, input, "video", ".mp4");
    }

    /// <summary>
    /// Accepts any absolute http or https URI after trimming. Null, relative paths such as
    /// "docs/a.pdf" and other schemes such as ftp fail.
    /// </summary>
    private static bool IsPublicUrl(string? value) =>
        Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
}
