/*
 * Supplies per-model language lists and the fixed Gemini voice names, and maps loose language
 * input to the names those lists use. Voice previews build on this. The language is first
 * normalized against the model, then a sample sentence is picked for it. The preview options and
 * cache file name come from the model, voice and normalized language.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;
public static class AudioTtsCatalog
{
    /// <summary>
    /// Exactly 30 names. Gemini 3.8 requests accept a voice only if it matches one of these with
    /// the same letter case.
    /// </summary>
    public static readonly string[] FalGeminiVoices =
    [
        "Achernar","Achird","Algenib","Algieba","Alnilam","Aoede","Autonoe","Callirrhoe","Charon",
        "Despina","Enceladus","Erinome","Fenrir","Gacrux","Iapetus","Kore","Laomedeia","Leda",
        "Orus","Pulcherrima","Puck","Rasalgethi","Sadachbia","Sadaltager","Schedar","Sulafat",
        "Umbriel","Vindemiatrix","Zephyr","Zubenelgenubi"
    ];

    /// <summary>
    /// The Gemini models have no "Auto" entry. Models not listed get an empty list, so
    /// NormalizeLanguage always returns the catalog default for them.
    /// </summary>
    public static IReadOnlyList<string> Languages(AudioModelId model) => model switch
    {
        AudioModelId.HeygenVoice or AudioModelId.HeygenVoiceTurbo => ["Auto", "Russian", "English", "Spanish", "French", "German", "Italian", "Portuguese", "Japanese", "Chinese", "Korean"],
        AudioModelId.Gemini31FlashTts or AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts => ["Russian","English","Spanish","French","German","Italian","Portuguese","Japanese","Chinese"],
        AudioModelId.MinimaxSpeech28Hd => ["Auto","Russian","English","Chinese","Japanese","Korean","Spanish","French","German","Italian","Portuguese","Arabic","Hindi"],
        AudioModelId.ElevenLabsV3 or AudioModelId.ElevenV4 or AudioModelId.ElevenV4Turbo => ["Auto","Russian","English","Spanish","French","German","Italian","Portuguese","Japanese","Chinese","Korean"],
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// Lowercases the trimmed input so locale codes and provider labels map to one canonical name;
    /// unknown input is kept trimmed as typed. The result stands only if the model lists it,
    /// otherwise the catalog default is used. For example, "en-GB" for Gemini 3.8 gives "English",
    /// while "Auto" for any Gemini model falls back to the default.
    /// </summary>
    public static string NormalizeLanguage(AudioModelId model, string? selection)
    {
        var value = selection?.Trim() ?? "";
        var normalized = value.ToLowerInvariant() switch
        {
            "auto" => "Auto",
            "ru" or "ru-ru" or "russian (russia)" or "russian" => "Russian",
            "en" or "en-us" or "en-gb" or "english" or "english (us)" or "english (uk)" => "English",
            "es" or "es-es" or "spanish" or "spanish (spain)" => "Spanish",
            "fr" or "fr-fr" or "french (france)" or "french" => "French",
            "de" or "de-de" or "german (germany)" or "german" => "German",
            "it" or "it-it" or "italian" or "italian (italy)" => "Italian",
            "pt" or "pt-br" or "portuguese (brazil)" or "portuguese" => "Portuguese",
            "ja" or "ja-jp" or "japanese (japan)" or "japanese" => "Japanese",
            "zh" or "zh-cn" or "chinese" or "chinese (mandarin, simplified)" or "chinese mandarin (china)" => "Chinese",
            "ko" or "ko-kr" or "korean" => "Korean",
            "ar" or "arabic" => "Arabic",
            "hi" or "hindi" => "Hindi",
            _ => value
        };
        return Languages(model).Contains(normalized) ? normalized : AudioModelCatalog.Get(model).DefaultLanguage;
    }

    /// <summary>
    /// Only Russian and English have their own sentence; every other language gets the shorter
    /// English text.
    /// </summary>
    public static string PreviewText(AudioModelId model, string language) => NormalizeLanguage(model, language) switch
    {
        "Russian" => "Привет. Это короткий тест голоса для TalnoVel. Так звучит выбранный голос.",
        "English" => "Hello. This is a short TalnoVel voice preview. This is how the selected voice sounds.",
        _ => "Hello. This is a short TalnoVel voice preview."
    };

    public static AudioGenerationOptions PreviewOptions(AudioModelId model, string voice, string language, double stability = .5, double temperature = 1)
    {
        if (!AudioModelCatalog.ForMode(AudioGenerationMode.TextToSpeech).Any(x => x.Id == model)) throw new ArgumentException("Voice preview is available for Text to Speech models.");
        if (string.IsNullOrWhiteSpace(voice)) throw new ArgumentException("Choose a voice first.");
        language = NormalizeLanguage(model, language);
        return new(model, PreviewText(model, language), voice, language, "Clear natural preview voice sample.", Temperature: temperature, Stability: stability);
    }

    public static string PreviewCacheName(AudioGenerationOptions options, AIProvider provider = AIProvider.Fal)
    {
        var raw = $"{options.Model}-{options.Voice}-{NormalizeLanguage(options.Model, options.Language)}";
        // Splits on every distinct non-alphanumeric character present and rejoins with hyphens.
        // MinimaxSpeech28Hd, Wise_Woman and Russian give
        // "minimaxspeech28hd-wise-woman-russian.mp3" for fal, and other providers add their
        // lowercase name as a prefix.
        var clean = string.Join("-", raw.Split(raw.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries));
        return (provider == AIProvider.Fal ? "" : provider.ToString().ToLowerInvariant() + "-") + clean.ToLowerInvariant() + ".mp3";
    }
}
