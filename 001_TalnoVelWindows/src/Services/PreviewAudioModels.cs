/*
 * Data types for previewing dialogue audio and separating audio into stems, plus shared helpers in
 * PreviewAudioContract. A dialogue document holds speakers and lines, and each line points to its
 * speaker by the Id string. A line's fingerprint hashes its text together with every speaker
 * property, so changing any speaker setting makes an earlier render stale. The helpers hash
 * strings and files, check tempo factors, build stem-separation requests, derive stem labels from
 * URLs, and save and load these types as JSON.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed class PreviewDialogueSpeaker
{
    /// <summary>
    /// Each new speaker gets a fresh hyphen-less GUID, giving lines a distinct key to refer to.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Speaker";
    public string Voice { get; set; } = "Kore";
    public string Language { get; set; } = "Russian";
    public string Style { get; set; } = "";
    public AIProvider Provider { get; set; }
    public AudioModelId Model { get; set; }

    /// <summary>
    /// Provider is not passed on; only model, text, voice, language and style go into the options.
    /// </summary>
    public AudioGenerationOptions Options(string text) => new(
        Model, text, Voice, Language, Style);
}
public sealed class PreviewDialogueLine
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SpeakerId { get; set; } = "";
    public string Text { get; set; } = "";
    public double PauseAfter { get; set; } = 0.3;
    public string? AudioPath { get; set; }
    public string? RenderedFingerprint { get; set; }
    public string? SubmittedFingerprint { get; set; }
    public string? SubmittedAccount { get; set; }
    public string? ProjectId { get; set; }
    public bool SubmissionStarted { get; set; }
    public FalQueueSubmission? Submission { get; set; }

    /// <summary>
    /// The whole speaker is serialized, including Id and Name, so even renaming the speaker changes
    /// the fingerprint.
    /// </summary>
    public string Fingerprint(PreviewDialogueSpeaker speaker) =>
        PreviewAudioContract.Hash(JsonSerializer.Serialize(new { Text, Speaker = speaker }));
    /// <summary>
    /// A line counts as current only if its audio file still exists and was rendered with today's
    /// text and speaker settings.
    /// </summary>
    public bool IsCurrent(PreviewDialogueSpeaker speaker) =>
        AudioPath is not null && File.Exists(AudioPath) &&
        RenderedFingerprint == Fingerprint(speaker);
}

public sealed class PreviewAudioDocument
{
    public int Schema { get; set; } = 1;
    public List<PreviewDialogueSpeaker> Speakers { get; set; } = [];
    public List<PreviewDialogueLine> Lines { get; set; } = [];
    /// <summary>
    /// Starts a document with two speakers on different voices and one empty line for each.
    /// </summary>
    public static PreviewAudioDocument Create()
    {
        var first = new PreviewDialogueSpeaker { Name = "Speaker 1" };
        var second = new PreviewDialogueSpeaker { Name = "Speaker 2", Voice = "Charon" };
        return new() { Speakers = [first, second], Lines =
            [new() { SpeakerId = first.Id }, new() { SpeakerId = second.Id }] };
    }
}

public sealed record PreviewStemFile(string Label, string RemoteUrl,
    string? AudioId = null, string? LocalPath = null);
public sealed record PreviewAudioArtifact(
    MediaGenerationOutcome Outcome,
    AIProvider Provider,
    AudioModelId Model,
    string? Prompt,
    string Style,
    string Voice,
    string Label,
    bool IsStem = false,
    bool ChargeThisFile = true,
    string? ProjectId = null);

public sealed class PreviewStemJob
{
    public string Key { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string Mode { get; set; } = "separate_vocal";
    public string Instrument { get; set; } = "Lead Vocal";
    public bool SubmissionStarted { get; set; }
    public FalQueueSubmission? Submission { get; set; }
    public string? Account { get; set; }
    public string? ProjectId { get; set; }
    public List<PreviewStemFile> Files { get; set; } = [];
    public MediaGenerationRequest? Request { get; set; }
}

public static class PreviewAudioContract
{
    public const string StemEndpoint = "ai-music-api/separate-vocals";
    public static readonly string[] StemModes =
        ["separate_vocal", "split_stem", "split_stem_advanced"];
    public static readonly string[] Instruments =
        ["Lead Vocal", "Backing Vocals", "Drum Kit", "Bass", "Guitar",
         "Piano", "String Section", "Brass Section", "Woodwinds", "Percussion",
         "Synth", "Sound Effects"];

    /// <summary>
    /// Gives the lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    public static string Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Reads the whole file synchronously while hashing.
    /// </summary>
    public static string FileHash(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(file));
    }
    /// <summary>Tempo factor that fits the original duration into the target, within 0.5×–2×.</summary>
    public static double FitRate(double original, double target)
    {
        // For example, original 12 and target 8 give 1.5, while 10 and 4 give 2.5, which is
        // rejected. The limits 0.5 and 2 themselves are allowed.
        if (!double.IsFinite(original) || !double.IsFinite(target) ||
            original <= 0 || target <= 0)
            throw new ArgumentException("Choose positive, finite audio durations.");
        double rate = original / target;
        if (rate is < 0.5 or > 2)
            throw new ArgumentException(
                "Use 0.5×–2× tempo for speech. Edit text or pauses for a larger change.");
        return rate;
    }
    /// <summary>Builds a stem request from one hosted source or one Suno mp3.</summary>
    public static MediaGenerationRequest StemsRequest(
        string mode, string instrument, string? audioUrl = null,
        string? taskId = null, string? audioId = null)
    {
        if (!StemModes.Contains(mode))
            throw new ArgumentException("Unknown separation mode.");
        // Together with the next check, the only valid sources are an upload URL on its own, or an
        // audio ID paired with a task ID.
        if (!string.IsNullOrWhiteSpace(audioUrl) &&
            (!string.IsNullOrWhiteSpace(taskId) || !string.IsNullOrWhiteSpace(audioId)))
            throw new ArgumentException(
                "An uploaded source cannot include generated Suno track IDs.");
        if (string.IsNullOrWhiteSpace(audioUrl) == string.IsNullOrWhiteSpace(audioId))
            throw new ArgumentException(
                "Choose an uploaded source or a generated Suno track, not both.");
        var input = new Dictionary<string, object> { ["type"] = mode };
        // Only absolute HTTPS URLs are accepted for an upload.
        if (!string.IsNullOrWhiteSpace(audioUrl))
        {
            if (!Uri.TryCreate(audioUrl, UriKind.Absolute, out var source) ||
                source.Scheme != Uri.UriSchemeHttps)
                throw new ArgumentException("The uploaded audio needs an HTTPS URL.");
            input["audio_url"] = audioUrl;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(taskId))
                throw new ArgumentException("The Suno source needs both task and audio IDs.");
            input["task_id"] = taskId;
            input["audio_id"] = audioId!;
        }
        // The instrument is checked and sent only in the advanced split mode; the other modes
        // ignore it.
        if (mode == "split_stem_advanced")
        {
            if (!Instruments.Contains(instrument))
                throw new ArgumentException("Choose a supported instrument.");
            input["stem_name"] = instrument;
        }
        // The endpoint string is sent both as the request target and as the "model" field of the
        // body.
        return new(
            StemEndpoint,
            new Dictionary<string, object>
            {
                ["model"] = StemEndpoint,
                ["callBackUrl"] = "https://api.mediahost.example/api/kie-callback",
                ["input"] = input
            },
            "audio",
            ".mp3");
    }
    public static string StemLabel(string url)
    {
        // For a path such as "/out/123_Lead_Vocal.mp3", the name is "123_Lead_Vocal". Text up to
        // the first underscore is dropped, and the remaining underscores become spaces, giving
        // "Lead Vocal". A relative URL throws in the Uri constructor.
        string name = Uri.UnescapeDataString(
            Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath));
        int separator = name.IndexOf('_');
        return separator < 0 ? name : name[(separator + 1)..].Replace('_', ' ');
    }
    public static void Save<T>(T value, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A semantic value has exactly one current source of truth. Replace it
        // atomically so a crash cannot merge the old and new documents.
        string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value,
                new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// A missing file yields default, which is null for reference types. A file holding invalid
    /// JSON makes the deserializer throw.
    /// </summary>
    public static T? Read<T>(string path) =>
        !File.Exists(path) ? default :
        JsonSerializer.Deserialize<T>(File.ReadAllText(path));
}
