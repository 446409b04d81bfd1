using System.Windows.Input;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace TalnoVel.Windows.Tests.Support;

/// <summary>
/// Finds the window's controls as a user sees them (laid out and visible) and works them, so a
/// lost or unbound control fails the test.
/// </summary>
internal static class Ui
{
    /// <summary>The visible controls of a kind, after the window has been laid out.</summary>
    public static IEnumerable<T> Visible<T>(Visual root) where T : Control
    {
        (TopLevel.GetTopLevel(root) as Layoutable ?? (Layoutable)root).UpdateLayout();
        return root.GetVisualDescendants().OfType<T>().Where(control => control.IsEffectivelyVisible);
    }

    /// <summary>Lays the window out and renders a frame, so pointer input finds what is drawn.</summary>
    public static void Render(Window window)
    {
        window.UpdateLayout();
        for (var frame = 0; frame < 3; frame++)
        {
            Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>The visible button bound to the command (and parameter, where one is given).</summary>
    public static Button Button(Visual root, ICommand command, object? parameter = null) =>
        Visible<Button>(root).FirstOrDefault(button => ReferenceEquals(button.Command, command) && (parameter is null || Equals(button.CommandParameter, parameter)))
        ?? throw new Xunit.Sdk.XunitException($"No visible button for the command{(parameter is null ? "" : " with " + parameter)}.");

    /// <summary>The visible choice box listing these options.</summary>
    public static ComboBox Choice(Visual root, object options) =>
        Visible<ComboBox>(root).FirstOrDefault(combo => ReferenceEquals(combo.ItemsSource, options))
        ?? throw new Xunit.Sdk.XunitException("No visible choice box for the options.");

    /// <summary>Clicks as a user does: the button must be visible and enabled.</summary>
    public static void Click(Button button)
    {
        Assert.True(button.IsEffectivelyVisible && button.IsEffectivelyEnabled, $"'{button.Content}' can't be clicked.");
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
    }

    public static void Click(Visual root, ICommand command, object? parameter = null) => Click(Button(root, command, parameter));

    /// <summary>Picks an entry of a visible choice box.</summary>
    public static void Choose(Visual root, object options, object value)
    {
        var combo = Choice(root, options);
        Assert.True(combo.IsEffectivelyEnabled);
        combo.SelectedItem = value;
    }

    /// <summary>The visible text block showing exactly this text.</summary>
    public static TextBlock? TextShowing(Visual root, string text) =>
        Visible<TextBlock>(root).FirstOrDefault(block => block.Text == text);
}
