/*
 * Keeps a static table of audio model definitions keyed by model id and answers lookups by id,
 * generation mode and display name. Mode lists are turned into definitions through the same table,
 * so every listed id needs an entry. When a saved generation is recreated, its mode comes from the
 * stored options only if they agree with the record's model; otherwise the mode is inferred from
 * the model alone.
 */
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;
public static class AudioModelCatalog
{
    /// <summary>
    /// Returns definitions in the order written for the mode, and an unknown mode gives an empty
    /// list. Qwen and MiniMax Voice Clone appear in no list, so ForMode never returns them.
    /// </summary>
    public static IReadOnlyList<AudioModelDefinition> ForMode(AudioGenerationMode mode) => (mode switch
    {
        AudioGenerationMode.TextToSpeech => [AudioModelId.Gemini38FlashTts, AudioModelId.Gemini38FlashLiteTts, AudioModelId.Gemini31FlashTts, AudioModelId.MinimaxSpeech28Hd, AudioModelId.ElevenV4, AudioModelId.ElevenV4Turbo, AudioModelId.ElevenLabsV3, AudioModelId.SunoSpeech, AudioModelId.HeygenVoice, AudioModelId.HeygenVoiceTurbo],
        AudioGenerationMode.VoiceClone => [AudioModelId.ChatterboxHdSpeechToSpeech],
        AudioGenerationMode.Music => [AudioModelId.Suno],
        AudioGenerationMode.SoundEffects => [AudioModelId.ElevenEffectsV3],
        _ => Array.Empty<AudioModelId>()
    }).Select(Get).ToArray();
    /// <summary>
    /// Builds a fresh array on each call. Its order follows dictionary enumeration, not the ForMode
    /// order.
    /// </summary>
    public static IReadOnlyCollection<AudioModelDefinition> All => Definitions.Values.ToArray();
    /// <summary>
    /// Each entry's key matches the id given as its first argument. Get, and through it ForMode,
    /// throws KeyNotFoundException for an id with no entry.
    /// </summary>
    static readonly IReadOnlyDictionary<AudioModelId, AudioModelDefinition> Definitions = new Dictionary<AudioModelId, AudioModelDefinition>
    {
        [AudioModelId.SunoSpeech] = new(AudioModelId.SunoSpeech, "Suno Speech", "ai-music-api/speech", "", "Auto", 5000, 0),
        [AudioModelId.HeygenVoice] = new(AudioModelId.HeygenVoice, "HeyGen Voice", "heygen/heygen-voice", "Jonah", "Auto", 5000, 0.015),
        [AudioModelId.HeygenVoiceTurbo] = new(AudioModelId.HeygenVoiceTurbo, "HeyGen Voice Turbo", "heygen/heygen-voice/turbo", "Jonah", "Auto", 5000, 0.002),
        [AudioModelId.ChatterboxHdSpeechToSpeech] = new(AudioModelId.ChatterboxHdSpeechToSpeech, "ChatterboxHD Speech-to-Speech", "resemble-ai/chatterboxhd/speech-to-speech", "", "Auto", 0, 0),
        [AudioModelId.Qwen3Tts06B] = new(AudioModelId.Qwen3Tts06B, "Qwen3 TTS 0.6B Voice Clone", "fal-ai/qwen-3-tts/text-to-speech/0.6b", "", "Auto", 5000, 0.07),
        [AudioModelId.Qwen3Tts17B] = new(AudioModelId.Qwen3Tts17B, "Qwen3 TTS 1.7B Voice Clone", "fal-ai/qwen-3-tts/text-to-speech/1.7b", "", "Auto", 5000, 0.09),
        [AudioModelId.MinimaxVoiceClone] = new(AudioModelId.MinimaxVoiceClone, "MiniMax Voice Clone", "fal-ai/minimax/voice-clone", "", "Auto", 5000, 0.30),
        [AudioModelId.Suno] = new(AudioModelId.Suno, "Suno Music", "suno/generate-music", "", "Auto", 5000, 0.06),
        [AudioModelId.Gemini38FlashLiteTts] = new(AudioModelId.Gemini38FlashLiteTts, "Gemini 3.8 Flash Lite TTS", "google/gemini-3.8-flash-lite-tts", "Kore", "Russian", 10000, 0.03),
        [AudioModelId.ElevenV4] = new(AudioModelId.ElevenV4, "ElevenLabs V4", "elevenlabs/tts/eleven-v4", "Rachel", "Russian", 5000, 0.08),
        [AudioModelId.ElevenV4Turbo] = new(AudioModelId.ElevenV4Turbo, "ElevenLabs V4 Turbo", "elevenlabs/tts/eleven-v4-turbo", "Rachel", "Russian", 5000, 0.04),
        [AudioModelId.ElevenEffectsV3] = new(AudioModelId.ElevenEffectsV3, "ElevenLabs Sound Effects V3", "elevenlabs/sound-effects/v3", "", "Auto", 450, 0),
        [AudioModelId.Gemini38FlashTts] = new(AudioModelId.Gemini38FlashTts, "Gemini 3.8 Flash TTS", "google/gemini-3.8-flash-tts", "Kore", "Russian", 10_000, 0.045),
        [AudioModelId.Gemini31FlashTts] = new(AudioModelId.Gemini31FlashTts, "Gemini 3.1 Flash TTS", "fal-ai/gemini-3.1-flash-tts", "Kore", "Russian", 5000, 0.05),
        [AudioModelId.MinimaxSpeech28Hd] = new(AudioModelId.MinimaxSpeech28Hd, "MiniMax Speech 2.8 HD", "fal-ai/minimax/speech-2.8-hd", "Wise_Woman", "Russian", 5000, 0.1),
        [AudioModelId.ElevenLabsV3] = new(AudioModelId.ElevenLabsV3, "ElevenLabs V3", "fal-ai/elevenlabs/tts/eleven-v3", "Rachel", "Russian", 5000, 0.1)
    };
    public static AudioModelDefinition Get(AudioModelId id) => Definitions[id];

