/*
 * Backs one provider row in key settings: it holds the key being typed, the last saved key and
 * status flags. Toggle, save and open-keys actions go back through the callbacks given at
 * construction. Callers push stored state in with Refresh and confirm a save with AcceptSavedKey;
 * between those calls, the dirty flag keeps unsaved typing from being overwritten. Providers the
 * catalog reports as unavailable get disabled commands, never expand and show coming-soon text.
 */
using System.ComponentModel;
using System.Windows.Input;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Models;

public sealed class ProviderKeyRowViewModel : ViewModelBase
{
    private bool _isExpanded, _isActive, _isRussian;
    private string _keyInput = "", _savedKey = "";
    private bool _hasLoadedKey;
    private bool _isDirty;

    public ProviderKeyRowViewModel(AIProvider id, string displayName, Action<ProviderKeyRowViewModel> toggle,
        Action<ProviderKeyRowViewModel> save, Action<ProviderKeyRowViewModel> openKeys)
    {
        Id = id; DisplayName = displayName;
        // Availability is checked both in CanExecute and in the body, so a stale enabled state
        // still cannot reach the callback.
        ToggleCommand = new RelayCommand(() => { if (IsAvailable) toggle(this); }, () => IsAvailable);
        SaveCommand = new RelayCommand(() => { if (IsAvailable) save(this); }, () => IsAvailable);
        OpenKeysCommand = new RelayCommand(() => { if (IsAvailable) openKeys(this); }, () => IsAvailable);
    }

    public AIProvider Id { get; }
    public string DisplayName { get; }
    public bool IsAvailable => ProviderModelCatalog.IsAvailable(Id);
    public bool IsComingSoon => !IsAvailable;
    public string Initial => DisplayName[..1].ToUpperInvariant();
    public string KeyInput
    {
        get => _keyInput;
        set
        {
            // Null input is ignored. The dirty flag compares the new text ordinally with the last
            // saved key, so typing the saved value back clears it.
            if (value is null || !SetProperty(ref _keyInput, value)) return;
            _isDirty = !string.Equals(value, _savedKey, StringComparison.Ordinal);
            RaiseKeyPresentation();
        }
    }
    public string InputAutomationId => $"ProviderKeyInput-{Id}";
    public string SaveAutomationId => $"SaveProviderKey-{Id}";
    public string ToggleAutomationId => $"ToggleProviderKey-{Id}";
    public string RowAutomationId => $"ProviderKeyRow-{Id}";
    public string StatusAutomationId => $"ProviderKeyStatus-{Id}";
    public string ComingSoonAutomationId => $"ProviderComingSoon-{Id}";
    public string InputAccessibilityLabel => DisplayName + " API key";
    /// <summary>
    /// An unavailable provider always reads as collapsed and stores false whenever it is set.
    /// </summary>
    public bool IsExpanded { get => IsAvailable && _isExpanded; internal set => SetProperty(ref _isExpanded, IsAvailable && value); }
    /// <summary>
    /// Based on the current input rather than the stored key, so status and action text switch as
    /// soon as anything is typed.
    /// </summary>
    public bool HasSavedKey => !string.IsNullOrWhiteSpace(KeyInput);
    public bool IsActive => _isActive;
    public bool IsFal => Id == AIProvider.Fal;
    public bool IsAdditional => Id != AIProvider.Fal && Id != AIProvider.Kie;
    public string Placeholder => ProviderModelCatalog.Get(Id).ApiKeyPlaceholder;
    public string SaveLabel => Id switch { AIProvider.Fal => _isRussian ? "Сохранить fal.ai" : "Save fal.ai", AIProvider.Kie => _isRussian ? "Сохранить KIE" : "Save KIE", _ => _isRussian ? "Сохранить" : "Save" };
    /// <summary>
    /// Every provider other than Fal gets the KIE label.
    /// </summary>
    public string GetKeyLabel => Id == AIProvider.Fal ? (_isRussian ? "Получить fal.ai key" : "Get fal.ai key")
        : (_isRussian ? "Получить KIE.ai key" : "Get KIE.ai key");
    public string StatusText => IsComingSoon ? "Coming soon" : !HasSavedKey ? (_isRussian ? "Не настроен" : "Not configured") : _isRussian ? "Ключ указан" : "Key entered";
    public string ActionText => IsComingSoon ? "" : !HasSavedKey ? (_isRussian ? "Добавить" : "Add key") : _isRussian ? "Изменить" : "Edit";
    public ICommand ToggleCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand OpenKeysCommand { get; }

    internal void Refresh(string savedKey, bool active, bool russian)
    {
        _isActive = active; _isRussian = russian;
        var value = savedKey ?? "";
        // The first call always loads the key. Later calls replace the input only when there are
        // no unsaved edits, but they always move the saved baseline. Example: abc typed over saved
        // x, then Refresh with y, leaves the input at abc and makes the baseline y.
        if (!_hasLoadedKey || !_isDirty) SetProperty(ref _keyInput, value, nameof(KeyInput));
        _savedKey = value;
        _hasLoadedKey = true;
        RaiseKeyPresentation();
        RaisePropertyChanged(nameof(IsActive)); RaisePropertyChanged(nameof(SaveLabel)); RaisePropertyChanged(nameof(GetKeyLabel));
    }
    /// <summary>
    /// Makes the given key both baseline and input and clears the dirty flag, so the next Refresh
    /// may overwrite the input again.
    /// </summary>
    internal void AcceptSavedKey(string savedKey)
    {
        _savedKey = savedKey;
        _isDirty = false;
        _hasLoadedKey = true;
        SetProperty(ref _keyInput, savedKey, nameof(KeyInput));
        RaiseKeyPresentation();
    }
    private void RaiseKeyPresentation()
    {
        RaisePropertyChanged(nameof(HasSavedKey)); RaisePropertyChanged(nameof(StatusText)); RaisePropertyChanged(nameof(ActionText));
    }
}
