/*
 * Builds MainWindowViewModel through ViewModelWorkspace, mostly without a window. One test checks
 * that mode, prompt, theme, templates and an imported reference survive a save and a fresh start.
 * Another checks that a two-image fal.ai request yields two gallery files, each carrying half the
 * quote. Others check that offline fixture mode keeps the licence gate until the licence status
 * changes, and that a reference stored outside the workspace moves into its References folder at
 * start. The restore test reuses the first workspace's Paths and Secrets, so the second model
 * reads what the first one saved.
 */
using Avalonia.Controls;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.Themes;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>The main view model built from the services the way App builds them, against the stand-in.</summary>
[Collection("stand-in")]
public class MainViewModelTests(StandInFixture standIn)
{
    [Fact]
    public Task WorkspaceIsSavedAndRestored() => HeadlessApp.Run(async () =>
    {
        using var first = new ViewModelWorkspace(standIn.Http());
        var model = first.Build();
        await model.InitializeAsync();
        // Video, then Image for the import, then Video again, so the restored mode shows that the
        // last choice was saved.
        model.SelectVideoCommand.Execute(null);
        model.Prompt = "A lighthouse at dusk";
        model.Theme = "Deep Blue";
        model.PromptTemplateName = "Dusk";
        model.SavePromptTemplateCommand.Execute(null);
        model.SelectImageCommand.Execute(null);
        var image = Path.Combine(first.Paths.DataDirectory, "input.png");
        File.WriteAllBytes(image, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.Image, [image]));
        model.SelectVideoCommand.Execute(null);
        // Saving before Shutdown puts these changes in the state file that the second workspace
        // reads.
        await model.SaveNowAsync();
        model.Shutdown();

        // Sharing Paths and Secrets makes InitializeAsync read the file that was just saved.
        using var second = new ViewModelWorkspace(standIn.Http(), first.Paths, first.Secrets);
        var restored = second.Build();
        await restored.InitializeAsync();
        Assert.Equal(("Video", "A lighthouse at dusk", "Deep Blue"), (restored.Mode, restored.Prompt, restored.Theme));
        Assert.Equal("Dusk", Assert.Single(restored.PromptTemplates).Name);
        var input = Assert.Single(restored.GalleryItems);
        // The imported file returns as an input asset with its file present, and it is the same
        // object as the single restored reference.
        Assert.True(input.Record.IsInputAsset && input.HasLocalFile);
        Assert.Same(input, Assert.Single(restored.ReferenceImages));
        restored.Shutdown();
    });

    [Fact]
    public Task ImageRequestBecomesAGalleryItemWithItsFile() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        // The licence gateway stand-in refuses every key; the job is tried behind the gate.
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        // fal.ai makes two images as two one-image requests; each card holds its half of the quote.
        Ui.Choose(window, model.ImageCountOptions, 2);
        window.PromptBox.Text = "A red fox in snow";
        Assert.True(await AppRuntime.Until(() => Ui.TextShowing(window, "For 2 image(s)") is not null && model.EstimatedCostText != "—"));
        await Generation.PriceSettledAsync(model);
        // The number is parsed from the fourth character on with invariant culture, which skips a
        // three-character prefix.
        var quoted = double.Parse(model.EstimatedCostText[3..], System.Globalization.CultureInfo.InvariantCulture);
        Ui.Click(window.FindControl<Button>("GenerateButton")!);
        // Waits with a limit of 60 until both items have files, and reports ActivityText if the
        // wait fails.
        Assert.True(await AppRuntime.Until(() => model.GalleryItems.Count(item => item.HasLocalFile) == 2, 60), model.ActivityText);
        Assert.All(model.GalleryItems, item =>
        {
            Assert.True(item.IsImage);
            Assert.StartsWith(workspace.Paths.MediaDirectory, item.Record.LocalPath);
            // Each record holds one image and half the quote; a quote of 0.08, for example, gives
            // 0.04 per card.
            Assert.Equal((1, quoted / 2), (item.Record.ImageCount, item.Record.EstimatedCost));
        });
        window.Close();
    });

    [Fact]
    public Task OfflineFixtureLeavesTheLicenceGateInPlace() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        // Offline fixture mode is set before InitializeAsync, so it is in force during start-up.
        model.ConfigureOfflineFixture(true);
        await model.InitializeAsync();
        Assert.True(model.IsLicenseGateVisible);
        Assert.False(model.CanGenerate);
        Assert.False(model.IsProviderExecutionLicensed);
        // Generation is enabled only by the licence status change, not by the offline mode.
        model.OnLicenseStatusChanged(true);
        Assert.True(model.CanGenerate);
        model.Shutdown();
    });

    [Fact]
    public Task LegacyReferencesMoveIntoTheReferencesFolderAtStart() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var legacy = Path.Combine(Directory.CreateTempSubdirectory("talnovel-legacy-").FullName, "reference-old.png");
        File.WriteAllBytes(legacy, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        // The state is written with JsonAppStateStore directly, and the store is disposed before
        // the model reads it.
        using (var store = new JsonAppStateStore(workspace.Paths))
            await store.SaveAsync(new AppStateSnapshot
            {
                Gallery = [new GenerationRecord { Id = "old", MediaType = "image", IsInputAsset = true, State = "completed", LocalPath = legacy, PreviewPath = legacy }],
            });
        var model = workspace.Build();
        await model.InitializeAsync();
        var moved = Assert.Single(model.GalleryItems).Record;
        Assert.StartsWith(workspace.Paths.ReferenceDirectory, moved.LocalPath);
        // Both paths now point at the moved file.
        Assert.Equal(moved.LocalPath, moved.PreviewPath);
        // The saved state names the References folder, so the move was persisted.
        Assert.Contains("References", File.ReadAllText(workspace.Paths.StateFilePath));
        model.Shutdown();
    });
}
