/*
 * Builds the text and flags the generation panel binds to, covering price captions, price values
 * and their scope lines, and the update-channel controls. GenerationPriceDisplayText and
 * GenerationPriceScopeText are conditional chains in which the first matching model or provider
 * case wins. RefreshGenerationPricePresentation re-raises them together after the estimate or
 * tariff changes. The update properties combine the available and latest releases, the prepared
 * installer and three busy flags. Preview builds report a test build, and the update check is
 * disabled there.
 */
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Views;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    public bool IsPreviewBuild => PreviewRuntime.IsEnabled;
    /// <summary>
    /// Lists the full error text of each gallery item whose state is "failed".
    /// </summary>
    public IEnumerable<string> PreviewDiagnosticErrors => GalleryItems
        .Where(item => item.State == "failed")
        .Select(item => item.FullErrorText);

    /// <summary>
    /// True when a tariff is known but no estimate has been computed, which makes the caption,
    /// value and scope come from the tariff display.
    /// </summary>
    public bool ShowsTariffOnly => _currentEstimate is null && _currentTariff is not null;

    private KieTariffDisplay? CurrentTariffDisplay => _currentTariff is null
        ? null
        : KieTariffPresentation.Create(_currentTariff, _language == "ru");

    public string GenerationPriceCaption => ShowsTariffOnly
        ? CurrentTariffDisplay!.Caption
        : _currentEstimate?.IsMinimum == true
            ? Localized("Cost from", "Стоимость от")
            : Localized("Estimated cost", "Стоимость ≈");

    private bool ShowsGpt2OutputPrice => IsImageMode
        && CurrentProvider == AIProvider.Kie
        && TalnoVel.Windows.Services.ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id
            == TalnoVel.Windows.Models.ImageModelId.Gpt2Edit;
    private string Gpt2OutputPriceText
    {
        get
        {
            // The output range depends on resolution and quality. With no range, or a single
            // price, the normal estimate is shown.
            var range = GptImage2Pricing.OutputRange(Resolution, ImageQuality);
            if (range is not ({ } low, { } high) || low == high) return EstimatedCostText;
            // The image count is clamped to 1–4. With a range of 0.02–0.05 and 3 images, the text
            // is FormatMoney(0.06) and FormatMoney(0.15) joined by a dash. A count of 6 is treated
            // as 4.
            var count = Math.Clamp(ImageCount, 1, 4);
            return FormatMoney(low * count, "USD") + "–" + FormatMoney(high * count, "USD");
        }
    }
    private bool HasAutomaticSeedanceDuration => UsesSeedance25Settings
        && (AutomaticVideoDuration || (SelectedVideoModelId == VideoModelId.KlingO355Edit && SeedanceTask == "editing"));

    private bool IsFalMinimaxImageTokenPricing => IsImageMode
        && CurrentProvider == AIProvider.Fal
        && TalnoVel.Windows.Services.ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id
            is TalnoVel.Windows.Models.ImageModelId.MiniMaxTextToImage
                or TalnoVel.Windows.Models.ImageModelId.MiniMaxImageToImage;

    private bool IsFalKreaImagePricing => IsImageMode
        && CurrentProvider == AIProvider.Fal
        && TalnoVel.Windows.Services.ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id
            == TalnoVel.Windows.Models.ImageModelId.Flux2KreaEdit;

    /// <summary>
    /// Branch order matters. Krea is shown as an upper bound, MiniMax as usage-based, and untimed
    /// catalog models without a source video ask for one. Catalog cases with no estimate, fluxMax
    /// at 2K or 4K or an upscale with known source metadata, read as unconfirmed. The tariff and
    /// the estimate come last.
    /// </summary>
    public string GenerationPriceDisplayText => IsFalKreaImagePricing
        ? "≤ " + EstimatedCostText
        : IsFalMinimaxImageTokenPricing
        ? Localized("Usage-based billing", "По фактическим токенам")
        : ShowsKieGptImagePrice && _currentEstimate is not null
        ? EstimatedCostText
        : CatalogVideo is { Timed: false } && SourceVideoItem is null
        ? Localized("Add source video", "Добавьте видео")
        : CatalogVideo is { } catalog && _currentEstimate is null
            && (catalog.Family == "fluxMax" && Resolution is "2K" or "4K"
                || (catalog.Mode == "upscale" && _videoAvailabilityOptions?.SourceVideoMetadata is not null))
        ? Localized("Tariff unconfirmed", "Тариф не подтверждён")
        : HasAutomaticSeedanceDuration
        ? Localized("Depends on generated duration", "Зависит от длительности результата")
        : ShowsGpt2OutputPrice
            ? Gpt2OutputPriceText
            : IsSunoPersona
                ? Localized("Free", "Бесплатно")
                : ShowsTariffOnly ? CurrentTariffDisplay!.Value : EstimatedCostText;

    private bool ShowsKieGptImagePrice => IsImageMode
        && CurrentProvider == AIProvider.Kie
        && TalnoVel.Windows.Services.ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id
            is { } model && TalnoVel.Windows.Services.GptImage26.IsGptImage26(model);
    /// <summary>
    /// Converts Kie credits to US dollars, shown with three decimals in the current culture's
    /// format.
    /// </summary>
    private string KieGptImageMoney(double credits) => "US$" + KieModelContract.USD(credits)
        .ToString("0.000", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Covers the same pricing cases as GenerationPriceDisplayText in the same order, so the scope
    /// line matches the value shown. Cases it does not name fall back to GenerationCostScopeText.
    /// </summary>
    public string GenerationPriceScopeText => IsFalKreaImagePricing
        ? Localized("Upper estimate: output + each reference at output area", "Верхняя оценка: результат + каждый референс по площади результата")
        : IsFalMinimaxImageTokenPricing
        ? Localized("$/M tokens: text 2.30 · image input 3.00 · image output 7.60", "$/млн токенов: текст 2.30 · фото вход 3.00 · фото выход 7.60")
        : ShowsKieGptImagePrice && _currentEstimate is not null
        ? UnitPriceText
        : HasAutomaticSeedanceDuration
        ? Localized("Auto chooses the output length; video input and output are both billed", "Авто выбирает длину результата; оплачиваются входное и готовое видео")
        : ShowsGpt2OutputPrice
            ? Localized("Output estimate; input and reasoning tokens are additional", "Оценка результата; входные токены и reasoning оплачиваются отдельно")
            : ShowsTariffOnly
                ? CurrentTariffDisplay!.Scope
            : _currentEstimate?.IsMinimum == true
                ? Localized("Provider minimum; final token charge may be higher", "Минимум провайдера; итоговая цена по токенам может быть выше")
                : GenerationCostScopeText;

    private void RefreshGenerationPricePresentation()
    {
        RaisePropertyChanged(nameof(ShowsPreviewSeedanceDraft));
        // Moving off 480p switches drafts off, which in turn refreshes the cost estimate through
        // the setter.
        if (ShowsPreviewSeedanceDraft && Resolution != "480p" && PreviewSeedanceDraftEnabled)
            PreviewSeedanceDraftEnabled = false;
        // In tariff-only mode the unit-price line is overwritten with the tariff's details.
        if (ShowsTariffOnly) UnitPriceText = CurrentTariffDisplay!.Details;
        foreach (var name in new[] { nameof(ShowsTariffOnly), nameof(GenerationPriceCaption),
                                     nameof(GenerationPriceDisplayText), nameof(GenerationPriceScopeText) })
            RaisePropertyChanged(name);
    }

    public bool HasAvailableRelease => _availableRelease is not null;

    public string AvailableReleaseVersion => _availableRelease?.AppVersion ?? "";

    public string AvailableReleaseNotes => _availableRelease?.Notes ?? "";

    public bool CanOpenAvailableRelease => HasAvailableRelease && !IsUpdateBusy;

    public bool IsCheckingRelease => _isCheckingRelease;

    public bool IsDownloadingUpdate => _isDownloadingUpdate;

    public bool IsInstallingUpdate => _isInstallingUpdate;

    /// <summary>
    /// Any one of checking, downloading or installing counts as busy and disables every update
    /// action.
    /// </summary>
    public bool IsUpdateBusy => _isCheckingRelease || _isDownloadingUpdate || _isInstallingUpdate;

    public bool IsUpdateReady => _preparedUpdateInstaller is not null;

    /// <summary>
    /// Preview builds never check the public channel.
    /// </summary>
    public bool CanCheckUpdates => !PreviewRuntime.IsEnabled && !IsUpdateBusy;

    /// <summary>
    /// The download control is replaced by the install control once an installer has been prepared.
    /// </summary>
    public bool ShowsDownloadUpdate => HasAvailableRelease && !IsUpdateReady;

    public bool CanDownloadUpdate => HasAvailableRelease && !IsUpdateBusy && !IsUpdateReady;

    /// <summary>
    /// Installing also needs an install callback to be set, not just a prepared installer.
    /// </summary>
    public bool CanInstallUpdate => IsUpdateReady && !IsUpdateBusy && _installUpdate is not null;

    public double UpdateDownloadProgress => _updateDownloadProgress;

    /// <summary>
    /// Rounded to a whole percent, so 42.6 shows as "43%".
    /// </summary>
    public string UpdateDownloadProgressText => $"{UpdateDownloadProgress:0}%";

    public string UpdatesTitle => Localized("Updates", "Обновления");

    public string CurrentReleaseText => PreviewRuntime.IsEnabled
        ? Localized("TalnoVel Preview · test build", "TalnoVel Preview · тестовая сборка")
        : Localized($"Current: {WindowsInstalledVersion.Current(typeof(MainWindowViewModel).Assembly).Version} · build {WindowsInstalledVersion.Current(typeof(MainWindowViewModel).Assembly).Build}",
            $"Текущая: {WindowsInstalledVersion.Current(typeof(MainWindowViewModel).Assembly).Version} · сборка {WindowsInstalledVersion.Current(typeof(MainWindowViewModel).Assembly).Build}");

    public bool HasLatestRelease => _latestRelease is not null;

    /// <summary>
    /// Empty when no latest release is known, matching HasLatestRelease being false.
    /// </summary>
    public string LatestReleaseText => _latestRelease is { } release
        ? Localized($"Latest: {release.AppVersion} · build {release.Build}", $"Последняя: {release.AppVersion} · сборка {release.Build}")
        : "";

    public string CheckUpdatesText => Localized("Check for updates", "Проверить обновления");

    public string DownloadUpdateText => Localized("Download update", "Скачать обновление");

    public string InstallUpdateText => Localized("Restart to install", "Перезапустить и установить");

    public string UpdateAutomaticDescription => PreviewRuntime.IsEnabled
        ? Localized("Preview is updated manually; the public release channel is disabled.", "Preview обновляется вручную; общий канал обновлений отключён.")
        : Localized("TalnoVel checks at startup and once a day. Your license, keys and history are preserved.", "TalnoVel проверяет обновления при запуске и раз в сутки. Лицензия, ключи и история сохраняются.");
}
