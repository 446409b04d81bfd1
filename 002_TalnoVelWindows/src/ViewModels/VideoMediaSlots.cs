using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.ViewModels;

/// <summary>
/// The named input slots each video workflow keeps its own media in (edit, lip-sync, motion,
/// avatar, voice sample, frames), so switching workflows doesn't lose another one's inputs.
/// </summary>
public static class VideoMediaSlots
{
    public static Dictionary<string, GalleryItemViewModel> CreateSlots() => new(StringComparer.Ordinal);
    public static Dictionary<string, GalleryItemViewModel> CreateAudioSlots() => new(StringComparer.Ordinal);
    public static Dictionary<string, GalleryItemViewModel> CreateImageSlots() => new(StringComparer.Ordinal);
}
