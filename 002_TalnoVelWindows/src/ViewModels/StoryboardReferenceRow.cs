/*
 * Links a gallery asset to the token and role it fills as a storyboard reference.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.ViewModels;

public sealed record StoryboardReferenceRow(GalleryItemViewModel Asset, string Token, string Role)
{
    /// <summary>
    /// A token starting with '@' is shown as is; any other token shows Role instead.
    /// </summary>
    public string TokenLabel => Token.StartsWith('@') ? Token : Role;

    /// <summary>
    /// Uses LocalPath's file name, or Model's when LocalPath is null.
    /// </summary>
    public string Name => Path.GetFileName(Asset.Record.LocalPath ?? Asset.Model);
}
