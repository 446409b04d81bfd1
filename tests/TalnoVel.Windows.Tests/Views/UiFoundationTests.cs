/*
 * Checks three UI building blocks against the live application resources. Applying each named
 * theme must put its accent and border colours into the Brush.Accent and Brush.Border resources.
 * Applying a language must swap the Text.* strings. RelayCommand must raise its change event only
 * when asked, and must skip any run its predicate refuses.
 */
using Avalonia;
using Avalonia.Media;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.Themes;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

public class UiFoundationTests
{
    /// <summary>
    /// Read only inside HeadlessApp.Run bodies; the command test never touches it and runs outside
    /// Run.
    /// </summary>
    private static Application App => Application.Current!;

    [Fact]
    public Task ThemesSwitchTheApplicationBrushes() => HeadlessApp.Run(() =>
    {
        Assert.Contains("Bifrost", ThemeManager.ThemeNames);
        foreach (var theme in ThemeManager.ThemeNames)
        {
            ThemeManager.Apply(theme);
            Assert.Equal(ThemeManager.AccentColor(theme), ((ISolidColorBrush)App.Resources["Brush.Accent"]!).Color);
            Assert.Equal(ThemeManager.BorderColor(theme), ((ISolidColorBrush)App.Resources["Brush.Border"]!).Color);
        }
        // An unknown name must not leave the last theme from the loop in place: the accent falls
        // back to Graphite's colour.
        ThemeManager.Apply("No such theme");
        Assert.Equal(ThemeManager.AccentColor("Graphite"), ((ISolidColorBrush)App.Resources["Brush.Accent"]!).Color);
    });

    [Fact]
    public Task LanguagesSwitchTheTextResources() => HeadlessApp.Run(() =>
    {
        LocalizationManager.Apply("Русский");
        Assert.True(LocalizationManager.IsRussian);
        var russian = (string)App.Resources["Text.SendTarget"]!;
        LocalizationManager.Apply("English");
        Assert.False(LocalizationManager.IsRussian);
        Assert.Equal("Send target", App.Resources["Text.SendTarget"]);
        Assert.NotEqual(russian, App.Resources["Text.SendTarget"]);
    });

    [Fact]
    public void CommandsAskBoundControlsToCheckAgainAndRefuseWhenTheyCannotRun()
    {
        var allowed = false;
        var runs = 0;
        var command = new RelayCommand(() => runs++, () => allowed);
        var raised = 0;
        command.CanExecuteChanged += (_, _) => raised++;
        // Refused while allowed is false, so runs stays 0; only the explicit raise below counts,
        // which gives (1, 1).
        command.Execute(null);
        allowed = true;
        command.RaiseCanExecuteChanged();
        command.Execute(null);
        Assert.Equal((1, 1), (raised, runs));
        // The typed command refuses an argument of the wrong type, 42 here, even though no
        // predicate was given.
        Assert.False(new RelayCommand<string>(_ => { }).CanExecute(42));
    }
}
