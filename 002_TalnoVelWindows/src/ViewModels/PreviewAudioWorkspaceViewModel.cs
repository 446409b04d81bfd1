/*
 * Backs an audio workspace. It keeps a dialogue document of speakers and lines in dialogue.json
 * under the workspace directory, generates each line through a provider router, joins the
 * generated lines into one WAV with pauses, stretches audio to a target length, and splits a file
 * into stems. Paid provider work records its submission state on disk before and during each
 * request. This lets a later call recover the same task instead of paying for a new one. Long
 * operations go through Run, which allows one at a time and reports through Busy, Status and
 * Error.
 */
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using System.Diagnostics;
using System.Text.Json;
using System.IO;

namespace TalnoVel.Windows.ViewModels;

public sealed class PreviewAudioWorkspaceViewModel : ViewModelBase
{
    private readonly Func<AIProvider, IProviderGenerationRouter> _router;
    private readonly Func<AIProvider, string> _account;
    private readonly Func<string> _project;
    private readonly string _directory;
    /// <summary>
    /// Token source for the operation started by Run; Stop cancels it, and RunAsync disposes it and
    /// sets it back to null.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Token source for the pending debounced save; each Changed call replaces it.
    /// </summary>
    private CancellationTokenSource? _saveDelay;
    private VlcPlaybackController? _playback;
    private string _status = "";
    private string _error = "";
    private bool _busy;

    public PreviewAudioDocument Document { get; }
    public double TargetDuration { get; set; } = 10;
    public string? FitSource { get; set; }
    public double OriginalDuration { get; private set; }
    public string StemMode { get; set; } = "separate_vocal";
    public string? StemSource { get; set; }
    public string Instrument { get; set; } = "Lead Vocal";
    public IReadOnlyList<PreviewStemFile> StemFiles { get; private set; } = [];
    public string? LastOutput { get; private set; }
    private string DocumentPath => Path.Combine(_directory, "dialogue.json");
    public event Action? RefreshRequested;
    public event Action<PreviewAudioArtifact>? ArtifactReady;

    public PreviewAudioWorkspaceViewModel(Func<AIProvider, IProviderGenerationRouter> router, Func<AIProvider, string> account, Func<string> project, string? directory = null)
    {
        _router = router; _account = account; _project = project;
        // Without a directory, data goes to an "Audio Workspace" folder under the current user's
        // data directory.
        _directory = directory ?? Path.Combine(AppPaths.ForCurrentUser().DataDirectory, "Audio Workspace");
        // If the saved file cannot be read or parsed, the workspace starts with a new document and
        // shows the reason in Error instead of throwing.
        try { Document = PreviewAudioContract.Read<PreviewAudioDocument>(DocumentPath) ?? PreviewAudioDocument.Create(); }
        catch (Exception ex) when (ex is IOException or JsonException) { Document = PreviewAudioDocument.Create(); Error = "Could not read the saved dialogue: " + ex.Message; }
    }

