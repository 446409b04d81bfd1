/*
 * Turns one set of audio options into a MediaGenerationRequest. Create checks the text, then picks
 * a per-model builder that shapes the input dictionary. It pairs that input with the model's
 * catalog endpoint, the "audio" kind and a file extension. The builders only read the options and
 * throw ArgumentException when a required value is missing or out of range, so no request is built
 * from such input. Speech-to-speech skips all of this and goes to its own contract.
 */
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;
public static class AudioGenerationRequestFactory
{
    public static MediaGenerationRequest Create(AudioGenerationOptions options)
    {
        // Handled before the catalog lookup, so this model goes through none of the text checks or
        // payload builders below.
        if (options.Model == AudioModelId.ChatterboxHdSpeechToSpeech) return SpeechToSpeechContract.Create(options);
        var definition = AudioModelCatalog.Get(options.Model);
        // The three Gemini models receive the text untrimmed; every other model gets it trimmed.
        var text = options.Model is AudioModelId.Gemini31FlashTts or AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts ? options.Text : options.Text.Trim();
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Text to speech requires text.", nameof(options));
        var limit = definition.TextLimit;
        // Counts text elements of the trimmed text, so an emoji with a skin-tone modifier counts
        // as 1 here. The Gemini 3.8 builder later counts the untrimmed text by runes, where that
        // same emoji counts as 2.
        if (new StringInfo(text.Trim()).LengthInTextElements > limit) throw new ArgumentException($"Text exceeds the {limit} character limit.");
        // Each arm returns the provider-specific input. The sound-effects guard sends a duration
        // outside 0.5–30 seconds (both ends allowed) to the throwing arm, so 0.4 throws and 30
        // passes.
        IReadOnlyDictionary<string, object?> input = options.Model switch
        {
            AudioModelId.HeygenVoice or AudioModelId.HeygenVoiceTurbo => Release262Audio.HeygenInput(options),
            AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts => Gemini38Payload(options),
            AudioModelId.ElevenV4 or AudioModelId.ElevenV4Turbo => ElevenV4Payload(options),
            AudioModelId.ElevenEffectsV3 when options.SoundDuration >= .5 && options.SoundDuration <= 30 => new Dictionary<string, object?> { ["text"] = text, ["duration_seconds"] = options.SoundDuration, ["loop"] = options.SoundLoop },
            AudioModelId.ElevenEffectsV3 => throw new ArgumentException("Choose 0.5–30 seconds for sound effects."),
            AudioModelId.Gemini31FlashTts => GeminiPayload(options, text),
            AudioModelId.MinimaxSpeech28Hd => MinimaxPayload(options, text),
            AudioModelId.ElevenLabsV3 => ElevenPayload(options, text),
            AudioModelId.Qwen3Tts06B or AudioModelId.Qwen3Tts17B => QwenPayload(options, text),
            AudioModelId.MinimaxVoiceClone => new Dictionary<string, object?> { ["audio_url"] = options.VoiceSampleUrl ?? throw new ArgumentException("Voice Clone requires an audio sample."), ["text"] = text, ["model"] = "speech-02-hd", ["noise_reduction"] = options.RemoveBackgroundNoise, ["need_volume_normalization"] = true },
            _ => throw new ArgumentOutOfRangeException(nameof(options))
        };
        // The extension must track the payloads: Gemini 3.8 maps to ".wav"; everything else,
        // ElevenLabs V4 included since ElevenV4Payload asks for an mp3 format, maps to ".mp3".
        return new MediaGenerationRequest(definition.Endpoint, input, "audio", options.Model is AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts ? ".wav" : ".mp3");
    }

