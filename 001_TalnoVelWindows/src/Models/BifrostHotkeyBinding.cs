/*
 * Describes one global hotkey as a key plus four modifier flags, and renders it both as readable
 * display text and as an Electron-style accelerator string.
 */
namespace TalnoVel.Windows.Models;

public sealed class BifrostHotkeyBinding
{
    public string Key { get; set; } = "1";
    public bool Control { get; set; } = true;
    public bool Alt { get; set; } = true;
    public bool Shift { get; set; }
    public bool Windows { get; set; } = true;

    public string DisplayText
    {
        get
        {
            var parts = new List<string>();
            if (Control) parts.Add("Ctrl");
            if (Alt) parts.Add("Alt");
            if (Shift) parts.Add("Shift");
            if (Windows) parts.Add("Win");
            // Both strings list the modifiers in the fixed order Control, Alt, Shift, Windows,
            // then the upper-cased key. The key 1 default shows as "Ctrl + Alt + Win + 1" here and
            // "Control+Alt+Super+1" below.
            parts.Add(Key.ToUpperInvariant());
            return string.Join(" + ", parts);
        }
    }

    public string ElectronAccelerator
    {
        get
        {
            var parts = new List<string>();
            if (Control) parts.Add("Control");
            if (Alt) parts.Add("Alt");
            if (Shift) parts.Add("Shift");
            if (Windows) parts.Add("Super");
            parts.Add(Key.ToUpperInvariant());
            return string.Join('+', parts);
        }
    }

    /// <summary>
    /// False only when all four flags are off; the key alone does not count.
    /// </summary>
    public bool HasModifier => Control || Alt || Shift || Windows;

    public BifrostHotkeyBinding Copy() => new()
    {
        Key = Key,
        Control = Control,
        Alt = Alt,
        Shift = Shift,
        Windows = Windows
    };

    /// <summary>
    /// Any action other than the first two, including VideoToVideo, falls through to the key 3 arm.
    /// </summary>
    public static BifrostHotkeyBinding CreateDefault(BifrostHotkeyAction action) => action switch
    {
        BifrostHotkeyAction.ImageToImage => new BifrostHotkeyBinding { Key = "1" },
        BifrostHotkeyAction.ImageToVideo => new BifrostHotkeyBinding { Key = "2" },
        _ => new BifrostHotkeyBinding { Key = "3" }
    };
}
