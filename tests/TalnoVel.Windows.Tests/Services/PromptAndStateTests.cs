/*
 * Covers pure logic with no I/O beyond temporary JSON files: prompt compilation in
 * GenerationPromptCompiler, three-way state merging in WorkspaceStateStore, and save-and-reload of
 * the preview library and the task journal.
 */
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.Tests.Services;

public class PromptAndStateTests
{
    [Fact]
    public void IdentityLockIsAddedForReferencesUnlessThePromptAsksForAnotherPerson()
    {
        var locked = GenerationPromptCompiler.CompileImage("Portrait in the rain", true, true, "Default", "Default", "Default", "Default", false);
        // The user prompt comes first, then a blank line, then the IDENTITY LOCK block.
        Assert.StartsWith("Portrait in the rain\n\nIDENTITY LOCK:", locked);
        // A prompt that asks for another person (a face swap) gets no lock.
        Assert.DoesNotContain("IDENTITY LOCK", GenerationPromptCompiler.CompileImage("Face swap with the actor", true, true, "Default", "Default", "Default", "Default", false));
        // With the last flag set, only the trimmed prompt is returned, even though a camera preset
        // is given.
        Assert.Equal("Portrait in the rain", GenerationPromptCompiler.CompileImage(" Portrait in the rain ", true, true, "cinema_camera", "Default", "Default", "Default", true));
    }

    [Fact]
    public void CameraPresetsCompileWithAutomaticDepth()
    {
        var text = GenerationPromptCompiler.CompileImage("A beetle", false, false, "Cinema camera", "Default", "100mm macro", "Auto", false);
        Assert.Contains("CAMERA: Large-sensor", text);
        // "Auto" depth with the 100mm macro lens gives a shallow depth of field.
        Assert.Contains("DEPTH OF FIELD: Shallow depth", text);
    }

    [Fact]
    public void CameraMovementFallsBackToMediumSpeedAndAddsNegativesOnRequest()
    {
        // The "Default" movement yields an empty string whatever the speed and flag.
        Assert.Equal("", GenerationPromptCompiler.CameraMovement("Default", "Fast", true));
        var orbit = GenerationPromptCompiler.CameraMovement("Orbit", "unknown", false);
        // An unknown speed falls back to the moderate pace, and with the flag off no negative
        // block is added.
        Assert.Contains("natural, moderate pace", orbit);
        Assert.DoesNotContain("NEGATIVE", orbit);
        // The lower-case "orbit" is still recognised.
        Assert.Contains("NEGATIVE CAMERA MOVEMENT:", GenerationPromptCompiler.CameraMovement("orbit", "Slow", true));
    }

    [Fact]
    public void MergeKeepsEachWindowsOwnChanges()
    {
        var baseline = new AppStateSnapshot { Gallery = [new GenerationRecord { Id = "a", Prompt = "first" }] };
        var local = WorkspaceStateStore.Clone(baseline);
        local.Settings.Theme = "Light";
        local.Gallery.Add(new GenerationRecord { Id = "b" });
        var remote = WorkspaceStateStore.Clone(baseline);
        remote.Settings.Language = "ru";
        remote.Gallery[0].Prompt = "edited elsewhere";

        // Local changed the theme and added "b"; remote changed the language and edited "a". The
        // merge keeps all four changes.
        var merged = WorkspaceStateStore.Merge(baseline, local, remote);
        Assert.Equal(("Light", "ru"), (merged.Settings.Theme, merged.Settings.Language));
        Assert.Equal(new[] { "a", "b" }, merged.Gallery.Select(x => x.Id).Order());
        Assert.Equal("edited elsewhere", merged.Gallery.Single(x => x.Id == "a").Prompt);

        local.Gallery.RemoveAll(x => x.Id == "a");
        // A local removal wins over a remote edit of the same record.
        Assert.DoesNotContain(WorkspaceStateStore.Merge(baseline, local, remote).Gallery, x => x.Id == "a");
    }

    [Fact]
    public void PreviewLibraryAndTaskJournalSurviveASaveAndReload()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var library = new PreviewLibraryStore(Path.Combine(directory, "preview-library.json"));
        // The file does not exist yet, so Load starts from an empty document.
        var document = library.Load();
        document.Projects.Add(new PreviewProject { Name = "Trailer" });
        document.GenerationProjects["gen-1"] = document.Projects[0].Id;
        library.Save(document);
        var reloaded = new PreviewLibraryStore(library.FilePath).Load();
        Assert.Equal("Trailer", reloaded.Projects.Single().Name);
        Assert.True(reloaded.MatchesProject("gen-1", reloaded.Projects[0].Id));

        var journal = new GenerationTaskJournal(Path.Combine(directory, "generation-task-journal.json"));
        // Wait blocks until each upsert finishes, so the second write is seen after the first.
        journal.UpsertAsync([new GenerationRecord { Id = "r", RequestId = "req", State = "completed" }, new GenerationRecord { Id = "x" }]).Wait();
        journal.UpsertAsync([new GenerationRecord { Id = "r", RequestId = "req", State = "running" }]).Wait();
        var row = Assert.Single(journal.Read(DateTimeOffset.UtcNow.AddHours(-1)));
        // Only one row comes back, and the later "running" write did not replace "completed" for
        // the same id and request.
        Assert.Equal("completed", row.State);
    }
}
