/*
 * Keeps per-model favorite voices and builds the voice list with favorites first and starred.
 * Favorites live in _favoriteAudioVoices, keyed by AudioFavoriteModelKey and stored as sorted
 * arrays; the toggle command rewrites the entry for the current model, and
 * RefreshFavoriteVoiceOptions rebuilds FavoriteVoiceOptions from VoiceOptions.
 * InitializeVoiceFavorites must run to create the command and hook the refresh to voice-list,
 * voice, model and language changes.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    public ObservableCollection<AudioVoiceOption> FavoriteVoiceOptions { get; } = [];
    public AudioVoiceOption? SelectedAudioVoiceOption
    {
        // The option whose id matches AudioVoice, or null when the voice is not in the list.
        get => FavoriteVoiceOptions.FirstOrDefault(option => option.Id == AudioVoice);
        // Writes are ignored during a refresh, when clearing the list can push a transient
        // selection back, and when the value is null.
        set { if (!_refreshingFavoriteVoices && value is not null) AudioVoice = value.Id; }
    }

    /// <summary>
    /// Uses the catalog id when the display name resolves, else the display name itself, so entries
    /// stay the same when the localized name changes.
    /// </summary>
    private string AudioFavoriteModelKey =>
        AudioModelCatalog.FindByDisplayName(SelectedAudioStudioModel)?.Id.ToString() ?? SelectedAudioStudioModel;
    public bool IsSelectedVoiceFavorite => !string.IsNullOrWhiteSpace(AudioVoice) &&
                                           _favoriteAudioVoices.TryGetValue(AudioFavoriteModelKey, out var favorites) &&
                                           favorites.Contains(AudioVoice, StringComparer.Ordinal);
    public bool CanFavoriteSelectedVoice => !string.IsNullOrWhiteSpace(AudioVoice);
    public string FavoriteVoiceHelpText => IsSelectedVoiceFavorite
        ? Localized("Remove voice from favorites", "Убрать голос из избранного")
        : Localized("Add voice to favorites", "Добавить голос в избранное");
    public ICommand ToggleFavoriteVoiceCommand { get; private set; } = null!;

    private void InitializeVoiceFavorites()
    {
        ToggleFavoriteVoiceCommand = new RelayCommand(() =>
        {
            if (string.IsNullOrWhiteSpace(AudioVoice)) return;
            var favorites = _favoriteAudioVoices.TryGetValue(AudioFavoriteModelKey, out var saved)
                ? saved.ToHashSet(StringComparer.Ordinal) : [];
            // Remove returns false when the voice was not a favorite, so this one line toggles it.
            if (!favorites.Remove(AudioVoice)) favorites.Add(AudioVoice);
            _favoriteAudioVoices[AudioFavoriteModelKey] = favorites.Order(StringComparer.Ordinal).ToArray();
            RefreshFavoriteVoiceOptions();
            QueueSave();
        }, () => CanFavoriteSelectedVoice);
        VoiceOptions.CollectionChanged += (_, _) => RefreshFavoriteVoiceOptions();
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(AudioVoice) or nameof(SelectedModel)
                or nameof(SelectedAudioStudioModel) or nameof(AppLanguage))
                RefreshFavoriteVoiceOptions();
        };
    }

    private void RefreshFavoriteVoiceOptions()
    {
        // Re-entrancy guard: rebuilding the bound list can call back into this class through the
        // selection setter.
        if (_refreshingFavoriteVoices) return;
        _refreshingFavoriteVoices = true;
        try
        {
            var favorites = _favoriteAudioVoices.TryGetValue(AudioFavoriteModelKey, out var saved)
                ? saved.ToHashSet(StringComparer.Ordinal) : [];
            // OrderByDescending on a bool puts favorites first and keeps the list order inside
            // each group: voices A, B, C with favorite C give ★ C, A, B.
            var ordered = VoiceOptions.OrderByDescending(favorites.Contains).Select(voice =>
                new AudioVoiceOption(voice, (favorites.Contains(voice) ? "★ " : "") + AudioVoiceDisplayName(voice))).ToArray();
            FavoriteVoiceOptions.Clear();
            foreach (var option in ordered) FavoriteVoiceOptions.Add(option);
        }
        finally { _refreshingFavoriteVoices = false; }
        // Raised after the guard is cleared, so handlers reacting to the new selection are not
        // blocked.
        RaisePropertyChanged(nameof(SelectedAudioVoiceOption));
        RaisePropertyChanged(nameof(IsSelectedVoiceFavorite));
        RaisePropertyChanged(nameof(CanFavoriteSelectedVoice));
        RaisePropertyChanged(nameof(FavoriteVoiceHelpText));
        (ToggleFavoriteVoiceCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private string AudioVoiceDisplayName(string voice)
    {
        // KIE labels take precedence, then Russian names for MiniMax Speech 2.8 in Russian, then
        // the id with its gender when one is known.
        if (CurrentProvider == AIProvider.Kie && KieAudioVoiceCatalog.Label(voice) is { } kieName) return kieName;
        if (IsRussianLanguage &&
            AudioModelCatalog.FindByDisplayName(SelectedAudioStudioModel)?.Id == AudioModelId.MiniMaxSpeech28 &&
            MiniMaxVoiceRussianNames.TryGetValue(voice, out var russianName)) return russianName;
        return AudioVoiceGenders.TryGetValue(voice, out var gender) ? $"{voice} ({gender})" : voice;
    }
}
