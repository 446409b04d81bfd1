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
        return (model, await Generation.GenerateAsync(model, model.Prompt));
    }

    /// <summary>A gallery action that arrives while the last one is still saving is ignored, so it is sent until it lands.</summary>
    private static Task<bool> SendUntilLandedAsync(Action send, Func<bool> landed) => AppRuntime.Until(() =>
    {
        if (!landed()) send();
        return landed();
    });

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

        model.ClearHistoryCommand.Execute(null);
        Assert.Same(result, Assert.Single(model.GalleryItems));
        model.ToggleFavoriteCommand.Execute(result);
        model.ClearHistoryCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.GalleryItems.Count == 0));
        Assert.True(File.Exists(result.Record.LocalPath));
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

    [Fact]
    public Task InterruptedGenerationsAreRecoveredPerItemAndFromTheTaskJournal() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        // Jobs the program had submitted before it was closed: the provider still holds them. The
        // second one reached only the task journal before the program stopped.
        async Task<GenerationRecord> SubmittedAsync(string id, string prompt)
        {
            var payload = new Dictionary<string, object?> { ["prompt"] = prompt, ["num_images"] = 1 };
            var submission = await new FalApiClient(workspace.Http, () => "fal-test-key").SubmitAsync("fal-ai/nano-banana-pro", payload);
            return new GenerationRecord
            {
                Id = id, MediaType = "image", Provider = "Fal", Model = "Nano Banana Pro", Prompt = prompt, Endpoint = "fal-ai/nano-banana-pro",
                RequestId = submission.RequestId, StatusUrl = submission.StatusUrl, ResponseUrl = submission.ResponseUrl,
                RequestPayloadJson = System.Text.Json.JsonSerializer.Serialize(payload), State = "running", SubmissionStarted = true, CreatedAt = DateTimeOffset.UtcNow,
            };
        }
        using (var store = new JsonAppStateStore(workspace.Paths))
            await store.SaveAsync(new AppStateSnapshot { Gallery = [await SubmittedAsync("interrupted", "A kite over the dunes")] });
        await new GenerationTaskJournal(Path.Combine(workspace.Paths.DataDirectory, "generation-task-journal.json"))
            .UpsertAsync([await SubmittedAsync("journalled", "A heron at the river")]);

        var model = workspace.Build();
        await model.InitializeAsync();
        var item = Assert.Single(model.GalleryItems);
        Assert.True(item.IsPending);
        Assert.False(model.RecoverGalleryItemCommand.CanExecute(item));
        model.OnLicenseStatusChanged(true);
        model.RecoverGalleryItemCommand.Execute(item);
        await model.ResumePendingProviderTasksAsync();
        Assert.True(await AppRuntime.Until(() => model.GalleryItems.Count == 2 && model.GalleryItems.All(item => item.HasLocalFile && item.Record.State == "completed"), 60),
            string.Join(", ", model.GalleryItems.Select(item => $"{item.Id} {item.Record.State} {item.Record.Error}")) + " " + model.ActivityText);
        model.Shutdown();
    });

    [Fact]
    public Task SelectedResultOpensInDetailsAndFullScreen() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (model, result) = await WithResultAsync(workspace);
        model.SelectGalleryItemCommand.Execute(result);
        Assert.Same(result, model.SelectedGalleryItem);
        Assert.True(result.IsSelected);
        model.OpenGalleryDetailsCommand.Execute(result);
        Assert.True(model.IsGalleryDetailsOpen);
        Assert.Contains($"Request ID: {result.Record.RequestId}", model.GalleryDetailsText);
        model.CloseGalleryDetailsCommand.Execute(null);
        using (var opener = new LinkOpener())
        {
            model.OpenGalleryFileCommand.Execute(result);
            await opener.OpenedAsync(1);
            model.RevealGalleryFileCommand.Execute(result);
            Assert.Equal([result.Record.LocalPath!, Path.GetDirectoryName(result.Record.LocalPath)!], await opener.OpenedAsync(2));
            Assert.Equal("Shown in File Explorer", model.ActivityText);
        }
        model.OpenFullscreenCommand.Execute(result);
        Assert.True(model.IsFullscreenOpen);
        model.CloseFullscreenCommand.Execute(null);
        Assert.False(model.IsFullscreenOpen);
        model.Shutdown();
    });

    [Fact]
    public Task ResultIsReusedAsAReferenceAndAsTheStartOfAVideo() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (model, result) = await WithResultAsync(workspace);
        model.AddToReferencesCommand.Execute(result);
        Assert.True(await AppRuntime.Until(() => model.ReferenceImages.Count == 1));
        Assert.NotEqual(result.Record.LocalPath, model.ReferenceImages[0].Record.LocalPath);

        Assert.True(await SendUntilLandedAsync(() => model.GenerateVideoFromGalleryCommand.Execute(result), () => model.Mode == "Video" && model.VideoStartFrameItem is not null), model.ActivityText);
        Assert.Equal("A paper boat on a pond", model.Prompt);
        Assert.True(await SendUntilLandedAsync(() => model.SendGalleryItemToElementsCommand.Execute(result), () => model.VideoElements.Count == 1), model.ActivityText);
        Assert.True(model.ShowsKlingElementsPanel);
        model.Shutdown();
    });

    [Fact]
    public Task RunningJobIsCancelledFromAnotherWindowThroughItsOwner() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        var owner = workspace.Build();
        var other = workspace.Build();
        await owner.InitializeAsync();
        await other.InitializeAsync();
        owner.OnLicenseStatusChanged(true);
        owner.Prompt = "A lantern in the fog";
        owner.GenerateCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => owner.GalleryItems.Any(item => item.IsPending && item.Record.RequestId is not null)), owner.ActivityText);
        var running = owner.GalleryItems.Single(item => item.IsPending);
        Assert.True(await AppRuntime.Until(() => other.GalleryItems.Any(item => item.Id == running.Id)));

        other.CancelGenerationCommand.Execute(other.GalleryItems.Single(item => item.Id == running.Id));
        Assert.True(await AppRuntime.Until(() => running.Record.State == "cancelled"), $"{running.Record.State} {owner.ActivityText}");
        await Task.Delay(12_000);
        Assert.Equal(("cancelled", false), (running.Record.State, running.HasLocalFile));
        owner.Shutdown();
        other.Shutdown();
    });
}
