using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Service for registering and handling global hotkeys (system-wide keyboard shortcuts).
/// </summary>
public interface IGlobalHotkeyService : IDisposable
{
    /// <summary>
    /// Raised when a registered hotkey is pressed.
    /// </summary>
    event Action<BifrostHotkeyAction> HotkeyPressed;

    /// <summary>
    /// Applies a new set of hotkey bindings.
    /// </summary>
    /// <param name="bindings">The bindings to apply for each action.</param>
    HotkeyRegistrationReport ApplyBindings(IReadOnlyDictionary<BifrostHotkeyAction, BifrostHotkeyBinding> bindings);
}
