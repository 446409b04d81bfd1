/*
 * Exercises the licence gate and the settings pane against a licence gateway that refuses every
 * key. The tests cover a refused activation, the start-up check and retry, licence removal and the
 * device-reset link, the help, legal and mail links, and finding, downloading and installing an
 * update. Windows open unlicensed where the gate is under test. LinkOpener records each URL the
 * app asks to open, and its OpenedAsync(n) waits for n of them and returns them in order. Secrets
 * are written and removed between steps to choose which key the next gateway call carries, and
 * status texts are passed as failure messages so a timeout shows the last status.
 */
using System.Reflection;
using Avalonia.Controls;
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
        var window = await workspace.OpenWindowAsync(licensed: false);
        var model = (MainWindowViewModel)window.DataContext!;
        var gate = window.FindControl<Border>("LicenseGate")!;
        Assert.True(gate.IsEffectivelyVisible);
        // Activate stays disabled while the key box is empty.
        Assert.False(Ui.Button(gate, model.ActivateLicenseCommand).IsEffectivelyEnabled);

        // The gate's single visible TextBox is the key entry.
        Ui.Visible<TextBox>(gate).Single().Text = "TV-0000-0000-0000";
        Ui.Click(gate, model.ActivateLicenseCommand);
        // Waits until the gate has stopped working and its status text is actually on screen
        // inside the gate.
        Assert.True(await AppRuntime.Until(() => !model.LicenseGateIsWorking && Ui.TextShowing(gate, model.LicenseStatusText) is not null));
        Assert.Contains("not valid", model.LicenseStatusText);
        Assert.True(gate.IsEffectivelyVisible);
        // A refused key leaves generation off.
        Assert.False(model.CanGenerate);
        model.Shutdown();
    });

    [Fact]
    public Task StartUpCheckAndRetryAskTheGatewayAndKeepTheGate() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        // The key TALNOVEL_LICENSE_KEY gives the program on this machine.
        workspace.Secrets.Write(SecretKeys.LicenseKey, "TV-1111-2222-3333");
        // Opening the window runs the start-up check with the stored key, and the gateway refuses
        // it.
        var window = await workspace.OpenWindowAsync(licensed: false);
        var model = (MainWindowViewModel)window.DataContext!;
        Assert.True(await AppRuntime.Until(() => model.LicenseStatusText.Contains("not valid")), model.LicenseStatusText);
        Assert.True(model.IsLicenseGateVisible);

        // With the key removed, Retry ends in "License key required" rather than repeating the
        // refusal.
        workspace.Secrets.Remove(SecretKeys.LicenseKey);
        Ui.Click(window.FindControl<Border>("LicenseGate")!, model.RetryLicenseCommand);
        Assert.True(await AppRuntime.Until(() => model.LicenseStatusText == "License key required"), model.LicenseStatusText);
        Assert.False(model.IsLicenseActive);
        model.Shutdown();
    });

    [Fact]
    public Task RemovalTheGatewayRefusesKeepsTheKeyAndTheLicenceLinksOpen() => HeadlessApp.Run(async () =>
    {
        using var opener = new LinkOpener();
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync(licensed: false);
        var model = (MainWindowViewModel)window.DataContext!;
        Assert.True(await AppRuntime.Until(() => model.LicenseStatusText == "License key required"), model.LicenseStatusText);
        Ui.Click(window, model.OpenSettingsCommand);
        // Tab 0 of SettingsTabs holds the licence commands clicked below.
        window.SettingsTabs.SelectedIndex = 0;
        var pane = window;

        // Removing while a key is stored goes to the gateway, and its refusal shows as "not
        // valid".
        workspace.Secrets.Write(SecretKeys.LicenseKey, "TV-1111-2222-3333");
        Ui.Click(pane, model.RemoveLicenseCommand);
        Assert.True(await AppRuntime.Until(() => model.LicenseStatusText.Contains("not valid")), model.LicenseStatusText);
        // Once no key is stored, Remove ends with the removed-from-this-device status.
        workspace.Secrets.Remove(SecretKeys.LicenseKey);
        Ui.Click(pane, model.RemoveLicenseCommand);
        Assert.True(await AppRuntime.Until(() => model.LicenseStatusText == "License removed from this device"), model.LicenseStatusText);

        // Reset devices is offered only when the gateway names the device limit.
        Assert.False(Ui.Visible<Button>(pane).Any(button => button.Command == model.ResetLicenseDevicesCommand));
        // The status is set directly to a gateway error that names device_limit.
        model.LicenseStatusText = "License server error 403: device_limit";
        Ui.Click(pane, model.ResetLicenseDevicesCommand);
        // The reset link is awaited first, then checked together with the purchase link, in click
        // order.
        await opener.OpenedAsync(1);
        Ui.Click(pane, model.OpenLicensePurchaseCommand);
        Assert.Equal(["https://licensing.example/reset-devices", "https://licensing.example/"], await opener.OpenedAsync(2));
        model.Shutdown();
    });

    [Fact]
    public Task SupportAndLegalLinksOpenAndTheMailDraftCarriesTheVersion() => HeadlessApp.Run(async () =>
    {
        using var opener = new LinkOpener();
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        Ui.Click(window, model.OpenSettingsCommand);
        window.SettingsTabs.SelectedIndex = 4;
        var commands = new[] { model.OpenHelpCommand, model.OpenPrivacyCommand, model.OpenTermsCommand, model.OpenFeedbackCommand };
        // Each click is awaited before the next, so the four links are recorded in command order.
        for (var index = 0; index < commands.Length; index++)
        {
            Ui.Click(window, commands[index]);
            await opener.OpenedAsync(index + 1);
        }
        var opened = await opener.OpenedAsync(4);
        // The first three links are help, privacy and terms; the fourth is the feedback mail.
        Assert.Equal(["https://app.example/", "https://app.example/privacy-policy", "https://app.example/terms-of-use"], opened[..3]);
        var mail = new Uri(opened[3]);
        Assert.Equal("mailto:support@helpdesk.example", mail.GetLeftPart(UriPartial.Path));
        // The feedback body starts with the app version and is escaped with Uri.EscapeDataString,
        // so the query must match exactly.
        Assert.Equal("?subject=TalnoVel%20feedback&body=" + Uri.EscapeDataString("App version: " + model.AppVersionText + "\n\nFeedback:\n"), mail.Query);
        Ui.Click(window, model.OpenBugReportCommand);
        // The bug-report draft is the fifth link opened, with its own subject.
        Assert.StartsWith("?subject=TalnoVel%20bug%20report", new Uri((await opener.OpenedAsync(5))[4]).Query);
        Ui.Click(window, model.OpenWelcomeCommand);
        Assert.True(model.IsWelcomeOpen);
        model.Shutdown();
    });

    [Fact]
    public Task UpdateIsFoundDownloadedAndItsInstallRefusedHereOnceTheStateIsSaved() => HeadlessApp.Run(async () =>
    {
        // Uses AppRuntime directly with a first run, and the Updates folder lies under
        // runtime.DataDirectory.
        var runtime = new AppRuntime();
        var window = runtime.Open(first: true);
        var model = (MainWindowViewModel)window.DataContext!;
        // The release client is swapped only after the workspace is ready and update checks are
        // allowed.
        Assert.True(await AppRuntime.Until(() => model.IsWorkspaceReady && model.CanCheckUpdates));
        // The program's update client goes out through the machine's proxy; here through the stand-in's.
        typeof(MainWindowViewModel).GetField("_releaseClient", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(model,
            new WindowsUpdateClient(standIn.Http(), UpdateFeedConfiguration.PublicKeyPem, UpdateFeedConfiguration.AllowedDownloadHosts));
        // A first run may show the welcome panel, which is dismissed before settings are opened.
        if (model.IsWelcomeOpen) Ui.Click(window, model.DismissWelcomeCommand);
        Ui.Click(window, model.OpenSettingsCommand);
        // Tab 4 holds the update commands.
        window.SettingsTabs.SelectedIndex = 4;

        Ui.Click(window, model.CheckUpdatesCommand);
        // Download counts as offered only when CanDownloadUpdate is true and its button is
        // visible.
        Assert.True(await AppRuntime.Until(() => model.CanDownloadUpdate && Ui.Visible<Button>(window).Any(button => button.Command == model.DownloadUpdateCommand)), model.ReleaseStatusText);
        Ui.Click(window, model.DownloadUpdateCommand);
        Assert.True(await AppRuntime.Until(() => model.CanInstallUpdate), model.ReleaseStatusText);
        // The download leaves exactly one file in Updates, and its button is then hidden.
        Assert.Single(Directory.GetFiles(Path.Combine(runtime.DataDirectory, "Updates")));
        Assert.False(Ui.Visible<Button>(window).Any(button => button.Command == model.DownloadUpdateCommand));

        // This prompt must be in the state snapshot written before install is attempted.
        model.Prompt = "Kept before the update";
        Ui.Click(window, model.InstallUpdateCommand);
        // Install is refused with a status naming Windows, yet the restore point already exists
        // when it is checked.
        Assert.True(await AppRuntime.Until(() => model.ReleaseStatusText.Contains("requires Windows")), model.ReleaseStatusText);
        // Exactly one state-before-*.json file is written in Updates.
        var restorePoint = Assert.Single(Directory.GetFiles(Path.Combine(runtime.DataDirectory, "Updates"), "state-before-*.json"));
        Assert.Contains("Kept before the update", File.ReadAllText(restorePoint));
    });
}
