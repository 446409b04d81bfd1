/*
 * Builds voice lists, pricing inputs and upload checks for KIE.ai generation from the catalog that
 * KieModelContract loads. The voice catalogs are filled once from catalog fields. KieKlingUpload
 * decides whether a failed request was rejected before a task existed, and waits until the public
 * copy of an uploaded clip matches the local file's first 64 bytes. KieModelDefinition is the
 * catalog row, and its field readers return null or empty for missing or mismatched JSON values.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using TalnoVel.Windows.Models;
using Uri = System.Uri;
using StringComparison = System.StringComparison;

namespace TalnoVel.Windows.Services;

public sealed record KieVoiceDefinition(string Id, string Label);

public static class KieAudioVoiceCatalog
{
  /// <summary>
  /// All three Gemini models share the voice list of the Gemini38FlashTts row; without that row the
  /// list is empty.
  /// </summary>
  public static string[] GeminiVoices { get; } = KieModelContract.Get(AudioModelId.Gemini38FlashTts)?.StringListField("voiceOptions") ?? [];
  public static KieVoiceDefinition[] ElevenVoices { get; } = ReadEleven();

  static KieVoiceDefinition[] ReadEleven()
  {
    var contract = KieModelContract.Get(AudioModelId.ElevenLabsV3);
    if (contract is null) return [];
    // A missing voiceLabels field gives a default JsonElement of kind Undefined, which the object
    // check below filters out. Voices without a label use their id as the label.
    var labels = contract.Fields.GetValueOrDefault("voiceLabels");
    return contract.StringListField("voiceOptions").Select(id => new KieVoiceDefinition(id,
      labels.ValueKind == JsonValueKind.Object && labels.TryGetProperty(id, out var item) ? item.GetString() ?? id : id)).ToArray();
  }

  public static IReadOnlyList<string> Voices(AudioModelId model) =>
    model is AudioModelId.Gemini31FlashTts or AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts ? GeminiVoices :
    model == AudioModelId.ElevenLabsV3 ? ElevenVoices.Select(item => item.Id).ToArray() : [];

  /// <summary>
  /// Only ElevenLabs voices carry labels, so any other id returns null.
  /// </summary>
  public static string? Label(string id) => ElevenVoices.FirstOrDefault(item => item.Id == id)?.Label;
}

public static class KieImagePricingInputs
{
  /// <summary>
  /// Nests the options under an input object. image_urls holds one entry per reference data URI, so
  /// it carries the reference count without the data itself. image_url is set only for Topaz when
  /// at least one reference exists.
  /// </summary>
  public static IReadOnlyDictionary<string, object?> Create(ImageGenerationOptions options) => new Dictionary<string, object?> {
    ["input"] = new Dictionary<string, object?> {
      ["resolution"] = options.Model == ImageModelId.TopazImageEnhance ? KieVerifiedPricing.TopazOutputTier(options) : options.Resolution,
      ["quality"] = options.Quality,
      ["image_urls"] = Enumerable.Repeat("reference", options.ReferenceDataUris.Count).ToArray(),
      ["image_url"] = options.Model == ImageModelId.TopazImageEnhance && options.ReferenceDataUris.Count > 0 ? "reference" : null
    }};
}

public static class KieKlingUpload
{
  public static bool Applies(VideoModelId model) => model is VideoModelId.KlingMotionControl or VideoModelId.KlingMotionControlFast or VideoModelId.KlingAvatar or VideoModelId.KlingAvatarFast;

  // Accept only KIE's exact explicit pre-task rejection shape. Transport,
  // Cloudflare, authentication and provider-side failures remain unknown.
  public static bool WasRejectedBeforeCreation(ProviderApiException error)
  {
    // Any request ID means a task may already exist, so such an error is never treated as a
    // pre-creation rejection.
    if (error.Provider != AIProvider.Kie || !string.IsNullOrEmpty(error.RequestId) || error.ResponseBody is null) return false;
    try {
      using var document = JsonDocument.Parse(error.ResponseBody);
      var root = document.RootElement; JsonElement code, message;
      // The code is parsed from its text, so a JSON number or a string both work; it must be 400
      // or above. msg must equal this exact text, ignoring case and surrounding whitespace.
      if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("code", out code)
        || !int.TryParse(code.ToString(), out var numeric) || numeric < 400 || !root.TryGetProperty("msg", out message)
        || !string.Equals(message.ToString().Trim(), "unable to read the input video duration", StringComparison.OrdinalIgnoreCase)) return false;
      // Absent or null data counts as a rejection. An object counts only when neither taskId nor
      // task_id holds a non-blank value, and any other data kind does not count.
      if (!root.TryGetProperty("data", out var data) || data.ValueKind == JsonValueKind.Null) return true;
      return data.ValueKind == JsonValueKind.Object
        && !new[] { "taskId", "task_id" }.Any(k => data.TryGetProperty(k, out var value) && !string.IsNullOrWhiteSpace(value.ToString()));
    } catch (JsonException) { return false; }
  }

  // The returned object is not success evidence: the first 64 bytes must be readable there.
  public static async Task WaitUntilReadableAsync(HttpClient http, string file, string link, CancellationToken ct)
  {
    // Only absolute https links are accepted; anything else throws before the local file is
    // opened.
    if (!Uri.TryCreate(link, UriKind.Absolute, out var url) || url.Scheme != "https") throw new InvalidDataException("Invalid KIE upload URL.");
    var prefix = new byte[64]; await using var local = File.OpenRead(file);
    // The local file must hold at least 64 bytes, or ReadExactlyAsync throws before any request is
    // sent.
    await local.ReadExactlyAsync(prefix, ct);
    for (var attempt = 0; attempt < 4; attempt++) {
      // Makes up to four attempts, waiting 1, 2 and 4 seconds before the second, third and fourth.
      if (attempt > 0) await Task.Delay(500 * (1 << attempt), ct);
      // Each attempt gets its own 8-second limit, linked to the caller's token.
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(8));
      // Per-attempt timeouts, HTTP errors and IO errors move on to the next attempt, while
      // cancellation by the caller propagates.
      try {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Range = new(0, prefix.Length - 1);
        // Identity encoding asks the server not to compress, so the bytes compared are the stored
        // ones.
        req.Headers.AcceptEncoding.ParseAdd("identity");
        using var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        var headers = response.Content.Headers;
        // A 206 response must cover bytes 0 to 63 of a file with the same total length as the
        // local one; a 200 response passes when its length is absent or equal.
        var valid = response.StatusCode == System.Net.HttpStatusCode.PartialContent
          ? headers.ContentRange is { From: 0, To: 63, Length: var l } && l == local.Length
          : response.StatusCode == System.Net.HttpStatusCode.OK && (headers.ContentLength is not { } n || n == local.Length);
        if (!valid) continue;
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        var remote = new byte[prefix.Length]; await stream.ReadExactlyAsync(remote, timeout.Token);
        if (prefix.AsSpan().SequenceEqual(remote)) return;
      } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { } catch (HttpRequestException) { } catch (IOException) { }
    }
    throw new IOException("KIE uploaded the clip, but its public copy is still unreadable. Try Generate again. No generation was submitted.");
  }
}

public sealed record KieModelDefinition(string Key, string Modality, string ModelID, string Route, string[] Resolutions, int[] Durations,
  string[] AspectRatios, string InputKind, bool SupportsNativeAudio, int MaxImageReferences, int MaxVideoReferences,
  int MaxAudioReferences, Dictionary<string, JsonElement> SafetyDefaults, Dictionary<string, JsonElement> Fields, string[] Sources)
{
  public string? StringField(string key) => Fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
  /// <summary>
  /// Returns null when the key is absent or the number is not a whole value within Int32 range.
  /// </summary>
  public int? IntField(string key) => Fields.TryGetValue(key, out var value) && value.TryGetInt32(out var number) ? number : null;
  /// <summary>
  /// Non-string items in the array are dropped; a missing or non-array field gives an empty array.
  /// </summary>
  public string[] StringListField(string key) => Fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Array
    ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToArray() : [];
}
