/*
 * Pairs a voice id with its display name, which ToString returns.
 */
namespace TalnoVel.Windows.ViewModels;

public sealed record AudioVoiceOption(string Id, string DisplayName)
{
    public override string ToString() => DisplayName;
}