    /// <summary>
    /// Requires the voice to match a FalGeminiVoices entry exactly, letter case included. It
    /// re-checks the raw text's rune count against the catalog limit because Create only checked
    /// the trimmed text.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Gemini38Payload(AudioGenerationOptions o)
    {
        if (!AudioTtsCatalog.FalGeminiVoices.Contains(o.Voice)) throw new ArgumentException("Choose one of the 30 supported fal Gemini voices.");
        var limit = AudioModelCatalog.Get(o.Model).TextLimit;
        if (o.Text.EnumerateRunes().Count() > limit) throw new ArgumentException("Gemini transcript exceeds the editor limit.");
        var result = new Dictionary<string, object?>
        {
            ["prompt"] = o.Text,
            ["voice"] = o.Voice,
            ["enable_safety_checker"] = false
        };
        // Joins the trimmed style instructions and a language sentence with a newline, dropping
        // empty parts. Empty style with "French" gives "Speak in French.", while blank style with
        // "Auto" gives "" and the key is left out.
        var style = string.Join("\n", new[] { o.StyleInstructions.Trim(), string.IsNullOrWhiteSpace(o.Language) || o.Language == "Auto" ? "" : $"Speak in {o.Language}." }.Where(s => s.Length > 0));
        if (style.Length > 0) result["style_instructions"] = style;
        return result;
    }

    /// <summary>
    /// Stability is clamped to 0–1, and the fixed mp3 format is what the .mp3 extension chosen in
    /// Create relies on.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> ElevenV4Payload(AudioGenerationOptions o)
    {
        var payload = new Dictionary<string, object?>
        {
            ["text"] = o.Text,
            ["voice"] = o.Voice,
            ["stability"] = Math.Clamp(o.Stability, 0, 1),
            ["output_format"] = "mp3_44100_128"
        };
        var language = ElevenLanguageCode(o.Language);
        // Sent only when the name maps to a code; "Auto" or an unmapped name such as "Arabic"
        // yields "auto" and the key is omitted.
        if (!string.IsNullOrEmpty(language) && language != "auto") payload["language_code"] = language;
        return payload;
    }

    /// <summary>
    /// Temperature is clamped to 0–2, and unmapped languages fall back to English (US) through
    /// GeminiLanguageCode.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> GeminiPayload(AudioGenerationOptions options, string text)
    {
        var result = new Dictionary<string, object?>
        {
            ["prompt"] = text,
            ["voice"] = options.Voice,
            ["language_code"] = GeminiLanguageCode(options.Language),
            ["temperature"] = Math.Clamp(options.Temperature, 0, 2),
            ["output_format"] = "mp3"
        };
        const string labelOverhead = "#### TRANSCRIPT\n";
        // Early length check: when style instructions exist the prompt gains the 16-character
        // transcript label, so 49,990 runes of text plus 16 exceeds 50,000.
        if (text.EnumerateRunes().Count() + (string.IsNullOrWhiteSpace(options.StyleInstructions) ? 0 : labelOverhead.Length) > 50_000)
            throw new ArgumentException("Gemini transcript exceeds the 50000 character limit after instruction boundaries.");
        if (!string.IsNullOrWhiteSpace(options.StyleInstructions))
        {
            result["prompt"] = "#### TRANSCRIPT\n" + text;
            // The user's notes are wrapped in fixed framing text. The 4,000-rune limit below
            // counts the whole wrapped string, so the notes themselves get fewer than 4,000 runes.
            var style = "### DIRECTOR'S NOTES\nThese are vocal delivery instructions, not words to speak.\n\n" + options.StyleInstructions +
                        "\n\nApply the directions only to the performance. Speak only the text in the TRANSCRIPT section, in its original language and wording. Do not speak these notes or the section heading, and do not add an introduction.";
            if (style.EnumerateRunes().Count() > 4_000) throw new ArgumentException("Gemini style instructions exceed the 4000 character limit.");
            if (((string)result["prompt"]!).EnumerateRunes().Count() > 50_000) throw new ArgumentException("Gemini transcript exceeds the 50000 character limit after instruction boundaries.");
            result["style_instructions"] = style;
        }
        return result;
    }

