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
    private const string Pixel = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg==";

    [Fact]
    public Task LibraryWindowKeepsProjectsPresetsAndEntities() => HeadlessApp.Run(async () =>
    {
        using var preview = new PreviewEdition();
        var window = new AppRuntime().Open(first: true);
        var model = (MainWindowViewModel)window.DataContext!;
        Assert.True(await AppRuntime.Until(() => model.IsWorkspaceReady));
        model.OpenPreviewLibraryCommand.Execute(null);
        Assert.IsType<PreviewLibraryWindow>(Assert.Single(window.OwnedWindows));

        model.CreatePreviewProjectCommand.Execute(null);
        Assert.Equal("Enter a name first.", model.PreviewLibraryStatus);
        model.PreviewName = "Launch film";
        model.CreatePreviewProjectCommand.Execute(null);
        model.SelectedPreviewManagedProject = Assert.Single(model.PreviewProjects);
        model.PreviewName = "Launch film, cut 2";
        model.RenamePreviewProjectCommand.Execute(null);
        Assert.Equal("Launch film, cut 2", Assert.Single(model.PreviewProjects).Name);

        var reference = Path.Combine(preview.DataDirectory, "hero.png");
        File.WriteAllBytes(reference, Convert.FromBase64String(Pixel));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.Image, [reference]));
        model.Prompt = "A drone shot over the coast";
        model.PreviewName = "Coast";
        model.SavePreviewPresetCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.PreviewPresets.Count == 1), model.PreviewLibraryStatus);
        model.PreviewName = "Hero";
        model.SavePreviewEntityCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.PreviewEntities.Count == 1 && !model.IsPreviewLibraryBusy), model.PreviewLibraryStatus);

        model.Prompt = "Something else";
        model.ClearReferenceCommand.Execute(null);
        model.SelectedPreviewPreset = model.PreviewPresets[0];
        model.ApplyPreviewPresetCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.Prompt == "A drone shot over the coast" && model.ReferenceImages.Count == 1), model.PreviewLibraryStatus);
        model.ClearReferenceCommand.Execute(null);
        model.SelectedPreviewEntity = model.PreviewEntities[0];
        model.UsePreviewEntityCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.ReferenceImages.Count == 1 && !model.IsPreviewLibraryBusy), model.PreviewLibraryStatus);

        model.DeletePreviewPresetCommand.Execute(null);
        model.SelectedPreviewManagedProject = model.PreviewProjects[0];
        model.ArchivePreviewProjectCommand.Execute(null);
        var saved = File.ReadAllText(Path.Combine(preview.DataDirectory, "preview-library.json"));
        Assert.Contains("Launch film, cut 2", saved);
        Assert.Contains("Hero", saved);
        Assert.DoesNotContain("\"Coast\"", saved);
        Assert.Empty(model.PreviewProjectOptions.Where(project => project.Name == "Launch film, cut 2"));
        window.Close();
    });
}
