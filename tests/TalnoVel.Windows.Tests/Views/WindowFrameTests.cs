/*
 * Tests the main window's layout and saved state through headless windows. Each test opens a
 * window, reaches its MainWindowViewModel through DataContext, changes view-model properties or
 * clicks bound controls, then checks the visual tree. The first test compares control rectangles
 * in window coordinates to show that the top bar has no overlaps and that a longer Russian label
 * still fits. The second test sets mode, scale and language in one window, saves and closes it,
 * and checks that a second window from the same AppRuntime comes back with them. Waits go through
 * AppRuntime.Until because bindings and loading finish asynchronously.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;
using TalnoVel.Windows.Views;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>The main window's frame: the top bar, why Generate is off, mode restore, options by mode, scale and language.</summary>
[Collection("stand-in")]
public class WindowFrameTests(StandInFixture standIn)
{
    /// <summary>
    /// Maps a control's bounds into window coordinates. TranslatePoint gives the control's top-left
    /// corner in the window and Bounds.Size keeps its size, so controls with different parents can
    /// be compared.
    /// </summary>
    private static Rect InWindow(Control control, Window window) =>
        new(control.TranslatePoint(default, window)!.Value, control.Bounds.Size);

    [Fact]
    public Task TopBarFitsAndGenerateSaysWhyItIsOff() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        // The later pixel checks, the 120-pixel top band and the 12-pixel right margin, rely on
        // this window size.
        Assert.Equal((1360d, 860d), (window.Width, window.Height));

        var modelBox = window.FindControl<ComboBox>("ModelCombo")!;
        // The top bar is every visible button, combo box or balance label whose bottom edge lies
        // above y = 120 in the window.
        var topBar = Ui.Visible<Control>(window).Where(control => control is Button or ComboBox || control.Name == "BalanceLabel")
            .Where(control => InWindow(control, window).Bottom < 120).ToList();
        Assert.Contains(window.FindControl<TextBlock>("BalanceLabel")!, topBar);
        // No top-bar control other than the model box may overlap the model box's rectangle.
        foreach (var control in topBar.Where(control => control != modelBox))
            Assert.False(InWindow(control, window).Intersects(InWindow(modelBox, window)), $"{control} lies under the model box");
        Assert.False(window.FindControl<Button>("PreviewLibraryButton")!.IsEffectivelyVisible);

        // An empty prompt must show the validation text and disable Generate, and the shown text
        // must match the view model's message.
        model.Prompt = "";
        Assert.True(await AppRuntime.Until(() => window.FindControl<TextBlock>("GenerationValidationText")!.IsEffectivelyVisible));
        Assert.False(window.FindControl<Button>("GenerateButton")!.IsEffectivelyEnabled);
        Assert.Equal(model.GenerationValidationMessage, window.FindControl<TextBlock>("GenerationValidationText")!.Text);
        model.Prompt = "A lighthouse in fog";
        Assert.True(await AppRuntime.Until(() => !window.FindControl<TextBlock>("GenerationValidationText")!.IsEffectivelyVisible));
        // In Russian the gallery bar's longer labels wrap inside the window.
        model.AppLanguage = "Русский";
        Assert.Equal("Восстановить генерации", Ui.Button(window, model.RecoverGenerationsCommand).Content);
        // The button's right edge must stay at least 12 pixels inside the window, which is at most
        // 1348 for the 1360-wide window.
        Assert.True(InWindow(Ui.Button(window, model.RecoverGenerationsCommand), window).Right <= window.Width - 12);
        window.Close();
    });

    [Fact]
    public Task SavedModeScaleAndLanguageComeBackInANewWindow() => HeadlessApp.Run(async () =>
    {
        var runtime = new AppRuntime();
        var first = runtime.Open(first: true);
        var model = (MainWindowViewModel)first.DataContext!;
        Assert.True(await AppRuntime.Until(() => model.IsWorkspaceReady));
        model.DismissWelcomeCommand.Execute(null);
        Ui.Click(first, model.SelectAudioCommand);
        // In audio mode the aspect ratio choice is not shown, so looking it up fails with an xUnit
        // exception.
        Assert.Throws<Xunit.Sdk.XunitException>(() => Ui.Choice(first, model.AspectRatioOptions));
        Ui.Click(first, model.OpenSettingsCommand);
        first.FindControl<TabControl>("SettingsTabs")!.SelectedIndex = 5;
        Ui.Choose(first, model.UiScaleOptions, "125%");
        Assert.Equal(1.25, model.UiScale);
        // Choosing 125% sets both UiScale and the ScaleX of ScaleRoot's layout transform to 1.25.
        Assert.Equal(1.25, Assert.IsType<ScaleTransform>(first.FindControl<LayoutTransformControl>("ScaleRoot")!.LayoutTransform).ScaleX);
        Ui.Choose(first, model.AppLanguageOptions, "Русский");
        Assert.Equal("Создать аудио", first.FindControl<Button>("GenerateButton")!.Content);
        Assert.NotNull(Ui.TextShowing(first, "Язык"));
        // The state is saved before closing so that the next window can read the mode, scale and
        // language.
        await model.SaveNowAsync();
        first.Close();

        var next = runtime.Open();
        var restored = (MainWindowViewModel)next.DataContext!;
        Assert.True(await AppRuntime.Until(() => restored.IsWorkspaceReady));
        Assert.True(restored.IsAudioMode);
        Assert.Equal("Создать аудио", next.FindControl<Button>("GenerateButton")!.Content);
        // The texts read before the settings came back are read again in Russian.
        Assert.Equal("История", next.FindControl<ComboBox>("RecentPromptsBox")!.PlaceholderText);
        Ui.Click(next, restored.OpenSettingsCommand);
        next.FindControl<TabControl>("SettingsTabs")!.SelectedIndex = 7;
        Assert.Contains(Ui.Visible<ComboBox>(next), combo => combo.Items.Contains("Только в проект"));
        Ui.Click(next, restored.CloseSettingsCommand);
        Assert.NotNull(Ui.Choice(next, restored.FavoriteVoiceOptions));
        // Image count options appear only in image mode. They are absent while the restored audio
        // mode is active and appear after SelectImageCommand runs.
        Assert.Throws<Xunit.Sdk.XunitException>(() => Ui.Choice(next, restored.ImageCountOptions));
        Assert.Equal(1.25, Assert.IsType<ScaleTransform>(next.FindControl<LayoutTransformControl>("ScaleRoot")!.LayoutTransform).ScaleX);
        Ui.Click(next, restored.SelectImageCommand);
        Assert.NotNull(Ui.Choice(next, restored.ImageCountOptions));
        next.Close();
    });
}
