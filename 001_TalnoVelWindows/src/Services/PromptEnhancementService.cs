/*
 * Sends a user's prompt to a chat-completions endpoint to improve or translate it, then checks the
 * reply before returning it. ExecuteAsync builds one system message and one multi-part user
 * message from context, prompt and attached images. Decode turns the JSON reply into a result or
 * an exception, and ValidateTokens rejects any reply that lost or invented a reference token. Mode
 * policies are read once from an embedded JSON resource. Separate static helpers find reference
 * spans for highlighting and strip the removed-reference sentinel.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// ActualCost stays null and the token counts stay 0 when the reply has no usage object or lacks
/// those numeric fields.
/// </summary>
public sealed record PromptEnhancementResult(string Prompt, double? ActualCost,
    int InputTokens, int OutputTokens);

/// <summary>
/// The key delegate is called again on every ExecuteAsync, so a live key source is picked up unless
/// CaptureSession froze it.
/// </summary>
public sealed class PromptEnhancementService(HttpClient httpClient, Func<string?> getApiKey)
{
    private HttpClient _httpClient = httpClient;
    private Func<string?> _getApiKey = getApiKey;

    public const string Model = "openai/gpt-6-luna";

    // The key is resolved immediately into a new service that always returns
    // that captured value. No call to fal.ai occurs here.
    public PromptEnhancementService CaptureSession()
    {
        // The key is trimmed here, once; a null or blank result still passes through and makes
        // ExecuteAsync throw later.
        var key = _getApiKey()?.Trim();
        return new PromptEnhancementService(_httpClient, () => key);
    }

    /// <summary>
    /// A mode with no entry of its own falls back to the "Image" policy text.
    /// </summary>
    public static string Policy(string mode) => Policies.GetValueOrDefault(mode, Policies["Image"]);
    /// <summary>
    /// Characters of prompt plus policy are divided by 3 and rounded up, with a floor of 1, and
    /// each image adds a fixed 1536. Example: 300 + 900 characters gives 400, one image makes 1936,
    /// and 1936 / 1,000,000 × 0.10 + 0.00035 = 0.0005436.
    /// </summary>
    public static double Estimate(string prompt, string policy, int imageCount) =>
        (Math.Max(1, Math.Ceiling((prompt.Length + policy.Length) / 3.0)) +
         imageCount * 1536) / 1_000_000 * 0.10 + 0.00035;

    public async Task<PromptEnhancementResult> ExecuteAsync(
        string original, string context, string mode,
        IReadOnlyList<PromptVisualInput> images, bool translate,
        CancellationToken cancellationToken = default, string? additionalGuide = null)
    {
        var key = _getApiKey()?.Trim();
        // A blank key fails here, before any request is built or sent.
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("fal.ai API key is required for Improve and Translate.");
        // Translation uses its own fixed instruction and ignores mode, so the Video guide below
        // never applies to it.
        var baseSystem = translate
            ? "Translate the user's prompt to natural English only. Do not improve, expand, shorten, or add details. Preserve exact reference tokens, numbers, names, model names, bracketed tags and technical meaning. Keep quoted speech and lettering intended for the generated media verbatim in the original language. Return only the translated prompt."
            : Policy(mode);
        var system = baseSystem;
        // The guide is appended only in Video mode when not translating, and only when it differs
        // from the policy text, so the policy is never sent twice.
        if (!translate && mode == "Video" && !string.IsNullOrWhiteSpace(additionalGuide) && additionalGuide.Trim() != Policy(mode)) system += "\n\nUser-configured additional guide (apply when compatible with the selected task):\n" + additionalGuide.Trim();
        var content = new List<object>
        {
            new { type="text", text="Generation context (settings and reference data):\n"+context+"\n\nUser's requested task:\n"+original }
        };
        // With no images, the model is told outright not to claim it sees a reference.
        if (images.Count == 0) content.Add(new { type="text", text="No visual content could be attached. Use only the user's words and metadata; do not claim to see a reference." });
        // Each image is preceded by a text label with its 1-based position and role, so "Visual 1"
        // in the text matches the first image part.
        foreach (var (item, index) in images.Select((x,i)=>(x,i)))
        {
            content.Add(new { type="text", text=$"Visual {index+1}: {item.Role}" });
            content.Add(new { type="image_url", image_url=new { url=item.DataUri } });
        }
        using var request = new HttpRequestMessage(HttpMethod.Post,
            "https://fal.run/openrouter/router/openai/v1/chat/completions");
        request.Headers.Authorization = new("Key", key);
        // stream=false makes the endpoint return one JSON body, which is what Decode parses; the
        // 1600-token cap is what yields the "length" finish reason Decode rejects.
        request.Content = JsonContent.Create(new
        {
            model=Model, reasoning=new { effort="none", exclude=true }, max_tokens=1600, stream=false,
            messages=new object[] { new { role="system", content=new[]{ new { type="text", text=system } } },
                new { role="user", content } }
        });
        // The linked source honours the caller's cancellation and also stops the whole exchange,
        // including reading the body, after 90 seconds.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(TimeSpan.FromSeconds(90));
        using var response = await _httpClient.SendAsync(request, budget.Token).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(budget.Token).ConfigureAwait(false);
        // Any copy of the key echoed in the error body is masked before the text reaches the
        // exception message.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Prompt provider HTTP {(int)response.StatusCode}: {body.Replace(key,"[redacted]",StringComparison.Ordinal)}");
        var decoded = Decode(body);
        // Runs after decoding, so a well-formed reply can still be rejected when its reference
        // tokens differ from the input.
        ValidateTokens(decoded.Prompt, original, context);
        return decoded;
    }

    private static readonly Regex Tokens = new(@"@[A-Za-z]+[0-9]+|<[A-Za-z]+_REF_[0-9]+>|\b(?:Image|Video|Audio) [0-9]+\b");
    /// <summary>
    /// Loaded once, when the type is first used, from the embedded resource that maps mode names to
    /// policy text.
    /// </summary>
    private static readonly Dictionary<string,string> Policies = LoadPolicies();

    public static void ValidateTokens(string output, string original, string context)
    {
        var required = Tokens.Matches(original).Select(x=>x.Value).ToHashSet();
        var found = Tokens.Matches(output).Select(x=>x.Value).ToHashSet();
        var allowed = required.Union(Tokens.Matches(context).Select(x=>x.Value)).ToHashSet();
        if (!required.IsSubsetOf(found) || !found.IsSubsetOf(allowed)) throw new InvalidOperationException("Improve Prompt changed a reference token. The original prompt was kept; please try again.");
    }

    public static PromptEnhancementResult Decode(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // A top-level error is checked first, because such replies may carry no choices at all.
        if (root.TryGetProperty("error", out var rootError) && rootError.ValueKind != JsonValueKind.Null)
            throw new InvalidOperationException(ErrorMessage(rootError));
        if (!root.TryGetProperty("choices", out var choices) || choices.GetArrayLength()==0)
            throw new InvalidOperationException("The provider returned no improved prompt.");
        var choice = choices[0];
        if (choice.TryGetProperty("error", out var choiceError) && choiceError.ValueKind != JsonValueKind.Null)
            throw new InvalidOperationException(ErrorMessage(choiceError));
        var finish = choice.TryGetProperty("finish_reason", out var f) ? f.GetString() : null;
        // A reply cut off by the token cap is rejected rather than returned in part.
        if (finish is "length") throw new InvalidOperationException("The improved prompt was cut short. The original prompt was kept.");
        var message = choice.GetProperty("message");
        var refusal = message.TryGetProperty("refusal", out var r) && r.ValueKind==JsonValueKind.String ? r.GetString() : null;
        // The provider's own refusal text becomes the message when present; an error or
        // content_filter finish with no refusal gets the generic text.
        if (finish is "error" or "content_filter" || !string.IsNullOrWhiteSpace(refusal)) throw new InvalidOperationException(refusal ?? "The provider could not improve this prompt.");
        // Non-string content such as null counts as empty and fails on the next line.
        var text = message.TryGetProperty("content",out var c) && c.ValueKind==JsonValueKind.String ? c.GetString()?.Trim() : null;
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("The provider returned no improved prompt.");
        double? cost = null; int input=0, output=0;
        if (root.TryGetProperty("usage", out var usage) && usage.ValueKind==JsonValueKind.Object)
        {
            if (usage.TryGetProperty("cost", out var cv) && cv.ValueKind==JsonValueKind.Number && cv.TryGetDouble(out var d)) cost=d;
            if (usage.TryGetProperty("prompt_tokens", out var iv) && iv.ValueKind==JsonValueKind.Number && iv.TryGetInt32(out var i)) input=i;
            if (usage.TryGetProperty("completion_tokens", out var ov) && ov.ValueKind==JsonValueKind.Number && ov.TryGetInt32(out var o)) output=o;
        }
        return new(text, cost, input, output);
    }

    /// <summary>
    /// Returns the error object's "message" string, or the generic text when the error is not an
    /// object or has no message.
    /// </summary>
    private static string ErrorMessage(JsonElement error)
    {
        if (error.ValueKind != JsonValueKind.Object || !error.TryGetProperty("message", out var message))
            return "Prompt improvement failed.";
        return message.GetString() ?? "Prompt improvement failed.";
    }
    private static Dictionary<string,string> LoadPolicies()
    {
        using var stream = typeof(PromptEnhancementService).Assembly.GetManifestResourceStream("TalnoVel.Windows.Resources.PromptPolicies.json")!;
        return JsonSerializer.Deserialize<Dictionary<string,string>>(stream)!;
    }
}

/// <summary>
/// Marks where a reference sits in the prompt text and what kind it is; Video and Audio each get
/// their own color and every other kind uses the default.
/// </summary>
public sealed record PromptReferenceSpan(int Start, int Length, PromptReferenceKind Kind)
{
    public string Color => Kind switch { PromptReferenceKind.Video => "#F4F0D8", PromptReferenceKind.Audio => "#DFEBF8", _ => "#DFF2E3" };
}

/// <summary>
/// Finds reference spans in prompt text, case-insensitively, so an editor can color them.
/// </summary>
public static class PromptReferenceHighlight
{
    // Boundary-safe references: @element 1, @image2, @reference_image_1,
    // ordinals and STORYBOARD refs.
    // Deliberately no `@` after the boundary: a CLI value such as
    // --file -@image-1.png is data, not a prompt reference.
    private static readonly Regex Expression = new(
        @"(?<![\p{L}\p{N}_@])(?:@(?:(?:image|video|audio|voice|element)_?[0-9]+|keyframe_[0-9]+|first_frame|last_frame)|<(?:image|video|audio|element)_REF_[0-9]+>|\[@?reference_(?:image|video|audio)_[0-9]+\]|(?:reference +)?(?:image|video|audio|element) *[0-9]+)(?![\p{L}\p{N}_])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static IReadOnlyList<PromptReferenceSpan> Spans(string text) =>
        Expression.Matches(text).Select(match => new PromptReferenceSpan(match.Index, match.Length,
            match.Value.Contains("video", StringComparison.OrdinalIgnoreCase) ? PromptReferenceKind.Video
            : match.Value.Contains("audio", StringComparison.OrdinalIgnoreCase) || match.Value.Contains("voice", StringComparison.OrdinalIgnoreCase) ? PromptReferenceKind.Audio : PromptReferenceKind.Image)).ToArray();
}

/// <summary>Removes only TalnoVel's invalid reference sentinel.</summary>
public static class PromptReferenceRepair
{
    public static string Clean(string text) =>
        text.Contains("@removed_", StringComparison.OrdinalIgnoreCase)
            ? Regex.Replace(
                text,
                @"(?<![\p{L}\p{N}_])@removed_(?:image_?\d+|video_?\d+|audio\d+|voice\d+|element\d+|keyframe_\d+|first_frame|last_frame)(?![\p{L}\p{N}_])",
                "",
                RegexOptions.IgnoreCase)
            : text;
}
