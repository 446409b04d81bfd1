/*
 * Derives which Wan 3 inputs the video form shows from the selected model's mode and the provider,
 * and revalidates when the document URL changes.
 */
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    public bool IsWan3 => IsVideoMode && SelectedVideoModelId is { } model && Wan3Contract.IsWan3(model);
    public string? Wan3Mode => IsWan3 ? Wan3Contract.Mode(SelectedVideoModelId!.Value) : null;
    /// <summary>
    /// Mode "file" asks for a document URL and "link" for a webpage; other Wan 3 modes show
    /// neither.
    /// </summary>
    public bool ShowsWanURL => IsWan3 && Wan3Mode is "file" or "link";
    public bool ShowsWanDocument => IsWan3 && Wan3Mode == "file";
    public bool ShowsWanWebpage => IsWan3 && Wan3Mode == "link";
    /// <summary>
    /// fal-specific settings appear only for Wan 3 modes without a URL input.
    /// </summary>
    public bool ShowsWanFalSettings => IsWan3 && CurrentProvider == AIProvider.Fal && !ShowsWanURL;
    public bool ShowsWanThinking => ShowsWanFalSettings && !ShowsWanURL;
    public string WanURLTitle => ShowsWanDocument
        ? Localized("Document URL", "Ссылка на документ")
        : Localized("Webpage URL", "Ссылка на страницу");
    public string WanURLHint => ShowsWanDocument
        ? Localized("Public document, up to 100 MB / 50 pages. PDF, DOCX and other document formats.", "Общедоступный документ, до 100 МБ / 50 страниц. PDF, DOCX и другие форматы документов.")
        : Localized("Public webpage without login. Wan uses its content to create the video.", "Общедоступная страница без авторизации. Wan использует её содержание для видео.");
    public string WanDocumentURL
    {
        get => _wanDocumentURL;
        // Validation reruns only when the value actually changes.
        set { if (SetProperty(ref _wanDocumentURL, value)) RefreshWanValidation(); }
    }
}
