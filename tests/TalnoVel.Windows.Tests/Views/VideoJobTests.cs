using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>A video job through the stand-in, behind the licence gate.</summary>
[Collection("stand-in")]
public class VideoJobTests(StandInFixture standIn)
{
    [Fact]
    public Task TextToVideoBecomesAGalleryVideo() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        var model = workspace.Build();
        await model.InitializeAsync();
        model.OnLicenseStatusChanged(true);
        model.SelectVideoCommand.Execute(null);
        model.Prompt = "A slow pan across a misty forest";
        var candidates = model.ModelOptions.ToArray();
        var runnable = candidates.FirstOrDefault(option => { model.SelectedModel = option; return model.GenerateCommand.CanExecute(null); });
        Assert.True(runnable is not null, model.GenerationValidationMessage);
        model.GenerateCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.GalleryItems.Any(item => item.Record.State is "completed" or "failed"), 90), model.ActivityText);
        var video = Assert.Single(model.GalleryItems);
        Assert.True(video.IsVideo && video.HasLocalFile, $"{runnable}: {video.Record.State} {video.Record.Error}");
        Assert.Equal(runnable, video.Record.Model);

        // The embedded player is the Windows build's; here the video goes to the default application.
        using var opener = new LinkOpener();
        model.ToggleGalleryPlaybackCommand.Execute(video);
        Assert.Same(video, model.SelectedGalleryItem);
        Assert.Equal([video.Record.LocalPath!], await opener.OpenedAsync(1));

        model.SetAsSourceVideoCommand.Execute(video);
        Assert.True(await AppRuntime.Until(() => model.SourceVideoItem is not null), model.ActivityText);
        Assert.NotEqual(video.Record.LocalPath, model.SourceVideoItem!.Record.LocalPath);
        // A gallery action that arrives while the last one is still saving is ignored, so it is sent until it lands.
        Assert.True(await AppRuntime.Until(() =>
        {
            if (model.SelectedModel == runnable) model.EnhanceGalleryVideoCommand.Execute(video);
            return model.SelectedModel != runnable && model.SourceVideoItem is not null;
        }), model.ActivityText);
        model.Shutdown();
    });

    [Fact]
    public Task EveryVideoModelOfBothProvidersIsCheckedWithoutFailing() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        workspace.Secrets.Write(SecretKeys.ForProvider(AIProvider.Kie), "kie-test-key");
        var model = workspace.Build();
        await model.InitializeAsync();
        model.OnLicenseStatusChanged(true);
        model.SelectVideoCommand.Execute(null);
        model.Prompt = "A slow pan across a misty forest";
        foreach (var provider in new[] { "fal.ai", "KIE.ai" })
        {
            model.SelectedProvider = provider;
            foreach (var option in model.ModelOptions.ToArray())
            {
                model.SelectedModel = option;
                // Availability is worked out on the UI thread after each choice; a model whose
                // request can't be built must say why rather than fail there.
                await Task.Delay(1);
                Assert.True(model.GenerateCommand.CanExecute(null) || !string.IsNullOrWhiteSpace(model.GenerationValidationMessage), $"{provider} {option}");
            }
        }
        model.Shutdown();
    });
}
