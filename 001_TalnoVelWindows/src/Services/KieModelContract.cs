/*
 * Loads a JSON model catalog embedded in the assembly once, when the type initializes. It turns
 * the catalog's rows into lookup keys, video capability specs and request-payload filters, and a
 * second class caches price lists per account and query. Enum values map to catalog keys through
 * Key, Get finds the row, and VideoSpec or the payload helpers read that row's fields.
 * KiePricingCache loads its snapshot file on the first GetAsync, runs one fetch at a time per
 * account/query key, throttles repeat attempts and rewrites the whole file after each successful
 * fetch. Failed or empty fetches fall back to the last stored prices, or to an empty list.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>Bundled KIE.ai contract for the model versions the app exposes.</summary>
public static class KieModelContract
{
    /// <summary>
    /// Must stay above Models, because static fields initialize in textual order and Models reads
    /// Data. Any exception thrown by Load surfaces as a TypeInitializationException on first use of
    /// the class.
    /// </summary>
    private static readonly Catalog Data = Load();
    /// <summary>
    /// Lookups are ordinal and case-sensitive, so a key needs the exact casing that Key produces.
    /// Duplicate keys in the catalog make ToDictionary throw during initialization.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, KieModelDefinition> Models = Data.Models.ToDictionary(
        item => item.Key,
        StringComparer.Ordinal);

    public static IReadOnlyCollection<KieModelDefinition> All => Data.Models;

    /// <summary>Snapshot rate used only for cost indicators; billed credit is authoritative.</summary>
    public static double CreditsPerUSD => Data.CreditsPerUSD;

    /// <summary>
    /// Divides credits by the catalog rate: with a rate of 200, 50 credits give 0.25. Load rejects
    /// a rate that is zero, negative or not finite, so this division always has a positive finite
    /// divisor.
    /// </summary>
    public static double USD(double credits) => credits / CreditsPerUSD;
    /// <summary>
    /// Returns null for an unknown key instead of throwing, and each typed overload below passes
    /// that null through.
    /// </summary>
    public static KieModelDefinition? Get(string key) => Models.GetValueOrDefault(key);

    public static KieModelDefinition? Get(ImageModelId model) => Get(Key(model));
    public static KieModelDefinition? Get(VideoModelId model) => Get(Key(model));
    public static KieModelDefinition? Get(AudioModelId model) => Get(Key(model));

    /// <summary>
    /// Image keys are the enum name with only its first letter lowercased, so SomeModel becomes
    /// someModel.
    /// </summary>
    public static string Key(ImageModelId model) => LowerInitial(model.ToString());

    // These enum names predate the generated catalog. Their exposed KIE model
    // and parameter behavior follow the pinned official snapshot.
    public static string Key(VideoModelId model) => model switch
    {
        VideoModelId.KlingO3 => "klingO3Pro",
        VideoModelId.Kling30FourK => "kling30",
        VideoModelId.GrokImagine => "grokImagineVideo",
        VideoModelId.KlingMotionTransfer => "klingMotionControl",
        VideoModelId.Seedance20 => "seedance20Standard",
        VideoModelId.Seedance20Edit => "seedance20StandardEdit",
        VideoModelId.MinimaxHailuo02 => "minimaxHailuo02Standard",
        _ => LowerInitial(model.ToString())
    };

    /// <summary>
    /// Explicit arms cover names whose catalog key differs by more than the first letter; every
    /// other value falls through to LowerInitial.
    /// </summary>
    public static string Key(AudioModelId model) => model switch
    {
        // These enum names came from an earlier KIE.ai draft. The catalog,
        // endpoints, parameters and pricing intentionally follow the pinned
        // KIE.ai snapshot rather than the old marketing labels.
        AudioModelId.Gemini31FlashTts => "gemini31FlashTTS",
        AudioModelId.Gemini38FlashTts => "gemini38FlashTTS",
        AudioModelId.Gemini38FlashLiteTts => "gemini38FlashLiteTTS",
        AudioModelId.ElevenLabsV3 => "elevenV3",
        _ => LowerInitial(model.ToString())
    };

    private static string LowerInitial(string name) => char.ToLowerInvariant(name[0]) + name[1..];

    /// <summary>
    /// Returns null when the model has no row or its row is not a video model. Each list takes the
    /// catalog row's values when they are non-empty, then fixedOptions, then VideoModelCatalog.
    /// Aspect ratios fall back to a single 16:9 entry instead of VideoModelCatalog.
    /// </summary>
    public static ProviderVideoSpec? VideoSpec(VideoModelId model, ProviderVideoSpec? fixedOptions = null)
    {
        var row = Get(model);
        if (row is null || row.Modality != "video")
            return null;
        // InputKind is lowercased before matching, so catalog casing does not matter. Any kind not
        // listed falls to PromptOrImage.
        var input = row.InputKind.ToLowerInvariant() switch
        {
            "imagerequired" or "image" or "firstframe" => ProviderVideoInputKind.ImageRequired,
            "videorequired" or "motioncontrol" or "video" or "videoandimagerequired" => ProviderVideoInputKind.VideoRequired,
            "references" or "imageandaudiorequired" or "referencemedia" or "framesorreferences" => ProviderVideoInputKind.ReferenceMedia,
            _ => ProviderVideoInputKind.PromptOrImage
        };
        var fallback = VideoModelCatalog.Get(model);
        var resolutions = row.Resolutions.Length == 0 ? fixedOptions?.Resolutions ?? fallback.Resolutions : row.Resolutions;
        var durations = row.Durations.Length == 0 ? fixedOptions?.Durations ?? fallback.Durations : row.Durations;
        var ratios = row.AspectRatios.Length == 0 ? fixedOptions?.AspectRatios ?? ["16:9"] : row.AspectRatios;
        if (model == VideoModelId.TopazVideoEnhance)
        {
            // Topaz upscale factors replace the resolutions and are normalized to one trailing
            // lowercase x, so "2" and "2X" both become "2x".
            resolutions = row.StringListField("upscaleFactors")
                .Select(value => value.TrimEnd('x', 'X') + "x")
                .ToArray();
        }
        // The pricing query prefers the row's pricingQuery field, then the caller's value, and
        // finally the model ID itself.
        return new ProviderVideoSpec(
            row.ModelID,
            resolutions,
            durations,
            ratios,
            input,
            row.SupportsNativeAudio,
            row.StringField("pricingQuery") ?? fixedOptions?.PricingQuery ?? row.ModelID);
    }

    public static void ApplySafetyDefaults(IDictionary<string, object?> payload, KieModelDefinition row)
    {
        // Each safety default overwrites any caller value with the same key. JSON booleans and
        // strings become CLR bool and string, while numbers, objects and arrays stay as boxed
        // JsonElement values.
        foreach (var (key, value) in row.SafetyDefaults)
            payload[key] = value.ValueKind switch { JsonValueKind.False => false, JsonValueKind.True => true, JsonValueKind.String => value.GetString(), _ => (object?)value };
    }

    public static void KeepSupportedInputFields(Dictionary<string, object?> payload, KieModelDefinition row, string endpoint)
    {
        string[] allowed = row.StringListField("supportedInputKeys");
        // An endpoint-specific list under variantInputKeys replaces supportedInputKeys entirely
        // rather than adding to it.
        if (row.Fields.TryGetValue("variantInputKeys", out var variants)
            && variants.ValueKind == JsonValueKind.Object
            && variants.TryGetProperty(endpoint, out var variant))
            allowed = variant.EnumerateArray().Select(item => item.GetString()!).ToArray();
        // With no allowed keys from either source, the payload is left untouched instead of being
        // emptied.
        if (allowed.Length == 0)
            return;
        // Keys are copied with ToArray before removal, because a Dictionary cannot be modified
        // while it is being enumerated. Matching against the allowed list is exact and
        // case-sensitive.
        foreach (var key in payload.Keys.Where(key => !allowed.Contains(key)).ToArray())
            payload.Remove(key);
    }

    private static Catalog Load()
    {
        using var stream = typeof(KieModelContract).Assembly.GetManifestResourceStream(
            "TalnoVel.Windows.KieModelCatalog.json")
            ?? throw new InvalidOperationException("Bundled KIE.ai model catalog is missing.");
        // Property names match case-insensitively, so the catalog's JSON casing need not match the
        // record's parameter names.
        var catalog = JsonSerializer.Deserialize<Catalog>(stream, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidOperationException("Bundled KIE.ai model catalog is invalid.");
        // Only schema version 1 is accepted. A positive, finite credit rate is required because
        // USD divides by it, and an empty model list is rejected as well.
        if (catalog.SchemaVersion != 1 || catalog.CreditsPerUSD <= 0
            || !double.IsFinite(catalog.CreditsPerUSD) || catalog.Models.Length == 0)
            throw new InvalidOperationException("Bundled KIE.ai model catalog has unsupported metadata.");
        return catalog;
    }

    private sealed record Catalog(int SchemaVersion, string VerifiedAt, double CreditsPerUSD, KieModelDefinition[] Models);
}

/// <summary>Local freshness cache for the current account's official KIE.ai prices.</summary>
/// <remarks>The cache contains only normalized model prices. The account secret never
/// leaves memory; only its SHA-256 digest separates accounts.</remarks>
public sealed class KiePricingCache
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Holds the price lists keyed by the hashed account/query key; the whole dictionary is what
    /// SaveAsync writes to the snapshot file.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// One single-slot semaphore per key, so concurrent callers for the same account and query wait
    /// for a single fetch instead of each fetching.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _requests = new(StringComparer.Ordinal);
    /// <summary>
    /// Time of the last fetch attempt per key, whatever its outcome, used to allow at most one
    /// attempt per 60 seconds.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _attempted = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes loading and saving of the snapshot file and is independent of the per-key gates.
    /// </summary>
    private readonly SemaphoreSlim _storage = new(1, 1);
    private readonly TimeProvider _clock;
    private readonly string? _filePath;
    private readonly TimeSpan _lifetime;
    /// <summary>
    /// Set after the first load attempt even when the file is absent or unreadable, so later calls
    /// do not read the file again.
    /// </summary>
    private bool _loaded;

    public KiePricingCache(string? filePath = null, TimeSpan? lifetime = null, TimeProvider? clock = null)
    {
        _filePath = filePath;
        _clock = clock ?? TimeProvider.System;
        _lifetime = lifetime ?? TimeSpan.FromHours(24);
    }

    /// <summary>
    /// Hashes the trimmed key behind a fixed prefix into uppercase hex, so keys that differ only by
    /// surrounding whitespace map to the same account.
    /// </summary>
    public static string AccountIdentity(string apiKey) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("KIE.ai:" + apiKey?.Trim())));

    /// <summary>
    /// The query is trimmed and lowercased before being hashed with the account digest, so " Abc "
    /// and "abc" share one entry per account.
    /// </summary>
    private static string Key(string accountIdentity, string query) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(accountIdentity + "\n" + query.Trim().ToLowerInvariant())));

    /// <summary>Returns a fresh account/query snapshot, otherwise fetches one official page.</summary>
    public async Task<IReadOnlyList<KiePricingRecord>> GetAsync(
        string accountIdentity,
        string query,
        Func<CancellationToken, Task<IReadOnlyList<KiePricingRecord>>> fetch,
        CancellationToken cancellationToken = default,
        bool forceRefresh = false)
    {
        // Runs before any read of _entries, so the first call already sees the prices stored in
        // the snapshot file.
        await LoadAsync(cancellationToken).ConfigureAwait(false);
        var key = Key(accountIdentity, query);
        var gate = _requests.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _entries.TryGetValue(key, out var cached);
            // An entry is fresh when it is younger than the lifetime and no promotion has ended
            // since it was fetched. With the default 24 hours, an entry fetched 23 hours ago is
            // returned without a fetch. forceRefresh skips this check and the throttle below.
            if (!forceRefresh && cached is not null && _clock.GetUtcNow() - cached.FetchedAt < _lifetime && !ExpiredPromotion(cached))
                return Stamped(cached);
            // Within 60 seconds of the last attempt for this key no fetch is made, even if that
            // attempt failed; the stale entry or an empty list is returned instead.
            if (!forceRefresh && _attempted.TryGetValue(key, out var attempted)
                && _clock.GetUtcNow() - attempted < TimeSpan.FromSeconds(60))
                return cached is null ? Array.Empty<KiePricingRecord>() : Stamped(cached);

            try
            {
                // Recorded before fetching, so a failing fetch still throttles calls for the next
                // minute.
                _attempted[key] = _clock.GetUtcNow();
                var records = (await fetch(cancellationToken).ConfigureAwait(false))
                    .Where(Valid)
                    .ToArray();
                // An empty or entirely invalid result keeps the previous entry rather than
                // replacing known prices with nothing.
                if (records.Length == 0)
                    return cached is null ? Array.Empty<KiePricingRecord>() : Stamped(cached);
                _entries[key] = new Entry(_clock.GetUtcNow(), records);
                await SaveAsync(cancellationToken).ConfigureAwait(false);
                return records.Select(x => x with { FetchedAt = _clock.GetUtcNow() }).ToArray();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation by the caller clears the attempt mark so the next call can fetch at
                // once. A cancellation not requested through the caller's token, such as a
                // timeout, reaches the handler below and counts as an attempt.
                _attempted.TryRemove(key, out _);
                throw;
            }
            catch (Exception exception) when (
                exception is ProviderApiException or HttpRequestException or JsonException
                or IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                // The listed fetch and storage failures degrade to the last known prices; any
                // other exception propagates to the caller.
                return cached is null ? Array.Empty<KiePricingRecord>() : Stamped(cached);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Copies the records so each one carries the time its entry was fetched, letting callers show
    /// how old the prices are.
    /// </summary>
    private static IReadOnlyList<KiePricingRecord> Stamped(Entry entry) =>
        entry.Records.Select(x => x with { FetchedAt = entry.FetchedAt }).ToArray();

    /// <summary>
    /// An entry is stale when a catalog pricing rule's end time has passed, the entry was fetched
    /// before that end, and one of its records names the rule's model, ignoring case. Example:
    /// fetched at 10:00, rule ending 12:00, now 12:05 gives expired, whatever the lifetime.
    /// </summary>
    private bool ExpiredPromotion(Entry entry) => KieModelContract.All.SelectMany(KieVerifiedPricing.Rules).Any(rule =>
        rule.ValidUntil is { } until
        && _clock.GetUtcNow() >= until
        && entry.FetchedAt < until
        && entry.Records.Any(record =>
            record.ModelDescription.Equals(rule.ModelDescription, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Rejects null records, blank descriptions or units, and prices that are negative, NaN or
    /// infinite; zero prices pass.
    /// </summary>
    private static bool Valid(KiePricingRecord record) =>
        record is not null
        && !string.IsNullOrWhiteSpace(record.ModelDescription)
        && !string.IsNullOrWhiteSpace(record.CreditUnit)
        && double.IsFinite(record.CreditPrice) && record.CreditPrice >= 0
        && double.IsFinite(record.UsdPrice) && record.UsdPrice >= 0;

    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        await _storage.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_loaded)
                return;
            if (_filePath is not null && File.Exists(_filePath))
            {
                try
                {
                    await using var stream = File.OpenRead(_filePath);
                    var entries = await JsonSerializer
                        .DeserializeAsync<Dictionary<string, Entry>>(stream, JsonOptions, cancellationToken)
                        .ConfigureAwait(false);
                    foreach (var entry in entries ?? new())
                    {
                        // An entry is kept only when it has records and every record is valid, so
                        // a single bad record drops the whole entry.
                        if (entry.Value?.Records is { Length: > 0 } records && records.All(Valid))
                            _entries[entry.Key] = entry.Value;
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
                {
                    // A damaged local snapshot is an offline fallback, not a startup blocker.
                }
            }
            _loaded = true;
        }
        finally
        {
            _storage.Release();
        }
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        if (_filePath is null)
            return;
        await _storage.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Each save writes to a uniquely named temporary file and then moves it over the target,
        // so the file is replaced whole rather than left half written.
        var temporary = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // GetFullPath lets a bare file name resolve against the working directory before its
            // parent directory is created.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(
                _entries.ToDictionary(pair => pair.Key, pair => pair.Value), JsonOptions),
                cancellationToken).ConfigureAwait(false);
            File.Move(temporary, _filePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The price display remains usable for the process even if caching fails.
        }
        finally
        {
            // Deletes the temporary file if the move never happened. Errors here are swallowed so
            // the storage semaphore is always released.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            _storage.Release();
        }
    }

    /// <summary>
    /// Serialized with the web defaults, so the file uses camelCase property names.
    /// </summary>
    private sealed record Entry(DateTimeOffset FetchedAt, KiePricingRecord[] Records);
}