    /// <summary>
    /// Stored options count only if their model equals the given one and that model is valid for
    /// the stored mode. Under VoiceClone the four clone models are also accepted, although
    /// ForMode(VoiceClone) lists only ChatterboxHD.
    /// </summary>
    public static AudioGenerationMode ResolveRecreationMode(GenerationRecord record, AudioModelId model)
    {
        if (!string.IsNullOrWhiteSpace(record.GenerationOptionsJson))
        {
            try
            {
                // Web defaults read camelCase property names case-insensitively.
                var options = JsonSerializer.Deserialize<AudioGenerationOptions>(record.GenerationOptionsJson, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                if (options?.Model == model &&
                    (ForMode(options.Mode).Any(definition => definition.Id == model) ||
                     (options.Mode == AudioGenerationMode.VoiceClone && model is AudioModelId.Qwen3Tts06B or AudioModelId.Qwen3Tts17B or AudioModelId.MinimaxVoiceClone or AudioModelId.ChatterboxHdSpeechToSpeech)))
                {
                    return options.Mode;
                }
            }
            catch (JsonException) { }
        }

        // Example: an ElevenLabsV3 record stored as VoiceClone fails the check above, because that
        // model is neither in the VoiceClone list nor among the four extra ids. It becomes
        // VoiceClone here only if the record has reference paths, and TextToSpeech otherwise.
        return model switch
        {
            AudioModelId.Suno => AudioGenerationMode.Music,
            AudioModelId.ElevenEffectsV3 => AudioGenerationMode.SoundEffects,
            AudioModelId.Qwen3Tts06B or AudioModelId.Qwen3Tts17B or AudioModelId.MinimaxVoiceClone or AudioModelId.ChatterboxHdSpeechToSpeech => AudioGenerationMode.VoiceClone,
            AudioModelId.ElevenLabsV3 when record.ReferencePaths.Count > 0 => AudioGenerationMode.VoiceClone,
            _ => AudioGenerationMode.TextToSpeech
        };
    }
    /// <summary>
    /// Matches the display name case-insensitively and returns the first match, or null when none
    /// matches.
    /// </summary>
    public static AudioModelDefinition? FindByDisplayName(string displayName) =>
        Definitions.Values.FirstOrDefault(model => model.DisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase));
}
