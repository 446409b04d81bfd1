/*
 * Presents one generation record as a bindable gallery card. Nearly every property is computed on
 * read from the wrapped GenerationRecord, so only the selection flags, the language flag, the
 * money formatter and two caches live in fields. Computed values cannot notify on their own, so
 * after the record changes, callers use RefreshFromRecord, SetLanguage or RefreshProgressClock.
 * These fan PropertyChanged out through RefreshProgressPresentation and
 * RefreshGalleryPresentation. Previews come from a weakly held per-item decode of a local file, or
 * from a static, never-evicted cache of asset bitmaps that every item shares.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.ComponentModel;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using TalnoVel.Windows.ViewModels;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.Models;

public sealed class GalleryItemViewModel : ViewModelBase
{
    /// <summary>
    /// Process-wide cache of asset-backed previews keyed by exact URI. Lazy with
    /// ExecutionAndPublication means concurrent first requests decode a URI once. Entries are never
    /// removed and every item shares their bitmaps, so a single card must never dispose them (see
    /// RefreshFromRecord).
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Bitmap>> AssetPreviews = new(StringComparer.Ordinal);
    /// <summary>
    /// Optional (amount, currency) price formatter; when it is null, GenerationDetails and
    /// GallerySubtitle fall back to FormatMoney.
    /// </summary>
    private readonly Func<double, string, string>? _moneyFormatter;
    private bool _isSelected, _isReference, _isRussian;
    /// <summary>
    /// Weak handle to this item's last decoded preview, so the collector can reclaim an unused
    /// bitmap; Preview decodes again once the target is gone.
    /// </summary>
    private WeakReference<Bitmap>? _preview;

    public GalleryItemViewModel(GenerationRecord record, Func<double, string, string>? moneyFormatter = null, bool isRussian = false)
    {
        Record = record;
        _moneyFormatter = moneyFormatter;
        _isRussian = isRussian;
    }
    public GenerationRecord Record { get; }
    public string Id => Record.Id;
    /// <summary>
    /// Any type other than the three known ones, including null, displays as Media.
    /// </summary>
    public string MediaType => Record.MediaType switch { "image" => "Image", "video" => "Video", "audio" => "Audio", _ => "Media" };
    public string Model => Record.Model;
    public string Prompt => Record.Prompt;
    public string Duration => Record.DurationText;
    public string State => Record.State;
    public string? Error => Record.Error;
    public string SavedAudioStyleText => $"{Localized("Style", "Стиль")}: {SavedAudioStyleDisplay}";
    public bool HasAudioStyle => !string.IsNullOrWhiteSpace(Record.AudioStyleInstructions);
    public string TooltipText => Record.Model + "\n" + Record.Prompt;
    /// <summary>
    /// Uses the catalog display name when Provider parses as an AIProvider name; otherwise it shows
    /// the stored string unchanged.
    /// </summary>
    public string ProviderName => Enum.TryParse<AIProvider>(Record.Provider, out var provider)
        ? ProviderModelCatalog.Get(provider).DisplayName
        : Record.Provider;
    /// <summary>
    /// Joins only the non-blank diagnostic pieces, separated by blank lines. For example, Error
    /// Timeout with status 504 and no other fields gives Timeout, a blank line, then HTTP 504.
    /// </summary>
    public string FullErrorText => string.Join("\n\n", new[]
    {
        Record.Error,
        Record.ErrorStatusCode is { } code ? $"HTTP {code}" : null,
        Record.RequestId is { } requestId ? $"Request ID: {requestId}" : null,
        Record.Endpoint, Record.LatestLog, Record.ErrorResponseBody
    }.Where(value => !string.IsNullOrWhiteSpace(value)));
    /// <summary>
    /// Saving is not among the pending states, even though ProgressValue gives it its own step.
    /// </summary>
    public bool IsPending => Record.State is "submitting" or "queued" or "running" or "recovering" or "downloading";
    public bool IsNotPending => !IsPending;
    public bool IsFailed => Record.State == "failed";
    public bool IsImage => Record.MediaType == "image";
    public bool IsVideo => Record.MediaType == "video";
    public bool IsAudio => Record.MediaType == "audio";
    /// <summary>
    /// Checks the disk on every read, so the flags built on it only show a file's arrival or
    /// removal after their change notification is raised.
    /// </summary>
    public bool HasLocalFile => !string.IsNullOrWhiteSpace(Record.LocalPath) && File.Exists(Record.LocalPath);
    public bool IsPlayable => HasLocalFile && (IsVideo || IsAudio);
    public bool CanTrim => IsPlayable && !IsPending;
    public bool CanAddToReferences => HasLocalFile && IsImage;
    public bool CanUseAsSourceVideo => HasLocalFile && IsVideo;
    public bool HasPrompt => !string.IsNullOrWhiteSpace(Record.Prompt);
    public bool HasEstimatedTime => Record.EstimatedDurationSeconds is > 0;
    public string EstimatedTimeText => HasEstimatedTime ? "ETA ≈ " + FormatDuration(Record.EstimatedDurationSeconds!.Value) : "";
    /// <summary>
    /// Joins model, provider, video length, non-audio resolution and a price, e.g. Model · Provider
    /// · 5s · 1080p · US$0.5. While PreviewCostPolicy reports the cost as pending, its label
    /// replaces the price.
    /// </summary>
    public string GenerationDetails
    {
        get
        {
            var parts = new List<string> { Record.Model, ProviderName };
            if (IsVideo && Record.VideoDurationSeconds is > 0)
                parts.Add($"{Record.VideoDurationSeconds}s");
            if (!IsAudio && !string.IsNullOrWhiteSpace(Record.Resolution))
                parts.Add(Record.Resolution);
            if (PreviewCostPolicy.IsPending(Record))
                parts.Add(PreviewCostPolicy.PendingLabel(_isRussian));
            else if (Record.EstimatedCost is { } cost)
                parts.Add(_moneyFormatter?.Invoke(cost, Record.Currency) ?? FormatMoney(cost, Record.Currency));
            return string.Join(" · ", parts);
        }
    }
    public double ProgressValue
    {
        get
        {
            // Elapsed time is floored at zero. A missing estimate counts as 60 seconds and any
            // estimate below 1 counts as 1, which keeps the divisions finite.
            var elapsed = Math.Max(0, (DateTimeOffset.UtcNow - Record.CreatedAt).TotalSeconds);
            var expected = Math.Max(1, Record.EstimatedDurationSeconds ?? 60);
            // Each active state fills its own capped band of the bar; unknown states show 0.08.
            // Example: running with a 60 s estimate and 36 s elapsed gives 0.44 + 36/72 × 0.42 =
            // 0.65, and the value never passes 0.86 while running.
            return Record.State switch
            {
                "submitting" => Math.Min(0.30, 0.12 + (elapsed / expected) * 0.18),
                "queued" => 0.34,
                "running" => Math.Min(0.86, 0.44 + (elapsed / (expected * 1.2)) * 0.42),
                "recovering" => Math.Min(0.42, 0.30 + (elapsed / expected) * 0.12),
                "downloading" => 0.88,
                "saving" => 0.94,
                "failed" or "completed" => 1,
                _ => 0.08
            };
        }
    }
    /// <summary>
    /// Rounds to a whole percent and clamps to 0–100, e.g. 0.654 shows 65%.
    /// </summary>
    public string ProgressPercentText => $"{Math.Clamp((int)Math.Round(ProgressValue * 100), 0, 100)}%";
    public string ProgressStatusText
    {
        get
        {
            var verb = Record.State switch
            {
                "submitting" => Localized("Submitting", "Отправка"),
                "queued" => Localized("Queue", "Очередь"),
                "running" => Localized("Generation", "Генерация"),
                "recovering" => Localized("Reconnecting", "Восстановление связи"),
                "downloading" => Localized("Downloading", "Скачивание"),
                "saving" => Localized("Saving", "Сохранение"),
                _ => Localized("Processing", "Обработка")
            };
            // DurationText carries the record's latest status message. NormalizeProgressMessage
            // blanks the generic ones so they do not repeat the verb.
            var detail = NormalizeProgressMessage(Record.DurationText);
            var parts = new List<string> { verb };
            if (Record.QueuePosition is { } queuePosition)
                parts.Add(Localized($"position: {queuePosition}", $"позиция: {queuePosition}"));
            if (!string.IsNullOrWhiteSpace(detail)) parts.Add(detail);
            // The slow note is added only while running, and only once elapsed time exceeds a
            // positive estimate. Example: Generation · position: 3 · taking longer than expected.
            if (Record.State == "running" && Record.EstimatedDurationSeconds is > 0
                && (DateTimeOffset.UtcNow - Record.CreatedAt).TotalSeconds > Record.EstimatedDurationSeconds.Value)
                parts.Add(Localized("taking longer than expected", "идёт дольше ожидаемого"));
            return string.Join(" · ", parts);
        }
    }
    public Bitmap? Preview
    {
        get
        {
            // Reuses the cached bitmap until the collector reclaims it; otherwise it decodes again
            // and caches the new image weakly.
            if (_preview?.TryGetTarget(out var cached) == true) return cached;
            var image = LoadPreview(Record);
            _preview = new WeakReference<Bitmap>(image);
            return image;
        }
    }
    public bool IsFavorite
    {
        get => Record.IsFavorite;
        set
        {
            // Equal values return early, so a no-op assignment raises no notification.
            if (Record.IsFavorite == value) return;
            Record.IsFavorite = value;
            RaisePropertyChanged(nameof(IsFavorite));
        }
    }
    /// <summary>The length or status text shown on the card.</summary>
    public string DurationText
    {
        get => Record.DurationText;
        set { Record.DurationText = value; RaisePropertyChanged(); RefreshProgressPresentation(); }
    }
    /// <summary>The file's content hash: the one taken at import, else read from the file once.</summary>
    public string? ContentSha256 => _contentSha256 ??= Record.ImportedContentSha256
        ?? (HasLocalFile ? Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Record.LocalPath!))) : null);
    /// <summary>
    /// Backing cache for ContentSha256. Once a hash is found it is kept even if the file later
    /// changes. A null result is retried on the next read, because ??= assigns only while the field
    /// is null.
    /// </summary>
    private string? _contentSha256;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public bool IsReference { get => _isReference; set => SetProperty(ref _isReference, value); }

    /// <summary>
    /// Re-raises every record-derived property after the record has been changed in place; the
    /// optional preview reload happens last.
    /// </summary>
    public void RefreshFromRecord(bool reloadPreview = false)
    {
        RaisePropertyChanged(nameof(MediaType));
        RaisePropertyChanged(nameof(Model));
        RaisePropertyChanged(nameof(Prompt));
        RaisePropertyChanged(nameof(Duration));
        RaisePropertyChanged(nameof(State));
        RaisePropertyChanged(nameof(Error));
        RaisePropertyChanged(nameof(IsPending));
        RaisePropertyChanged(nameof(IsNotPending));
        RaisePropertyChanged(nameof(IsFailed));
        RaisePropertyChanged(nameof(IsImage));
        RaisePropertyChanged(nameof(IsVideo));
        RaisePropertyChanged(nameof(IsAudio));
        RaisePropertyChanged(nameof(HasLocalFile));
        RaisePropertyChanged(nameof(IsPlayable));
        RaisePropertyChanged(nameof(CanTrim));
        RaisePropertyChanged(nameof(CanAddToReferences));
        RaisePropertyChanged(nameof(CanUseAsSourceVideo));
        RaisePropertyChanged(nameof(IsFavorite));
        RefreshProgressPresentation();
        if (!reloadPreview) return;
        // With reloadPreview, the weak cache is dropped and Preview is re-raised so bindings fetch
        // a fresh decode. The old bitmap is disposed afterwards only if it is not one of the
        // shared asset bitmaps, since other cards may still be showing those.
        var previous = _preview?.TryGetTarget(out var cached) == true ? cached : null;
        _preview = null;
        RaisePropertyChanged(nameof(Preview));
        if (previous is not null && !AssetPreviews.Values.Any(value => value.IsValueCreated && ReferenceEquals(value.Value, previous)))
            previous.Dispose();
    }
    public void SetLanguage(bool isRussian)
    {
        // Only an actual change refreshes anything; the language affects the text groups that
        // RefreshProgressPresentation raises.
        if (_isRussian == isRussian) return;
        _isRussian = isRussian;
        RefreshProgressPresentation();
    }
    /// <summary>
    /// Raises only the values that depend on the current time, so it can be called repeatedly to
    /// advance progress without re-raising everything else.
    /// </summary>
    public void RefreshProgressClock()
    {
        RaisePropertyChanged(nameof(ProgressValue));
        RaisePropertyChanged(nameof(ProgressPercentText));
        RaisePropertyChanged(nameof(ProgressStatusText));
    }
    /// <summary>
    /// Raises the text and flag group, then the gallery group, then the clock group.
    /// RefreshFromRecord, SetLanguage and the DurationText setter all route through here.
    /// </summary>
    public void RefreshProgressPresentation()
    {
        RaisePropertyChanged(nameof(HasPrompt));
        RaisePropertyChanged(nameof(HasEstimatedTime));
        RaisePropertyChanged(nameof(EstimatedTimeText));
        RaisePropertyChanged(nameof(GenerationDetails));
        RaisePropertyChanged(nameof(SavedAudioStyleText));
        RaisePropertyChanged(nameof(HasAudioStyle));
        RaisePropertyChanged(nameof(TooltipText));
        RaisePropertyChanged(nameof(ProviderName));
        RaisePropertyChanged(nameof(FullErrorText));
        RefreshGalleryPresentation();
        RefreshProgressClock();
    }

    /// <summary>
    /// Returns an empty string for blank input, the fixed English progress phrases and anything
    /// starting with the queue-wait phrase, so the status line keeps only extra detail. The one
    /// queued-on-provider message is shortened to the provider label, and anything else is returned
    /// trimmed.
    /// </summary>
    private string NormalizeProgressMessage(string message)
    {
        var trimmed = message.Trim();
        if (trimmed.Length == 0
            || trimmed.Equals("Submitting…", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Generating…", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Generating speech…", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Downloading result…", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Waiting in queue", StringComparison.OrdinalIgnoreCase))
            return "";
        if (trimmed.Equals("Queued on fal.ai", StringComparison.OrdinalIgnoreCase)) return "fal.ai";
        return trimmed;
    }

    private string Localized(string english, string russian) => _isRussian ? russian : english;

    /// <summary>
    /// Rounds to whole seconds with a floor of 1. For example, 125.4 gives 2m 5s, 120 gives 2m and
    /// 0.2 gives 1s.
    /// </summary>
    private static string FormatDuration(double totalSeconds)
    {
        var seconds = Math.Max(1, (int)Math.Round(totalSeconds));
        var minutes = seconds / 60;
        var remainder = seconds % 60;
        if (minutes == 0) return $"{remainder}s";
        return remainder == 0 ? $"{minutes}m" : $"{minutes}m {remainder}s";
    }

    /// <summary>
    /// USD gets a US$ prefix and other currencies a suffix, with up to four decimals in the current
    /// culture; e.g. 0.5 USD gives US$0.5 and 1.25 EUR gives 1.25 EUR.
    /// </summary>
    private static string FormatMoney(double value, string currency)
        => currency.Equals("USD", StringComparison.OrdinalIgnoreCase) ? $"US${value:0.####}" : $"{value:0.####} {currency}";

    private static Bitmap? LoadPreview(GenerationRecord record)
    {
        // Prefers a dedicated preview file, then the media file itself but only for images. A
        // missing or unreadable file falls through to the record's asset URI, and a failing asset
        // URI falls back to the bundled default image.
        var local = !string.IsNullOrWhiteSpace(record.PreviewPath) ? record.PreviewPath : record.MediaType == "image" ? record.LocalPath : null;
        if (!string.IsNullOrWhiteSpace(local) && File.Exists(local))
        {
            // The stream is disposed right after decoding; exceptions outside the three listed
            // types still propagate.
            try { using var stream = File.OpenRead(local); return new Bitmap(stream); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        var uri = string.IsNullOrWhiteSpace(record.AssetUri) ? "avares://TalnoVel.Windows/Assets/app-interface.jpg" : record.AssetUri;
        try { return SharedAssetPreview(uri); }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        { return SharedAssetPreview("avares://TalnoVel.Windows/Assets/app-interface.jpg"); }
    }

    /// <summary>
    /// GetOrAdd may build a spare Lazy under contention, but only the stored one is ever evaluated,
    /// so each URI is decoded at most once per process.
    /// </summary>
    private static Bitmap SharedAssetPreview(string uri) => AssetPreviews.GetOrAdd(uri,
        path => new Lazy<Bitmap>(() =>
        {
            using var stream = AssetLoader.Open(new Uri(path));
            return new Bitmap(stream);
        }, LazyThreadSafetyMode.ExecutionAndPublication)).Value;

    public string InputFileName
    {
        get
        {
            // Takes the first available source: the selected source, the imported path, the local
            // file, then the remote URL. For http or https, only the unescaped last segment of the
            // URL path is used, so a path ending in my%20clip.mp4 with a query string yields my
            // clip.mp4. Other strings go straight to Path.GetFileName.
            var source = Record.SourceSelection?.SourcePath ?? Record.ImportedSourcePath ?? Record.LocalPath ?? Record.RemoteUrl ?? "";
            if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)
                || uri.Scheme is not ("http" or "https"))
                return Path.GetFileName(source);
            return Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
        }
    }

    public string InputFileNameWithRange
    {
        get
        {
            var selection = Record.SourceSelection;
            if (selection is null) return InputFileName;
            // Appends the selected range with invariant formatting, e.g. clip.mp4 · 1.5-4s.
            return $"{InputFileName} · {selection.StartSeconds.ToString("0.##", CultureInfo.InvariantCulture)}-{selection.EndSeconds.ToString("0.##", CultureInfo.InvariantCulture)}s";
        }
    }

    public string ReferenceDetails
    {
        get
        {
            var selection = Record.SourceSelection;
            // Without a selection, videos show their stored length, audio shows its duration text
            // and anything else shows nothing.
            if (selection is null)
                return IsVideo && Record.VideoDurationSeconds is { } duration ? $"{duration} s" : IsAudio ? Record.DurationText : "";
            return selection.StartSeconds.ToString("0.##", CultureInfo.InvariantCulture) + "–" + selection.EndSeconds.ToString("0.##", CultureInfo.InvariantCulture) + " s";
        }
    }

    public string GalleryPromptText => !string.IsNullOrEmpty(Prompt) ? Prompt : "Untitled prompt";

    public string GallerySubtitle
    {
        get
        {
            var parts = new List<string> { Model, ProviderName };
            // Automatic-length videos show Auto until they complete, then their stored length. The
            // price appears here only for audio, and resolution for everything except audio.
            if (IsVideo && Record.AutomaticVideoDuration && Record.State != "completed")
                parts.Add(Localized("Auto", "Авто"));
            else if (IsVideo && Record.VideoDurationSeconds is { } duration)
                parts.Add(duration.ToString("0.##", CultureInfo.InvariantCulture) + "s");
            if (IsAudio && Record.EstimatedCost is { } cost)
                parts.Add(_moneyFormatter?.Invoke(cost, Record.Currency) ?? FormatMoney(cost, Record.Currency));
            if (!IsAudio && !string.IsNullOrEmpty(Record.Resolution))
                parts.Add(Record.Resolution);
            return string.Join(" · ", parts);
        }
    }

    public string GenerationTimingText
    {
        get
        {
            // Actual elapsed time takes precedence over the estimate; when neither exists the text
            // is empty, which also makes HasGenerationTiming false.
            if (Record.ElapsedSeconds is { } elapsed) return FormatGalleryDuration(elapsed);
            if (Record.EstimatedDurationSeconds is { } estimated) return "ETA ≈ " + FormatGalleryDuration(estimated);
            return "";
        }
    }
    public bool HasGenerationTiming => !string.IsNullOrEmpty(GenerationTimingText);
    public string GalleryGridSubtitle => string.IsNullOrEmpty(GenerationTimingText) ? GallerySubtitle : GallerySubtitle + " · " + GenerationTimingText;
    public bool CanOpenFullscreen => HasLocalFile && !IsPending && !IsFailed && (IsImage || IsVideo);
    public bool CanFullscreenVideo => CanOpenFullscreen && IsVideo;
    /// <summary>
    /// Recovery requires a failed record that has a provider request ID and is not flagged for
    /// submission review.
    /// </summary>
    public bool CanRecoverFromProvider => IsFailed && !IsPending && !string.IsNullOrWhiteSpace(Record.RequestId) && !Record.RequiresSubmissionReview;

    /// <summary>
    /// Distinguishes a style that was never saved (null) from a saved blank style (default);
    /// otherwise it shows the trimmed text.
    /// </summary>
    private string SavedAudioStyleDisplay => Record.AudioStyleInstructions is null
        ? Localized("Not saved", "Не сохранён")
        : string.IsNullOrWhiteSpace(Record.AudioStyleInstructions)
            ? Localized("Default", "По умолчанию")
            : Record.AudioStyleInstructions.Trim();

    /// <summary>
    /// Raises the gallery card group; it is reached only through RefreshProgressPresentation.
    /// </summary>
    private void RefreshGalleryPresentation()
    {
        RaisePropertyChanged(nameof(InputFileName));
        RaisePropertyChanged(nameof(InputFileNameWithRange));
        RaisePropertyChanged(nameof(ReferenceDetails));
        RaisePropertyChanged(nameof(GalleryPromptText));
        RaisePropertyChanged(nameof(GallerySubtitle));
        RaisePropertyChanged(nameof(GenerationTimingText));
        RaisePropertyChanged(nameof(HasGenerationTiming));
        RaisePropertyChanged(nameof(GalleryGridSubtitle));
        RaisePropertyChanged(nameof(CanOpenFullscreen));
        RaisePropertyChanged(nameof(CanFullscreenVideo));
        RaisePropertyChanged(nameof(CanRecoverFromProvider));
    }
    /// <summary>
    /// Keeps one decimal under a minute, then truncates to whole minutes and seconds. For example,
    /// 42.34 gives 42.3s and 125.9 gives 2m 5s; negative values show 0.0s.
    /// </summary>
    private static string FormatGalleryDuration(double seconds)
    {
        var value = Math.Max(0, seconds); if (value < 60) return value.ToString("0.0", CultureInfo.InvariantCulture) + "s";
        return $"{(int)value / 60}m {(int)value % 60}s";
    }
}
