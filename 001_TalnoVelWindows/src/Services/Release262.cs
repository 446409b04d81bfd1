using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// The KIE.ai video modes of release 2.6.2: the catalog modes that KIE.ai serves from the shared
/// video catalog, and Gemini Omni.
/// </summary>
public static class Release262Video
{
    public static bool IsKieOmni(VideoModelId model) => model is VideoModelId.GeminiOmniFlash
        or VideoModelId.GeminiOmniFlashImage or VideoModelId.GeminiOmniFlashReference or VideoModelId.GeminiOmniFlashEdit;

    /// <summary>
    /// A catalog mode is served by KIE.ai only when the catalog has a KIE.ai form of it.
    /// </summary>
    public static bool IsKieCatalog(VideoModelId model) => FalCatalogVideo.Get(model, AIProvider.Kie) is not null;

    /// <summary>
    /// Builds the catalog request with KIE.ai's endpoint and input keys, applies the contract's
    /// safety defaults and wraps the input for the KIE.ai task API. Invalid options throw
    /// ArgumentException with the message shown to the user.
    /// </summary>
    public static MediaGenerationRequest KieRequest(VideoGenerationOptions options)
    {
        var mode = FalCatalogVideo.Get(options.Model, AIProvider.Kie)
            ?? throw new ArgumentException("This mode is unavailable through KIE.ai.");
        var contract = KieModelContract.Get(options.Model)!;
        var input = new Dictionary<string, object?>(mode.Request(options).Payload);
        KieModelContract.ApplySafetyDefaults(input, contract);
        KieModelContract.KeepSupportedInputFields(input, contract, mode.Endpoint);
        return new(mode.Endpoint, new Dictionary<string, object?> { ["model"] = mode.Endpoint, ["input"] = input }, "video", ".mp4");
    }
}

/// <summary>
/// The speech models of release 2.6.2: HeyGen Voice on fal.ai and Suno Speech on KIE.ai, both
/// driven by the shared speech settings.
/// </summary>
public static class Release262Audio
{
    public static IReadOnlyList<string> CreationModes { get; } = ["Description", "Own lyrics", "Instrumental"];
    public static IReadOnlyList<AudioModelId> HeygenModels { get; } = [AudioModelId.HeygenVoice, AudioModelId.HeygenVoiceTurbo];
    public static IReadOnlyList<string> HeygenVoices { get; } = ["Jonah", "Nadine", "Tabitha", "Soren", "Elowen", "Vincent", "Jocelyn", "Marielle",
        "Corinne", "Lucian", "Kieran", "Hugh", "Noelle", "Bram", "Ewan", "Iona", "Cecily", "Simon", "Weston", "Felicity", "Gareth", "Rory", "Meredith", "Sabrina"];

    public static bool IsHeygen(AudioModelId model) => HeygenModels.Contains(model);

    public static IReadOnlyDictionary<string, object?> HeygenInput(AudioGenerationOptions options)
    {
        var voice = string.IsNullOrWhiteSpace(options.Voice) ? HeygenVoices[0] : options.Voice;
        if (!HeygenVoices.Contains(voice)) throw new ArgumentException("Choose a supported HeyGen voice.");
        var speech = options.Speech ?? new SpeechGenerationOptions();
        var input = new Dictionary<string, object?>
        {
            ["text"] = options.Text.Trim(),
            ["voice"] = voice,
            ["speed"] = double.IsFinite(options.Speed) ? Math.Clamp(options.Speed, 0.5, 2) : 1,
            ["expressiveness"] = speech.Expressiveness,
        };
        // A reference recording of one speaker replaces the public voice.
        if (!string.IsNullOrWhiteSpace(options.VoiceSampleUrl)) input["reference_audio_url"] = options.VoiceSampleUrl;
        // "Auto" leaves the language to the model.
        if (!string.IsNullOrWhiteSpace(options.Language) && options.Language != "Auto") input["language"] = options.Language;
        return input;
    }

    /// <summary>
    /// Own script speaks the text as written; otherwise the text describes what to say.
    /// </summary>
    public static Dictionary<string, object?> SunoInput(AudioGenerationOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.Text)) throw new ArgumentException("Suno Speech requires text.");
        var speech = options.Speech ?? new SpeechGenerationOptions();
        return new Dictionary<string, object?>
        {
            [speech.OwnScript ? "script" : "prompt"] = options.Text.Trim(),
            ["variety"] = Math.Clamp(speech.Variety, 0, 4),
            ["gender"] = speech.Gender is "m" or "f" ? speech.Gender : "auto",
            ["background_music"] = speech.BackgroundMusic,
            ["expressiveness"] = double.IsFinite(speech.Expressiveness) ? Math.Clamp(speech.Expressiveness, 0, 1) : 1,
        };
    }
}
