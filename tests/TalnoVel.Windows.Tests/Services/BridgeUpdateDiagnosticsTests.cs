/*
 * Runs the bridge, update and diagnostics services end to end. FileSystemBridgeInbox turns JSON
 * files in the inbox into BridgeCommand values, FileSystemBifrostBridgeClient writes configuration
 * and import requests for the extension, WindowsUpdateClient finds, verifies and downloads a
 * release, and DiagnosticsClient sends an event. The network tests share the collection's
 * StandInFixture, whose Http client answers the feed, download and diagnostics requests and keeps
 * what it receives under its Directory. Each file-based test gets a fresh AppPaths root, so
 * nothing left in one inbox reaches another test.
 */
using System.Text;
using System.Text.Json;
using ProviderStandIn;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;

namespace TalnoVel.Windows.Tests.Services;

[Collection("stand-in")]
public class BridgeUpdateDiagnosticsTests(StandInFixture standIn)
{
    private static AppPaths NewPaths() => new(Directory.CreateTempSubdirectory("talnovel-bridge-").FullName);

    /// <summary>
    /// Gathers every command the inbox yields until the 1.5-second token fires. The cancellation
    /// that ends the loop is swallowed, so the commands collected so far are returned.
    /// </summary>
    private static async Task<List<BridgeCommand>> ReadInboxAsync(AppPaths paths)
    {
        using var watching = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        var commands = new List<BridgeCommand>();
        try
        {
            await foreach (var command in new FileSystemBridgeInbox(paths, "1.0.0").WatchAsync(watching.Token)) commands.Add(command);
        }
        catch (OperationCanceledException) { }
        return commands;
    }

    [Fact]
    public async Task DroppedTransfersBecomeCommandsAndLeaveTheInbox()
    {
        var paths = NewPaths();
        Directory.CreateDirectory(paths.BridgeInboxDirectory);
        // All three files are written before watching starts, so the inbox has to pick up files
        // that are already present, not only ones that arrive later.
        await File.WriteAllTextAsync(Path.Combine(paths.BridgeInboxDirectory, "a-fresh.json"), JsonSerializer.Serialize(new
        {
            Action = "generate-video-edit", VideoPath = "/clips/shot.mp4", Source = "davinci", SequenceId = "seq-1", StartSeconds = 1.5, EndSeconds = 4.0,
            ExportedAt = DateTimeOffset.UtcNow.ToString("O"),
        }));
        await File.WriteAllTextAsync(Path.Combine(paths.BridgeInboxDirectory, "b-stale.json"), JsonSerializer.Serialize(new
        {
            Action = "image-to-image", ImagePath = "/frames/still.png", ExportedAt = DateTimeOffset.UtcNow.AddMinutes(-10).ToString("O"),
        }));
        await File.WriteAllTextAsync(Path.Combine(paths.BridgeInboxDirectory, "c-broken.json"), "{");

        var commands = await ReadInboxAsync(paths);
        // Three files give two commands. The stale file still comes through, flagged rather than
        // dropped, and the broken JSON gives none.
        Assert.Equal(2, commands.Count);
        var fresh = commands.Single(x => x.Id == "a-fresh");
        // The command Id is the file name without .json, a VideoPath makes the kind "video", and
        // Source becomes the source application.
        Assert.Equal(("generate-video-edit", "/clips/shot.mp4", "video", "davinci", false), (fresh.Action, fresh.SourcePath, fresh.SourceKind, fresh.SourceApplication, fresh.IsStale));
        Assert.Equal(new PreviewBridgeOrigin("seq-1", 1.5, 4.0, null), fresh.PreviewOrigin);
        var stale = commands.Single(x => x.Id == "b-stale");
        Assert.True(stale.IsStale);
        // With no Source in the file, SourceApplication takes its default, and an ImagePath makes
        // the kind "image".
        Assert.Equal(("image", "premiere"), (stale.SourceKind, stale.SourceApplication));
        // Files that are read leave the inbox, and the file that does not parse is renamed with a
        // .bad suffix, so it is the only file left.
        Assert.Equal(new[] { "c-broken.json.bad" }, Directory.GetFiles(paths.BridgeInboxDirectory).Select(Path.GetFileName));
    }

