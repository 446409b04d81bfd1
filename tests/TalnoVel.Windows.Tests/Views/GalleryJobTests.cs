using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>The gallery with a generated image in it (made through the stand-in, behind the licence).</summary>
[Collection("stand-in")]
public class GalleryJobTests(StandInFixture standIn)
{
    private static async Task<(MainWindowViewModel Model, GalleryItemViewModel Result)> WithResultAsync(ViewModelWorkspace workspace)
    {
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        var model = workspace.Build();
        await model.InitializeAsync();
        model.OnLicenseStatusChanged(true);
        model.Prompt = "A paper boat on a pond";
        model.GenerateCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.GalleryItems.Any(item => item.HasLocalFile && item.Record.State == "completed"), 60), model.ActivityText);
        return (model, model.GalleryItems.Single(item => !item.Record.IsInputAsset));
    }

    [Fact]
    public Task FiltersLayoutsAndFavouritesSortTheGallery() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (model, result) = await WithResultAsync(workspace);
        model.ShowVideosCommand.Execute(null);
        Assert.Empty(model.FilteredGalleryItems);
        model.ShowImagesCommand.Execute(null);
        Assert.Same(result, Assert.Single(model.FilteredGalleryItems));
        model.ShowFavoritesCommand.Execute(null);
        Assert.Empty(model.FilteredGalleryItems);
        model.ToggleFavoriteCommand.Execute(result);
        Assert.Same(result, Assert.Single(model.FilteredGalleryItems));
        model.ShowGridGalleryCommand.Execute(null);
        Assert.True(model.IsGridGalleryLayout && !model.IsFeaturedGalleryLayout);
        model.Shutdown();
    });

    [Fact]
    public Task RecreateRestoresThePromptAndRemoveDeletesTheManagedFile() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (model, result) = await WithResultAsync(workspace);
        model.Prompt = "Something else entirely";
        model.RecreateGenerationCommand.Execute(result);
        Assert.Equal("A paper boat on a pond", model.Prompt);
        Assert.Equal("Generation settings restored", model.ActivityText);

        var file = result.Record.LocalPath!;
        model.RemoveGalleryItemCommand.Execute(result);
        Assert.True(await AppRuntime.Until(() => !File.Exists(file)));
        Assert.Empty(model.GalleryItems);
        model.Shutdown();
    });
}
