/*
 * Exercises the gallery from a real MainWindow in a headless app, with results generated through a
 * workspace whose HTTP client comes from the collection's shared fixture. WithResultAsync opens a
 * window, types a prompt and runs one image generation, returning the window, its view model and
 * the new gallery item, which most tests then drive through filters, layouts, commands and file
 * actions. Other tests seed provider requests, a saved app state and a task journal before any
 * window opens, to check recovery and cancellation, and build a second model from the same
 * workspace to show that cleared, removed or cancelled jobs do not come back after a restart. Each
 * test calls Shutdown on every model it built before the workspace is disposed.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;
using TalnoVel.Windows.Views;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>The gallery from the window, with a generated image in it (made through the stand-in, behind the licence).</summary>
[Collection("stand-in")]
public class GalleryJobTests(StandInFixture standIn)
{
    private static async Task<(MainWindow Window, MainWindowViewModel Model, GalleryItemViewModel Result)> WithResultAsync(ViewModelWorkspace workspace)
    {
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        // The prompt goes in through the PromptBox text so the binding carries it to the model;
        // the recreate test compares against this exact text.
        window.PromptBox.Text = "A paper boat on a pond";
        return (window, model, await Generation.GenerateAsync(window, "image"));
    }

    /// <summary>Whether the window shows a button for the command on this item.</summary>
    private static bool Offers(Window window, System.Windows.Input.ICommand command, GalleryItemViewModel item) =>
        Ui.Visible<Button>(window).Any(button => ReferenceEquals(button.Command, command) && ReferenceEquals(button.CommandParameter, item));

    /// <summary>The visible card (or strip entry) of an item.</summary>
    private static Border Card(Window window, GalleryItemViewModel item) =>
        Ui.Visible<Border>(window).First(border => border.Classes.Contains("gallery-card") && ReferenceEquals(border.DataContext, item));

    /// <summary>A gallery action that arrives while the last one is still saving is ignored, so it is sent until it lands.</summary>
    private static Task<bool> SendUntilLandedAsync(Action send, Func<bool> landed) => AppRuntime.Until(() =>
    {
        // Each poll sends again only while the action has not landed, then checks once more; the
        // result is Until's, false when time runs out.
        if (!landed()) send();
        return landed();
    });

    [Fact]
    public Task FiltersLayoutsAndFavouritesSortTheGallery() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model, result) = await WithResultAsync(workspace);
        // With a single generated image the video filter is empty, the image filter holds exactly
        // that item, and favourites stay empty until it is starred.
        Ui.Click(window, model.ShowVideosCommand);
        Assert.Empty(model.FilteredGalleryItems);
        Ui.Click(window, model.ShowImagesCommand);
        Assert.Same(result, Assert.Single(model.FilteredGalleryItems));
        Ui.Click(window, model.ShowFavoritesCommand);
        Assert.Empty(model.FilteredGalleryItems);
        Ui.Click(window, model.ShowAllCommand);
        // The detail layout shows the selected item large with its actions; a favourite's star is lit.
        Ui.Click(window, model.ShowFeaturedGalleryCommand);
        Assert.NotNull(Ui.TextShowing(window, result.GalleryPromptText));
        Ui.Click(window, model.ToggleFavoriteCommand, result);
        // Starring the item puts the "on" class on its own star button.
        Assert.Contains("on", Ui.Button(window, model.ToggleFavoriteCommand, result).Classes);
        Ui.Click(window, model.ShowFavoritesCommand);
        Assert.Same(result, Assert.Single(model.FilteredGalleryItems));
        // The grid shows every card, the selected one framed.
        Ui.Click(window, model.ShowGridGalleryCommand);
        Assert.True(model.IsGridGalleryLayout && !model.IsFeaturedGalleryLayout);
        // The grid hides the prompt text that the featured layout showed, while the selected card
        // carries the "selected" class.
        Assert.Null(Ui.TextShowing(window, result.GalleryPromptText));
        Assert.Contains("selected", Card(window, result).Classes);

        // Clearing the history keeps favourites: the first clear leaves the starred result, and
        // only after unstarring does the second clear empty the gallery, while the image file
        // stays on disk.
        model.ClearHistoryCommand.Execute(null);
        Assert.Same(result, Assert.Single(model.GalleryItems));
        model.ToggleFavoriteCommand.Execute(result);
        model.ClearHistoryCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.GalleryItems.Count == 0));
        Assert.True(File.Exists(result.Record.LocalPath));
        // The empty-gallery hint is looked up in the application resources so the check follows
        // the current language.
        Assert.NotNull(Ui.TextShowing(window, LocalizationText("Text.NoGenerationsHint")));
        model.Shutdown();
    });

    private static string LocalizationText(string key) => (string)Avalonia.Application.Current!.Resources[key]!;

    [Fact]
    public Task RecreateRestoresThePromptAndRemoveDeletesTheManagedFile() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model, result) = await WithResultAsync(workspace);
        // The prompt is changed first so that restoring it is observable.
        window.PromptBox.Text = "Something else entirely";
        Ui.Click(window, model.RecreateGenerationCommand, result);
        Assert.Equal("A paper boat on a pond", window.PromptBox.Text);
        Assert.Equal("Generation settings restored", model.ActivityText);

        // The path is captured before removal; removing the item deletes this managed file and
        // empties the gallery.
        var file = result.Record.LocalPath!;
        Ui.Click(window, model.RemoveGalleryItemCommand, result);
        Assert.True(await AppRuntime.Until(() => !File.Exists(file)));
        Assert.Empty(model.GalleryItems);
        model.Shutdown();
    });

    [Fact]
    public Task InterruptedGenerationsAreRecoveredPerItemAndFromTheTaskJournal() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        // Jobs the program had submitted before it was closed: the provider still holds them. The
        // first was saved in the gallery before its request came back, so only the task journal
        // has the request; the second reached only the task journal.
        async Task<GenerationRecord> SubmittedAsync(string id, string prompt)
        {
            // One image per request; the same payload is serialised into the record so recovery
            // can see what was asked.
            var payload = new Dictionary<string, object?> { ["prompt"] = prompt, ["num_images"] = 1 };
            var submission = await new FalApiClient(workspace.Http, () => "fal-test-key").SubmitAsync("fal-ai/nano-banana-pro", payload);
            return new GenerationRecord
            {
                Id = id, MediaType = "image", Provider = "Fal", Model = "Nano Banana Pro", Prompt = prompt, Endpoint = "fal-ai/nano-banana-pro",
                RequestId = submission.RequestId, StatusUrl = submission.StatusUrl, ResponseUrl = submission.ResponseUrl,
                RequestPayloadJson = System.Text.Json.JsonSerializer.Serialize(payload), State = "running", SubmissionStarted = true, CreatedAt = DateTimeOffset.UtcNow,
            };
        }
        var interrupted = await SubmittedAsync("interrupted", "A kite over the dunes");
        // The copy saved as gallery state has its request ID and URLs cleared, so the gallery
        // knows the job but only the journal holds its request.
        var saved = interrupted.Snapshot();
        (saved.RequestId, saved.StatusUrl, saved.ResponseUrl) = (null, null, null);
        using (var store = new JsonAppStateStore(workspace.Paths))
            await store.SaveAsync(new AppStateSnapshot { Gallery = [saved] });
        // A third request the provider no longer knows: its recovery fails.
        var unknown = await SubmittedAsync("unknown", "A fox in the snow");
        (unknown.RequestId, unknown.StatusUrl, unknown.ResponseUrl) = ("gone", unknown.StatusUrl!.Replace(unknown.RequestId!, "gone"), unknown.ResponseUrl!.Replace(unknown.RequestId!, "gone"));
        // The journal gets all three records; in "unknown" the request ID has been replaced by
        // "gone" in the ID and both URLs, so asking the provider about it fails.
        await new GenerationTaskJournal(Path.Combine(workspace.Paths.DataDirectory, "generation-task-journal.json"))
            .UpsertAsync([interrupted, await SubmittedAsync("journalled", "A heron at the river"), unknown]);

        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        // The image filter is chosen before resuming so the count below shows the recovered jobs
        // appear under it.
        Ui.Click(window, model.ShowImagesCommand);
        await model.ResumePendingProviderTasksAsync();
        // Builds the failure message from every item's ID, state and error plus the activity text.
        string States() => string.Join(", ", model.GalleryItems.Select(item => $"{item.Id} {item.Record.State} {item.Record.Error}")) + " " + model.ActivityText;
        // A longer wait of 60 is passed to Until: the two recoverable jobs must finish with local
        // files while "unknown" ends as failed.
        Assert.True(await AppRuntime.Until(() => model.GalleryItems.Count(item => item.HasLocalFile && item.Record.State == "completed") == 2
            && model.GalleryItems.Single(item => item.Id == "unknown").Record.State == "failed", 60), States());
        // The jobs brought back from the journal show under the filter chosen.
        Assert.Equal(3, model.FilteredGalleryItems.Count);
        // Cleared from the history, none comes back after a restart, the failed one included.
        Ui.Click(window, model.OpenSettingsCommand);
        // Tab 2 of Settings holds the Clear History button, which is clicked through the window
        // here.
        window.SettingsTabs.SelectedIndex = 2;
        Ui.Click(window, model.ClearHistoryCommand);
        Assert.True(await AppRuntime.Until(() => model.GalleryItems.Count == 0), States());
        // Saving before shutdown persists the empty gallery; the second model built from the same
        // workspace then resumes and gets nothing back from either the saved gallery or the
        // journal.
        await model.SaveNowAsync();
        model.Shutdown();
        var again = await workspace.BuildLicensedAsync();
        await again.ResumePendingProviderTasksAsync();
        Assert.Empty(again.GalleryItems);
        again.Shutdown();
    });

    [Fact]
    public Task SelectedResultOpensInDetailsAndFullScreen() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model, result) = await WithResultAsync(workspace);
        // The new result was selected while it ran; Full screen is on once it has finished.
        Assert.Same(result, model.SelectedGalleryItem);
        Ui.Click(window, model.OpenFullscreenCommand);
        Assert.True(model.IsFullscreenOpen);
        Ui.Click(window, model.CloseFullscreenCommand);
        Assert.False(model.IsFullscreenOpen);
        Ui.Click(window, model.ShowGridGalleryCommand);
        Ui.Click(window, model.SelectGalleryItemCommand, result);
        Assert.True(result.IsSelected);
        Ui.Click(window, model.OpenGalleryDetailsCommand, result);
        Assert.True(model.IsGalleryDetailsOpen);
        // The details text names the provider's request ID of the generation.
        Assert.Contains($"Request ID: {result.Record.RequestId}", model.GalleryDetailsText);
        Ui.Click(window, model.CloseGalleryDetailsCommand);
        using (var opener = new LinkOpener())
        {
            Ui.Click(window, model.OpenGalleryFileCommand, result);
            // LinkOpener collects the paths the app opens; OpenedAsync waits for that many, so
            // opening the file and revealing it yield the file and then its containing folder.
            await opener.OpenedAsync(1);
            Ui.Click(window, model.RevealGalleryFileCommand, result);
            Assert.Equal([result.Record.LocalPath!, Path.GetDirectoryName(result.Record.LocalPath)!], await opener.OpenedAsync(2));
            Assert.Equal("Shown in File Explorer", model.ActivityText);
        }
        Ui.Click(window, model.CopyPromptCommand, result);
        // The clipboard read is polled because the copy completes asynchronously.
        Assert.True(await AppRuntime.Until(() => window.Clipboard!.TryGetTextAsync().Result == "A paper boat on a pond"));
        model.Shutdown();
    });

    [Fact]
    public Task ResultIsReusedAsAReferenceAndAsTheStartOfAVideo() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model, result) = await WithResultAsync(workspace);
        // An image offers the image reuses, not the video or audio ones.
        Assert.False(Offers(window, model.SetAsSourceVideoCommand, result) || Offers(window, model.EnhanceGalleryVideoCommand, result)
            || Offers(window, model.SendAudioToLipSyncCommand, result) || Offers(window, model.ToggleGalleryPlaybackCommand, result));
        Ui.Click(window, model.AddToReferencesCommand, result);
        Assert.True(await AppRuntime.Until(() => model.ReferenceImages.Count == 1));
        // Adding to references makes a separate copy, so the reference's file path differs from
        // the gallery file.
        Assert.NotEqual(result.Record.LocalPath, model.ReferenceImages[0].Record.LocalPath);

        // Generating a video from the image switches to Video mode with the image as the start
        // frame and carries over its prompt.
        Assert.True(await SendUntilLandedAsync(() => Ui.Click(window, model.GenerateVideoFromGalleryCommand, result), () => model.Mode == "Video" && model.VideoStartFrameItem is not null), model.ActivityText);
        Assert.Equal("A paper boat on a pond", window.PromptBox.Text);
        Assert.True(await SendUntilLandedAsync(() => Ui.Click(window, model.SendGalleryItemToElementsCommand, result), () => model.VideoElements.Count == 1), model.ActivityText);
        Assert.True(model.ShowsKlingElementsPanel);

        // A video offers its own: as the source video, enhanced, played; not as an image reference.
        window.PromptBox.Text = "A paper boat drifting";
        var video = await Generation.GenerateAsync(window, "video");
        // A video offers the enhance action and no image reference action, the reverse of the
        // image above.
        Assert.True(video.IsVideo && !Offers(window, model.AddToReferencesCommand, video) && Offers(window, model.EnhanceGalleryVideoCommand, video));
        Ui.Click(window, model.SetAsSourceVideoCommand, video);
        Assert.True(await AppRuntime.Until(() => model.SourceVideoItem is not null), model.ActivityText);
        // Enhance Video hands it to the catalogue's enhancer, which makes the enhanced copy.
        Assert.True(await SendUntilLandedAsync(() => Ui.Click(window, model.EnhanceGalleryVideoCommand, video), () => model.ActivityText == "Video sent to Enhance Video."), model.ActivityText);
        Assert.Equal("Topaz Video Enhance", model.SelectedModel);
        Assert.Equal("Topaz Video Enhance", (await Generation.GenerateAsync(window, "enhanced video")).Record.Model);
        model.Shutdown();
    });

    [Fact]
    public Task ACancelledJobShowsSoAndStaysGoneAfterARestart() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        Ui.Click(window, model.SelectVideoCommand);
        window.PromptBox.Text = "A lantern in the fog";
        // Generate is clicked only once it is effectively enabled; the validation message explains
        // a timeout.
        var generate = window.FindControl<Button>("GenerateButton")!;
        Assert.True(await AppRuntime.Until(() => generate.IsEffectivelyEnabled, 5), model.GenerationValidationMessage);
        Ui.Click(generate);
        // Waiting for a request ID means the cancel goes to a request the provider has already
        // accepted.
        Assert.True(await AppRuntime.Until(() => model.GalleryItems.Any(item => item.IsPending && item.Record.RequestId is not null)), model.ActivityText);
        var running = model.GalleryItems.Single(item => item.IsPending);
        Ui.Click(window, model.CancelGenerationCommand, running);
        Assert.True(await AppRuntime.Until(() => running.Record.State == "cancelled"), $"{running.Record.State} {model.ActivityText}");
        // A cancelled card carries the "cancelled" class and the "Cancelled" label instead of its
        // timing text.
        Assert.Contains("cancelled", Card(window, running).Classes);
        Assert.NotNull(Ui.TextShowing(window, "Cancelled"));
        Assert.Null(Ui.TextShowing(window, running.GenerationTimingText));
        Ui.Click(window, model.RemoveGalleryItemCommand, running);
        Assert.True(await AppRuntime.Until(() => model.GalleryItems.Count == 0));
        // Saving after removal keeps the cancelled job out of both the gallery and recovery when
        // the next model starts.
        await model.SaveNowAsync();
        model.Shutdown();

        // After a restart the job is neither back nor asked after.
        var again = await workspace.BuildLicensedAsync();
        await again.ResumePendingProviderTasksAsync();
        Assert.Empty(again.GalleryItems);
        again.Shutdown();
    });

    [Fact]
    public Task RunningJobIsCancelledFromAnotherWindowThroughItsOwner() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        // The key is written to the workspace secrets, which both models built below read.
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        var owner = workspace.Build();
        var other = workspace.Build();
        await owner.InitializeAsync();
        await other.InitializeAsync();
        // Only the owner is licensed and generates; the other model sees the job through the
        // shared workspace state.
        owner.OnLicenseStatusChanged(true);
        owner.Prompt = "A lantern in the fog";
        owner.GenerateCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => owner.GalleryItems.Any(item => item.IsPending && item.Record.RequestId is not null)), owner.ActivityText);
        var running = owner.GalleryItems.Single(item => item.IsPending);
        Assert.True(await AppRuntime.Until(() => other.GalleryItems.Any(item => item.Id == running.Id)));

        // The cancel is issued on the other model's copy of the item, yet the state change is
        // observed on the owner's record.
        other.CancelGenerationCommand.Execute(other.GalleryItems.Single(item => item.Id == running.Id));
        Assert.True(await AppRuntime.Until(() => running.Record.State == "cancelled"), $"{running.Record.State} {owner.ActivityText}");
        // After the twelve-second wait the job must still be cancelled and without a local file,
        // so no result was fetched after cancellation.
        await Task.Delay(12_000);
        Assert.Equal(("cancelled", false), (running.Record.State, running.HasLocalFile));
        owner.Shutdown();
        other.Shutdown();
    });
}
