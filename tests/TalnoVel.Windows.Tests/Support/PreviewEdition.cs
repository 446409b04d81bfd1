namespace TalnoVel.Windows.Tests.Support;

/// <summary>
/// The preview edition for one test: its flag beside the binaries, as PreviewRuntime looks for it,
/// and its own data folder. The "preview" collection runs alone, since the flag is seen by the
/// whole process.
/// </summary>
internal sealed class PreviewEdition : IDisposable
{
    private static readonly string Flag = Path.Combine(AppContext.BaseDirectory, "talnovel-preview.flag");

    public PreviewEdition()
    {
        File.WriteAllText(Flag, "");
        Environment.SetEnvironmentVariable("TALNOVEL_PREVIEW_DATA_DIRECTORY", DataDirectory);
    }

    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("talnovel-preview-").FullName;

    public void Dispose()
    {
        File.Delete(Flag);
        Environment.SetEnvironmentVariable("TALNOVEL_PREVIEW_DATA_DIRECTORY", null);
    }
}

[CollectionDefinition("preview", DisableParallelization = true)]
public sealed class PreviewCollection : ICollectionFixture<StandInFixture>;
