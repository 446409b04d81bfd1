/*
 * Validates audio-generation options and turns them into a MediaGenerationRequest whose payload
 * nests an input dictionary under a model path and callback URL. Create branches on the operation.
 * Sound requests go to the sounds endpoint, and song requests go to the generate endpoint, with
 * song checks split between custom mode and description mode. PersonaPayload checks a persona
 * request and returns the same three-key envelope as a plain dictionary. Every check throws
 * ArgumentException with a user-facing message before any payload is built.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class SunoRequestFactory
{
    public const string CallbackUrl = "https://api.media-callback.example/api/kie-callback";
    /// <summary>
    /// Accepted model versions, checked by both the sound and song paths.
    /// </summary>
    public static readonly string[] SongModels = ["V6", "V6_MINI", "V6_WILD"];
    /// <summary>
    /// Twelve minor keys, then twelve major keys; a blank key means Auto and is left out of the
    /// payload instead of being checked here.
    /// </summary>
    public static readonly string[] SoundKeys =
        ["Cm","C#m","Dm","D#m","Em","Fm","F#m","Gm","G#m","Am","A#m","Bm",
         "C","C#","D","D#","E","F","F#","G","G#","A","A#","B"];

    /// <summary>
    /// Counts Unicode scalar values rather than UTF-16 chars, so an emoji made of a surrogate pair
    /// counts as 1 toward each limit, not 2.
    /// </summary>
    private static int Count(string text) => text.EnumerateRunes().Count();
    public static MediaGenerationRequest Create(AudioGenerationOptions options)
    {
        // A missing options block falls back to defaults, so validation still runs against default
        // values.
        SunoGenerationOptions suno = options.Suno ?? new();
        if (suno.Operation == "sounds")
        {
            if (string.IsNullOrWhiteSpace(options.Text) || Count(options.Text) > 500) throw new ArgumentException("Describe a sound in 1–500 characters.");
            // Tempo is optional, and null means Auto; a set value of 0 or 301 is rejected, while
            // 120 passes.
            if (suno.SoundTempo is { } tempo && tempo is < 1 or > 300) throw new ArgumentException("Sound tempo must be Auto or 1–300 BPM.");
            if (!SongModels.Contains(suno.ModelVersion)) throw new ArgumentException("Choose an available Suno V6 model.");
            var result = new Dictionary<string, object>
            {
                ["prompt"] = options.Text,
                ["model"] = suno.ModelVersion,
                ["sound_loop"] = suno.SoundLoop,
                ["grab_lyrics"] = suno.GrabLyrics
            };
            // sound_tempo and sound_key are written only when given, so Auto is expressed by
            // leaving the key out.
            if (suno.SoundTempo is { } soundTempo) result["sound_tempo"] = soundTempo;
            if (!string.IsNullOrWhiteSpace(suno.SoundKey))
            {
                if (!SoundKeys.Contains(suno.SoundKey)) throw new ArgumentException("Choose a supported sound key or Auto.");
                result["sound_key"] = suno.SoundKey;
            }
            return Wrap("ai-music-api/sounds", result);
        }
        // Any operation other than sounds or song, including null, is rejected here.
        if (suno.Operation != "song") throw new ArgumentException("Choose song or sound generation.");
        if (!SongModels.Contains(suno.ModelVersion)) throw new ArgumentException("Choose an available Suno V6 model.");
        // The excluded-tags length matters only in custom mode, since only that mode sends
        // negative_tags.
        if (Count(suno.Style) > 1000 || (suno.CustomMode && Count(suno.NegativeTags) > 1000))
            throw new ArgumentException("Style and excluded tags accept up to 1000 characters each.");
        Dictionary<string, object> input = new()
        {
            ["custom_mode"] = suno.CustomMode,
            ["instrumental"] = suno.Instrumental,
            ["model"] = suno.ModelVersion
        };
        if (suno.CustomMode)
        {
            if (string.IsNullOrWhiteSpace(suno.Title) || Count(suno.Title) > 80) throw new ArgumentException("Track title requires 1–80 characters.");
            if (!suno.Instrumental && Count(options.Text) > 5000) throw new ArgumentException("Lyrics accept up to 5000 characters.");
            // Custom mode needs at least one content source: a style, excluded tags, or lyrics
            // that will actually be sent, meaning the track is not instrumental and the text is
            // not blank.
            if (string.IsNullOrWhiteSpace(suno.Style) && string.IsNullOrWhiteSpace(suno.NegativeTags) && (suno.Instrumental || string.IsNullOrWhiteSpace(options.Text)))
                throw new ArgumentException("Add musical style, lyrics or excluded tags.");
            if (suno.Duration is < 10 or > 360) throw new ArgumentException("Suno duration must be 10–360 seconds.");
            if (suno.ImageUrls?.Count > 0 || suno.VideoUrls?.Count > 0 || suno.AudioUrls?.Count > 0) throw new ArgumentException("Suno media references are available in Description mode.");
            input["title"] = suno.Title;
            input["duration"] = suno.Duration;
            // Out-of-range tuning values are clamped rather than rejected, so a variety of 7
            // becomes 4 and a style weight of -0.2 becomes 0.0.
            input["variety"] = Math.Clamp(suno.Variety, 0, 4);
            if (!suno.Instrumental && !string.IsNullOrWhiteSpace(options.Text)) input["lyrics"] = options.Text;
            input["style_weight"] = Math.Clamp(suno.StyleWeight, 0.0, 1.0);
            input["weirdness_constraint"] = Math.Clamp(suno.WeirdnessConstraint, 0.0, 1.0);
            // Audio weight and vocal gender are sent only with vocals; a gender other than m or f
            // is dropped without an error.
            if (!suno.Instrumental)
            {
                input["audio_weight"] = Math.Clamp(suno.AudioWeight, 0.0, 1.0);
                if (suno.VocalGender is "m" or "f") input["vocal_gender"] = suno.VocalGender;
            }
        }
        else
        {
            if (Count(options.Text) > 3000) throw new ArgumentException("Suno description accepts up to 3000 characters.");
            if (Count(suno.SimpleLyrics) > 5000) throw new ArgumentException("Lyrics attachment accepts up to 5000 characters.");
            IReadOnlyList<string> images = suno.ImageUrls ?? [], videos = suno.VideoUrls ?? [], audios = suno.AudioUrls ?? [];
            // Style and the lyrics attachment each count as one attachment, so 5 images, 1 video,
            // 3 audio files, a style and lyrics total 11 and fail.
            if (images.Count > 5 || videos.Count > 1 || images.Count + videos.Count + audios.Count + (string.IsNullOrWhiteSpace(suno.Style) ? 0 : 1) + (string.IsNullOrWhiteSpace(suno.SimpleLyrics) ? 0 : 1) > 10)
                throw new ArgumentException("Suno accepts up to 5 images, 1 video and 10 attachments total.");
            // At least one of media, style or lyrics is required; the description text alone does
            // not satisfy this.
            if (images.Count + videos.Count + audios.Count == 0 && string.IsNullOrWhiteSpace(suno.Style) && string.IsNullOrWhiteSpace(suno.SimpleLyrics))
                throw new ArgumentException("Add a musical style, lyrics attachment or media reference for Suno Description mode.");
            // Unlike sound generation, the prompt is optional in description mode and is sent only
            // when not blank.
            if (!string.IsNullOrWhiteSpace(options.Text)) input["prompt"] = options.Text;
            if (!string.IsNullOrWhiteSpace(suno.SimpleLyrics)) input["lyrics"] = suno.SimpleLyrics;
            if (images.Count > 0) input["image_urls"] = images;
            if (videos.Count > 0) input["video_urls"] = videos;
            if (audios.Count > 0) input["audio_urls"] = audios;
        }
        // Style applies to both song modes, so it is written after the branch.
        if (!string.IsNullOrWhiteSpace(suno.Style)) input["style"] = suno.Style;
        if (suno.CustomMode && !string.IsNullOrWhiteSpace(suno.NegativeTags)) input["negative_tags"] = suno.NegativeTags;
        if (!string.IsNullOrWhiteSpace(suno.PersonaId))
        {
            input["persona_id"] = suno.PersonaId;
            // Any persona model other than voice_persona, including null, maps to style_persona.
            input["persona_model"] = suno.PersonaModel == "voice_persona" ? "voice_persona" : "style_persona";
        }
        return Wrap("ai-music-api/generate", input);
    }

    public static IReadOnlyDictionary<string, object> PersonaPayload(SunoPersonaRequest request)
    {
        // All four identifying fields are required, and a blank value counts as missing.
        if (new[] { request.TaskId, request.AudioId, request.Name, request.Description }.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Choose a completed Suno track and enter a persona name and description.");
        // Each bound must be finite; the start must not be negative, and the end must exceed the
        // start, or exceed 0 when the start is null.
        if (request.VocalStart is { } start && (!double.IsFinite(start) || start < 0) || request.VocalEnd is { } end && (!double.IsFinite(end) || end <= request.VocalStart.GetValueOrDefault()))
            throw new ArgumentException("Choose a valid vocal interval.");
        // Positions come as a pair: both null, or both set with a 10–30 second span, so 12.5 to 40
        // gives 27.5 and passes, while 0 to 45 fails.
        if ((request.VocalStart is null) != (request.VocalEnd is null) || request.VocalStart is { } s && request.VocalEnd is { } e && e - s is < 10 or > 30)
            throw new ArgumentException("Choose a 10–30 second vocal interval, or leave both positions empty.");
        Dictionary<string, object> input = new()
        {
            ["task_id"] = request.TaskId,
            ["audio_id"] = request.AudioId,
            ["name"] = request.Name.Trim(),
            ["description"] = request.Description.Trim()
        };
        if (request.VocalStart is { } vocalStart) input["vocal_start"] = vocalStart;
        if (request.VocalEnd is { } vocalEnd) input["vocal_end"] = vocalEnd;
        if (!string.IsNullOrWhiteSpace(request.Style)) input["style"] = request.Style;
        // Same envelope as Wrap, but returned as a bare dictionary rather than a
        // MediaGenerationRequest.
        return new Dictionary<string, object>
        {
            ["model"] = "ai-music-api/generate-persona",
            ["callBackUrl"] = CallbackUrl,
            ["input"] = input
        };
    }
    /// <summary>
    /// The model path is used both as the request's model and inside the payload, next to the
    /// callback URL, and the output is tagged as audio with a .mp3 extension.
    /// </summary>
    private static MediaGenerationRequest Wrap(string model, Dictionary<string, object> input) =>
        new(model, new Dictionary<string, object> { ["model"] = model, ["callBackUrl"] = CallbackUrl, ["input"] = input }, "audio", ".mp3");
}
