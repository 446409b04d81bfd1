using System.Reflection;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>
/// The licence as the user meets it (the gateway stand-in refuses every key and the gate stays),
/// updates, diagnostics and the support links.
/// </summary>
[Collection("stand-in")]
public class LicenceJobTests(StandInFixture standIn)
{
    [Fact]
    public Task RefusedActivationIsShownAndTheGateStays() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        await model.InitializeAsync();
        Assert.False(model.CanActivateLicense);

        model.LicenseKeyInput = "TV-0000-0000-0000";
        Assert.True(model.CanActivateLicense);
        model.ActivateLicenseCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => !model.LicenseGateIsWorking));
        Assert.Contains("not valid", model.LicenseStatusText);
        Assert.True(model.IsLicenseGateVisible);
        Assert.False(model.CanGenerate);
        model.Shutdown();
    });

    [Fact]
    public Task StartUpCheckAndRetryAskTheGatewayAndKeepTheGate() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        // The key TALNOVEL_LICENSE_KEY gives the program on this machine.
        workspace.Secrets.Write(SecretKeys.LicenseKey, "TV-1111-2222-3333");
        var model = workspace.Build();
        await model.InitializeAsync();
        Assert.True(await AppRuntime.Until(() => model.LicenseStatusText.Contains("not valid")), model.LicenseStatusText);
        Assert.True(model.IsLicenseGateVisible);

        workspace.Secrets.Remove(SecretKeys.LicenseKey);
        model.RetryLicenseCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.LicenseStatusText == "License key required"), model.LicenseStatusText);
        Assert.False(model.IsLicenseActive);
        model.Shutdown();
    });

    [Fact]
    public Task RemovalTheGatewayRefusesKeepsTheKeyAndTheLicenceLinksOpen() => HeadlessApp.Run(async () =>
    {
        using var opener = new LinkOpener();
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        await model.InitializeAsync();
        Assert.True(await AppRuntime.Until(() => model.LicenseStatusText == "License key required"), model.LicenseStatusText);

        workspace.Secrets.Write(SecretKeys.LicenseKey, "TV-1111-2222-3333");
        model.RemoveLicenseCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.LicenseStatusText.Contains("not valid")), model.LicenseStatusText);
        workspace.Secrets.Remove(SecretKeys.LicenseKey);
        model.RemoveLicenseCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.LicenseStatusText == "License removed from this device"), model.LicenseStatusText);

        model.ResetLicenseDevicesCommand.Execute(null);
        await opener.OpenedAsync(1);
        model.OpenLicensePurchaseCommand.Execute(null);
        Assert.Equal(["https://licensing.example/reset-devices", "https://licensing.example/"], await opener.OpenedAsync(2));
        model.Shutdown();
    });

    [Fact]
    public Task SupportAndLegalLinksOpenAndTheMailDraftCarriesTheVersion() => HeadlessApp.Run(async () =>
    {
        using var opener = new LinkOpener();
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        var commands = new[] { model.OpenHelpCommand, model.OpenPrivacyCommand, model.OpenTermsCommand, model.OpenFeedbackCommand };
        for (var index = 0; index < commands.Length; index++)
        {
            commands[index].Execute(null);
            await opener.OpenedAsync(index + 1);
        }
        var opened = await opener.OpenedAsync(4);
        Assert.Equal(["https://app.example/", "https://app.example/privacy-policy", "https://app.example/terms-of-use"], opened[..3]);
        var mail = new Uri(opened[3]);
        Assert.Equal("mailto:support@helpdesk.example", mail.GetLeftPart(UriPartial.Path));
        Assert.Equal("?subject=TalnoVel%20feedback&body=" + Uri.EscapeDataString("App version: " + model.AppVersionText + "\n\nFeedback:\n"), mail.Query);
    });

    [Fact]
    public Task UpdateIsFoundDownloadedAndItsInstallRefusedHereOnceTheStateIsSaved() => HeadlessApp.Run(async () =>
    {
        var runtime = new AppRuntime();
        var model = (MainWindowViewModel)runtime.Open(first: true).DataContext!;
        Assert.True(await AppRuntime.Until(() => model.IsWorkspaceReady && model.CanCheckUpdates));
        // The program's update client goes out through the machine's proxy; here through the stand-in's.
        typeof(MainWindowViewModel).GetField("_releaseClient", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(model,
            new WindowsUpdateClient(standIn.Http(), UpdateFeedConfiguration.PublicKeyPem, UpdateFeedConfiguration.AllowedDownloadHosts));

        model.CheckUpdatesCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.CanDownloadUpdate), model.ReleaseStatusText);
        model.DownloadUpdateCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.CanInstallUpdate), model.ReleaseStatusText);
        Assert.Single(Directory.GetFiles(Path.Combine(runtime.DataDirectory, "Updates")));

        model.Prompt = "Kept before the update";
        model.InstallUpdateCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.ReleaseStatusText.Contains("requires Windows")), model.ReleaseStatusText);
        var restorePoint = Assert.Single(Directory.GetFiles(Path.Combine(runtime.DataDirectory, "Updates"), "state-before-*.json"));
        Assert.Contains("Kept before the update", File.ReadAllText(restorePoint));
    });
}
