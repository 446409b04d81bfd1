using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>A speech job through the stand-in, behind the licence gate.</summary>
[Collection("stand-in")]
public class AudioJobTests(StandInFixture standIn)
{
    [Fact]
    public Task TextToSpeechBecomesAGalleryTrack() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        var model = workspace.Build();
        await model.InitializeAsync();
        model.OnLicenseStatusChanged(true);
        model.SelectAudioCommand.Execute(null);
        model.Prompt = "Welcome back. Your render is ready.";
        var runnable = model.ModelOptions.ToArray().FirstOrDefault(option => { model.SelectedModel = option; return model.GenerateCommand.CanExecute(null); });
        Assert.True(runnable is not null, model.GenerationValidationMessage);
        model.GenerateCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.GalleryItems.Any(item => item.Record.State is "completed" or "failed"), 90), model.ActivityText);
        var track = model.GalleryItems.First(item => !item.Record.IsInputAsset);
        Assert.True(track.IsAudio && track.HasLocalFile, $"{runnable}: {track.Record.State} {track.Record.Error}");

        // The track is handed on as the speech of an avatar, then of a lip-sync.
        model.SendAudioToAvatarCommand.Execute(track);
        Assert.True(await AppRuntime.Until(() => model.SourceAudioItem is not null), model.ActivityText);
        Assert.Equal(("Video", "fal.ai", "Kling Avatar Standard"), (model.Mode, model.SelectedProvider, model.SelectedModel));
        var avatarAudio = model.SourceAudioItem;
        Assert.True(await AppRuntime.Until(() =>
        {
            if (ReferenceEquals(model.SourceAudioItem, avatarAudio)) model.SendAudioToLipSyncCommand.Execute(track);
            return model.SelectedModel == "Kling Lip Sync Audio" && !ReferenceEquals(model.SourceAudioItem, avatarAudio);
        }), model.ActivityText);
        model.Shutdown();
    });
}
