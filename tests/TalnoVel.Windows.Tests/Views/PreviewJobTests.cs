/*
 * Covers the preview edition. The library window test covers projects, presets and entities kept
 * in preview-library.json. The audio workspace test voices two dialogue lines, exports them, fits
 * the result to a duration and separates stems. The Seedance test completes a 480p draft at 1080p.
 * Each test wraps its run in a PreviewEdition, whose DataDirectory holds the files checked. Work
 * finished in the background is awaited with AppRuntime.Until, with a status string as the failure
 * message.
 */
using Avalonia.Controls;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;
using TalnoVel.Windows.Views;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>The preview edition's library, audio workspace and Seedance drafts.</summary>
[Collection("preview")]
public class PreviewJobTests(StandInFixture standIn)
{
    /// <summary>
    /// Base64 image bytes written out as reference files in the library test.
    /// </summary>
    private const string Pixel = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg==";

    [Fact]
    public Task LibraryWindowKeepsProjectsPresetsAndEntities() => HeadlessApp.Run(async () =>
    {
        using var preview = new PreviewEdition();
        // The window is opened by AppRuntime directly, so it carries the preview edition's title.
        var window = new AppRuntime().Open(first: true);
        var model = (MainWindowViewModel)window.DataContext!;
        Assert.Equal(PreviewRuntime.DisplayName, window.Title);
        Assert.True(await AppRuntime.Until(() => model.IsWorkspaceReady));
        if (model.IsWelcomeOpen) Ui.Click(window, model.DismissWelcomeCommand);
        Ui.Click(window.FindControl<Button>("PreviewLibraryButton")!);
        // The library button opens a PreviewLibraryWindow as the only window owned by the main
        // window.
        Assert.IsType<PreviewLibraryWindow>(Assert.Single(window.OwnedWindows));

        model.CreatePreviewProjectCommand.Execute(null);
        // Creating a project without a name is refused with this status.
        Assert.Equal("Enter a name first.", model.PreviewLibraryStatus);
        model.PreviewName = "Launch film";
        model.CreatePreviewProjectCommand.Execute(null);
        // The managed project must be selected before Rename acts on it.
        model.SelectedPreviewManagedProject = Assert.Single(model.PreviewProjects);
        model.PreviewName = "Launch film, cut 2";
        model.RenamePreviewProjectCommand.Execute(null);
        Assert.Equal("Launch film, cut 2", Assert.Single(model.PreviewProjects).Name);
        // The new project became active, and refreshing the lists kept it so.
        var library = Path.Combine(preview.DataDirectory, "preview-library.json");
        // The library file's ActiveProjectId is the renamed project's Id.
        Assert.Equal(model.PreviewProjects[0].Id, System.Text.Json.JsonDocument.Parse(File.ReadAllText(library)).RootElement.GetProperty("ActiveProjectId").GetString());
        // The main window's project box sends results to the project chosen there.
        var project = model.PreviewProjectOptions.Single(option => option.Name == "Launch film, cut 2");
        Ui.Choose(window, model.PreviewProjectOptions, project);
        Assert.Same(project, model.SelectedPreviewProject);

        var reference = Path.Combine(preview.DataDirectory, "hero.png");
        File.WriteAllBytes(reference, Convert.FromBase64String(Pixel));
        // This reference is what the preset and entity saved below capture.
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.Image, [reference]));
        model.Prompt = "A drone shot over the coast";
        model.PreviewName = "Coast";
        model.SavePreviewPresetCommand.Execute(null);
        // Saving a preset finishes in the background, so the count is polled.
        Assert.True(await AppRuntime.Until(() => model.PreviewPresets.Count == 1), model.PreviewLibraryStatus);
        model.PreviewName = "Hero";
        model.SavePreviewEntityCommand.Execute(null);
        // The wait also needs the library to be idle before the next steps touch it.
        Assert.True(await AppRuntime.Until(() => model.PreviewEntities.Count == 1 && !model.IsPreviewLibraryBusy), model.PreviewLibraryStatus);

