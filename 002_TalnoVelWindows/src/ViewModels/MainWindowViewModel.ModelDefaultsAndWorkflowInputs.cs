/*
 * Keeps the main view model's per-model defaults, media-model parsing, cost and currency text,
 * per-mode prompts and workflow input slots in step with the current selection. Audio model
 * changes swap the voice, language and emotion choice lists, then reload voice tags. Video inputs
 * are kept in keyed slot dictionaries and two reference-image stores.
 * RefreshWorkflowInputProjection copies the slot that fits the selected video model into the bound
 * properties and the VideoReferenceImages collection. The _isProjectingWorkflowInputs flag stops
 * that copy from feeding back into the stores through the collection-changed handler set up in
 * InitializeEditorState.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TalnoVel.Windows.Controls;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// An unknown display name returns at once and leaves every list and value as it was. Choice
    /// lists are replaced before the selected values are set. The voice is set only when the model
    /// offers voices, and the language is normalized only when it offers languages; otherwise the
    /// old values stay.
    /// </summary>
    private void ApplyAudioModelDefaults(string displayName)
    {
        var model = AudioModelCatalog.FindByDisplayName(displayName);
        if (model is null) return;
        var voices = VoiceOptionsFor(model.Id);
        ReplaceChoices(VoiceOptions, voices);
        var languages = AudioTtsCatalog.Languages(model.Id);
        ReplaceChoices(LanguageOptions, languages);
        if (voices.Count > 0) AudioVoice = SavedVoiceForAudioModel(model);
        if (languages.Count > 0) AudioLanguage = AudioTtsCatalog.NormalizeLanguage(model.Id, AudioLanguage);
        RaisePropertyChanged(nameof(AudioVoice));
        RaisePropertyChanged(nameof(AudioLanguage));
        RaisePropertyChanged(nameof(SelectedAudioStudioModel));
        // Only MinimaxSpeech28Hd has emotions. Its value resets to "neutral" when the stored one
        // isn't offered.
        ReplaceChoices(AudioEmotionOptions, model.Id == AudioModelId.MinimaxSpeech28Hd ? new[] { "neutral","happy","sad","angry","fearful","disgusted","surprised" } : Array.Empty<string>());
        // For every other model the emotion list is emptied but AudioEmotion keeps its stored
        // value.
        if (model.Id == AudioModelId.MinimaxSpeech28Hd && !AudioEmotionOptions.Contains(AudioEmotion)) AudioEmotion = "neutral";
        NormalizeAudioTtsParameters(model);
        RaisePropertyChanged(nameof(AudioEmotion));
        // Voice tags are rebuilt from the _selectedAudioModel field, not from the displayName
        // argument.
        RefreshVoiceTags();
    }
    private void RefreshVoiceTags()
    {
        // The list is cleared before the lookup, so an unknown model leaves it empty and returns
        // before the HasVoiceTags notifications are raised.
        VoiceTags.Clear();
        var model = AudioModelCatalog.FindByDisplayName(_selectedAudioModel);
        if (model is null) return;
        // The second argument is true only when _language is exactly "ru".
        foreach (var tag in VoiceTagCatalog.ForModel(model.Id, _language=="ru")) VoiceTags.Add(tag);
        RaisePropertyChanged(nameof(HasVoiceTags));
        RaisePropertyChanged(nameof(HasNoVoiceTags));
    }

    /// <summary>
    /// Raises notifications only and changes no state, so bindings re-read capability flags that
    /// derive from the selected audio model.
    /// </summary>
    private void RaiseAudioModelProperties()
    {
        RaisePropertyChanged(nameof(SelectedAudioStudioModel)); RaisePropertyChanged(nameof(AudioSupportsStyleInstructions));
        RaisePropertyChanged(nameof(AudioSupportsTemperature)); RaisePropertyChanged(nameof(AudioSupportsEmotion));
        RaisePropertyChanged(nameof(AudioSupportsSpeed)); RaisePropertyChanged(nameof(AudioSupportsPitch));
        RaisePropertyChanged(nameof(AudioSupportsStability));
        RaisePropertyChanged(nameof(HasVoiceTags)); RaisePropertyChanged(nameof(HasNoVoiceTags));
    }

    /// <summary>
    /// Gives width-by-height strings for a ratio. For example, "9:16" yields three portrait sizes,
    /// while an unlisted ratio such as "2:3" gets the mixed fallback list starting with
    /// "1024x1024".
    /// </summary>
    private static string[] PixelResolutionOptions(string aspectRatio) => aspectRatio switch
    {
        "21:9" => new[] { "1792x768", "2560x1080" },
        "16:9" => new[] { "1280x720", "1920x1080", "2048x1152" },
        "3:2" => new[] { "1344x896", "1536x1024", "1920x1280" },
        "4:3" => new[] { "1024x768", "1440x1080", "1600x1200" },
        "1:1" => new[] { "1024x1024", "1536x1536", "2048x2048" },
        "9:16" => new[] { "720x1280", "1080x1920", "1152x2048" },
        _ => new[] { "1024x1024", "1280x720", "1920x1080", "1080x1920" }
    };

    private void RaiseReferenceProperties()
    {
        RaisePropertyChanged(nameof(ShowsImageAspect));
        RaisePropertyChanged(nameof(ReferenceImage));
        RaisePropertyChanged(nameof(HasReferenceImage));
        RaisePropertyChanged(nameof(IsReferenceImageEmpty));
        RaisePropertyChanged(nameof(ImageReferenceLimit));
        RaisePropertyChanged(nameof(CanAddImageReference));
        RaisePropertyChanged(nameof(CanEditInpaintMask));
        RaisePropertyChanged(nameof(InpaintSourcePath));
    }

    private void RaiseTrimTimeProperties()
    {
        RaisePropertyChanged(nameof(TrimVideoPath));
        RaisePropertyChanged(nameof(TrimStartText));
        RaisePropertyChanged(nameof(TrimEndText));
        RaisePropertyChanged(nameof(TrimSelectionText));
        RaisePropertyChanged(nameof(TrimPlayheadProgress));
    }

    /// <summary>
    /// Negative input clamps to zero, and hundredths are truncated, not rounded. 83.456 s gives
    /// "1:23.45"; 3725.5 s reaches the hour branch and gives "1:02:05.50".
    /// </summary>
    private static string FormatMediaTime(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return time.TotalHours < 1
            ? $"{(int)time.TotalMinutes}:{time.Seconds:00}.{time.Milliseconds / 10:00}"
            : $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}.{time.Milliseconds / 10:00}";
    }

    /// <summary>
    /// Input assets and items outside the previewed project are always excluded. An unknown filter
    /// value falls to the default arm and keeps every remaining item.
    /// </summary>
    private void RefreshGalleryFilter()
    {
        var desired = GalleryItems.Where(item => !item.Record.IsInputAsset
            && PreviewProjectMatches(item.Id)
            && GalleryFilter switch
            {
                "image" => item.Record.MediaType == "image",
                "video" => item.Record.MediaType == "video",
                "audio" => item.Record.MediaType == "audio",
                "favorite" => item.IsFavorite,
                _ => true
            }).ToArray();
        // Sets compare by instance, so two distinct items with equal values still count as
        // different.
        var desiredSet = desired.ToHashSet(ReferenceEqualityComparer.Instance);
        // Removing from the end keeps the indexes of entries not yet visited valid. The bound
        // collection is edited in place with removes, inserts and moves instead of being replaced.
        for (var index = FilteredGalleryItems.Count - 1; index >= 0; index--)
            if (!desiredSet.Contains(FilteredGalleryItems[index])) FilteredGalleryItems.RemoveAt(index);

        // After the removal pass every remaining entry belongs in the desired list. Each desired
        // position is then either already correct, filled by an insert, or filled by moving the
        // existing entry. For example, current [A,C,B] and desired [A,B,C]: A matches, B moves
        // from index 2 to 1, then C matches.
        var currentSet = FilteredGalleryItems.ToHashSet(ReferenceEqualityComparer.Instance);
        for (var index = 0; index < desired.Length; index++)
        {
            var item = desired[index];
            if (index < FilteredGalleryItems.Count && ReferenceEquals(FilteredGalleryItems[index], item)) continue;
            if (!currentSet.Contains(item))
            {
                FilteredGalleryItems.Insert(index, item);
                currentSet.Add(item);
            }
            else FilteredGalleryItems.Move(FilteredGalleryItems.IndexOf(item), index);
        }
    }

    /// <summary>
    /// Any other value, including null-like or misspelled text, becomes "all", which
    /// RefreshGalleryFilter's default arm treats as no filter.
    /// </summary>
    private static string NormalizeGalleryFilter(string value) =>
        value is "image" or "video" or "audio" or "favorite" ? value : "all";

    /// <summary>
    /// Tries the catalog's stored-selection lookup first. Otherwise it takes the longest display
    /// name that case-insensitively prefixes the string, so a name that is a prefix of another
    /// cannot win. If both "Flux 2 Max" and "Flux 2 Max Edit" existed, "Flux 2 Max Edit · 2K" would
    /// match the longer one.
    /// </summary>
    private static ImageModelDefinition? FindImageDefinition(string model) =>
        ImageModelCatalog.FindStoredSelection(model) ?? ImageModelCatalog.All.OrderByDescending(definition => definition.DisplayName.Length)
            .FirstOrDefault(definition => model.StartsWith(definition.DisplayName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Same longest-prefix fallback as FindImageDefinition, after an exact display-name lookup in
    /// the video catalog.
    /// </summary>
    private static VideoModelDefinition? FindVideoDefinition(string model) =>
        VideoModelCatalog.FindByDisplayName(model) ?? VideoModelCatalog.All.OrderByDescending(definition => definition.DisplayName.Length)
            .FirstOrDefault(definition => model.StartsWith(definition.DisplayName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Same exact-then-longest-prefix matching against the audio catalog.
    /// </summary>
    private static AudioModelDefinition? FindAudioDefinition(string model) =>
        AudioModelCatalog.FindByDisplayName(model) ?? AudioModelCatalog.All.OrderByDescending(definition => definition.DisplayName.Length)
            .FirstOrDefault(definition => model.StartsWith(definition.DisplayName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the first space- or '·'-separated token that ends in 's' and whose rest parses as an
    /// integer. "Kling O3 Edit · 5s · 1080p" gives 5, and a string with no such token gives null.
    /// </summary>
    private static int? ExtractDuration(string model)
    {
        foreach (var token in model.Split(new[] { ' ', '·' }, StringSplitOptions.RemoveEmptyEntries))
            if (token.EndsWith('s') && int.TryParse(token[..^1], out var seconds)) return seconds;
        return null;
    }

    /// <summary>
    /// Returns the last token ending in p/k or containing x. "Seedance 2.0 · 5s · 1080p" gives
    /// "1080p" and "Nano Banana Pro · 2K" gives "2K". Returns "" when none matches.
    /// </summary>
    private static string ExtractResolution(string model) =>
        model.Split(new[] { ' ', '·' }, StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault(token => token.EndsWith("p", StringComparison.OrdinalIgnoreCase)
                || token.EndsWith("k", StringComparison.OrdinalIgnoreCase)
                || token.Contains('x') || token.Contains('X')) ?? "";

    /// <summary>
    /// A blank or null path on either side gives false. Both sides are expanded with
    /// Path.GetFullPath, so relative paths resolve against the current directory before comparing,
    /// case-insensitively only on Windows.
    /// </summary>
    private static bool PathsEqual(string? left, string? right) => !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
        && string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// CreatedAt values step back one second per record, so ordering by creation time puts them in
    /// list order. Their Model strings use the "name · duration · resolution" shape that
    /// ExtractDuration and ExtractResolution split on.
    /// </summary>
    private static List<GenerationRecord> CreateSeedRecords()
    {
        var now = DateTimeOffset.UtcNow;
        return new()
        {
            new GenerationRecord { Id = "seed-kling-o3", MediaType = "video", Model = "Kling O3 Edit · 5s · 1080p", Prompt = "A cinematic portrait with natural movement and restrained camera motion.", CreatedAt = now, DurationText = "1m 38s", AssetUri = "avares://TalnoVel.Windows/Assets/sample-generation.jpg" },
            new GenerationRecord { Id = "seed-nano-banana", MediaType = "image", Model = "Nano Banana Pro · 2K", Prompt = "Natural editorial portrait in soft daylight.", CreatedAt = now.AddSeconds(-1), DurationText = "36.8s", AssetUri = "avares://TalnoVel.Windows/Assets/workflow-hero.jpg" },
            new GenerationRecord { Id = "seed-seedance", MediaType = "video", Model = "Seedance 2.0 · 5s · 1080p", Prompt = "Slow camera movement through a vivid production scene.", CreatedAt = now.AddSeconds(-2), DurationText = "52.4s", AssetUri = "avares://TalnoVel.Windows/Assets/hero-app-preview.png" },
            new GenerationRecord { Id = "seed-flux", MediaType = "image", Model = "Flux 2 Max Edit · 2K", Prompt = "Product image with precise material and lighting changes.", CreatedAt = now.AddSeconds(-3), DurationText = "28.1s", AssetUri = "avares://TalnoVel.Windows/Assets/app-interface.jpg" }
        };
    }

    /// <summary>
    /// Any mode other than "Video" or "Audio" gets the image-mode asset.
    /// </summary>
    private static string PreviewAssetForMode(string mode) => mode switch
    {
        "Video" => "avares://TalnoVel.Windows/Assets/sample-generation.jpg",
        "Audio" => "avares://TalnoVel.Windows/Assets/app-interface.jpg",
        _ => "avares://TalnoVel.Windows/Assets/workflow-hero.jpg"
    };

    public bool KieCreditsInCustomCurrency
    {
        get => _kieCreditsInCustomCurrency;
        // Display refresh and save run only when SetProperty reports an actual change.
        set { if (SetProperty(ref _kieCreditsInCustomCurrency, value)) { RefreshCurrencyDisplays(); QueueSave(); } }
    }

    /// <summary>
    /// True only when the provider is not Kie, custom currency is enabled, the rate is finite and
    /// positive, and the currency is USD. Any other currency stays unconverted.
    /// </summary>
    private bool UsesCustomCurrencyFor(string currency) =>
        CurrentProvider != AIProvider.Kie && CustomCurrencyEnabled && double.IsFinite(CustomCurrencyRate)
        && CustomCurrencyRate > 0 && currency.Equals("USD", StringComparison.OrdinalIgnoreCase);

    private string FormatCustomCurrency(double amount, string currency)
    {
        // KIE amounts are divided by 200 to get USD before the rate applies. For example, 500 KIE
        // gives 2.5 USD; at rate 90 that is 225, shown as "225" plus the symbol, while a converted
        // 2.25 keeps up to two decimals.
        var usd = currency.Equals("KIE", StringComparison.OrdinalIgnoreCase) ? amount / 200 : amount;
        var converted = usd * CustomCurrencyRate;
        // A blank symbol falls back to the currency code.
        var symbol = string.IsNullOrWhiteSpace(CustomCurrencySymbol) ? CustomCurrencyCode : CustomCurrencySymbol;
        return $"{converted.ToString(converted >= 100 ? "0" : "0.##", CultureInfo.CurrentCulture)} {symbol}";
    }

    /// <summary>
    /// KIE is labeled USD, USD is labeled with the custom code when UsesCustomCurrencyFor accepts
    /// it, and any other currency is shown as given.
    /// </summary>
    private string ExpenseCurrencyDisplayName(string currency) =>
        currency.Equals("KIE", StringComparison.OrdinalIgnoreCase) ? "USD"
        : UsesCustomCurrencyFor(currency) ? CustomCurrencyCode : currency;

    private static string FormatKieMoney(double amount, string currency)
    {
        var key = currency.ToUpperInvariant();
        // KIE, CREDITS and CR, in any case, go through KieModelContract.USD; any other currency is
        // taken as already in US dollars.
        var usd = key is "KIE" or "CREDITS" or "CR" ? KieModelContract.USD(amount) : amount;
        // Positive amounts under a cent get four decimals so they do not print as zero. For
        // example, 0.004 gives "US$0.0040". The current culture decides the decimal separator.
        return "US$" + usd.ToString(usd > 0 && usd < 0.01 ? "0.0000" : "0.00", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Needs video mode, a selected Seedance video model and a source video; a null model id gives
    /// false.
    /// </summary>
    public bool ShowsDepthMap => IsVideoMode
        && SelectedVideoModelId is { } model && VideoGenerationRequestFactory.IsSeedance(model) && HasSourceVideo;

    /// <summary>
    /// Source, path, selection, provider, model and output folder are all read before Task.Run, so
    /// the background work uses those values and not later view-model state. It throws
    /// InvalidOperationException when no source video is chosen or it has no local path. The clip
    /// selection is prepared first, and that result is passed to the depth-map processor, whose
    /// string is returned.
    /// </summary>
    public async Task<string> PrepareDepthMapAsync(IProgress<(double Percent, string Phase)>? progress, CancellationToken ct)
    {
        var source = SourceVideoItem ?? throw new InvalidOperationException("Choose Source Video first.");
        var path = source.Record.LocalPath ?? throw new InvalidOperationException("The source video is unavailable.");
        var selection = source.Record.SourceSelection;
        var provider = CurrentProvider;
        // With no selected video model, preparation uses KlingO3EditPro.
        var model = SelectedVideoModelId ?? VideoModelId.KlingO3EditPro;
        var directory = Path.Combine(ReferencesDirectory, "Derived", "DepthMaps");
        return await Task.Run(async () =>
        {
            var prepared = await WindowsMediaSelectionPreparer.PrepareAsync(_mediaTrimService, path, selection, provider, model, false, ct);
            return await WindowsDepthMapProcessor.PrepareAsync(prepared, directory, progress, ct);
        }, ct);
    }

    public string LipSyncText
    {
        get => _lipSyncText;
        // Null is stored as "". On a change the text is saved and a cost estimate refresh starts
        // without being awaited.
        set { if (SetProperty(ref _lipSyncText, value ?? "")) { QueueSave(); _ = RefreshCostEstimateAsync(); } }
    }

    public string LipSyncSpeechLabel => Localized("Speech Text", "Текст речи");

    /// <summary>
    /// Any mode other than "Video" or "Audio" maps to the image prompt.
    /// </summary>
    private string ModePrompt(string mode) => mode switch
    {
        "Video" => _videoPrompt,
        "Audio" => _audioPrompt,
        _ => _imagePrompt
    };

    /// <summary>
    /// Files _prompt under whatever Mode holds at call time, so calling it after Mode has switched
    /// would store the text under the new mode.
    /// </summary>
    private void RememberModePrompt()
    {
        switch (Mode)
        {
            case "Video": _videoPrompt = _prompt; break;
            case "Audio": _audioPrompt = _prompt; break;
            default: _imagePrompt = _prompt; break;
        }
    }

    /// <summary>
    /// A per-mode prompt in settings wins. When it is missing, the shared settings.Prompt fills
    /// only the slot of the current Mode, so Mode must already be restored. Lip-sync text falls
    /// back to that shared prompt only in Video mode with Kling Avatar Standard selected.
    /// </summary>
    private void RestoreModePrompts(AppSettings settings)
    {
        _imagePrompt = settings.ImagePrompt ?? (Mode == "Image" ? settings.Prompt ?? "" : "");
        _videoPrompt = settings.VideoPrompt ?? (Mode == "Video" ? settings.Prompt ?? "" : "");
        _audioPrompt = settings.AudioPrompt ?? (Mode == "Audio" ? settings.Prompt ?? "" : "");
        _prompt = ModePrompt(Mode);
        _lipSyncText = settings.LipSyncText
            ?? (Mode == "Video" && settings.SelectedVideoModel == VideoModelCatalog.Get(VideoModelId.KlingAvatarStandard).DisplayName
                ? settings.Prompt ?? "" : "");
    }

    private void InitializeEditorState()
    {
        // Every change of Prompt, a published edit included, shows the text in each box bound to
        // EditorPrompt (main prompt, large editor, storyboard's shared prompt).
        _editorPromptRefresh.Tick += (_, _) => PublishEditorInput();
        PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(Prompt)) RaisePropertyChanged(nameof(EditorPrompt));
        };
        // The playhead notification is raised only while the trim editor is open, and only for
        // Position or IsPlaying changes.
        Playback.PropertyChanged += (_, args) => { if (IsTrimEditorOpen && args.PropertyName is nameof(VlcPlaybackController.Position) or nameof(VlcPlaybackController.IsPlaying)) RaisePropertyChanged(nameof(TrimPlayheadProgress)); };
        // User edits to the bound reference list are copied into whichever store is active. During
        // projection the handler returns early, so the projection's own Clear and Add calls do not
        // overwrite the stores.
        VideoReferenceImages.CollectionChanged += (_, _) =>
        {
            if (_isProjectingWorkflowInputs) return;
            var references = _activeMultiReferences ? _multiImageReferences : _klingImageReferences;
            references.Clear(); references.AddRange(VideoReferenceImages); RaiseVideoInputProperties(); QueueSave();
        };
    }

    private VideoModelId? EditorVideoModel => VideoModelCatalog.FindByDisplayName(_selectedVideoModel)?.Id;
    private bool UsesMultiImageStore => EditorVideoModel is { } model && VideoEstimateInputContext.UsesMultiReferenceMedia(model);
    /// <summary>
    /// Maps the selected video model to a slot key; a missing or unlisted model uses "edit".
    /// </summary>
    private string VideoSourceSlot => EditorVideoModel switch
    {
        VideoModelId.KlingTranslationLipSync or VideoModelId.VeedLipSync or VideoModelId.KlingAvatarStandard => "lip-sync",
        VideoModelId.KlingMotionControl or VideoModelId.KlingMotionControlPro or VideoModelId.KlingMotionControlV3 => "motion",
        _ => "edit"
    };
    /// <summary>
    /// Audio mode always uses "voice-sample". Otherwise the OmniHuman, OmniReference and avatar
    /// models use "avatar", and everything else, including no model, uses "lip-sync".
    /// </summary>
    private string AudioSourceSlot => IsAudioMode ? "voice-sample"
        : EditorVideoModel is VideoModelId.ByteDanceOmniHuman or VideoModelId.ByteDanceOmniHumanPro
            or VideoModelId.ByteDanceOmniReference or VideoModelId.KlingAvatarPro or VideoModelId.KlingAvatarV30
            or VideoModelId.KlingAvatarV30Pro
                ? "avatar" : "lip-sync";
    /// <summary>
    /// Motion-control models share the "motion" key, avatar-style models use "avatar", and any
    /// other or missing model uses "frames".
    /// </summary>
    private string ImageSourceSlot => EditorVideoModel switch
    {
        VideoModelId.KlingMotionControl or VideoModelId.KlingMotionControlPro or VideoModelId.KlingMotionControlV3 => "motion",
        VideoModelId.KlingAvatarPro or VideoModelId.KlingAvatarV30 or VideoModelId.KlingAvatarV30Pro
            or VideoModelId.ByteDanceOmniHuman
            or VideoModelId.ByteDanceOmniHumanPro or VideoModelId.ByteDanceOmniReference => "avatar",
        _ => "frames"
    };
    /// <summary>
    /// Slot keys and the store choice are computed before the flag is set. The flag keeps property
    /// setters and collection changes made here from writing back into the stores, and finally
    /// clears it even if a setter throws. The reference list is rebuilt only when the store kind
    /// changes.
    /// </summary>
    private void RefreshWorkflowInputProjection()
    {
        if (_isProjectingWorkflowInputs) return;
        var videoSlot = VideoSourceSlot; var audioSlot = AudioSourceSlot; var imageSlot = ImageSourceSlot;
        var multi = UsesMultiImageStore;
        _isProjectingWorkflowInputs = true;
        try
        {
            _activeVideoSourceSlot = videoSlot; _activeAudioSourceSlot = audioSlot; _activeImageSourceSlot = imageSlot;
            SourceVideoItem = _videoSourceSlots.GetValueOrDefault(videoSlot);
            SourceAudioItem = _audioSourceSlots.GetValueOrDefault(audioSlot);
            VideoStartFrameItem = _imageSourceSlots.GetValueOrDefault(imageSlot);
            if (_activeMultiReferences != multi)
            {
                _activeMultiReferences = multi; VideoReferenceImages.Clear();
                foreach (var item in multi ? _multiImageReferences : _klingImageReferences) VideoReferenceImages.Add(item);
            }
        }
        finally { _isProjectingWorkflowInputs = false; }
        // Bridge frames and notifications run after the flag is cleared.
        ProjectBridgeFrames(); RaiseVideoInputProperties();
    }
    private void RestoreWorkflowInputs(AppSettings settings)
    {
        // This first projection sets the active slot keys and store kind that the fallback branch
        // below writes into.
        RefreshWorkflowInputProjection();
        var state = settings.WorkflowInputs;
        // With saved WorkflowInputs each named slot is filled from its own id, and reference ids
        // that match no local image are skipped.
        if (state is not null)
        {
            _videoSourceSlots["edit"] = FindLocalGalleryItem(state.EditSourceVideoId, "video"); _videoSourceSlots["lip-sync"] = FindLocalGalleryItem(state.LipSyncSourceVideoId, "video"); _videoSourceSlots["motion"] = FindLocalGalleryItem(state.MotionReferenceVideoId, "video");
            _audioSourceSlots["lip-sync"] = FindLocalGalleryItem(state.LipSyncAudioId, "audio"); _audioSourceSlots["avatar"] = FindLocalGalleryItem(state.AvatarAudioId, "audio"); _audioSourceSlots["voice-sample"] = FindLocalGalleryItem(state.VoiceSampleId, "audio");
            _imageSourceSlots["frames"] = FindLocalGalleryItem(state.StartFrameId, "image"); _imageSourceSlots["motion"] = FindLocalGalleryItem(state.MotionCharacterImageId, "image"); _imageSourceSlots["avatar"] = FindLocalGalleryItem(state.AvatarImageId, "image");
            _klingImageReferences.Clear(); _multiImageReferences.Clear();
            foreach (var id in state.KlingImageReferenceIds ?? []) if (FindLocalGalleryItem(id, "image") is { } item) _klingImageReferences.Add(item);
            foreach (var id in state.MultiImageReferenceIds ?? []) if (FindLocalGalleryItem(id, "image") is { } item) _multiImageReferences.Add(item);
        }
        else
        {
            // Without WorkflowInputs the single saved ids fill only the slots that are active for
            // the current model.
            _videoSourceSlots[_activeVideoSourceSlot] = FindLocalGalleryItem(settings.SourceVideoId, "video"); _audioSourceSlots[_activeAudioSourceSlot] = FindLocalGalleryItem(settings.SourceAudioId, "audio"); _imageSourceSlots[_activeImageSourceSlot] = FindLocalGalleryItem(settings.VideoStartFrameId, "image");
            var references = _activeMultiReferences ? _multiImageReferences : _klingImageReferences;
            references.Clear(); foreach (var id in settings.VideoReferenceImageIds ?? []) if (FindLocalGalleryItem(id, "image") is { } item) references.Add(item);
        }
        // The store contents changed while its kind may be the same, and projection rebuilds the
        // list only when the kind changes, so it is rebuilt here under the flag.
        _isProjectingWorkflowInputs = true;
        try
        {
            VideoReferenceImages.Clear(); foreach (var item in _activeMultiReferences ? _multiImageReferences : _klingImageReferences) VideoReferenceImages.Add(item);
        }
        finally { _isProjectingWorkflowInputs = false; }
        // The final projection pushes the restored slot items into the bound properties.
        RefreshWorkflowInputProjection();
    }
}
