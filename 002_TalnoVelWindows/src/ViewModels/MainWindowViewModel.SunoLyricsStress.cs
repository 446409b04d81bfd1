/*
 * Holds the bindable state for reviewing stressed Suno lyrics. Flags track a running accentuation
 * pass and an open review, and string properties hold the preview, provider, cost and unresolved
 * text. The commands and an event carrying two strings are exposed to the view.
 */
using System.Windows.Input;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Only this class can set the flag. Raising the change through SetProperty lets bindings react
    /// when a pass starts or ends.
    /// </summary>
    public bool IsAccentuatingSunoLyrics { get => _isAccentuatingSunoLyrics; private set => SetProperty(ref _isAccentuatingSunoLyrics, value); }
    public bool IsSunoLyricsStressReviewOpen { get => _isSunoLyricsStressReviewOpen; private set => SetProperty(ref _isSunoLyricsStressReviewOpen, value); }
    public string SunoLyricsStressPreview { get => _sunoLyricsStressPreview; set => SetProperty(ref _sunoLyricsStressPreview, value); }
    public string SunoLyricsStressProvider { get => _sunoLyricsStressProvider; private set => SetProperty(ref _sunoLyricsStressProvider, value); }
    public string SunoLyricsStressCost { get => _sunoLyricsStressCost; private set => SetProperty(ref _sunoLyricsStressCost, value); }
    public string SunoLyricsStressUnresolved { get => _sunoLyricsStressUnresolved; private set => SetProperty(ref _sunoLyricsStressUnresolved, value); }
    /// <summary>
    /// Computed on each read with no change notification of its own, so whatever changes its three
    /// inputs must also raise this name.
    /// </summary>
    public bool CanEditSunoLyricsTools => IsSunoCustomLyricsMode && HasPromptText && !IsAccentuatingSunoLyrics;

    /// <summary>
    /// Only this class can assign these commands, and the null-forgiving initializer means they
    /// stay null until it does.
    /// </summary>
    public ICommand SunoLyricsStressCommand { get; private set; } = null!;
    public ICommand SunoLyricsSymbolsCommand { get; private set; } = null!;
    public ICommand ApplySunoLyricsStressCommand { get; private set; } = null!;
    public ICommand CancelSunoLyricsStressCommand { get; private set; } = null!;
    public event Action<string, string>? LyricsTextReplacementRequested;
}