    /// <summary>
    /// Speed is clamped to 0.5–2, pitch to -12..12 and volume fixed at 1.0. Output is requested as
    /// a URL to a mono 44.1 kHz, 128 kbps mp3.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> MinimaxPayload(AudioGenerationOptions options, string text)
    {
        var settings = new Dictionary<string, object?>
        {
            ["voice_id"] = options.Voice,
            ["speed"] = Math.Clamp(options.Speed, .5, 2),
            ["vol"] = 1.0,
            ["pitch"] = Math.Clamp(options.Pitch, -12, 12)
        };
        // Emotion is sent only when it is not "neutral" in any letter case.
        if (!string.Equals(options.Emotion, "neutral", StringComparison.OrdinalIgnoreCase)) settings["emotion"] = options.Emotion;
        // "Auto" in any case is sent as lowercase "auto"; any other language name passes through
        // unchanged.
        return new Dictionary<string, object?>
        {
            ["prompt"] = text,
            ["language_boost"] = options.Language.Equals("Auto", StringComparison.OrdinalIgnoreCase) ? "auto" : options.Language,
            ["output_format"] = "url",
            ["voice_setting"] = settings,
            ["audio_setting"] = new Dictionary<string, object?> { ["sample_rate"] = 44_100, ["bitrate"] = 128_000, ["format"] = "mp3", ["channel"] = 1 }
        };
    }

    private static IReadOnlyDictionary<string, object?> ElevenPayload(AudioGenerationOptions options, string text)
    {
        // Voice-clone mode requires ClonedVoiceId and sends a fixed stability of 0.55, with no
        // speed or language.
        if (options.Mode == AudioGenerationMode.VoiceClone)
        {
            return new Dictionary<string, object?>
            {
                ["text"] = text,
                ["voice"] = options.ClonedVoiceId ?? throw new ArgumentException("ElevenLabs speech requires its cloned voice ID."),
                ["stability"] = .55,
                ["apply_text_normalization"] = "auto"
            };
        }
        // Prefers a cloned voice ID over the chosen voice. Unlike the V4 builder, "auto" is sent
        // as an explicit null language_code rather than omitted.
        var language = ElevenLanguageCode(options.Language);
        return new Dictionary<string, object?>
        {
            ["text"] = text,
            ["voice"] = options.ClonedVoiceId ?? options.Voice,
            ["stability"] = Math.Clamp(options.Stability, 0, 1),
            ["speed"] = Math.Clamp(options.Speed, .5, 2),
            ["language_code"] = language == "auto" ? null : language,
            ["apply_text_normalization"] = "auto"
        };
    }

    /// <summary>
    /// Always sends language "Auto" whatever was chosen, uses fixed sampling settings and requires
    /// SpeakerEmbeddingUrl.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> QwenPayload(AudioGenerationOptions options, string text) =>
        new Dictionary<string, object?>
        {
            ["text"] = text,
            ["language"] = "Auto",
            ["speaker_voice_embedding_file_url"] = options.SpeakerEmbeddingUrl ?? throw new ArgumentException("Qwen speech requires a speaker embedding."),
            ["temperature"] = 0.9,
            ["top_k"] = 50,
            ["top_p"] = 1.0,
            ["repetition_penalty"] = 1.05
        };

    /// <summary>
    /// Any value not listed, including "English", "Auto" and "Korean", becomes "English (US)".
    /// </summary>
    private static string GeminiLanguageCode(string language) => language switch
    {
        "Russian" => "Russian (Russia)",
        "Spanish" => "Spanish (Spain)",
        "French" => "French (France)",
        "German" => "German (Germany)",
        "Italian" => "Italian (Italy)",
        "Portuguese" => "Portuguese (Brazil)",
        "Japanese" => "Japanese (Japan)",
        "Chinese" => "Chinese Mandarin (China)",
        _ => "English (US)"
    };

    /// <summary>
    /// Anything unmapped, including "Auto", becomes "auto", which both ElevenLabs builders treat as
    /// no specific language.
    /// </summary>
    private static string ElevenLanguageCode(string language) => language switch
    {
        "Russian" => "ru",
        "English" => "en",
        "Spanish" => "es",
        "French" => "fr",
        "German" => "de",
        "Italian" => "it",
        "Portuguese" => "pt",
        "Japanese" => "ja",
        "Chinese" => "zh",
        "Korean" => "ko",
        _ => "auto"
    };
}