    public void Save() => PreviewAudioContract.Save(Document, DocumentPath);
    /// <summary>
    /// Debounces saves: each call cancels the pending save and schedules a new one. For example,
    /// calls at 0, 100 and 200 ms produce a single save at about 550 ms.
    /// </summary>
    public void Changed()
    {
        _saveDelay?.Cancel();
        var delay = _saveDelay = new CancellationTokenSource();
        _ = DelayedSaveAsync(delay.Token);
    }
    private async Task DelayedSaveAsync(CancellationToken ct)
    {
        // If a newer Changed call cancels the delay, this save is skipped silently; other save
        // failures go to Error.
        try { await Task.Delay(350, ct); Save(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Error = ex.Message; }
    }
    /// <summary>
    /// Starts the action only if nothing else is running. It does not wait for the action; results
    /// come back through Status, Error and RefreshRequested.
    /// </summary>
    public void Run(Func<CancellationToken, Task> action)
    {
        if (Busy) return;
        _operation = new();
        _ = RunAsync(action, _operation.Token);
    }
    private async Task RunAsync(Func<CancellationToken, Task> action, CancellationToken ct)
    {
        // Busy is set before the first await, so a Run call made right after this one already sees
        // Busy and returns.
        Busy = true; Error = "";
        try { await action(ct); }
        catch (OperationCanceledException) { Status = "Stopped. Submitted provider tasks are saved."; }
        catch (Exception ex) { Error = ex.Message; }
        finally { Busy = false; _operation?.Dispose(); _operation = null; RefreshRequested?.Invoke(); }
    }
    public void Stop()
    { _operation?.Cancel(); _playback?.Pause(); }

    public void AddSpeaker()
    {
        Document.Speakers.Add(new PreviewDialogueSpeaker { Name = $"Speaker {Document.Speakers.Count + 1}" }); Save(); RefreshRequested?.Invoke();
    }
    public void AddLine()
    {
        // Each new line starts with the first speaker. First throws if there are no speakers, so a
        // speaker must exist before a line is added.
        Document.Lines.Add(new PreviewDialogueLine { SpeakerId = Document.Speakers.First().Id }); Save(); RefreshRequested?.Invoke();
    }
    public void MoveLine(PreviewDialogueLine line, int offset)
    {
        // Swaps the line with the one offset places away. Indexes outside the list do nothing: for
        // the first line, i=0 and offset -1 give n=-1, so it stays put.
        var i = Document.Lines.IndexOf(line); var n = i + offset;
        if (i < 0 || n < 0 || n >= Document.Lines.Count) return;
        (Document.Lines[n], Document.Lines[i]) = (Document.Lines[i], Document.Lines[n]); Save(); RefreshRequested?.Invoke();
    }
    public void RemoveLine(PreviewDialogueLine line) { Document.Lines.Remove(line); Save(); RefreshRequested?.Invoke(); }
    /// <summary>
    /// Clears all submission tracking and the rendered fingerprint, so the next generate starts a
    /// fresh request. AudioPath is left as it is.
    /// </summary>
    public void NewTake(PreviewDialogueLine line)
    {
        line.SubmissionStarted = false; line.Submission = null; line.SubmittedFingerprint = null; line.SubmittedAccount = null;
        line.RenderedFingerprint = null; line.ProjectId = null;
        Save(); Status = "New take selected. Generate creates a new paid request; previous audio is kept.";
        RefreshRequested?.Invoke();
    }

    public async Task GenerateLineAsync(PreviewDialogueLine line, CancellationToken ct)
    {
        // The guards run in this order. Already-current lines return early. After that, an
        // unfinished submission can only be recovered if it has a task ID and uses the same
        // fingerprint and the same account.
        var speaker = Document.Speakers.FirstOrDefault(x => x.Id == line.SpeakerId) ?? throw new ArgumentException("Choose a speaker.");
        var fingerprint = line.Fingerprint(speaker);
        if (line.IsCurrent(speaker)) { Status = "Line already generated; change text or voice for a new take."; return; }
        if (line.SubmissionStarted && line.Submission is null) throw new InvalidOperationException("Previous submission has no confirmed task ID. Check provider task history before creating another paid request.");
        if (line.SubmissionStarted && line.SubmittedFingerprint != fingerprint) throw new InvalidOperationException("Restore submitted text and voice settings to recover this line. Add a new line for a different take.");
        if (line.SubmissionStarted && line.SubmittedAccount != _account(speaker.Provider)) throw new InvalidOperationException("Recover this line with the same provider account used to submit it.");
        var options = speaker.Options(line.Text);
        var request = ProviderRequestFactory.CreateAudio(speaker.Provider, options);
        var router = _router(speaker.Provider).CaptureSession(speaker.Provider);
        Status = $"Generating {speaker.Name}…";
        MediaGenerationOutcome output;
        // A saved submission means an earlier request was accepted. The router recovers that task
        // instead of submitting again.
        if (line.Submission is not null) output = await router.RecoverAsync(speaker.Provider,request,line.Submission,async update => await Dispatcher.UIThread.InvokeAsync(() =>
        { if (!string.IsNullOrWhiteSpace(update.Submission.RequestId)) line.Submission = update.Submission; Status = update.Message; Save(); }).GetTask(),ct);
        else
        {
            // The started flag, fingerprint, account and project are saved before the paid call.
            // If the app stops mid-request, the next attempt then sees an unconfirmed submission
            // and refuses to charge again.
            line.SubmissionStarted = true; line.SubmittedFingerprint = fingerprint; line.SubmittedAccount = _account(speaker.Provider); line.ProjectId = _project(); Save();
            try { output = await router.GenerateAudioAsync(speaker.Provider, options,async update => await Dispatcher.UIThread.InvokeAsync(() =>
                { if (!string.IsNullOrWhiteSpace(update.Submission.RequestId)) line.Submission = update.Submission; Status = update.Message; Save(); }).GetTask(),ct); }
            catch (ProviderApiException ex) when (DefinitivelyRejected(ex) && line.Submission is null)
            { line.SubmissionStarted = false; line.SubmittedFingerprint = null; line.SubmittedAccount = null; Save(); throw; }
        }
        // On success the rendered fingerprint marks the audio as matching the current text and
        // voice, and all submission tracking is cleared.
        line.AudioPath = output.LocalPath; line.RenderedFingerprint = fingerprint;
        line.SubmissionStarted = false; line.Submission = null; line.SubmittedFingerprint = null; line.SubmittedAccount = null;
        Save();
        ArtifactReady?.Invoke(new(output, speaker.Provider, speaker.Model, line.Text, speaker.Style, speaker.Voice, speaker.Name, false, true, line.ProjectId));
        Status = "Line ready. Other lines are unchanged.";
    }

    public async Task ExportDialogueAsync(CancellationToken ct)
    {
        // Blank lines are left out. Every remaining line must have a speaker and current audio, or
        // the export fails without writing anything.
        var lines = Document.Lines.Where(x => !string.IsNullOrWhiteSpace(x.Text)).ToArray();
        if (lines.Length == 0) throw new InvalidOperationException("Add dialogue lines first.");
        var segments = lines.Select(line =>
        {
            var speaker = Document.Speakers.FirstOrDefault(x => x.Id == line.SpeakerId);
            if (speaker is null || !line.IsCurrent(speaker)) throw new InvalidOperationException("Generate each changed line before exporting. Old audio cannot silently replace revised text.");
            return new PreviewAudioDSP.Segment(line.AudioPath!, line.PauseAfter);
        }).ToArray();
        Status = "Assembling dialogue with pauses…";
        var output = NewOutput("Dialogue");
        await PreviewAudioDSP.RenderAsync(segments, output, ct: ct);
        // The exported file becomes the fit source, and its measured length becomes both the
        // original and the target duration.
        LastOutput = output; FitSource = output; OriginalDuration = await PreviewAudioDSP.DurationAsync(output, ct); TargetDuration = OriginalDuration;
        Status = "Dialogue exported as WAV · 48 kHz / 24-bit.";
    }

    public async Task SelectFitSourceAsync(string path, CancellationToken ct) { FitSource = path; OriginalDuration = await PreviewAudioDSP.DurationAsync(path, ct); TargetDuration = OriginalDuration; }
    public async Task FitAsync(CancellationToken ct)
    {
        if (FitSource is null) throw new ArgumentException("Choose an audio file or export a dialogue first.");
        _ = PreviewAudioContract.FitRate(OriginalDuration, TargetDuration);
        var output = NewOutput("Fitted"); Status = "Fitting tempo while preserving pitch and the complete recording…";
        // Renders the single source with no pause, stretched to TargetDuration, into a new file.
        // FitSource itself is left unchanged.
        await PreviewAudioDSP.RenderAsync([new(FitSource, 0)], output, TargetDuration, ct);
        LastOutput = output; Status = "Fitted WAV ready. Original audio is unchanged.";
    }

    public async Task SeparateAsync(CancellationToken ct)
    {
        if (StemSource is null) throw new ArgumentException("Choose an audio file, including a downloaded Suno generation.");
        var kie = _router(AIProvider.Kie).CaptureSession(AIProvider.Kie);
        var projectId = _project();
        // The cache key comes from the file's content hash, the mode, and the instrument only in
        // split_stem_advanced mode. The same file and settings therefore reuse the same job folder
        // even if the path is different.
        string signature = $"{await Task.Run(() => PreviewAudioContract.FileHash(StemSource), ct)}|{StemMode}|{(StemMode=="split_stem_advanced" ? Instrument : "")}";
        string key = PreviewAudioContract.Hash(signature);
        string jobPath = Path.Combine(_directory, "Stems", key, "job.json");
        var job = PreviewAudioContract.Read<PreviewStemJob>(jobPath) ?? new PreviewStemJob { Key = key, SourcePath = StemSource, Mode = StemMode, Instrument = Instrument };
        // The cache counts only when every stem file in the job still exists locally.
        if (job.Files.Count > 0 && job.Files.All(x => x.LocalPath is not null && File.Exists(x.LocalPath)))
        { StemFiles = job.Files; Status = "Loaded cached stems. No new paid request."; return; }
        if (job.SubmissionStarted && job.Account != _account(AIProvider.Kie)) throw new InvalidOperationException("Recover stems with the same KIE account used to submit them.");
        if (job.SubmissionStarted && job.Submission is null) throw new InvalidOperationException("Last separation has no confirmed task ID. Check KIE task history; TalnoVel will not silently charge for a duplicate.");
        // The file is uploaded and a request built only when no task ID exists yet. The job is
        // saved with SubmissionStarted before anything is requested.
        if (job.Submission is null)
        {
            Status = "Uploading source for Suno Stems…";
            string url = await kie.UploadFileAsync(AIProvider.Kie, StemSource, ct);
            job.Request = PreviewAudioContract.StemsRequest(job.Mode, job.Instrument, url);
            job.SubmissionStarted = true; job.Account = _account(AIProvider.Kie); job.ProjectId = projectId;
            PreviewAudioContract.Save(job, jobPath);
        }
        if (job.Request is null) throw new InvalidOperationException("Saved separation has no request metadata.");
        // Stems already on disk are passed in, keyed by remote URL, for use when recovering the
        // task.
        kie.SetKnownRecoveryResults(job.Files.Where(x => x.LocalPath is not null && File.Exists(x.LocalPath))
            .ToDictionary(x => x.RemoteUrl, x => x.LocalPath!));
        Status = job.Submission is null ? "Separating stems on KIE.ai…" : "Recovering existing separation…";
        IReadOnlyList<MediaGenerationOutcome> outcomes;
        try
        {
            outcomes = await kie.GenerateAudioRequestVariationsAsync(AIProvider.Kie, job.Request, job.Submission, async update => await Dispatcher.UIThread.InvokeAsync(() =>
            { if (!string.IsNullOrWhiteSpace(update.Submission.RequestId)) job.Submission = update.Submission; Status = update.Message; PreviewAudioContract.Save(job, jobPath); }).GetTask(),ct);
        }
        catch (ProviderApiException ex) when (DefinitivelyRejected(ex) && job.Submission is null)
        { job.SubmissionStarted = false; job.Account = null; PreviewAudioContract.Save(job, jobPath); throw; }
        job.Files = outcomes.Select(x => new PreviewStemFile(PreviewAudioContract.StemLabel(x.RemoteUrl),x.RemoteUrl,x.SunoAudioId,x.LocalPath)).ToList();
        PreviewAudioContract.Save(job, jobPath);
        StemFiles = job.Files;
        // One artifact is raised for each outcome, using the label at the same index; only the
        // first gets true in that flag position.
        for (int i=0;i<outcomes.Count;i++) ArtifactReady?.Invoke(new(outcomes[i], AIProvider.Kie, AudioModelId.Suno, Path.GetFileName(StemSource)!, StemMode, "", "Suno Stems · " + job.Files[i].Label, true, i==0, job.ProjectId));
        Status = $"{job.Files.Count} stems saved. Reopening uses local files without a new charge.";
    }

    public void OpenFile(string path, bool reveal = false)
    {
        if (!File.Exists(path)) { Error = "This audio file is missing."; return; }
        if (reveal)
        {
            // On Windows, Explorer opens with the file selected. On other systems the containing
            // folder is opened through the shell.
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            else Process.Start(new ProcessStartInfo(Path.GetDirectoryName(path)!) { UseShellExecute = true });
            return;
        }
        _ = PlayAsync(path);
    }
    private async Task PlayAsync(string path)
    {
        // Playing the file that is already loaded toggles play or pause. A different path is
        // loaded first and then toggled to start playback.
        try { _playback ??= new(); if (_playback.LoadedPath == path) { _playback.Toggle(); return; } await _playback.LoadAsync(path, false); _playback.Toggle(); }
        catch (Exception ex) { Error = ex.Message; }
    }

    /// <summary>
    /// Each export gets a unique name from the first 8 hex characters of a new GUID, for example
    /// Exports/Fitted-3f9c01ab.wav.
    /// </summary>
    private string NewOutput(string name) => Path.Combine(_directory,"Exports",$"{name}-{Guid.NewGuid().ToString("N")[..8]}.wav");
    /// <summary>
    /// These client-side status codes count as proof that the provider refused the request. Any
    /// other failure is treated as possibly submitted.
    /// </summary>
    private static bool DefinitivelyRejected(ProviderApiException exception) => exception.StatusCode is 400 or 401 or 402 or 403 or 404 or 413 or 415 or 422;
    /// <summary>
    /// Busy, Status and Error can only be changed here and raise property-change notifications
    /// through SetProperty.
    /// </summary>
    public bool Busy { get => _busy; private set => SetProperty(ref _busy, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string Error { get => _error; private set => SetProperty(ref _error, value); }
}
