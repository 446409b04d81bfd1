/*
 * Tests windows as the app opens them through AppRuntime: startup switches, several windows on one
 * runtime, state saved on close, a welcome shown only on first run, and the About window's
 * shortcuts. Most tests wait for IsWorkspaceReady before acting, because the view model loads
 * asynchronously.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;
using TalnoVel.Windows.Views;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>Windows as App opens them: start switches, several windows, closing, welcome and About.</summary>
public class WorkspaceWindowTests
{
    private static MainWindowViewModel Model(Window window) => (MainWindowViewModel)window.DataContext!;

    [Fact]
    public Task StartSwitchesOpenTheAskedViews() => HeadlessApp.Run(async () =>
    {
        var model = Model(new AppRuntime().Open(first: true));
        Assert.True(await AppRuntime.Until(() => model.IsWorkspaceReady));
        // All three switches must take effect together. The balance pane switch shows up as
        // IsGenerationSettingsPane.
        model.ApplyStartupPresentation(["--open-storage-settings", "--settings-pane=balance", "--open-prompts"]);
        Assert.True(model.IsSettingsOpen && model.IsGenerationSettingsPane && model.IsPromptLibraryOpen);
    });

    [Fact]
    public Task WindowsShareSettingsAndKeysAndTheClosedOneIsSaved() => HeadlessApp.Run(async () =>
    {
        var runtime = new AppRuntime();
        var first = runtime.Open(first: true);
        var second = runtime.Open();
        // Each window has its own view model, yet the theme and the fal key set in the first
        // window reach the second.
        Assert.NotSame(Model(first), Model(second));
        Assert.True(await AppRuntime.Until(() => Model(first).IsWorkspaceReady && Model(second).IsWorkspaceReady));

        Model(first).Theme = "Charcoal Lime";
        Model(first).FalApiKeyInput = "fal-shared-key";
        Model(first).SaveFalApiKeyCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => Model(second).Theme == "Charcoal Lime"));
        Assert.True(Model(second).IsFalConfigured);

        Model(first).Prompt = "Kept when the window closes";
        first.Close();
        var state = Path.Combine(runtime.DataDirectory, "state.json");
        // Closing a window writes state.json into the runtime's data directory, and the test polls
        // until the file holds the prompt.
        Assert.True(await AppRuntime.Until(() => File.Exists(state) && File.ReadAllText(state).Contains("Kept when the window closes")));
    });

    [Fact]
    public Task WelcomeShowsOnFirstRunOnly() => HeadlessApp.Run(async () =>
    {
        var runtime = new AppRuntime();
        var model = Model(runtime.Open(first: true));
        Assert.True(await AppRuntime.Until(() => model.IsWorkspaceReady));
        Assert.True(model.IsWelcomeOpen);
        model.DismissWelcomeCommand.Execute(null);
        await model.SaveNowAsync();

        var next = Model(runtime.Open());
        Assert.True(await AppRuntime.Until(() => next.IsWorkspaceReady));
        // The saved dismissal keeps the welcome closed in the next window.
        Assert.False(next.IsWelcomeOpen);
    });

    [Fact]
    public Task AboutWindowKeysCloseItAndOpenANewWindow() => HeadlessApp.Run(() =>
    {
        var model = Model(new AppRuntime().Open(first: true));
        var opened = 0;
        var closedAll = 0;
        // The callbacks count requests to close all windows and to open a new one. Ctrl+N and
        // Ctrl+Shift+W must each fire once.
        var about = new AboutTalnoVelWindow(model, () => closedAll++, () => opened++);
        about.Show();
        about.KeyPress(Key.N, RawInputModifiers.Control, PhysicalKey.N, "n");
        about.KeyPress(Key.W, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.W, "W");
        Assert.Equal((1, 1), (opened, closedAll));
        var closed = false;
        about.Closed += (_, _) => closed = true;
        // Escape closes the About window itself, which the test sees through its Closed event.
        about.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.True(closed);
    });
}
