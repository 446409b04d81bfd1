/*
 * Bundles a read-only list of voice tag options under a label and an accent string.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.ViewModels;

public sealed record VoiceTagGroup(
    string Label,
    string Accent,
    IReadOnlyList<VoiceTagOption> Tags);
