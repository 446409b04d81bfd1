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
        int Finished() => model.GalleryItems.Count(item => !item.Record.IsInputAsset && !item.IsPending);
        var before = Finished();
        Assert.True(model.GenerateCommand.CanExecute(null), $"{what}: {model.GenerationValidationMessage}");
        model.GenerateCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => Finished() > before, 60), model.ActivityText);
        var result = model.GalleryItems.First(item => !item.Record.IsInputAsset);
        Assert.True(result.HasLocalFile, $"{what}: {result.Record.State} {result.Record.Error} / {model.ActivityText}");
        return result;
    }
}
