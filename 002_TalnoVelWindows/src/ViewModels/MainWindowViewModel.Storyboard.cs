/*
 * Holds the storyboard shot list for multi-shot video and the single or multi-shot choice. Shots
 * are added and removed through commands. Every change renumbers the shots from 1, re-raises the
 * total and the add limit, queues a save and refreshes the cost estimate.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.ViewModels;

public partial class MainWindowViewModel
{
    public ObservableCollection<StoryboardShotViewModel> StoryboardShots { get; } = [];
    public ObservableCollection<string> KlingShotModeOptions { get; } = ["Single shot", "Multi-shot"];

    public string SelectedKlingShotMode
    {
        get => _klingShotMode;
        set
        {
            // Values outside the option list are ignored, and nothing runs when the value is
            // unchanged.
            if (!KlingShotModeOptions.Contains(value) || !SetProperty(ref _klingShotMode, value)) return;
            // Any mode other than "Single shot" turns multi-shot on.
            VideoMultiShotEnabled = value != "Single shot";
            RaiseVideoInputProperties();
            QueueSave(); // Multi-shot choice is generation state, not transient UI.
            RefreshCostEstimateAsync();
        }
    }
    public bool IsStoryboardOpen { get => _isStoryboardOpen; private set => SetProperty(ref _isStoryboardOpen, value); }
    public string ShotTotalDurationText
    {
        get
        {
            var total = StoryboardShots.Sum(x => x.Duration);
            // The total is the plain sum of shot durations; the 3–15 s range is only shown in the
            // text and is not enforced here.
            return Localized($"Total duration: {total}s · 3–15s", $"Общая длительность: {total} с · 3–15 с");
        }
    }
    /// <summary>
    /// Six shots at most.
    /// </summary>
    public bool CanAddStoryboardShot => StoryboardShots.Count < 6;
    public ICommand OpenStoryboardCommand { get; private set; } = null!;
    public ICommand CloseStoryboardCommand { get; private set; } = null!;
    public ICommand AddStoryboardShotCommand { get; private set; } = null!;
    public ICommand RemoveStoryboardShotCommand { get; private set; } = null!;

    private void InitializeStoryboardCommands()
    {
        // Opening an empty storyboard seeds one blank 3-second shot, so the editor never opens
        // with no shots.
        OpenStoryboardCommand = new RelayCommand(() => { if (StoryboardShots.Count == 0) AddShot("", 3); IsStoryboardOpen = true; });
        CloseStoryboardCommand = new RelayCommand(() => IsStoryboardOpen = false);
        AddStoryboardShotCommand = new RelayCommand(() => { if (CanAddStoryboardShot) AddShot("", 3); });
        RemoveStoryboardShotCommand = new RelayCommand<StoryboardShotViewModel>(shot => { if (shot is null) return; StoryboardShots.Remove(shot); RefreshShots(); });
    }
    private void AddShot(string prompt, int duration)
    {
        var shot = new StoryboardShotViewModel { Prompt = prompt, Duration = duration };
        // Any property change on a shot updates the total text and queues a save.
        shot.PropertyChanged += (_, _) => { RaisePropertyChanged(nameof(ShotTotalDurationText)); QueueSave(); };
        StoryboardShots.Add(shot); RefreshShots();
    }
    private void RefreshShots()
    {
        // Indexes are 1-based and rewritten after every add or remove: removing the second of
        // three shots turns the third shot's index into 2.
        for (var i = 0; i < StoryboardShots.Count; i++) StoryboardShots[i].Index = i + 1;
        RaisePropertyChanged(nameof(CanAddStoryboardShot)); RaisePropertyChanged(nameof(ShotTotalDurationText)); RaisePropertyChanged(nameof(ManualVideoDurationText));
        QueueSave(); // Persist added/removed/numbered shots.
        RefreshCostEstimateAsync();
    }
}
