/*
 * Keeps the workflow's chosen input assets in sync and drives the expense panel, along with two
 * face-grid settings that queue a save. Input slots are stored as keyed dictionaries plus two
 * reference lists; they can be snapshotted as ids, enumerated as one sequence, or purged of a
 * removed asset. Changes to the period, day or custom dates start RefreshExpensesAsync without
 * awaiting it. That method fetches the fal.ai report when a key is stored and merges it with
 * copied gallery records. On the UI thread it stores the report and rebuilds the row collections.
 * A shared revision counter and cancellation source make sure only the newest of overlapping
 * refreshes is applied.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Themes;
#pragma warning disable CA1416

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase {
    /// <summary>
    /// Snapshots slot contents as ids: a missing key or an empty slot both yield null, and ToList
    /// gives the snapshot its own reference lists.
    /// </summary>
    WorkflowInputState CaptureWorkflowInputs() => new() {
        EditSourceVideoId = _videoSourceSlots.GetValueOrDefault("edit")?.Id,
        LipSyncSourceVideoId = _videoSourceSlots.GetValueOrDefault("lip-sync")?.Id,
        MotionReferenceVideoId = _videoSourceSlots.GetValueOrDefault("motion")?.Id,
        LipSyncAudioId = _audioSourceSlots.GetValueOrDefault("lip-sync")?.Id,
        AvatarAudioId = _audioSourceSlots.GetValueOrDefault("avatar")?.Id,
        VoiceSampleId = _audioSourceSlots.GetValueOrDefault("voice-sample")?.Id,
        StartFrameId = _imageSourceSlots.GetValueOrDefault("frames")?.Id,
        MotionCharacterImageId = _imageSourceSlots.GetValueOrDefault("motion")?.Id,
        AvatarImageId = _imageSourceSlots.GetValueOrDefault("avatar")?.Id,
        KlingImageReferenceIds = _klingImageReferences.Select(item => item.Id).ToList(),
        MultiImageReferenceIds = _multiImageReferences.Select(item => item.Id).ToList()
    };

    /// <summary>
    /// OfType drops null slot values and a null SpeechSourceItem; the two reference lists are
    /// appended after that filter, so their items are not null-checked.
    /// </summary>
    IEnumerable<GalleryItemViewModel> AllWorkflowInputs() => _videoSourceSlots.Values
        .Concat(_audioSourceSlots.Values)
        .Concat(_imageSourceSlots.Values)
        .Concat([SpeechSourceItem])
        .OfType<GalleryItemViewModel>()
        .Concat(_klingImageReferences)
        .Concat(_multiImageReferences);

    /// <summary>
    /// Clears every place the asset can sit, then rebuilds the projection.
    /// </summary>
    void RemoveWorkflowInput(string id) {
        if (SpeechSourceItem?.Id == id) SpeechSourceItem = null;
        // Matching slots are set to null rather than removed, so their keys stay and
        // GetValueOrDefault still returns null for them. ToArray collects the keys before any
        // write, so the dictionary is not being enumerated while it changes.
        foreach (var dictionary in new[] { _videoSourceSlots, _audioSourceSlots, _imageSourceSlots })
            foreach (var key in dictionary.Where(pair => pair.Value?.Id == id).Select(pair => pair.Key).ToArray())
                dictionary[key] = null;
        _klingImageReferences.RemoveAll(item => item.Id == id);
        _multiImageReferences.RemoveAll(item => item.Id == id);
        VideoReferenceImages.Remove(VideoReferenceImages.FirstOrDefault(item => item.Id == id)!);
        RefreshWorkflowInputProjection();
    }

    public ObservableCollection<string> ExpensePeriodOptions { get; }
    public ObservableCollection<ExpenseDayRow> ExpenseDayRows { get; }
    public ObservableCollection<ExpenseCategoryRow> ExpenseCategoryRows { get; }
    public ObservableCollection<ExpenseEndpointRow> ExpenseEndpointRows { get; }
    public string SelectedExpensePeriod {
        get => _expensePeriod;
        set {
            // Ignores values outside ExpensePeriodOptions and unchanged values; a real change
            // updates both period flags and starts a refresh without awaiting it.
            if (!ExpensePeriodOptions.Contains(value) || !SetProperty(ref _expensePeriod, value)) return;
            RaisePropertyChanged(nameof(IsExpenseDayPeriod));
            RaisePropertyChanged(nameof(IsExpenseCustomPeriod));
            _ = RefreshExpensesAsync();
        }
    }
    public DateTimeOffset? ExpenseSelectedDay {
        get => _expenseSelectedDay;
        set {
            // The day is always stored, but it only triggers a refresh while the Day period is
            // active; otherwise it is used once Day is selected.
            if (SetProperty(ref _expenseSelectedDay, value) && IsExpenseDayPeriod) _ = RefreshExpensesAsync();
        }
    }
    public DateTimeOffset? ExpenseCustomStart {
        get => _expenseCustomStart;
        set {
            // Custom bounds refresh only under the Custom period, and each bound refreshes on its
            // own change.
            if (SetProperty(ref _expenseCustomStart, value) && IsExpenseCustomPeriod) _ = RefreshExpensesAsync();
        }
    }
    public DateTimeOffset? ExpenseCustomEnd {
        get => _expenseCustomEnd;
        set {
            if (SetProperty(ref _expenseCustomEnd, value) && IsExpenseCustomPeriod) _ = RefreshExpensesAsync();
        }
    }
    public bool IsExpenseDayPeriod => SelectedExpensePeriod == "Day";
    public bool IsExpenseCustomPeriod => SelectedExpensePeriod == "Custom";
    public bool IsRefreshingExpenses {
        get => _isRefreshingExpenses;
        private set => SetProperty(ref _isRefreshingExpenses, value);
    }
    public string ExpenseError {
        get => _expenseError;
        private set {
            if (!SetProperty(ref _expenseError, value)) return;
            RaisePropertyChanged(nameof(HasExpenseError));
        }
    }
    public bool HasExpenseError => !string.IsNullOrWhiteSpace(ExpenseError);
    public bool HasExpenseReport => _expenseReport != null;
    public bool SettingsExpensesRequiresKey => false;
    public string SettingsExpenseLauncherStatus => Localized("All providers combined in USD.", "Все провайдеры вместе в USD.");
    public bool CanOpenSettingsExpenses => true;
    public string SettingsExpenseLauncherHint => Localized(
        "Combined expenses across providers. Switching providers does not change the total.",
        "Общие расходы всех провайдеров. Переключение провайдера не меняет сумму.");
    public string ExpenseProviderText => Localized("All providers · USD", "Все провайдеры · USD");
    private static string FormatExpenseMoney(double amount, string currency) => FormatKieMoney(amount, currency);
    public string ExpensePeriodText => _expenseReport == null
        ? "—"
        : $"{_expenseReport.StartDate.ToLocalTime():d} – {_expenseReport.EndDate.ToLocalTime():d}";
    /// <summary>
    /// True only in preview mode with a loaded report and a gallery record whose cost is still
    /// pending inside the report's range. When exact fal.ai data is in use, Fal records are
    /// skipped.
    /// </summary>
    bool HasPreviewPendingCosts => PreviewRuntime.IsEnabled && _expenseReport != null &&
        GalleryItems.Any(x => PreviewCostPolicy.IsPending(x.Record) &&
            x.Record.CreatedAt >= _expenseReport.StartDate && x.Record.CreatedAt <= _expenseReport.EndDate &&
            (!_expenseUsesExactFal || x.Record.Provider != AIProvider.Fal.ToString()));
    string PreviewKnownSpendPrefix => HasPreviewPendingCosts ? Localized("Known: ", "Известно: ") : "";
    public string ExpenseTodayText => _expenseReport == null
        ? "—"
        : PreviewKnownSpendPrefix + FormatExpenseMoney(_expenseReport.TodayCost(), _expenseReport.Currency);
    public string ExpenseCurrencyText => _expenseReport == null ? "—" :
        ExpenseCurrencyDisplayName(_expenseReport.Currency);
    public string ExpenseFetchedText => _expenseReport == null
        ? ""
        : Localized($"Fetched {_expenseReport.FetchedAt.ToLocalTime():g}", $"Загружено {_expenseReport.FetchedAt.ToLocalTime():g}");
    /// <summary>
    /// At most 18 rows are counted as shown: 25 positive items gives "18 of 25 rows", 5 gives "5 of
    /// 5 rows".
    /// </summary>
    public string ExpenseReportRowsText => _expenseReport == null
        ? ""
        : Localized($"{Math.Min(18, _expenseReport.PositiveLineItemCount)} of {_expenseReport.PositiveLineItemCount} rows", $"{Math.Min(18, _expenseReport.PositiveLineItemCount)} из {_expenseReport.PositiveLineItemCount} строк");
    /// <summary>
    /// Notes are chosen in priority order: pending preview costs, then offline fixture, then exact
    /// fal.ai data, then local-only totals.
    /// </summary>
    public string ExpenseReportNote => HasPreviewPendingCosts
        ? Localized("Only known expenses are included. Final video costs are pending provider confirmation; this total is incomplete.", "Учтены только известные расходы. Стоимость финальных видео ещё не подтверждена провайдером; сумма неполная.")
        : _isOfflineFixture
            ? Localized("Offline UI test data. No financial API was called.", "Тестовые данные интерфейса. Финансовый API не вызывался.")
            : _expenseUsesExactFal
                ? Localized("Actual fal.ai account expenses plus completed TalnoVel tasks from other providers. Local prices may be estimates; tasks outside TalnoVel are not included for those providers.", "Фактические расходы аккаунта fal.ai плюс завершённые задачи TalnoVel других провайдеров. Локальные цены могут быть оценочными; внешние задачи этих провайдеров не включены.")
                : Localized("Completed tasks saved in TalnoVel across all providers. Prices may be estimates; external tasks and unknown costs are not included.", "Завершённые задачи TalnoVel всех провайдеров. Цены могут быть оценочными; внешние задачи и неизвестная стоимость не включены.");
    public ICommand? RefreshExpensesCommand { get; private set; }

    /// <summary>
    /// The refresh command exists only after a service is configured, and it forces a refresh. A
    /// refresh runs right away only if the expenses view or the balance settings pane is open.
    /// </summary>
    public void ConfigureExpenseService(IFalUsageService service) {
        _expenseService = service;
        RefreshExpensesCommand = new RelayCommand(() => _ = RefreshExpensesAsync(true));
        RaisePropertyChanged(nameof(RefreshExpensesCommand));
        if (IsExpensesOpen || (IsSettingsOpen && IsBalanceSettingsPane)) _ = RefreshExpensesAsync();
    }
    /// <summary>
    /// A category absent from CategoryTotals is shown as zero, not as "—".
    /// </summary>
    string ExpenseCategoryText(UsageCategory category) => _expenseReport == null ? "—"
        : FormatExpenseMoney(_expenseReport.CategoryTotals.FirstOrDefault(x => x.Category == category)?.Cost ?? 0, _expenseReport.Currency);
    (DateTimeOffset Start, DateTimeOffset End) ExpenseDateRange() {
        // All bounds are calendar dates from the local clock. Null day or custom dates fall back
        // to today, and any unlisted period gets the last 7 days including today. For example, "30
        // days" with today as the 30th gives the 1st to the 30th. Custom bounds are passed through
        // unordered.
        var now = DateTimeOffset.Now;
        var today = DateOnly.FromDateTime(now.Date);
        var selected = DateOnly.FromDateTime((ExpenseSelectedDay ?? now).Date);
        var (startDate, endDate) = SelectedExpensePeriod switch {
            "Day" => (selected, selected),
            "30 days" => (today.AddDays(-29), today),
            "Custom" => (DateOnly.FromDateTime((ExpenseCustomStart ?? now).Date), DateOnly.FromDateTime((ExpenseCustomEnd ?? now).Date)),
            _ => (today.AddDays(-6), today)
        };
        return UsageReport.SelectedDateRange(startDate, endDate, now, TimeZoneInfo.Local);
    }
    /// <summary>
    /// Each call supersedes earlier ones. It cancels the previous token, and its results are
    /// applied only if its revision is still the latest when the UI-thread callback runs.
    /// </summary>
    public async Task RefreshExpensesAsync(bool force = false) {
        var (start, end) = ExpenseDateRange();
        var revision = Interlocked.Increment(ref _expenseRevision);
        _expenseCancellation?.Cancel();
        _expenseCancellation = new CancellationTokenSource();
        // Keeps its own reference so the finally block disposes this call's source even after a
        // newer call replaces the field.
        var cancellation = _expenseCancellation;
        // Gallery records are copied before the first await, so the combined report works from a
        // fixed snapshot without input assets.
        var records = GalleryItems.Where(x => !x.Record.IsInputAsset).Select(x => CopyGenerationRecord(x.Record)).ToArray();
        IsRefreshingExpenses = true;
        ExpenseError = "";
        try {
            UsageReport? falReport = null;
            string? falError = null;
            // fal.ai is queried only outside the offline fixture, with a service set and a Fal
            // secret present. A non-cancel failure keeps its message and lets local totals still
            // be built; cancellation goes to the outer handler.
            if (!_isOfflineFixture && _expenseService != null && !string.IsNullOrWhiteSpace(_secretStore.Read(SecretKeys.ForProvider(AIProvider.Fal)))) {
                try { falReport = await _expenseService.GetReportAsync(start, end, "day", force, cancellation.Token); }
                catch (OperationCanceledException) { throw; }
                catch (Exception caught) { falError = caught.Message; }
            }
            var report = _isOfflineFixture
                ? MakeOfflineExpenseReport(start, end)
                : UsageReport.MakeCombined(records, start, end, falReport);
            await Dispatcher.UIThread.InvokeAsync(() => {
                if (revision != _expenseRevision) return;
                // Exact fal.ai data counts only when a fal report arrived in USD; a null report or
                // another currency leaves it false.
                _expenseUsesExactFal = falReport?.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase) == true;
                _expenseReport = report;
                // A fal.ai failure is shown as a prefixed warning next to the local report, not in
                // place of it.
                ExpenseError = falError == null ? "" : Localized("fal.ai report unavailable; local expenses shown. ", "Отчёт fal.ai недоступен; показаны локальные расходы. ") + falError;
                UpdateExpensePresentation();
            });
        } catch (OperationCanceledException) {
            // A newer refresh replaced this request.
        } catch (Exception exception) {
            // Any other failure clears the report so the panel shows the error instead of stale
            // figures.
            await Dispatcher.UIThread.InvokeAsync(() => {
                if (revision != _expenseRevision) return;
                _expenseReport = null;
                ExpenseError = exception.Message;
                UpdateExpensePresentation();
            });
        } finally {
            await Dispatcher.UIThread.InvokeAsync(() => {
                // Only the newest refresh clears the busy flag, so the indicator stays on while a
                // newer refresh is still running.
                if (revision == _expenseRevision) IsRefreshingExpenses = false;
            });
            cancellation.Dispose();
            // The field is cleared only if no newer refresh has already replaced it.
            if (ReferenceEquals(_expenseCancellation, cancellation)) _expenseCancellation = null;
        }
    }

    static UsageReport MakeOfflineExpenseReport(DateTimeOffset start, DateTimeOffset end) {
        // Midnight of the end date in local time, with that date's own UTC offset.
        var today = new DateTimeOffset(end.LocalDateTime.Date, TimeZoneInfo.Local.GetUtcOffset(end.LocalDateTime.Date));
        // The range length rounds up to whole days, with a minimum of 1. For example, 6.2 days
        // gives 7, and a zero-length range gives 1.
        var numberOfDays = Math.Max(1, (int)Math.Ceiling((end - start).TotalDays));
        string[] endpoints = ["fal-ai/nano-banana-pro", "fal-ai/kling-video/v3/pro/text-to-video", "fal-ai/minimax/speech-2.8-hd", "fal-ai/tools/background-removal"];
        double[] costs = [0.15, 1.20, 0.04, 0.07];
        // Makes 19 items that cycle back over the range's days, clamped at start. Endpoint and
        // base cost rotate and grow by a quarter every index: index 5 gets the second endpoint at
        // 1.20 × 2.25 = 2.70.
        var lineItems = Enumerable.Range(0, 19).Select(index => {
            var date = today.AddDays(-(index % numberOfDays));
            if (date < start) date = start;
            return new UsageLineItem(date, endpoints[index % endpoints.Length], costs[index % costs.Length] * (1 + index / 4.0), "USD");
        }).ToArray();
        // The same items serve both parameters, and end is used as the fetch time.
        return UsageReport.Make(lineItems, lineItems, start, end, end);
    }

    void ProviderExpensesChanged() {
        RaisePropertyChanged(nameof(ExpenseProviderText));
        RaisePropertyChanged(nameof(SettingsExpenseLauncherStatus));
        RaisePropertyChanged(nameof(SettingsExpenseLauncherHint));
    }
    void UpdateExpensePresentation() {
        ExpenseDayRows.Clear(); ExpenseCategoryRows.Clear(); ExpenseEndpointRows.Clear();
        if (_expenseReport != null) {
            // Bars scale against the highest day, with a tiny floor so an empty or all-zero report
            // avoids dividing by zero. A 2.00 day against a 4.00 peak gets width 180 of 360.
            var maxCost = Math.Max(_expenseReport.Daily.Select(x => x.Cost).DefaultIfEmpty().Max(), 0.000001);
            foreach (var day in _expenseReport.Daily) ExpenseDayRows.Add(new ExpenseDayRow(day.Date.ToLocalTime().ToString("d MMM"), FormatExpenseMoney(day.Cost, day.Currency), day.Cost / maxCost * 360, day.Cost, day.CategoryCosts.GetValueOrDefault(UsageCategory.Image), day.CategoryCosts.GetValueOrDefault(UsageCategory.Video), day.CategoryCosts.GetValueOrDefault(UsageCategory.Audio), day.CategoryCosts.GetValueOrDefault(UsageCategory.Tools)));
            // Any category that is not Image, Video or Audio falls into "Tools / Other" with the
            // warning color.
            foreach (var item in _expenseReport.CategoryTotals) ExpenseCategoryRows.Add(new ExpenseCategoryRow(item.Category == UsageCategory.Image ? "Images" : item.Category == UsageCategory.Video ? "Videos" : item.Category == UsageCategory.Audio ? "Audio" : "Tools / Other", FormatExpenseMoney(item.Cost, item.Currency), item.Category == UsageCategory.Image ? ThemeManager.AccentColor(Theme).ToString() : item.Category == UsageCategory.Video ? ThemeManager.ExpenseVideoColor(Theme).ToString() : item.Category == UsageCategory.Audio ? ThemeManager.ExpenseAudioColor(Theme).ToString() : ThemeManager.WarningColor(Theme).ToString()));
            // Line items without a date show "—".
            foreach (var item in _expenseReport.DisplayLineItems) ExpenseEndpointRows.Add(new ExpenseEndpointRow(item.Date?.ToLocalTime().ToString("dd MMM") ?? "—", item.Endpoint, FormatExpenseMoney(item.Cost, item.Currency), item.Category == UsageCategory.Image ? "Img" : item.Category == UsageCategory.Video ? "Vid" : item.Category == UsageCategory.Audio ? "Aud" : "Other"));
        }
        // Every computed text reads _expenseReport, so all of them are re-notified after it
        // changes.
        RaisePropertyChanged(nameof(HasExpenseReport)); RaisePropertyChanged(nameof(ExpenseProviderText));
        RaisePropertyChanged(nameof(ExpensePeriodText)); RaisePropertyChanged(nameof(ExpenseTodayText));
        RaisePropertyChanged(nameof(ExpenseCurrencyText)); RaisePropertyChanged(nameof(ExpenseFetchedText));
        RaisePropertyChanged(nameof(ExpenseReportNote)); RaisePropertyChanged(nameof(ExpenseReportRowsText));
    }
    public bool SeedanceFaceGridEnabled { get => _seedanceFaceGridEnabled; set { if (SetProperty(ref _seedanceFaceGridEnabled, value)) QueueSave(); } }
    public double SeedanceFaceGridOpacity {
        get => _seedanceFaceGridOpacity;
        // Non-finite input resets to 35%, and finite input is clamped to 5–80%: 1.2 becomes 0.8.
        // The text and save follow only on an actual change.
        set { if (SetProperty(ref _seedanceFaceGridOpacity, double.IsFinite(value) ? Math.Clamp(value, .05, .8) : .35)) { RaisePropertyChanged(nameof(SeedanceFaceGridOpacityText)); QueueSave(); } }
    }
    /// <summary>
    /// Shown as a whole percent, so 0.35 displays as "35%".
    /// </summary>
    public string SeedanceFaceGridOpacityText => $"{SeedanceFaceGridOpacity * 100:0}%";
}
