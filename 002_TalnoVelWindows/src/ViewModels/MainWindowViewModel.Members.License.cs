using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

/// <summary>The licence, recovering saved jobs, and where a pasted image goes.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>Checks the stored activation; a check that can't reach the server keeps what is known.</summary>
    private async Task RefreshLicenseStatusAsync(CancellationToken cancellationToken = default)
    {
        if (_workspaceShutdown) return;
        LicenseStatusText = Localized("Checking license…", "Проверка лицензии…");
        try
        {
            ShowLicenseResult(await _licenseManager.CheckAsync(cancellationToken));
        }
        catch (OperationCanceledException)
        {
            LicenseStatusText = IsLicenseActive ? Localized("License active", "Лицензия активна") : Localized("License not checked", "Лицензия не проверена");
        }
        catch (Exception exception) when (exception is LicenseException or HttpRequestException or IOException or System.Text.Json.JsonException)
        {
            LicenseStatusText = exception.Message;
        }
    }

    private void ShowLicenseResult(LicenseCheckResult result)
    {
        OnLicenseActivationChanged(result.Activation);
        OnLicenseStatusChanged(result.IsActive);
        LicenseStatusText = result.Message;
    }

    private async Task ActivateLicenseAsync()
    {
        var key = LicenseKeyInput.Trim();
        if (key.Length == 0 || LicenseGateIsWorking) return;
        LicenseStatusText = Localized("Activating license…", "Активация лицензии…");
        try
        {
            var result = await _licenseManager.ActivateAsync(key);
            ShowLicenseResult(result);
            if (!result.IsActive) return;
            LicenseKeyInput = "";
            _ = ResumePendingProviderTasksAsync();
        }
        catch (Exception exception) when (exception is LicenseException or HttpRequestException or IOException or System.Text.Json.JsonException)
        {
            LicenseStatusText = exception.Message;
        }
    }

    /// <summary>Releases this device's activation on the server, then forgets it here.</summary>
    private async Task RemoveLicenseAsync()
    {
        try
        {
            await _licenseManager.DeactivateAsync();
            OnLicenseActivationChanged(null);
            OnLicenseStatusChanged(false);
            LicenseStatusText = Localized("License removed from this device", "Лицензия удалена с этого устройства");
        }
        catch (Exception exception) when (exception is LicenseException or HttpRequestException or IOException)
        {
            LicenseStatusText = exception.Message;
        }
    }

    /// <summary>
    /// Resumes, at start, every job that was still running with the provider when the program
    /// closed; one the task journal kept but the saved gallery lost comes back to the gallery first.
    /// </summary>
    private async Task RecoverPendingGenerationsAsync(CancellationToken cancellationToken)
    {
        foreach (var record in RecoveryJournal.Read(DateTimeOffset.UtcNow.AddHours(-48)).Reverse())
        {
            if (GalleryItems.FirstOrDefault(item => item.Id == record.Id) is { } known)
            {
                // A job interrupted before the gallery was saved again has its provider request
                // only in the journal.
                if (!known.IsPending || !string.IsNullOrWhiteSpace(known.Record.RequestId)) continue;
                var saved = known.Record;
                (saved.RequestId, saved.StatusUrl, saved.ResponseUrl, saved.CancelUrl, saved.Endpoint, saved.RequiresSubmissionReview) =
                    (record.RequestId, record.StatusUrl, record.ResponseUrl, record.CancelUrl ?? saved.CancelUrl, record.Endpoint ?? saved.Endpoint, record.RequiresSubmissionReview);
                saved.RecoveryContextJson = record.RecoveryContextJson ?? saved.RecoveryContextJson;
                known.RefreshFromRecord();
            }
            else if (CreateGalleryItemViewModel(record) is { IsPending: true } lost)
                GalleryItems.Insert(0, lost);
        }
        RefreshGalleryFilter();
        foreach (var item in GalleryItems.Where(item => item.IsPending && CanRecoverGalleryItem(item)).ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            await RecoverProviderGenerationAsync(item, cancellationToken);
        }
    }

    /// <summary>The user's "recover" action: every running or failed job the provider may still hold.</summary>
    private async Task RecoverSavedGenerationsAsync()
    {
        var items = GalleryItems.Where(CanRecoverGalleryItem).ToArray();
        if (items.Length == 0)
        {
            ActivityText = Localized("No saved generations to recover", "Нет сохранённых генераций для восстановления");
            return;
        }
        foreach (var item in items) await RecoverProviderGenerationAsync(item, CancellationToken.None);
    }

    /// <summary>Signed or temporary provider links expire, so a library copy keeps only lasting ones.</summary>
    private static List<string> RemoveTransientRemoteReferences(IEnumerable<string> urls) =>
        urls.Where(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http"
            && !uri.Query.Contains("Signature=", StringComparison.OrdinalIgnoreCase)
            && !uri.Query.Contains("Expires=", StringComparison.OrdinalIgnoreCase)
            && !uri.Query.Contains("X-Amz-", StringComparison.OrdinalIgnoreCase)
            && !uri.Query.Contains("token=", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal).ToList();

    /// <summary>How long a job of this model usually takes: the median of its recent runs, else a default for the media.</summary>
    private double? EstimateGenerationDurationSeconds(GenerationRecord record)
    {
        var recent = GalleryItems
            .Where(item => item.Record.Model == record.Model && item.Record.State == "completed" && item.Record.ElapsedSeconds is > 0)
            .Take(9).Select(item => item.Record.ElapsedSeconds!.Value).Order().ToArray();
        if (recent.Length > 0) return recent[recent.Length / 2];
        return record.MediaType switch { "video" => 180, "audio" => 45, _ => 30 };
    }

    /// <summary>The slot a pasted or library image goes to: the one the user worked in, else the first free image slot.</summary>
    private MediaInputTarget ResolveImagePasteTarget()
    {
        if (IsImageMode) return MediaInputTarget.Image;
        if (!IsVideoMode) return MediaInputTarget.Automatic;
        MediaInputTarget[] imageTargets = [MediaInputTarget.VideoStartFrame, MediaInputTarget.VideoEndFrame, MediaInputTarget.VideoReferenceImages,
            MediaInputTarget.VideoEditReferences, MediaInputTarget.VideoElements, MediaInputTarget.VideoAvatarImage, MediaInputTarget.VideoMotionReference];
        if (imageTargets.Contains(ActiveMediaInputTarget) && IsMediaInputAvailable(ActiveMediaInputTarget)) return ActiveMediaInputTarget;
        if (IsMediaInputAvailable(MediaInputTarget.VideoStartFrame) && VideoStartFrameItem is null) return MediaInputTarget.VideoStartFrame;
        if (IsMediaInputAvailable(MediaInputTarget.VideoEndFrame) && VideoEndFrameItem is null) return MediaInputTarget.VideoEndFrame;
        return imageTargets.Skip(2).FirstOrDefault(IsMediaInputAvailable, IsMediaInputAvailable(MediaInputTarget.VideoStartFrame) ? MediaInputTarget.VideoStartFrame : MediaInputTarget.Automatic);
    }
}
