/*
 * Supporting types for the main window view model: two private enums, a method that copies a
 * generation record's files into a per-user reference folder, and immutable row records plus two
 * small selectable view models for the storyboard. The copy method works on a derived record, so
 * the caller's record keeps its original paths. The storyboard view models allow property changes
 * only from within the assembly, and every change goes through SetProperty.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using SkiaSharp;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private enum BridgeFrameBank
    {
        Images,
        KlingFrames,
        KlingPhotos,
        Frames,
        MultiPhotos,
        EditPhotos,
        Motion,
        Avatar
    }
    private enum PaddingSlot { SourceVideo, SourceAudio, Video, Audio }

    /// <summary>
    /// Fails first if the main file is gone, then imports the local file, preview and trim source
    /// into the LibraryReferences folder, replacing each path on the copy with the path the store
    /// returns.
    /// </summary>
    private async Task<GenerationRecord> ResolvedMediaRecordAsync(GenerationRecord record)
    {
        if (!File.Exists(record.LocalPath))
            throw new InvalidDataException(Localized("A reference file is missing.", "Файл референса отсутствует."));
        var resolved = PreviewTaskDraftPolicy.ReferenceOnly(record);
        var directory = Path.Combine(AppPaths.ForCurrentUser().DataDirectory, "LibraryReferences");
        resolved.LocalPath = await ContentAddressedReferenceStore.ImportAsync(record.LocalPath, directory);
        // Images reuse their imported file as the preview; other media import the preview only
        // when it exists, otherwise keeping whatever ReferenceOnly produced.
        if (record.MediaType == "image")
        {
            resolved.PreviewPath = resolved.LocalPath;
        }
        else if (File.Exists(record.PreviewPath))
        {
            resolved.PreviewPath = await ContentAddressedReferenceStore.ImportAsync(record.PreviewPath, directory);
        }
        // A trim whose source file is missing throws, unlike a missing preview, which is silently
        // skipped.
        if (record.SourceSelection is { } source)
        {
            if (!File.Exists(source.SourcePath))
                throw new InvalidDataException("The original file for this trim is missing.");
            // The with expression copies the selection and swaps only SourcePath, so the other
            // trim fields carry over unchanged.
            resolved.SourceSelection = source with
            {
                SourcePath = await ContentAddressedReferenceStore.ImportAsync(source.SourcePath, directory)
            };
        }
        return resolved;
    }
}

public sealed record ExpenseDayRow(string Label, string CostText, double BarWidth,
    double TotalCost, double ImageCost, double VideoCost, double AudioCost, double OtherCost);
public sealed record ExpenseCategoryRow(string Label, string CostText, string Color);
public sealed record ExpenseEndpointRow(string DateText, string Endpoint, string CostText, string TypeText);
public sealed record ThemeAccentSwatch(IBrush Accent, IBrush Border, double StrokeThickness);
public sealed record ReferenceTokenRow(GalleryItemViewModel Asset, string Token);
/// <summary>
/// A choice keeps a fixed Value and Label; only IsSelected changes after construction.
/// </summary>
public sealed class StoryboardChoiceViewModel : ViewModelBase
{
    private bool _selected;
    public StoryboardChoiceViewModel(string value, string label)
    {
        Value = value;
        Label = label;
    }
    public string Value { get; }
    public string Label { get; }
    public bool IsSelected
    {
        get => _selected;
        internal set => SetProperty(ref _selected, value);
    }
}
public sealed class StoryboardShotCardViewModel : ViewModelBase
{
    private bool _selected;
    private string _title;
    private string _duration;
    private string _prompt;
    private string _range;
    public StoryboardShotCardViewModel(StoryboardShotViewModel shot)
    {
        Shot = shot;
        // Each card gets a fresh Guid string, so two cards wrapping the same shot still have
        // distinct Ids.
        Id = Guid.NewGuid().ToString();
        // Text fields start as empty strings rather than null until the owner fills them in.
        _title = "";
        _duration = "";
        _prompt = "";
        _range = "";
    }
    public StoryboardShotViewModel Shot { get; }
    public string Id { get; }
    public bool IsSelected
    {
        get => _selected;
        internal set => SetProperty(ref _selected, value);
    }
    public string Title
    {
        get => _title;
        internal set => SetProperty(ref _title, value);
    }
    public string DurationText
    {
        get => _duration;
        internal set => SetProperty(ref _duration, value);
    }
    public string PromptText
    {
        get => _prompt;
        internal set => SetProperty(ref _prompt, value);
    }
    public string RangeText
    {
        get => _range;
        internal set => SetProperty(ref _range, value);
    }
}
