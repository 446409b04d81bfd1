/*
 * Exercises the on-disk state services in fresh temporary directories: the JSON state store with
 * its backup and damaged-file recovery, a workspace store shared by two sessions, the reference
 * favourites file, and the scan for recent media. Each test makes its own directory, so no test
 * sees another test's files. Most checks open a new store over the same path, which proves the
 * data reached disk and is not only held in memory.
 */
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.Tests.Services;

public class StartServicesTests
{
    /// <summary>
    /// Each call creates a new, uniquely named temp directory, so the store always starts with no
    /// state file.
    /// </summary>
    private static AppPaths NewPaths() => new(Directory.CreateTempSubdirectory("talnovel-state-").FullName);

    [Fact]
    public async Task WorkspaceSurvivesASaveAReloadAndAnInterruptedSave()
    {
        var paths = NewPaths();
        using var store = new JsonAppStateStore(paths);
        // With no state file yet, LoadAsync reports the workspace as new.
        Assert.True((await store.LoadAsync()).IsNew);
        await store.SaveAsync(new AppStateSnapshot { Gallery = [new GenerationRecord { Id = "first", Prompt = "a fox" }] });
        // Two saves in a row leave the first state as the backup and the second as state.json. The
        // recovery steps below depend on this.
        await store.SaveAsync(new AppStateSnapshot { Gallery = [new GenerationRecord { Id = "second" }] });

        // A second store instance reads from disk, not from the first instance's memory.
        var loaded = await new JsonAppStateStore(paths).LoadAsync();
        Assert.Equal("second", Assert.Single(loaded.State.Gallery).Id);

        // A save cut off after the backup was taken leaves no state.json: the backup comes back.
        File.Delete(paths.StateFilePath);
        var restored = await new JsonAppStateStore(paths).LoadAsync();
        Assert.Equal("first", Assert.Single(restored.State.Gallery).Id);
        // A load restored from the backup carries a RecoveryWarning, so the fallback is reported
        // to the user.
        Assert.NotNull(restored.RecoveryWarning);

        // A torn state.json is kept aside and the backup is read instead.
        await File.WriteAllTextAsync(paths.StateFilePath, "{\"gallery\":[{\"id\":");
        Assert.Equal("first", Assert.Single((await new JsonAppStateStore(paths).LoadAsync()).State.Gallery).Id);
        // The torn text is kept under a state.json.damaged- name rather than deleted, and exactly
        // one such copy must exist.
        Assert.Single(Directory.GetFiles(paths.DataDirectory, "state.json.damaged-*"));
    }

    [Fact]
    public async Task TwoWindowsOverOneStoreMergeTheirChanges()
    {
        var paths = NewPaths();
        using var durable = new JsonAppStateStore(paths);
        // Both sessions come from one WorkspaceStateStore over one durable store. The using
        // declarations dispose them in reverse order: sessions first, durable store last.
        using var workspace = new WorkspaceStateStore(durable);
        using var left = workspace.CreateSession();
        using var right = workspace.CreateSession();
        var leftState = (await left.LoadAsync()).State;
        var rightState = (await right.LoadAsync()).State;
        var notified = 0;
        // The right session subscribes before either save, so the expected count of 1 covers both
        // saves.
        right.WorkspaceChanged += () => notified++;

        leftState.Gallery.Add(new GenerationRecord { Id = "from-left" });
        await left.SaveAsync(leftState);
        rightState.Gallery.Add(new GenerationRecord { Id = "from-right" });
        // The right session saves a state it loaded before the left session saved. Disk must still
        // hold both records, so a save merges changes rather than replacing the whole file.
        await right.SaveAsync(rightState);

        var saved = (await new JsonAppStateStore(paths).LoadAsync()).State;
        // Order() sorts the ids, so the merged order on disk does not affect the check.
        Assert.Equal(new[] { "from-left", "from-right" }, saved.Gallery.Select(x => x.Id).Order());
        Assert.Equal(1, notified);
    }

    [Fact]
    public void FavouritesLastAcrossAReloadAndDropMissingFiles()
    {
        var directory = Directory.CreateTempSubdirectory("talnovel-refs-").FullName;
        var kept = Path.Combine(directory, "kept.png");
        var gone = Path.Combine(directory, "gone.png");
        File.WriteAllBytes(kept, [1]);
        File.WriteAllBytes(gone, [1]);
        var path = Path.Combine(directory, "reference-favorites.json");
        var favourites = new ReferenceFavoriteStore(path);
        favourites.SetFavorite(new GenerationRecord { Id = "k", LocalPath = kept }, true);
        favourites.SetFavorite(new GenerationRecord { Id = "g", LocalPath = gone }, true);
        // k and k2 point to the same file. Only the later favourite survives, and the entry for
        // the deleted file is dropped when the favourites are read.
        favourites.SetFavorite(new GenerationRecord { Id = "k2", LocalPath = kept }, true);
        File.Delete(gone);

        Assert.Equal("k2", Assert.Single(new ReferenceFavoriteStore(path).Read()).Id);
        // Unsetting k2 leaves the file empty, as a fresh store reading it confirms.
        favourites.SetFavorite(new GenerationRecord { Id = "k2", LocalPath = kept }, false);
        Assert.Empty(new ReferenceFavoriteStore(path).Read());
    }

    [Fact]
    public void RecentReferencesAreNewMediaTheGalleryDoesNotList()
    {
        var media = Directory.CreateTempSubdirectory("talnovel-media-").FullName;
        var bridge = Directory.CreateTempSubdirectory("talnovel-bridge-").FullName;
        // Writes a one-byte file and moves its modification time back by whole days, which is what
        // decides recency in the scan.
        string Write(string directory, string name, int daysOld)
        {
            var file = Path.Combine(directory, name);
            File.WriteAllBytes(file, [1]);
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-daysOld));
            return file;
        }
        var older = Write(media, "older.png", 2);
        var newer = Write(bridge, "clip.mp4", 0);
        var known = Write(media, "known.png", 0);
        Write(media, "notes.txt", 0);
        Write(media, "ancient.png", 30);

        // The file in the known set is skipped because the gallery lists it. notes.txt is not
        // picked up as media, and ancient.png, 30 days old, is left out while the 2-day-old file
        // is kept.
        var found = RecentReferenceDiscovery.Scan(media, bridge, null, new HashSet<string> { known }, CancellationToken.None);
        // Results from both directories are merged newest first: the bridge clip from today, then
        // the media picture from 2 days ago. Each is tagged video or image.
        Assert.Equal(new[] { newer, older }, found.Select(x => x.LocalPath));
        Assert.Equal(new[] { "video", "image" }, found.Select(x => x.MediaType));
    }
}