        model.Prompt = "Something else";
        // The prompt and reference are cleared first, so applying the preset must restore both.
        model.ClearReferenceCommand.Execute(null);
        model.SelectedPreviewPreset = model.PreviewPresets[0];
        model.ApplyPreviewPresetCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.Prompt == "A drone shot over the coast" && model.ReferenceImages.Count == 1), model.PreviewLibraryStatus);
        model.ClearReferenceCommand.Execute(null);
        model.SelectedPreviewEntity = model.PreviewEntities[0];
        model.UsePreviewEntityCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.ReferenceImages.Count == 1 && !model.IsPreviewLibraryBusy), model.PreviewLibraryStatus);

        // Deletes the selected preset, then archives the project.
        model.DeletePreviewPresetCommand.Execute(null);
        model.SelectedPreviewManagedProject = model.PreviewProjects[0];
        model.ArchivePreviewProjectCommand.Execute(null);
        var saved = File.ReadAllText(library);
        Assert.Contains("Launch film, cut 2", saved);
        Assert.Contains("Hero", saved);
        // Matching the quoted JSON value means only a stored name of exactly Coast counts.
        Assert.DoesNotContain("\"Coast\"", saved);
        // An archived project leaves the main window's options but stays in the library file.
        Assert.DoesNotContain(model.PreviewProjectOptions, project => project.Name == "Launch film, cut 2");
        window.Close();
    });

    [Fact]
    public Task AudioWorkspaceVoicesADialogueFitsItAndSeparatesStems() => HeadlessApp.Run(async () =>
    {
        using var preview = new PreviewEdition();
        using var workspace = new ViewModelWorkspace(standIn.Http(), new AppPaths(preview.DataDirectory));
        // Keys for both providers are stored before the window opens unlicensed.
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        workspace.Secrets.Write(SecretKeys.ForProvider(AIProvider.Kie), "kie-test-key");
        var window = await workspace.OpenWindowAsync(licensed: false);
        var model = (MainWindowViewModel)window.DataContext!;
        PreviewAudioWorkspaceViewModel? opened = null;
        // The event hands over the audio workspace's view model when the audio button is clicked.
        model.PreviewAudioRequested += workspaceModel => opened = workspaceModel;
        Ui.Click(window.FindControl<Button>("PreviewAudioButton")!);
        var audio = Assert.IsType<PreviewAudioWorkspaceViewModel>(opened);
        // Each speaker chooses among the catalogue's text-to-speech models of its provider.
        var speakerWindow = Assert.IsType<PreviewAudioWorkspaceWindow>(Assert.Single(window.OwnedWindows));
        // At least one visible ComboBox has the Gemini model selected and also lists the MiniMax
        // model.
        Assert.Contains(Ui.Visible<ComboBox>(speakerWindow), combo => Equals(combo.SelectedItem, "Gemini 3.1 Flash TTS") && combo.Items.Contains("MiniMax Speech 2.8 HD"));
        var (first, second) = (audio.Document.Lines[0], audio.Document.Lines[1]);
        var lines = Ui.Visible<TextBox>(speakerWindow).Where(box => box.PlaceholderText == "Write this speaker's line…").ToArray();
        (lines[0].Text, lines[1].Text) = ("Where were you last night?", "At the harbour, waiting for the boat.");
        Assert.True(await AppRuntime.Until(() => first.Text == "Where were you last night?" && second.Text.Length > 0, 5), first.Text);
        Button GenerateLine(int index) => Ui.Visible<Button>(speakerWindow).Where(button => Equals(button.Content, "Generate line")).ElementAt(index);
        Ui.Click(GenerateLine(0));
        // Without a licence, generating a line shows the activation message instead of sending a
        // request.
        Assert.True(await AppRuntime.Until(() => Ui.TextShowing(speakerWindow, "Activate TalnoVel before submitting provider requests.") is not null), audio.Error + audio.Status);

        // Turning the licence status on lets the same button generate.
        model.OnLicenseStatusChanged(true);
        Ui.Click(GenerateLine(0));
        Assert.True(await AppRuntime.Until(() => File.Exists(first.AudioPath), 30), audio.Error + audio.Status);
        // The second line is generated by calling the method directly.
        await audio.GenerateLineAsync(second, default);
        Assert.True(File.Exists(first.AudioPath) && File.Exists(second.AudioPath));
        // Each voiced line also lands in the main gallery as an audio item with a file, two in
        // all.
        Assert.Equal(2, model.GalleryItems.Count(item => item.IsAudio && item.HasLocalFile));
        var firstTake = first.AudioPath;
        // A new take followed by generating again gives a new path and leaves the old take's file
        // in place.
        audio.NewTake(first);
        await audio.GenerateLineAsync(first, default);
        Assert.NotEqual(firstTake, first.AudioPath);
        Assert.True(File.Exists(firstTake));
        // Moving the second line by -1 puts it first.
        audio.MoveLine(second, -1);
        Assert.Same(second, audio.Document.Lines[0]);
        await audio.ExportDialogueAsync(default);
        // A WAV header keeps the sample rate at bytes 24 to 27 and the bits per sample at 34 to
        // 35, expected here to be 48000 and 24.
        var header = File.ReadAllBytes(audio.LastOutput!)[..36];
        Assert.Equal((48_000, (short)24), (BitConverter.ToInt32(header, 24), BitConverter.ToInt16(header, 34)));

        // The target is 1.25 times the original, rounded to two places; 4.00 s becomes 5.00 s, and
        // the fitted file must land within 0.1 s of it.
        audio.TargetDuration = Math.Round(audio.OriginalDuration * 1.25, 2);
        await audio.FitAsync(default);
        Assert.InRange((await WindowsInputMetadataReader.AudioAsync(audio.LastOutput!))!.DurationSeconds!.Value, audio.TargetDuration - 0.1, audio.TargetDuration + 0.1);

        // The stem source is a tone file made by MediaFiles.Tone in the preview data directory.
        audio.StemSource = MediaFiles.Tone(preview.DataDirectory, 2);
        await audio.SeparateAsync(default);
        Assert.NotEmpty(audio.StemFiles);
        Assert.All(audio.StemFiles, stem => Assert.True(File.Exists(stem.LocalPath)));
        // Separating the same source again loads the cached stems and makes no new paid request.
        await audio.SeparateAsync(default);
        Assert.Equal("Loaded cached stems. No new paid request.", audio.Status);

        using var opener = new LinkOpener();
        // With reveal set, the opened path is the output's folder, not the file.
        audio.OpenFile(audio.LastOutput!, reveal: true);
        Assert.Equal([Path.GetDirectoryName(audio.LastOutput)!], await opener.OpenedAsync(1));
        model.Shutdown();
    });

    [Fact]
    public Task SeedanceDraftAt480pIsCompletedAt1080pAgainstItsRequest() => HeadlessApp.Run(async () =>
    {
        using var preview = new PreviewEdition();
        // The workspace runs on the preview's data directory through AppPaths.
        using var workspace = new ViewModelWorkspace(standIn.Http(), new AppPaths(preview.DataDirectory));
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        Ui.Click(window, model.SelectVideoCommand);
        Ui.Choose(window, model.ModelOptions, VideoModelCatalog.Get(VideoModelId.Seedance25).DisplayName);
        Ui.Choose(window, model.ResolutionOptions, "1080p");
        var draftCheck = window.FindControl<CheckBox>("PreviewSeedanceDraftCheck")!;
        Assert.True(draftCheck.IsEffectivelyVisible);
        // Ticking the draft check drops the chosen 1080p to 480p.
        draftCheck.IsChecked = true;
        Assert.Equal("480p", model.Resolution);
        Assert.True(await AppRuntime.Until(() => model.PreviewPriceBreakdown.Length > 0 && Ui.TextShowing(window, model.PreviewPriceBreakdown) is not null));

        window.PromptBox.Text = "A paper lantern drifting over a lake";
        var draft = await Generation.GenerateAsync(window, "Seedance draft");
        var payload = System.Text.Json.JsonDocument.Parse(draft.Record.RequestPayloadJson!).RootElement;
        // The draft's request payload has draft set to true and resolution 480p.
        Assert.Equal((true, "480p"), (payload.GetProperty("draft").GetBoolean(), payload.GetProperty("resolution").GetString()));

        // The draft is completed from its gallery details view.
        Ui.Click(window, model.OpenGalleryDetailsCommand, draft);
        Ui.Click(window, model.CompletePreviewSeedanceDraftCommand, draft);
        // The completed video becomes a second gallery item at index 0 with a local file.
        Assert.True(await AppRuntime.Until(() => model.GalleryItems.Count == 2 && model.GalleryItems[0].HasLocalFile, 60), model.ActivityText);
        var final = model.GalleryItems[0].Record;
        Assert.Equal(("1080p", draft.Record.Prompt), (final.Resolution, final.Prompt));
        // The final video's cost is still marked pending.
        Assert.True(final.PreviewCostPending);
        var kept = Assert.Single(model.ReadPreviewSeedanceDrafts());
        // The single stored draft is keyed by the draft's RequestId and points at the final file.
        Assert.Equal((draft.Record.RequestId, final.LocalPath), (kept.Id, kept.FinalPath));
        // A draft that is already completed can't be completed again.
        Assert.False(model.CompletePreviewSeedanceDraftCommand.CanExecute(draft));
        // The Seedance breakdown is the video price's; other modes don't show it.
        var breakdown = model.PreviewPriceBreakdown;
        Ui.Click(window, model.CloseGalleryDetailsCommand);
        Ui.Click(window, model.SelectAudioCommand);
        // In audio mode the video breakdown text isn't shown anywhere.
        Assert.Null(Ui.TextShowing(window, breakdown));
        // A new project shows none of these cards, and the one that was selected is unmarked.
        Assert.Contains(model.GalleryItems, item => item.IsSelected);
        model.PreviewName = "Harbour test";
        // Creating a project filters the gallery down to nothing and clears the selection mark.
        model.CreatePreviewProjectCommand.Execute(null);
        Assert.Empty(model.FilteredGalleryItems);
        Assert.DoesNotContain(model.GalleryItems, item => item.IsSelected);
        model.Shutdown();
    });
}
