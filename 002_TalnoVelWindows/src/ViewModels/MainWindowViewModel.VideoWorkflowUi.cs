/*
 * Computed visibility and layout flags for video inputs that depend on the selected video model,
 * provider and catalog entry, plus one method that re-announces them together after those inputs
 * change.
 */
using Avalonia.Controls;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Catalog data wins; without it only Vidu Q4 Image hides the end frame.
    /// </summary>
    public bool ShowsVideoEndFrame => CatalogVideo?.EndFrame ?? SelectedVideoModelId != VideoModelId.ViduQ4Image;
    public bool ShowsViduStartFrameOnly => SelectedVideoModelId == VideoModelId.ViduQ4Image;
    /// <summary>
    /// ViduQ4Image on fal keeps its audio setting fixed.
    /// </summary>
    public bool IsVideoAudioLocked => CurrentProvider == AIProvider.Fal && SelectedVideoModelId == VideoModelId.ViduQ4Image;
    /// <summary>
    /// Kling edit with a source video always allows editing audio; otherwise the model needs native
    /// audio and must not be locked.
    /// </summary>
    public bool IsVideoAudioEditable => IsKlingEditWithSourceVideo || (VideoSupportsNativeAudio && !IsVideoAudioLocked);
    /// <summary>
    /// Two star columns around an Auto column when the end frame is shown, one star column
    /// otherwise.
    /// </summary>
    public ColumnDefinitions VideoFrameColumns => new(ShowsVideoEndFrame ? "*,Auto,*" : "*");
    /// <summary>
    /// Catalog data decides by MaxVideoRefs; without it every model except Vidu Q3 Omni shows the
    /// inputs.
    /// </summary>
    public bool ShowsMultiReferenceVideoInputs => CatalogVideo is { } catalog
        ? catalog.MaxVideoRefs > 0
        : SelectedVideoModelId != VideoModelId.ViduQ3Omni;

    private void RaiseViduInputProperties()
    {
        RaiseWanProperties();
        RaiseCatalogVideoProperties();
        RaisePropertyChanged(nameof(ShowsVideoEndFrame));
        RaisePropertyChanged(nameof(ShowsViduStartFrameOnly));
        RaisePropertyChanged(nameof(IsVideoAudioLocked));
        RaisePropertyChanged(nameof(IsVideoAudioEditable));
        RaisePropertyChanged(nameof(NativeAudio));
        RaisePropertyChanged(nameof(VideoAudioModeLabel));
        RaisePropertyChanged(nameof(VideoFrameColumns));
        RaisePropertyChanged(nameof(ShowsMultiReferenceVideoInputs));
        RaisePropertyChanged(nameof(ModernAudioReferencesAcceptedText));
    }
}