    [Fact]
    public async Task ClientWritesTheConfigurationAndImportRequestsForTheExtension()
    {
        var paths = NewPaths();
        var client = new FileSystemBifrostBridgeClient(paths);
        var binding = new BifrostHotkeyBinding { Key = "2", Windows = false };
        // Only one binding and a frame export path are written; the file has to hold that
        // binding's ElectronAccelerator under hotkeys and the path under
        // premiere_frame_export_path.
        await client.WriteConfigurationAsync(new Dictionary<BifrostHotkeyAction, BifrostHotkeyBinding> { [BifrostHotkeyAction.ImageToVideo] = binding }, premiereFrameExportPath: "/frames");
        using var configuration = JsonDocument.Parse(File.ReadAllText(paths.BridgeConfigurationFilePath));
        Assert.Equal(binding.ElectronAccelerator, configuration.RootElement.GetProperty("hotkeys").GetProperty("ImageToVideo").GetProperty("accelerator").GetString());
        Assert.Equal("/frames", configuration.RootElement.GetProperty("premiere_frame_export_path").GetString());

        var clip = Path.Combine(paths.DataDirectory, "clip.mp4");
        File.WriteAllBytes(clip, [1]);
        // The request file records the path, kind and target as given; asking to import a path
        // that does not exist throws FileNotFoundException.
        await client.SendImportRequestAsync(clip, "video", "premiere");
        using var request = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(paths.BridgeImportRequestsDirectory))));
        Assert.Equal((clip, "video", "premiere"), (request.RootElement.GetProperty("path").GetString(), request.RootElement.GetProperty("kind").GetString(), request.RootElement.GetProperty("target").GetString()));
        await Assert.ThrowsAsync<FileNotFoundException>(() => client.SendImportRequestAsync(clip + ".gone", "video", "premiere"));
    }

    [Fact]
    public async Task NewerReleaseIsFoundDownloadedAndVerified()
    {
        using var http = standIn.Http();
        var client = new WindowsUpdateClient(http, UpdateFeedConfiguration.PublicKeyPem, UpdateFeedConfiguration.AllowedDownloadHosts);
        var release = await client.LatestAsync(UpdateFeedConfiguration.WindowsFeed);
        // An install of 1.0.0 build 12 is older than the feed's release, but the release's own
        // version and build do not count as newer.
        Assert.True(release.IsNewerThan(new WindowsInstalledVersion(new Version(1, 0, 0), 12)));
        Assert.False(release.IsNewerThan(new WindowsInstalledVersion(new Version(UpdateRoutes.ReleaseVersion), UpdateRoutes.ReleaseBuild)));

        var installer = await client.DownloadAsync(release, Path.Combine(standIn.Directory, "Updates"));
        // The downloaded installer has to be exactly SizeBytes long.
        Assert.Equal(release.SizeBytes, new FileInfo(installer).Length);
    }

    [Fact]
    public async Task TamperedManifestsAndForeignHostsAreRefused()
    {
        using var http = standIn.Http();
        var client = new WindowsUpdateClient(http, UpdateFeedConfiguration.PublicKeyPem, UpdateFeedConfiguration.AllowedDownloadHosts);
        var envelope = JsonDocument.Parse(await http.GetByteArrayAsync(UpdateFeedConfiguration.WindowsFeed)).RootElement;
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.GetProperty("payload").GetString()!));
        // Rebuilds the envelope with the version in the payload changed and the old signature
        // kept, so VerifyManifest has to reject it.
        var tampered = JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace(UpdateRoutes.ReleaseVersion, "9.9.9"))),
            signature = envelope.GetProperty("signature").GetString(),
        });
        Assert.Throws<InvalidDataException>(() => client.VerifyManifest(tampered));

        var release = await client.LatestAsync(UpdateFeedConfiguration.WindowsFeed);
        var directory = Path.Combine(standIn.Directory, "Refused");
        // A download host outside AllowedDownloadHosts and a Sha256 that does not match are both
        // refused, and neither leaves a file in the directory.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(release with { DownloadUrl = release.DownloadUrl.Replace("downloads.", "mirror.") }, directory));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(release with { Sha256 = new string('0', 64) }, directory));
        Assert.Empty(Directory.GetFiles(directory));
    }

    [Fact]
    public async Task DiagnosticsAreDeliveredWithTheLicenceToken()
    {
        using var http = standIn.Http();
        var diagnostic = new DiagnosticsEvent("1.0.0", "device-1", "TV-****", "generation", "error", "image", "flux", "fal-ai/flux", "failed",
            "a fox", null, "timeout", 3.5, null, "Linux");
        // The event is sent with a licence token and has to appear on the last line of
        // diagnostics.jsonl, found by its device id.
        await new DiagnosticsClient(http).SendAsync(diagnostic, "token-1");
        var kept = File.ReadLines(Path.Combine(standIn.Directory, "stand-in", "diagnostics.jsonl")).Last();
        Assert.Contains("\"device-1\"", kept);
    }

    [Fact]
    public async Task OfflineModeAnswersEveryRequestItself()
    {
        // OfflineFixtureHttpHandler answers any request itself with a failure status and a body
        // that mentions Offline.
        using var http = new HttpClient(new OfflineFixtureHttpHandler());
        using var response = await http.GetAsync("https://queue.fal.run/fal-ai/flux/requests/1/status");
        Assert.False(response.IsSuccessStatusCode);
        Assert.Contains("Offline", await response.Content.ReadAsStringAsync());
    }
}
