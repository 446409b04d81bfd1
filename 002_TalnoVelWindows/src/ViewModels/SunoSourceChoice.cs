/*
 * Describes one source audio by task id and audio id; ToString returns Label.
 */
namespace TalnoVel.Windows.ViewModels;

public sealed record SunoSourceChoice(
    string TaskId,
    string AudioId,
    string Label,
    string Path,
    string ModelVersion)
{
    public override string ToString() => Label;
}
