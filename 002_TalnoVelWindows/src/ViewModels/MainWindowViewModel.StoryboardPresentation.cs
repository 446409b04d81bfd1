/*
 * Runs the storyboard editor side of the main window view model: it mirrors the StoryboardShots
 * list into reusable shot cards, mode and duration choice lists, labels and a validation message,
 * and it wires the commands that select, move, duplicate, delete and add shots.
 * InitializeStoryboardPresentation must run once, after OpenStoryboardCommand is already assigned,
 * because it wraps that command and subscribes to collection and property changes. Nearly every
 * change then funnels into RefreshStoryboardPresentation, which reads and repairs the shared state
 * in _selectedStoryboardShot, _storyboardShotPromptActive and the _storyboardCards map.
 * BuildMultiPrompt turns manual shots into KlingShotInput values and repeats the validation rules
 * as exceptions.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.ViewModels;

/// <summary>
/// Storyboard editor presentation and launcher behavior.
/// </summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Carries a reference token and a flag that is true only in Manual mode while the shot prompt,
    /// not the shared prompt, is the current insertion target.
    /// </summary>
    public event Action<string, bool>? StoryboardTokenInsertionRequested;

    public ObservableCollection<StoryboardShotCardViewModel> StoryboardShotCards { get; } = new();
    public ObservableCollection<StoryboardChoiceViewModel> StoryboardModeChoices { get; } = new();
    public ObservableCollection<StoryboardChoiceViewModel> StoryboardShotDurationChoices { get; } = new();
    public ObservableCollection<StoryboardChoiceViewModel> StoryboardOutputDurationChoices { get; } = new();
    /// <summary>
    /// Reads through SelectedStoryboardShotDuration, so it shows "3 s" when no shot is selected.
    /// </summary>
    public string StoryboardShotDurationText => $"{SelectedStoryboardShotDuration} s";
    public string StoryboardOutputDurationText => $"{VideoDuration} s";
    public ObservableCollection<StoryboardReferenceRow> StoryboardReferences { get; } = new();
    public ObservableCollection<VoiceTagOption> StoryboardPromptTokens { get;} = new();
    public bool HasStoryboardReferences => StoryboardReferences.Count > 0;

    /// <summary>
    /// Mode values are compared as literal strings; the code uses "Single shot", "Auto" and
    /// "Manual".
    /// </summary>
    public bool IsManualStoryboard => SelectedKlingShotMode == "Manual";
    public string StoryboardLauncherSummary
    {
        get
        {
            if (!IsManualStoryboard)
            {
                // Any non-manual mode other than "Auto" falls into the single-shot label.
                return SelectedKlingShotMode switch
                {
                    "Auto" => Localized("Auto", "Авто"),
                    _ => Localized("Single shot", "Один план"),
                };
            }

            // Example: two shots of 3 and 5 seconds give "2 shots · 8s".
            var count = StoryboardShots.Count;
            var total = StoryboardShots.Sum(x => x.Duration);
            var english = $"{count} {(count == 1 ? "shot" : "shots")} · {total}s";
            return Localized(english, $"Планов: {count} · {total} с");
        }
    }

    public bool HasSelectedStoryboardShot => _selectedStoryboardShot is not null;

    public bool CanMoveStoryboardShotEarlier
        => _selectedStoryboardShot is not null
           && StoryboardShots.IndexOf(_selectedStoryboardShot) > 0;

    /// <summary>
    /// Depends on the selected shot being in StoryboardShots, which RefreshStoryboardPresentation
    /// restores before raising this property.
    /// </summary>
    public bool CanMoveStoryboardShotLater
        => _selectedStoryboardShot is not null
           && StoryboardShots.IndexOf(_selectedStoryboardShot) < StoryboardShots.Count - 1;

    /// <summary>
    /// At least one shot must remain, so the delete command can always select a neighbour
    /// afterwards.
    /// </summary>
    public bool CanDeleteStoryboardShot => StoryboardShots.Count > 1;
    public bool StoryboardCanAddFrames => ShowsVideoFramesPanel;
    /// <summary>
    /// In Manual mode an end frame is offered only on fal, matching the validation that rejects an
    /// end frame for KIE multi-shot.
    /// </summary>
    public bool StoryboardCanAddEndFrame => ShowsVideoFramesPanel
        && ShowsVideoEndFrame
        && (SelectedKlingShotMode != "Manual" || CurrentProvider == AIProvider.Fal);
    public bool StoryboardCanAddElements => ShowsKlingElementsPanel && CurrentProvider == AIProvider.Fal;

    public string StoryboardSharedPromptTitle => IsManualStoryboard
        ? Localized("Shared across all shots", "Общее для всех планов")
        : Localized("Describe the scene", "Описание сцены");

    public double StoryboardSharedPromptHeight => IsManualStoryboard
        ? (IsModernInterface ? 96 : 110)
        : 180;

    public string StoryboardModeHint
        => SelectedKlingShotMode == "Auto"
            ? Localized("Kling chooses the shot structure", "Планы определяет Kling")
            : Localized("One continuous shot", "Один непрерывный план");

    /// <summary>
    /// The "/ 15s" suffix shows the same 15-second total cap that StoryboardValidationMessage and
    /// BuildMultiPrompt enforce.
    /// </summary>
    public string StoryboardFooterText
        => IsManualStoryboard
            ? Localized(
                $"{StoryboardShots.Count} {(StoryboardShots.Count == 1 ? "shot" : "shots")} · {StoryboardShots.Sum(x => x.Duration)}s / 15s",
                $"Планов: {StoryboardShots.Count} · {StoryboardShots.Sum(x => x.Duration)} с / 15 с")
            : $"{VideoDuration} s";

    /// <summary>
    /// With no selection IndexOf gives -1, so the +1 yields 0 and Math.Max turns the title into
    /// "Shot 1".
    /// </summary>
    public string SelectedStoryboardShotTitle
        => Localized($"Shot {Math.Max(1, StoryboardShots.IndexOf(_selectedStoryboardShot!) + 1)}", $"План {Math.Max(1, StoryboardShots.IndexOf(_selectedStoryboardShot!) + 1)}");

    public string SelectedStoryboardShotPrompt
    {
        get => _selectedStoryboardShot?.Prompt ?? "";
        set
        {
            if (_selectedStoryboardShot is not null)
                _selectedStoryboardShot.Prompt = value;
        }
    }

    public int SelectedStoryboardShotDuration
    {
        get => _selectedStoryboardShot?.Duration ?? 3;
        set
        {
            // Zero or negative values are ignored; others are clamped to 1–12 on KIE and 1–15
            // otherwise, so 20 on KIE becomes 12.
            if (_selectedStoryboardShot is null || value <= 0) return;
            _selectedStoryboardShot.Duration = Math.Clamp(value, 1, CurrentProvider == AIProvider.Kie ? 12 : 15);
        }
    }

    public IReadOnlyList<int> StoryboardShotDurationOptions => CurrentProvider == AIProvider.Kie ? StoryboardKieDurations : StoryboardFalDurations;
    public IReadOnlyList<int> StoryboardOutputDurationOptions => StoryboardOutputDurations;

    /// <summary>
    /// Returns the first failing rule in a fixed order (shot count, per-shot prompt, duration and
    /// length, total duration, end frame); an empty string means valid or not in Manual mode.
    /// </summary>
    public string StoryboardValidationMessage
    {
        get
        {
            if (!IsManualStoryboard)
                return string.Empty;

            if (StoryboardShots.Count is < 1 or > 6)
                return Localized("Use 1–6 shots.", "Добавьте от 1 до 6 планов.");

            for (var i = 0; i < StoryboardShots.Count; i++)
            {
                var shot = StoryboardShots[i];
                var maxDuration = CurrentProvider == AIProvider.Kie ? 12 : 15;
                if (string.IsNullOrWhiteSpace(shot.Prompt))
                    return Localized($"Describe shot {i + 1}.", $"Добавьте описание плана {i + 1}.");
                if (shot.Duration is < 1 || shot.Duration > maxDuration)
                    return Localized($"Shot {i + 1}: use 1–{maxDuration} seconds.", $"План {i + 1}: длительность от 1 до {maxDuration} секунд.");
                // Joins the compiled shared prompt and the shot prompt with a blank line, dropping
                // empty parts; StringInfo counts text elements, so a multi-code-unit character
                // counts once toward the 500 limit.
                var combined = string.Join("\n\n", new[] { CompiledPrompt(Prompt).Trim(), shot.Prompt.Trim() }.Where(x => x.Length > 0));
                if (CurrentProvider == AIProvider.Kie && new System.Globalization.StringInfo(combined).LengthInTextElements > 500)
                    return Localized($"Shot {i + 1} exceeds 500 characters including shared settings.", $"План {i + 1}: больше 500 символов вместе с общим описанием и настройками.");
            }
            // Example: shots of 3, 5 and 8 seconds total 16 and produce "Total duration: 16s".
            var total = StoryboardShots.Sum(x => x.Duration);
            if (total is < 3 or > 15)
                return Localized($"Total duration: {total}s. Use 3–15 seconds.", $"Общая длительность — {total} с. Допустимо от 3 до 15 секунд.");
            if (CurrentProvider == AIProvider.Kie && VideoEndFrameItem is not null)
                return Localized("KIE multi-shot supports only a start frame. Remove the end frame or select fal.ai.", "Мультишот KIE поддерживает только первый кадр. Уберите финальный кадр или выберите fal.ai.");

            return string.Empty;
        }
    }

    /// <summary>
    /// Recomputes the full validation on every read.
    /// </summary>
    public bool HasStoryboardValidationMessage => StoryboardValidationMessage.Length > 0;

    public ICommand SetStoryboardShotDurationCommand { get; private set; } = null!;
    public ICommand SetStoryboardOutputDurationCommand { get; private set; } = null!;
    public ICommand SelectStoryboardModeCommand { get; private set; } = null!;
    public ICommand SelectStoryboardShotCommand { get; private set; } = null!;
    public ICommand MoveStoryboardShotEarlierCommand { get; private set; } = null!;
    public ICommand MoveStoryboardShotLaterCommand { get; private set; } = null!;
    public ICommand DuplicateStoryboardShotCommand { get; private set; } = null!;
    public ICommand DeleteSelectedStoryboardShotCommand { get; private set; } = null!;
    public ICommand InsertStoryboardReferenceTokenCommand { get; private set; } = null!;

    /// <summary>
    /// Same routing as InsertStoryboardReferenceTokenCommand, but without its blank-token check.
    /// </summary>
    internal void RouteStoryboardReferenceInsertion(string token)
    {
        StoryboardTokenInsertionRequested?.Invoke(token, IsManualStoryboard && _storyboardShotPromptActive);
    }

    /// <summary>
    /// Records which prompt box receives token insertions; true points at the selected shot's
    /// prompt.
    /// </summary>
    internal void SetStoryboardPromptTarget(bool shot) => _storyboardShotPromptActive = shot;

    private void InitializeStoryboardPresentation()
    {
        // Goes through the SelectedStoryboardShotDuration setter, so non-numeric text is ignored
        // and the provider clamp applies.
        SetStoryboardShotDurationCommand = new RelayCommand<string>(value =>
        {
            if (int.TryParse(value, out var duration))
                SelectedStoryboardShotDuration = duration;
        });

        // Setting VideoDuration raises PropertyChanged, which the handler below turns into a full
        // refresh.
        SetStoryboardOutputDurationCommand = new RelayCommand<string>(value =>
        {
            if (int.TryParse(value, out var duration))
                VideoDuration = duration;
        });

        // A refresh may immediately change "Auto" back to "Single shot" when the provider is KIE.
        SelectStoryboardModeCommand = new RelayCommand<string>(value =>
        {
            SelectedKlingShotMode = value;
        });

        SelectStoryboardShotCommand = new RelayCommand<StoryboardShotCardViewModel>(card =>
        {
            // Activating makes the clicked shot's prompt the token insertion target.
            SelectStoryboardShot(card.Shot, activate: true);
        });

        MoveStoryboardShotEarlierCommand = new RelayCommand(() => MoveStoryboardShot(-1), () => CanMoveStoryboardShotEarlier);
        MoveStoryboardShotLaterCommand = new RelayCommand(() => MoveStoryboardShot(1), () => CanMoveStoryboardShotLater);
        DuplicateStoryboardShotCommand = new RelayCommand(() =>
        {
            // Rechecked here because Execute can be called without CanExecute being consulted.
            if (_selectedStoryboardShot is null || !CanAddStoryboardShot) return;
            var index = StoryboardShots.IndexOf(_selectedStoryboardShot);
            // AddShot appends the copy, which is then moved right after the original; with the
            // selection at index 1 of 3, the copy goes from index 3 to 2.
            AddShot(_selectedStoryboardShot.Prompt, _selectedStoryboardShot.Duration);
            var duplicate = StoryboardShots[^1];
            StoryboardShots.Move(StoryboardShots.Count - 1, index + 1);
            RefreshShots();
            SelectStoryboardShot(duplicate, activate: true);
        }, () => HasSelectedStoryboardShot && CanAddStoryboardShot);

        DeleteSelectedStoryboardShotCommand = new RelayCommand(() =>
        {
            if (_selectedStoryboardShot is null || !CanDeleteStoryboardShot) return;
            var index = StoryboardShots.IndexOf(_selectedStoryboardShot);
            StoryboardShots.Remove(_selectedStoryboardShot);
            RefreshShots();
            // Selects the shot that slid into the deleted position, or the new last shot; deleting
            // index 2 of 3 leaves 2 shots and selects Math.Min(2, 1) = 1.
            SelectStoryboardShot(StoryboardShots[Math.Min(index, StoryboardShots.Count - 1)], activate: true);
        }, () => CanDeleteStoryboardShot);

        InsertStoryboardReferenceTokenCommand = new RelayCommand<string>(token =>
        {
            if (!string.IsNullOrWhiteSpace(token))
                StoryboardTokenInsertionRequested?.Invoke(token, IsManualStoryboard && _storyboardShotPromptActive);
        });

        // Captures the existing command before replacing it, so the wrapper first runs the
        // original open behaviour.
        var open = OpenStoryboardCommand;
        OpenStoryboardCommand = new RelayCommand(() =>
        {
            open.Execute(null);
            if (_selectedStoryboardShot is null)
                SelectStoryboardShot(StoryboardShots.FirstOrDefault()!, activate: false);
            RefreshStoryboardPresentation();
        });
        AddStoryboardShotCommand = new RelayCommand(() =>
        {
            if (!CanAddStoryboardShot) return;
            // Gives the new shot the remaining room under 15 seconds, kept within 1–3: a total of
            // 5 gives 3, 13 gives 2, and 15 still gives 1.
            AddShot("", Math.Min(3, Math.Max(1, 15 - StoryboardShots.Sum(x => x.Duration))));
            SelectStoryboardShot(StoryboardShots[^1], activate: true);
        }, () => CanAddStoryboardShot);

        // Structural changes to the shot list, elements or reference images keep the cards and
        // reference rows in sync.
        StoryboardShots.CollectionChanged += (_, _) => RefreshStoryboardPresentation();
        VideoElements.CollectionChanged += (_, _) => RefreshStoryboardReferences();
        VideoReferenceImages.CollectionChanged += (_, _) => RefreshStoryboardReferences();
         PropertyChanged += (_, args) =>
         {
             // Prompt edits only re-raise the two validation properties, and only while the
             // storyboard is open; the return skips the broader checks below.
             if (args.PropertyName == nameof(Prompt))
             {
                 if (IsStoryboardOpen)
                 {
                     RaisePropertyChanged(nameof(StoryboardValidationMessage));
                     RaisePropertyChanged(nameof(HasStoryboardValidationMessage));
                 }
                 return;
             }

             // Any of these settings can change labels, the mode list, duration limits or frame
             // availability, so each triggers a full refresh.
             if (args.PropertyName is nameof(SelectedKlingShotMode) or nameof(SelectedProvider) or nameof(SelectedModel) or nameof(VideoDuration) or nameof(Mode) or nameof(IsModernInterface) or nameof(IsRussianLanguage) or nameof(VideoStartFrameItem) or nameof(VideoEndFrameItem) or nameof(AppLanguage))
                 RefreshStoryboardPresentation();

             if (args.PropertyName == nameof(Theme))
                 RefreshStoryboardReferences();
         };

        RefreshStoryboardPresentation();
    }

    /// <summary>
    /// Every selection change re-raises all derived properties through the refresh.
    /// </summary>
    private void SelectStoryboardShot(StoryboardShotViewModel shot, bool activate)
    {
        _selectedStoryboardShot = shot;
        _storyboardShotPromptActive = activate;
        RefreshStoryboardPresentation();
    }

    private void MoveStoryboardShot(int direction)
    {
        if (_selectedStoryboardShot is null) return;
        var from = StoryboardShots.IndexOf(_selectedStoryboardShot);
        var target = from + direction;
        // An unlisted selection (from = -1) or a move past either end is ignored.
        if (from < 0 || target < 0 || target >= StoryboardShots.Count) return;

        StoryboardShots.Move(from, target);
        RefreshShots();
        RefreshStoryboardPresentation();
    }

    /// <summary>
    /// Handles a card dragged onto another by id; ObservableCollection.Move removes then inserts,
    /// so in [A, B, C] moving A onto C gives [B, C, A].
    /// </summary>
    internal void ReorderStoryboardShot(string sourceId, StoryboardShotCardViewModel target)
    {
        var source = StoryboardShotCards.FirstOrDefault(x => x.Id == sourceId);
        if (source is null || ReferenceEquals(source, target)) return;

        var fromIndex = StoryboardShots.IndexOf(source.Shot);
        var targetIndex = StoryboardShots.IndexOf(target.Shot);
        if (fromIndex < 0 || targetIndex < 0) return;

        StoryboardShots.Move(fromIndex, targetIndex);
        RefreshShots();
        RefreshStoryboardPresentation();
    }

    /// <summary>
    /// Any shot edit refreshes cards and validation; duration and text changes affect the cost
    /// estimate (the text decides whether the request can be formed at all).
    /// </summary>
    private void OnStoryboardShotChanged(object? sender, PropertyChangedEventArgs args)
    {
        // The refresh runs on any shot property change; only duration and prompt edits also
        // restart the asynchronous cost estimate, which is not awaited.
        RefreshStoryboardPresentation();
        if (args.PropertyName is nameof(StoryboardShotViewModel.Duration) or nameof(StoryboardShotViewModel.Prompt))
            _ = RefreshCostEstimateAsync();
    }

    private void RefreshStoryboardPresentation()
    {
        // Guards against re-entry: setting SelectedKlingShotMode and raising notifications can
        // fire the PropertyChanged handler, which would call back into this method; the finally
        // block clears the flag even on exceptions.
        if (_refreshingStoryboardPresentation) return;
        _refreshingStoryboardPresentation = true;
        try
        {
            // KIE has no "Auto" entry in the mode list below, so that mode is coerced to "Single
            // shot".
            if (CurrentProvider == AIProvider.Kie && SelectedKlingShotMode == "Auto")
                SelectedKlingShotMode = "Single shot";

            // Cards of shots no longer in the list are dropped and unsubscribed; ToArray copies
            // the keys so the dictionary can be modified during the loop.
            foreach (var removed in _storyboardCards.Keys.Where(x => !StoryboardShots.Contains(x)).ToArray())
            {
                removed.PropertyChanged -= OnStoryboardShotChanged;
                _storyboardCards.Remove(removed);
            }

            // Falls back to the first shot, or null when the list is empty.
            if (_selectedStoryboardShot is null || !StoryboardShots.Contains(_selectedStoryboardShot))
                _selectedStoryboardShot = StoryboardShots.FirstOrDefault();

            var orderedCards = new List<StoryboardShotCardViewModel>();
            var position = 0;
            for (var i = 0; i < StoryboardShots.Count; i++)
            {
                var shot = StoryboardShots[i];
                // Reuses the existing card per shot so its identity survives reordering, and
                // subscribes only when a card is first created, so each shot is handled once.
                if (!_storyboardCards.TryGetValue(shot, out var card))
                {
                    card = new StoryboardShotCardViewModel(shot);
                    _storyboardCards.Add(shot, card);
                    shot.PropertyChanged += OnStoryboardShotChanged;
                }

                card.IsSelected = ReferenceEquals(shot, _selectedStoryboardShot);
                card.Title = Localized($"Shot {i + 1}", $"План {i + 1}");
                card.DurationText = $"{shot.Duration} s";
                card.PromptText = string.IsNullOrEmpty(shot.Prompt)
                    ? Localized("Describe this shot", "Опишите этот план")
                    : shot.Prompt;
                // Ranges are cumulative: durations 3 and 5 give "0–3 s" and "3–8 s".
                card.RangeText = $"{position}–{position + shot.Duration} s";
                position += shot.Duration;
                orderedCards.Add(card);
            }

            // Stale cards are removed back to front so the remaining indices stay valid; the next
            // loop then inserts or moves cards into shot order instead of clearing the collection.
            for (var i = StoryboardShotCards.Count - 1; i >= 0; i--)
                if (!orderedCards.Contains(StoryboardShotCards[i]))
                    StoryboardShotCards.RemoveAt(i);
            for (var i = 0; i < orderedCards.Count; i++)
            {
                var index = StoryboardShotCards.IndexOf(orderedCards[i]);
                if (index < 0)
                    StoryboardShotCards.Insert(i, orderedCards[i]);
                else if (index != i)
                    StoryboardShotCards.Move(index, i);
            }

            var modes = CurrentProvider == AIProvider.Kie
                ? new[] { "Single shot", "Manual" }
                : new[] { "Single shot", "Auto", "Manual" };
            var labels = modes.Select(x => x switch
            {
                "Single shot" => Localized("Single shot", "Один план"),
                "Auto" => Localized("Auto", "Авто"),
                _ => Localized("Manual", "Вручную"),
            }).ToArray();

            // The choice list is rebuilt only when its values or labels differ, for example after
            // a provider or language change; otherwise the instances are kept and only selection
            // updates.
            if (StoryboardModeChoices.Count != modes.Length
                || StoryboardModeChoices.Where((x, i) => x.Value != modes[i] || x.Label != labels[i]).Any())
            {
                StoryboardModeChoices.Clear();
                for (var i = 0; i < modes.Length; i++)
                    StoryboardModeChoices.Add(new StoryboardChoiceViewModel(modes[i], labels[i]));
            }
            foreach (var choice in StoryboardModeChoices)
                choice.IsSelected = choice.Value == SelectedKlingShotMode;
            RefreshDurationChoices(StoryboardShotDurationChoices, StoryboardShotDurationOptions, SelectedStoryboardShotDuration);
            RefreshDurationChoices(StoryboardOutputDurationChoices, StoryboardOutputDurationOptions, VideoDuration);
            // These are all computed getters, so each must be re-raised explicitly for bindings to
            // read fresh values.
            foreach (var property in new[]
            {
                nameof(IsManualStoryboard),
                nameof(HasSelectedStoryboardShot), nameof(CanMoveStoryboardShotEarlier),
                nameof(CanMoveStoryboardShotLater), nameof(CanDeleteStoryboardShot),
                nameof(StoryboardCanAddFrames), nameof(StoryboardCanAddEndFrame),
                nameof(StoryboardCanAddElements), nameof(StoryboardSharedPromptTitle),
                nameof(StoryboardSharedPromptHeight), nameof(StoryboardModeHint),
                nameof(StoryboardFooterText), nameof(StoryboardLauncherSummary),
                nameof(SelectedStoryboardShotTitle)
                , nameof(SelectedStoryboardShotPrompt)
                , nameof(SelectedStoryboardShotDuration)
                , nameof(StoryboardShotDurationOptions)
                , nameof(StoryboardValidationMessage)
                , nameof(HasStoryboardValidationMessage)
                , nameof(StoryboardShotDurationText)
                , nameof(StoryboardOutputDurationText)
            })
                RaisePropertyChanged(property);
            // Only non-generic RelayCommand instances are re-evaluated; commands of other types
            // are skipped by the type check.
            foreach (var command in new ICommand[] { MoveStoryboardShotEarlierCommand, MoveStoryboardShotLaterCommand, DuplicateStoryboardShotCommand, DeleteSelectedStoryboardShotCommand, AddStoryboardShotCommand })
                if (command is RelayCommand relay)
                    relay.RaiseCanExecuteChanged();
            RefreshStoryboardReferences();
        }
        finally { _refreshingStoryboardPresentation = false; }
    }

    /// <summary>
    /// Syncs choices to values using invariant-culture strings: missing keys are removed, absent
    /// ones are inserted at their position, and the match to selected is marked. Example: values 1,
    /// 2, 3 with choices "1" and "3" insert "2" at index 1.
    /// </summary>
    private static void RefreshDurationChoices(ObservableCollection<StoryboardChoiceViewModel> choices, IReadOnlyList<int> values, int selected)
    {
        var keys = values.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        foreach (var removed in choices.Where(x => !keys.Contains(x.Value)).ToArray()) choices.Remove(removed);
        for (var i = 0; i < keys.Length; i++)
            if (!choices.Any(x => x.Value == keys[i])) choices.Insert(i, new StoryboardChoiceViewModel(keys[i], $"{keys[i]} s"));
        foreach (var choice in choices) choice.IsSelected = choice.Value == selected.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns an empty list outside Manual mode; otherwise it applies the storyboard limits and
    /// throws InvalidOperationException with an English message on the first failure.
    /// </summary>
    private IReadOnlyList<KlingShotInput> BuildMultiPrompt(string commonPrompt)
    {
        if (SelectedKlingShotMode != "Manual") return Array.Empty<KlingShotInput>();

        var shotCount = StoryboardShots.Count;
        if (shotCount is < 1 or > 6) throw new InvalidOperationException("Use 1–6 shots.");
        var maxDuration = CurrentProvider == AIProvider.Kie ? 12 : 15;
        var total = StoryboardShots.Sum(x => x.Duration);
        if (total is < 3 or > 15) throw new InvalidOperationException("Multi Shot total duration must be 3–15 seconds.");
        if (CurrentProvider == AIProvider.Kie && VideoEndFrameItem is not null)
            throw new InvalidOperationException("KIE multi-shot supports only a start frame. Remove the end frame or select fal.ai.");

        // ToArray forces the per-shot checks to run here, so any exception is thrown by this call
        // and not later during enumeration.
        return StoryboardShots.Select((shot, index) =>
        {
            // Joins the caller's shared prompt and the shot prompt with a blank line, dropping
            // empty parts.
            var prompt = string.Join("\n\n", new[] { commonPrompt.Trim(), shot.Prompt.Trim() }.Where(x => x.Length > 0));
            if (string.IsNullOrWhiteSpace(shot.Prompt) || shot.Duration > maxDuration)
                throw new InvalidOperationException($"Check shot {index + 1}: prompt and duration 1–{maxDuration}s are required.");
            // Length counts UTF-16 code units of the joined prompt.
            if (CurrentProvider == AIProvider.Kie && prompt.Length > 500)
                throw new InvalidOperationException($"Shot {index + 1} exceeds 500 characters including the shared prompt.");
            return new KlingShotInput(prompt, shot.Duration);
        }).ToArray();
    }
}
