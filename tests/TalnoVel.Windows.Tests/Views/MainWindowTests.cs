/*
 * Starts the app as its desktop start does, through the private nested DesktopWorkspaceRuntime. It
 * checks that the first window opens behind the licence gate with generation off and with the
 * model box agreeing with the view model. The test points TALNOVEL_DATA_DIRECTORY at a fresh temp
 * folder so the run keeps its data apart.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;
using TalnoVel.Windows.Views;

namespace TalnoVel.Windows.Tests.Views;

public class MainWindowTests
{
    [Fact]
    public Task AppOpensTheMainWindowBehindTheLicenceGate() => HeadlessApp.Run(async () =>
    {
        Environment.SetEnvironmentVariable("TALNOVEL_DATA_DIRECTORY", Directory.CreateTempSubdirectory("talnovel-app-").FullName);
        // App's desktop start, as OnFrameworkInitializationCompleted does it for a desktop lifetime.
        var runtimeType = typeof(App).GetNestedType("DesktopWorkspaceRuntime", BindingFlags.NonPublic)!;
        // Reflection reaches the private runtime's constructor and its CreateWindow, so renaming
        // either one breaks this test.
        var runtime = Activator.CreateInstance(runtimeType, new ClassicDesktopStyleApplicationLifetime(), false)!;
        var window = Assert.IsType<MainWindow>(runtimeType.GetMethod("CreateWindow", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(runtime, [true]));
        var model = Assert.IsType<MainWindowViewModel>(window.DataContext);
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline && (!model.IsWorkspaceReady || model.LicenseGateIsWorking)) await Task.Delay(50);

        Assert.False(model.IsLicenseActive);
        Assert.True(window.FindControl<Border>("LicenseGate")!.IsVisible);
        Assert.False(model.GenerateCommand.CanExecute(null));
        // The selected model must be one of the offered options.
        Assert.Contains(model.SelectedModel, model.ModelOptions);
        // The box reads its model again once its list has settled, after the first layout.
        var modelBox = window.FindControl<ComboBox>("ModelCombo")!;
        // The wait's result is ignored; the next assertion reports any mismatch.
        await AppRuntime.Until(() => Equals(model.SelectedModel, modelBox.SelectedItem), 10);
        Assert.Equal(model.SelectedModel, modelBox.SelectedItem);
        window.Close();
    });
}
