/*
 * Prices the current settings, shows amounts and the provider balance in the user's chosen
 * currency, and starts a generation. RefreshCostEstimateAsync builds the mode's options, shows a
 * catalogue estimate at once, then replaces it with a live price when the provider can supply one.
 * ApplyCostEstimate keeps the estimate and endpoint so RefreshCurrencyDisplays can reformat them
 * after a currency change without another request. Both the estimate and the balance read use
 * revision counters, so a run that a newer one has superseded can be recognised.
 */
using System.Globalization;
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

/// <summary>The live price of the current settings, the balance, and starting a generation.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>Runs the pipeline the mode needs: images, video or audio.</summary>
    private async Task StartGenerationAsync()
    {
        // Cancellation is not caught here and reaches the caller; any other failure from the
        // chosen pipeline only sets the activity text.
        try
        {
            if (IsImageMode) await ExecuteProviderImagesAsync();
            else if (IsVideoMode) await GenerateAsync();
            else if (IsAudioMode) await GenerateAudioAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ActivityText = exception.Message;
        }
    }

    /// <summary>
    /// Prices the current settings: the catalogue estimate first, then the provider's live price
    /// for the endpoint when it can be read. Only the latest run is shown.
    /// </summary>
    private async Task RefreshCostEstimateAsync(CancellationToken cancellationToken = default)
    {
        // Each run takes a new number before its first await; a slower earlier run that finishes
        // later still carries its older number.
        var revision = Interlocked.Increment(ref _estimateRevision);
        var provider = CurrentProvider;
        string endpoint, configuration;
        Func<FalPricingInfo?, GenerationCostEstimate?> estimate;
        VideoGenerationOptions? videoOptions = null;
        try
        {
            // Topaz enhancement always asks for one image, whatever ImageCount holds.
            if (IsImageMode && ImageModelCatalog.FindByDisplayName(SelectedModel) is { } image)
            {
                var paths = ExistingPaths(ReferenceImages);
                var options = new ImageGenerationOptions(image.Id, Prompt, IsTopazImageEnhance ? 1 : ImageCount, AspectRatio, Resolution, OutputFormat, ImageQuality, paths, null);
                // Topaz is priced by its source's size, as its request is.
                if (IsTopazImageEnhance && paths.FirstOrDefault() is { } source)
                {
                    var (width, height) = await WindowsInputMetadataReader.ImageSizeAsync(source);
                    options = options with { SourceWidth = width, SourceHeight = height };
                }
                endpoint = ProviderModelCatalog.ImageEndpoint(provider, image.Id, paths.Length > 0);
                configuration = ImagePriceConfiguration(provider, options);
                estimate = live => ProviderCostEstimator.EstimateImage(provider, options, live);
            }
            else if (IsVideoMode && VideoModelCatalog.FindByDisplayName(SelectedModel) is { } video)
            {
                // The options are also kept in videoOptions so that the step after the mode switch
                // can resolve their inputs and measure them.
                var options = videoOptions = CaptureVideoOptions(ProviderModelCatalog.WithProviderOptions(provider, video), CompiledPrompt(Prompt), Prompt);
                endpoint = ProviderRequestFactory.CreateVideo(provider, options).Endpoint;
                configuration = VideoPriceConfiguration(provider, options);
                // A placeholder only: the video estimate is replaced below once the input
                // durations are known.
                estimate = _ => null;
            }
            else if (IsAudioMode && AudioModelCatalog.FindByDisplayName(SelectedModel) is { } audio)
            {
                var options = BuildAudioGenerationOptions(audio, Prompt);
                endpoint = ProviderRequestFactory.CreateAudio(provider, options).Endpoint;
                configuration = AudioPriceConfiguration(provider, options);
                estimate = live => ProviderCostEstimator.EstimateAudio(provider, options, live);
            }
            else
            {
                // With no matching mode and model, an empty configuration and null estimate are
                // shown under the last endpoint.
                await PresentProviderEstimateAsync(revision, "", CurrentEndpointText ?? "", null);
                return;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // Settings that can't form a request yet have no price.
            await PresentProviderEstimateAsync(revision, "", CurrentEndpointText ?? "", null);
            return;
        }
        // Stays zero outside video mode and is passed to the preview pricing details as it is.
        var inputSeconds = 0d;
        if (videoOptions is not null)
        {
            // The inputs' lengths (source, reference videos and audio, as trimmed) price what the
            // provider bills by input, and are kept for the input checks.
            try { videoOptions = await PrepareVideoResolvedInputsAsync(videoOptions, cancellationToken, provider); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException) { }
            // If preparing the inputs threw, the options as captured go on, so an estimate is
            // still shown.
            await StoreVideoAvailabilityContextAsync(revision, configuration, videoOptions);
            var resolved = VideoEstimateInputContext.OptionsForEstimate(provider, videoOptions);
            var seconds = inputSeconds = VideoEstimateInputContext.InputDuration(videoOptions);
            estimate = live => ProviderCostEstimator.EstimateVideo(provider, resolved, seconds, live);
        }
        // The offline estimate is shown first, so a price appears without waiting on the network.
        var offline = estimate(null);
        await PresentProviderEstimateAsync(revision, configuration, endpoint, offline);
        // The preview edition explains a video's price line by line.
        if (revision == _estimateRevision) UpdatePreviewPricingDetails(videoOptions, inputSeconds, offline);
        // && binds before ||, so the live price is skipped when no provider is configured, in the
        // offline fixture, or when there is no router and the provider is not fal.ai, which alone
        // reads through _pricingService.
        if (!IsProviderConfigured || _isOfflineFixture || _providerRouter is null && provider != AIProvider.Fal) return;
        try
        {
            // fal.ai prices come through the pricing cache; KIE.ai prices from the account's price list.
            var live = provider == AIProvider.Fal
                ? await _pricingService.GetPricingAsync(endpoint, false, cancellationToken)
                : await _providerRouter!.GetPricingAsync(provider, endpoint, null, cancellationToken);
            // A null live estimate leaves the catalogue figure; the video closure reuses the input
            // seconds measured above.
            if (estimate(live) is { } priced) await PresentProviderEstimateAsync(revision, configuration, endpoint, priced with { UsesLivePricing = true });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is HttpRequestException or FalApiException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // The catalogue estimate stays on screen when the live price can't be read.
        }
    }

    private void ApplyCostEstimate(string endpoint, GenerationCostEstimate estimate)
    {
        _currentEstimate = estimate;
        CurrentEndpointText = endpoint;
        // A minimum estimate is prefixed, e.g. a total of 0.5 USD that IsMinimum marks is shown as
        // "≥ " followed by the formatted 0.5.
        EstimatedCostText = (estimate.IsMinimum ? "≥ " : "") + FormatMoney(estimate.Total, estimate.Currency);
        UnitPriceText = $"{FormatMoney(estimate.UnitPrice, estimate.Currency)} / {estimate.Unit}";
    }

    /// <summary>An amount as the user wants to see it: KIE credits and dollars as US$, or the custom currency.</summary>
    private string FormatMoney(double amount, string currency) =>
        UsesCustomCurrencyFor(currency) ? FormatCustomCurrency(amount, currency) : FormatKieMoney(amount, currency);

    /// <summary>KIE.ai balances are credits; fal.ai balances are dollars.</summary>
    private string FormatBalance(double balance, string currency)
    {
        // "KIE" and "credits" are matched without regard to case.
        var credits = currency.Equals("KIE", StringComparison.OrdinalIgnoreCase) || currency.Equals("credits", StringComparison.OrdinalIgnoreCase);
        // Credits turn into the custom currency only when both settings are on and the rate is
        // positive; a zero rate keeps them as credits.
        if (credits && KieCreditsInCustomCurrency && CustomCurrencyEnabled && CustomCurrencyRate > 0) return FormatCustomCurrency(balance, "KIE");
        // In an en-US culture, 1234.5 becomes "1,234.5 credits", and 1234.567 becomes "1,234.57
        // credits".
        if (credits) return balance.ToString("#,0.##", CultureInfo.CurrentCulture) + " " + Localized("credits", "кредитов");
        // A money balance is shown in the custom currency only when that currency applies and the
        // balance is not set to stay in US dollars.
        return CustomCurrencyBalanceInUsd || !UsesCustomCurrencyFor(currency) ? FormatKieMoney(balance, currency) : FormatCustomCurrency(balance, currency);
    }

    /// <summary>
    /// Redraws every money text from stored values with no network call, after a currency setting
    /// changes.
    /// </summary>
    private void RefreshCurrencyDisplays()
    {
        if (_lastBalanceValue is { } balance) BalanceText = FormatBalance(balance, _lastBalanceCurrency ?? "USD");
        if (_currentEstimate is { } estimate && CurrentEndpointText is { } endpoint) ApplyCostEstimate(endpoint, estimate);
        RefreshGenerationPricePresentation();
        RaiseExpenseProperties();
        RaisePropertyChanged(nameof(MonthExpensesText));
        foreach (var item in GalleryItems) item.RefreshProgressPresentation();
    }

    /// <summary>Reads the provider balance; without force, a balance read in the last half minute stands.</summary>
    private async Task RefreshBalanceAsync(bool forceRefresh = false, CancellationToken cancellationToken = default, bool userInitiated = false)
    {
        if (_providerRouter is null || !IsProviderConfigured)
        {
            BalanceText = "API key";
            return;
        }
        // A read already running is not repeated unless forced.
        if (!forceRefresh && IsRefreshingBilling) return;
        // A balance read 20 seconds ago is kept; one read 40 seconds ago is read again. The null
        // check covers the first call, when _lastBalanceReadAt still holds its default.
        if (!forceRefresh && _lastBalanceValue is not null && DateTimeOffset.UtcNow - _lastBalanceReadAt < TimeSpan.FromSeconds(30)) return;
        // The revision is only read here, not raised, so a read counts as outdated when other code
        // raises the counter while it is awaiting.
        var revision = Interlocked.Read(ref _balanceRefreshRevision);
        var provider = CurrentProvider;
        // The key is captured before the await so that a change of account during the request can
        // be detected afterwards.
        var key = _secretStore.Read(SecretKeys.ForProvider(provider))?.Trim();
        IsRefreshingBilling = true;
        try
        {
            var billing = await _providerRouter.GetBillingAsync(provider, cancellationToken);
            // A result for an account or revision that is no longer current is dropped without
            // touching the display.
            if (revision != Interlocked.Read(ref _balanceRefreshRevision) || !IsCurrentBillingAccount(provider, key)) return;
            if (billing is null)
            {
                BillingError = Localized("The balance is not available for this provider.", "Баланс недоступен для этого провайдера.");
                return;
            }
            // Only a successful read sets the time, so a missing balance or an error does not
            // start the 30-second window.
            _lastBalanceReadAt = DateTimeOffset.UtcNow;
            ApplyBilling(billing);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Errors from a superseded read are dropped so they cannot overwrite a newer result.
            if (revision != Interlocked.Read(ref _balanceRefreshRevision)) return;
            BillingError = exception.Message;
            // Background refreshes report only through BillingError; a user's refresh also shows
            // the message as activity.
            if (userInitiated) ActivityText = exception.Message;
        }
        finally
        {
            // Runs after the early returns and cancellation too, so the refresh flag never stays
            // set.
            IsRefreshingBilling = false;
            RaisePropertyChanged(nameof(CanRefreshBilling));
        }
    }

    /// <summary>
    /// Read only while _lastBalanceValue holds a value.
    /// </summary>
    private DateTimeOffset _lastBalanceReadAt;
}
