/*
 * Holds one editable storyboard shot: its prompt, its index and a duration clamped to 1–15 with a
 * default of 3.
 */
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Models;

public sealed class StoryboardShotViewModel : ViewModelBase
{
    private string _prompt = "";
    private int _duration = 3;
    private int _index;
    public string Prompt { get => _prompt; set => SetProperty(ref _prompt, value); }
    public int Duration { get => _duration; set => SetProperty(ref _duration, Math.Clamp(value, 1, 15)); }
    public int Index { get => _index; set => SetProperty(ref _index, value); }
}
