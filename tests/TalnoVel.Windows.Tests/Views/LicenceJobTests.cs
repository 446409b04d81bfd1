using TalnoVel.Windows.Tests.Support;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>The licence as the user meets it: the gateway stand-in refuses every key and the gate stays.</summary>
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
}
