/*
 * Decides whether image, video and audio options can be sent, and reduces options to a pricing
 * key. Each availability check returns null when the input is usable, or the first message that
 * blocks it. Cheap catalog and prompt rules run first, and the real provider request is built last
 * so that the factory's ArgumentException becomes that message. The pricing key is a SHA-256 hash
 * of the options with fields that do not affect price blanked.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class GenerationInputAvailability
{
    public static string? Image(AIProvider provider, ImageGenerationOptions options)
    {
        // Topaz Image Enhance and Seedream 5.5 Layerize may run with no prompt; every other image
        // model needs one.
        if (options.Model is not ImageModelId.TopazImageEnhance and not ImageModelId.Seedream55Layerize &&
            string.IsNullOrWhiteSpace(options.Prompt)) return "Prompt is empty.";
        return RequestValidation(() => ProviderRequestFactory.CreateImage(provider, options));
    }

    public static string? Video(AIProvider provider, VideoGenerationOptions options, string? originalPrompt = null)
    {
        // The catalog's RequiresPrompt, with provider options applied, decides if a prompt is
        // needed. originalPrompt, when given, is checked instead of options.Prompt. A non-empty
        // MultiPrompt, or Kling4 shots on Kie for any model except Kling4Edit, counts as a prompt.
        if (!ProviderModelCatalog.Supports(provider, options.Model))
            return "Video model is unavailable through this provider.";
        if (ProviderModelCatalog.WithProviderOptions(provider, VideoModelCatalog.Get(options.Model)).RequiresPrompt &&
            string.IsNullOrWhiteSpace(originalPrompt ?? options.Prompt) &&
            options.MultiPrompt is not { Count: > 0 } &&
            !(provider == AIProvider.Kie &&
              options.Model != VideoModelId.Kling4Edit &&
              options.Kling4?.Shots is { Count: > 0 }))
            return options.Model != VideoModelId.KlingLipSyncText ? "Prompt is empty." : "Add text for Lip Sync.";
        // The order is range checks, then Seedance reference checks, then building the request;
        // the first failure is returned.
        if (VideoInputValidator.ValidationMessage(provider, options) is { } rangeError) return rangeError;
        if (VideoGenerationRequestFactory.IsSeedance(options.Model) &&
            SeedanceReferenceValidator.ValidationMessage(provider, options) is { } seedanceError)
            return seedanceError;
        return RequestValidation(() => ProviderRequestFactory.CreateVideo(provider, options));
    }

    public static string? Audio(AIProvider provider, AudioGenerationOptions options)
    {
        if (!ProviderModelCatalog.GetAudio(provider, options.Mode).Any(model => model.Id == options.Model))
            return "Audio model is unavailable for this mode and provider.";
        // Voice clone is the only mode here that needs a voice sample.
        if (options.Mode == AudioGenerationMode.VoiceClone && string.IsNullOrWhiteSpace(options.VoiceSampleUrl))
            return "Add a voice sample.";
        // Placeholders fill SpeakerEmbeddingUrl and ClonedVoiceId only when they are null, so
        // values the user gave are still validated.
        return RequestValidation(() => ProviderRequestFactory.CreateAudio(provider, options with
        {
            SpeakerEmbeddingUrl = options.SpeakerEmbeddingUrl ?? "https://fal.media/validation/embedding",
            ClonedVoiceId = options.ClonedVoiceId ?? "validation-voice"
        }));
    }

    /// <summary>
    /// Builds the request only to see whether it throws; only ArgumentException becomes a message.
    /// Other exceptions propagate.
    /// </summary>
    private static string? RequestValidation(Func<MediaGenerationRequest> request)
    {
        try { request(); return null; }
        catch (ArgumentException error) { return Message(error); }
    }

    /// <summary>
    /// A refused request as the window words it: the first line, without a trailing carriage
    /// return or the parameter name .NET adds.
    /// </summary>
    public static string Message(ArgumentException error) => error.Message.Split('\n')[0].TrimEnd('\r').Split(" (Parameter")[0];
}

/// <summary>
/// Two option sets give the same key only when provider, priced options and account all match.
/// </summary>
public static class GenerationPricingConfiguration
{
    /// <summary>
    /// The prompt text drops out of the key, except for Kie GPT Image 2.6 premium models, where its
    /// rune count stays; for example, a 12-rune prompt becomes "12". References keep only their
    /// count.
    /// </summary>
    public static string ForImage(AIProvider provider, ImageGenerationOptions options, string? accountIdentity = null) =>
        Hash(provider, options with
        {
            Prompt = provider == AIProvider.Kie && GptImage26.IsGptImage26Premium(options.Model)
                ? options.Prompt.EnumerateRunes().Count().ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "",
            ReferenceDataUris = [.. Enumerable.Repeat("reference", options.ReferenceDataUris.Count)]
        }, accountIdentity);

    /// <summary>
    /// Prompts, shot prompts, media metadata and reference tokens are cleared; the number of shots
    /// still counts.
    /// </summary>
    public static string ForVideo(AIProvider provider, VideoGenerationOptions options, string? accountIdentity = null) =>
        Hash(provider, options with
        {
            Prompt = "",
            MultiPrompt = options.MultiPrompt?.Select(shot => shot with { Prompt = "" }).ToArray(),
            SourceVideoMetadata = null,
            ReferenceVideoMetadata = null,
            SourceAudioMetadata = null,
            ReferenceAudioMetadata = null,
            ReferenceTokens = null
        }, accountIdentity);


    /// <summary>
    /// Audio options are hashed unchanged, including any text.
    /// </summary>
    public static string ForAudio(AIProvider provider, AudioGenerationOptions options, string? accountIdentity = null) =>
        Hash(provider, options, accountIdentity);

    /// <summary>
    /// The JSON of provider, options and account is hashed and returned as 64 uppercase hex
    /// characters; a null account is serialized as null.
    /// </summary>
    private static string Hash<T>(AIProvider provider, T options, string? accountIdentity) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { provider, options, accountIdentity })));
}
