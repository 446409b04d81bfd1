/*
 * Groups voice tags by category for the voice studio and keeps the group list and text label in
 * step with tag and language changes.
 */
using System.ComponentModel;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    public string AudioStudioTextLabel => Localized("Text", "Текст");
    /// <summary>
    /// Six categories in fixed order; empty groups are dropped, a tag whose category is outside
    /// these six appears in no group, and the list is rebuilt on every read.
    /// </summary>
    public IReadOnlyList<VoiceTagGroup> VoiceTagGroups =>
        new[] { "positive", "tension", "speech", "reactions", "timing", "other" }
            .Select(category => new VoiceTagGroup(
                VoiceTagCatalog.CategoryLabel(category, IsRussianLanguage),
                VoiceTagCatalog.Accent(category),
                VoiceTags.Where(tag => VoiceTagCatalog.Category(tag.Token) == category).ToArray()))
            .Where(group => group.Tags.Count > 0)
            .ToArray();

    private void InitializeVoiceTagGroups()
    {
        VoiceTags.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(VoiceTagGroups));
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(AppLanguage)) return;
            RaisePropertyChanged(nameof(VoiceTagGroups));
            RaisePropertyChanged(nameof(AudioStudioTextLabel));
        };
    }
}
