using Avalonia.Controls;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Support;

internal static class Generation
{
    /// <summary>
    /// Generates as the button does and waits for the new result, which must have its file.
    /// </summary>
    public static async Task<GalleryItemViewModel> GenerateAsync(MainWindowViewModel model, string what)
    {
        Assert.True(model.GenerateCommand.CanExecute(null), $"{what}: {model.GenerationValidationMessage}");
        return await WaitForResultAsync(model, what, () => model.GenerateCommand.Execute(null));
    }

    /// <summary>Clicks the window's Generate button and waits for the new result, which must have its file.</summary>
    public static async Task<GalleryItemViewModel> GenerateAsync(Window window, string what)
    {
        var model = (MainWindowViewModel)window.DataContext!;
        var button = window.FindControl<Button>("GenerateButton")!;
        Assert.True(await AppRuntime.Until(() => button.IsEffectivelyEnabled, 5), $"{what}: {model.GenerationValidationMessage}");
        return await WaitForResultAsync(model, what, () => Ui.Click(button));
    }

    private static async Task<GalleryItemViewModel> WaitForResultAsync(MainWindowViewModel model, string what, Action generate)
    {
        int Finished() => model.GalleryItems.Count(item => !item.Record.IsInputAsset && !item.IsPending);
        var before = Finished();
        generate();
        Assert.True(await AppRuntime.Until(() => Finished() > before, 60), model.ActivityText);
        var result = model.GalleryItems.First(item => !item.Record.IsInputAsset);
        Assert.True(result.HasLocalFile, $"{what}: {result.Record.State} {result.Record.Error} / {model.ActivityText}");
        return result;
    }
}
