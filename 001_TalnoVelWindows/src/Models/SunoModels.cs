/*
 * Immutable records hold the settings for a generation request, a stored persona, and the input
 * for creating a persona; they compare by value and are changed through `with` copies.
 */
using System;
using System.Collections.Generic;
#nullable enable

#region D:/a/TalnoVel/TalnoVel/windows/TalnoVel.Windows.Core/Models/DomainModels.cs
namespace TalnoVel.Windows.Models;

/// <summary>
/// Every parameter has a default, so `new SunoGenerationOptions()` gives a full option set; the
/// three URL lists default to null, not to empty lists.
/// </summary>
public sealed record SunoGenerationOptions(
    bool CustomMode = false,
    bool Instrumental = false,
    string ModelVersion = "V6",
    string Style = "",
    string Title = "",
    string NegativeTags = "",
    string VocalGender = "",
    double StyleWeight = 0.65,
    double WeirdnessConstraint = 0.65,
    double AudioWeight = 0.65,
    string Operation = "song",
    int Duration = 20,
    int Variety = 1,
    string PersonaId = "",
    string PersonaModel = "style_persona",
    bool SoundLoop = false,
    int? SoundTempo = null,
    string SoundKey = "",
    bool GrabLyrics = false,
    string SimpleLyrics = "",
    IReadOnlyList<string>? ImageUrls = null,
    IReadOnlyList<string>? VideoUrls = null,
    IReadOnlyList<string>? AudioUrls = null);

public sealed record SunoPersona(
    string Id,
    string Name,
    string Description = "",
    string TaskId = "",
    string AudioId = "",
    DateTimeOffset? CreatedAt = null)
{
    /// <summary>
    /// Returns only Name, so a persona shown as text shows its name rather than the record's member
    /// listing.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// The first four values must be supplied; VocalStart and VocalEnd stay null unless set.
/// </summary>
public sealed record SunoPersonaRequest(
    string TaskId,
    string AudioId,
    string Name,
    string Description,
    double? VocalStart = null,
    double? VocalEnd = null,
    string Style = "");
#endregion
