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

    /// <summary>Waits until the price line has shown no new quote for half a second.</summary>
    public static async Task PriceSettledAsync(MainWindowViewModel model)
    {
        var last = DateTime.UtcNow;
        System.ComponentModel.PropertyChangedEventHandler seen = (_, args) => { if (args.PropertyName == nameof(MainWindowViewModel.GenerationPriceDisplayText)) last = DateTime.UtcNow; };
        model.PropertyChanged += seen;
        Assert.True(await AppRuntime.Until(() => DateTime.UtcNow - last > TimeSpan.FromSeconds(0.5), 10), "the price line keeps changing");
        model.PropertyChanged -= seen;
    }

    /// <summary>
    /// Once the price line has settled, makes a change and waits until the line shows the
    /// provider's price worked out again after it; returns that price.
    /// </summary>
    public static async Task<string> RequotedAsync(MainWindowViewModel model, Action change)
    {
        await PriceSettledAsync(model);
        var estimate = typeof(MainWindowViewModel).GetField("_currentEstimate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var quoted = false;
        System.ComponentModel.PropertyChangedEventHandler seen = (_, args) => quoted |= args.PropertyName == nameof(MainWindowViewModel.GenerationPriceDisplayText);
        model.PropertyChanged += seen;
        change();
        Assert.True(await AppRuntime.Until(() => quoted && estimate.GetValue(model) is GenerationCostEstimate { UsesLivePricing: true }, 5), $"not quoted again: {model.EstimatedCostText}");
        model.PropertyChanged -= seen;
        return model.EstimatedCostText;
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
