/*
 * Manages the Kling 4 reference-input draft held in _kling4 and the flat binding properties of the
 * main window. Imports check each file's type and metadata, store it by content, register a
 * gallery item and then add an asset to one slot. Moves and removals go through
 * Kling4InputArrangement, and the prompt text is remapped to match. Trim edits on a gallery item
 * are copied to every draft asset that shares the old path, tracked per item in _kling4Trim. A
 * PropertyChanged handler tracks which item backs each selection property and re-raises its
 * null-safe projections, so InitializeNullableBindingProjections has to run before those
 * projections can refresh.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels
{
    public sealed partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Copies a gallery item's current trim into the draft by matching on the path last
        /// recorded for that item. It touches the flash edit source, Videos, Voices and each
        /// element's images, video and voice, but not Images, Middle, First or Last. For example,
        /// if the old path is A and the item's selection now points at B with 4.5 seconds, every
        /// matching asset becomes B with Seconds 4.5.
        /// </summary>
        private void UpdateKling4Trim(TalnoVel.Windows.Models.GalleryItemViewModel item)
        {
            // Only items that already have an asset in _kling4Trim are synced. Others are left
            // alone.
            if (!_kling4Trim.TryGetValue(item.Id, out var old)) return;
            var selection = item.Record.SourceSelection;
            // The path falls back from the selection's source path to the item's local path, then
            // to the old path. Without a selection, the old duration is kept and Selection becomes
            // null.
            var next = old with { Path = selection?.SourcePath ?? item.Record.LocalPath ?? old.Path, Seconds = selection?.DurationSeconds ?? old.Seconds, Selection = selection };
            var d = _kling4;
            SetKling4(d with
            {
                FlashEditSource = d.FlashEditSource?.Path == old.Path ? next : d.FlashEditSource,
                Videos = d.Videos.Select(a => a.Path == old.Path ? next : a).ToArray(),
                Voices = d.Voices.Select(a => a.Path == old.Path ? next : a).ToArray(),
                Elements = d.Elements.Select(e => e with
                {
                    Images = e.Images.Select(a => a.Path == old.Path ? next : a).ToArray(),
                    Video = e.Video?.Path == old.Path ? next : e.Video,
                    Voice = e.Voice?.Path == old.Path ? next : e.Voice
                }).ToArray()
            });
            // This is stored after the replacement because matching used old.Path. The next update
            // will match on the new path.
            _kling4Trim[item.Id] = next;
        }

        /// <summary>
        /// Returns with no change when the arrangement reports a null result. Otherwise the main
        /// prompt and every shot prompt go through result.Remap, so references in the text follow
        /// the inputs to their new positions. A null Shots array stays null.
        /// </summary>
        public void MoveKling4(string sourceSlot, int from, string targetSlot, int? to, string? sourceElement = null, string? targetElement = null)
        {
            var result = Kling4InputArrangement.Move(_kling4, sourceSlot, from, targetSlot, to, sourceElement, targetElement);
            if (result is null) return;
            Prompt = result.Remap(Prompt);
            var d = result.Draft with { Shots = result.Draft.Shots?.Select(s => s with { Prompt = result.Remap(s.Prompt) }).ToArray() };
            SetKling4(d);
        }

        /// <summary>
        /// Works like MoveKling4: the removal result remaps the main prompt and each shot prompt
        /// before the new draft is set.
        /// </summary>
        public void RemoveKling4(string slot, int index, string? elementId = null)
        {
            var result = Kling4InputArrangement.Remove(_kling4, slot, index, elementId);
            if (result is null) return;
            Prompt = result.Remap(Prompt);
            var d = result.Draft with { Shots = result.Draft.Shots?.Select(s => s with { Prompt = result.Remap(s.Prompt) }).ToArray() };
            SetKling4(d);
        }

        /// <summary>
        /// Returns true when the asset was added or skipped as a duplicate. Returns false when the
        /// element is not found or any step throws; in that case the exception message goes to
        /// ReportReferenceImportError.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ImportKling4Async(string slot, string path, string? elementId = null, bool skipDuplicate = false, string? originalPath = null)
        {
            try
            {
                var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
                // Slots not listed as video or audio are treated as images, so "images", "middle",
                // "first" and "last" all need an image extension.
                var kind = slot is "videos" or "flashVideos" or "flashSource" or "elementVideo" ? "video" : slot is "voices" or "elementVoice" ? "audio" : "image";
                var allowed = kind == "image" ? new[] { ".jpg", ".jpeg", ".png", ".webp", ".heic", ".heif", ".bmp", ".tif", ".tiff" } : kind == "video" ? new[] { ".mp4", ".mov", ".webm", ".mkv", ".avi" } : new[] { ".wav", ".mp3", ".m4a", ".aac", ".flac", ".ogg", ".aiff" };
                // The extension is lower-cased first, so "CLIP.MOV" passes as ".mov" for a video
                // slot. A file with no extension is always rejected.
                if (!allowed.Contains(extension)) throw new System.ArgumentException($"Choose a compatible {kind} file.");
                // The file is copied into the reference store before the other checks. Duplicate
                // checks compare this stored path, not the chosen path.
                var stored = await ContentAddressedReferenceStore.ImportAsync(path, ReferencesDirectory);
                // Reads _kling4 each time it is called, so the second duplicate check sees changes
                // made while metadata was being read. "first" and "last" compare only their single
                // asset; other slots compare the assets of the selected model, or of Kling3 when
                // none is selected.
                System.Collections.Generic.IReadOnlyList<Kling4Asset> ExistingAssets() => slot switch
                {
                    "first" => _kling4.First is { } first ? new[] { first } : System.Array.Empty<Kling4Asset>(),
                    "last" => _kling4.Last is { } last ? new[] { last } : System.Array.Empty<Kling4Asset>(),
                    _ => _kling4.Assets(SelectedVideoModelId ?? VideoModelId.Kling3)
                };
                // Paths are compared ignoring case.
                if (skipDuplicate && ExistingAssets().Any(a => string.Equals(a.Path, stored, System.StringComparison.OrdinalIgnoreCase))) return true;
                // Capacity depends on the slot, the current VideoDuration and the element, and it
                // is checked before any metadata is read.
                if (!Kling4InputArrangement.CanImport(_kling4, slot, VideoDuration, elementId)) throw new System.ArgumentException("This reference input is full. Remove an input or increase the keyframe duration.");
                Kling4Asset asset;
                if (kind == "image")
                {
                    var size = await WindowsInputMetadataReader.ImageSizeAsync(stored);
                    asset = new Kling4Asset(stored, kind, 0, (int)size.Width, (int)size.Height, new System.IO.FileInfo(stored).Length, null);
                }
                else if (kind == "video")
                {
                    var info = await WindowsInputMetadataReader.VideoAsync(stored) ?? throw new System.ArgumentException("Could not read video.");
                    // Rejects a missing, zero, negative or non-finite duration, and a width or
                    // height that is zero or non-finite.
                    if (info.Metadata.DurationSeconds is not { } seconds || seconds <= 0 || !double.IsFinite(seconds) || !double.IsFinite(info.Width) || !double.IsFinite(info.Height) || info.Width == 0 || info.Height == 0) throw new System.ArgumentException("This file has no playable video track. Choose a video with visible frames.");
                    asset = new Kling4Asset(stored, kind, seconds, (int)info.Width, (int)info.Height, new System.IO.FileInfo(stored).Length, null);
                }
                else
                {
                    var info = await WindowsInputMetadataReader.AudioAsync(stored) ?? throw new System.ArgumentException("Could not read voice.");
                    // Audio needs only a positive, finite duration. Width and height stay null.
                    if (info.DurationSeconds is not { } seconds || seconds <= 0 || !double.IsFinite(seconds)) throw new System.ArgumentException("This voice file contains no playable audio. Choose a nonempty recording.");
                    asset = new Kling4Asset(stored, kind, seconds, null, null, new System.IO.FileInfo(stored).Length, null);
                }
                // Both checks are repeated because _kling4 may have changed during the awaits
                // above.
                if (skipDuplicate && ExistingAssets().Any(a => string.Equals(a.Path, stored, System.StringComparison.OrdinalIgnoreCase))) return true;
                if (!Kling4InputArrangement.CanImport(_kling4, slot, VideoDuration, elementId)) throw new System.ArgumentException("This reference input is full.");
                // Adds the stored file to the gallery and records where it was imported from.
                // originalPath takes priority over path.
                if (kind == "image") AddImportedImage(stored, System.IO.Path.GetFileName(path)).Record.ImportedSourcePath = originalPath ?? path;
                else if (kind == "video") AddImportedVideo(stored, System.IO.Path.GetFileName(path), originalPath ?? path).Record.ImportedSourcePath = originalPath ?? path;
                else AddImportedAudio(stored, System.IO.Path.GetFileName(path), originalPath ?? path).Record.ImportedSourcePath = originalPath ?? path;
                var d = _kling4;
                if (elementId is not null)
                {
                    // An unknown element id returns false, but the stored file and its gallery
                    // item remain.
                    var elements = d.Elements.ToList(); var index = elements.FindIndex(e => e.Id == elementId); if (index < 0) return false;
                    // A video makes the element a "character" and clears its images. An image
                    // clears the video. Take(4) keeps the first four images, so a fifth image is
                    // dropped instead of replacing one.
                    elements[index] = slot switch
                    {
                        "elementVideo" => elements[index] with { Video = asset, Images = System.Array.Empty<Kling4Asset>(), Category = "character" },
                        "elementVoice" => elements[index] with { Voice = asset },
                        _ => elements[index] with { Images = elements[index].Images.Append(asset).Take(4).ToArray(), Video = null }
                    };
                    SetKling4(d with { Elements = elements }); return true;
                }
                // Caps are 10 images, 5 videos, 3 voices and 8 middle frames; "flashVideos" shares
                // the Videos list. First, last and the flash source are replaced outright. Any
                // other slot leaves the draft unchanged but still returns true.
                SetKling4(slot switch
                {
                    "images" => d with { Images = d.Images.Append(asset).Take(10).ToArray() },
                    "flashSource" => d with { FlashEditSource = asset },
                    "videos" or "flashVideos" => d with { Videos = d.Videos.Append(asset).Take(5).ToArray() },
                    "voices" => d with { Voices = d.Voices.Append(asset).Take(3).ToArray() },
                    "middle" => d with { Middle = d.Middle.Append(asset).Take(8).ToArray() },
                    "first" => d with { First = asset },
                    "last" => d with { Last = asset },
                    _ => d
                });
                return true;
            }
            catch (System.Exception error) { ReportReferenceImportError(error.Message); return false; }
        }

        /// <summary>
        /// Builds options from the current duration, aspect ratio and resolution, with native audio
        /// on and multi-shot off. The separate input fields stay null because the inputs travel in
        /// the Kling4 draft.
        /// </summary>
        private VideoGenerationOptions CaptureKling4Options(VideoModelDefinition model, string prompt) => new(
            model.Id, prompt, VideoDuration, AspectRatio, Resolution, NativeAudio: true, StartImageDataUri: null,
            EndImageDataUri: null, SourceVideoUrl: null, ReferenceImageDataUris: null, Elements: null, SourceAudioUrl: null,
            ReferenceVideoUrls: null, ReferenceAudioUrls: null, MultiShotEnabled: false, MotionCharacterOrientation: "Video",
            MotionKeepOriginalSound: true, MultiPrompt: null, RequestOptions: null, "genshin_klee2", "en",
            1d, true, Kling4: _kling4);

        /// <summary>
        /// Maps each local video input path to the normalized source selection of the first gallery
        /// item whose LocalPath matches, ignoring case. A path is left out when no item matches or
        /// Normalize gives null.
        /// </summary>
        private System.Collections.Generic.IReadOnlyDictionary<string, MediaSourceSelection> CaptureVideoSelections(VideoGenerationOptions options)
        {
            var result = new System.Collections.Generic.Dictionary<string, MediaSourceSelection>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var path in LocalVideoInputPaths(options))
                if (MediaSelectionPlanner.Normalize(GalleryItems.FirstOrDefault(item => string.Equals(item.Record.LocalPath, path, System.StringComparison.OrdinalIgnoreCase))?.Record.SourceSelection) is { } selection) result[path] = selection;
            return result;
        }

        /// <summary>
        /// Gives null when the path is null, the options have no InputSelections, or the path has
        /// no entry.
        /// </summary>
        private static MediaSourceSelection? SelectionFor(VideoGenerationOptions options, string? path) => path is not null && (options.InputSelections?.TryGetValue(path, out var selection) ?? false) ? selection : null;

        /// <summary>
        /// These flat properties return false, null or an empty string when their item is null.
        /// They do not raise change events themselves; the handlers below raise them.
        /// </summary>
        public bool GalleryDetailsItem_IsFailed => GalleryDetailsItem?.IsFailed ?? false;
        public object? GalleryDetailsItem_Prompt => GalleryDetailsItem?.Prompt;
        public object? GalleryDetailsItem_Record_AspectRatio => GalleryDetailsItem?.Record?.AspectRatio;
        public object? GalleryDetailsItem_Record_AudioLanguage => GalleryDetailsItem?.Record?.AudioLanguage;
        public object? GalleryDetailsItem_Record_AudioStyleInstructions => GalleryDetailsItem?.Record?.AudioStyleInstructions;
        public object? GalleryDetailsItem_Record_AudioVoice => GalleryDetailsItem?.Record?.AudioVoice;
        public object? GalleryDetailsItem_Record_CreatedAt => GalleryDetailsItem?.Record?.CreatedAt;
        public object? GalleryDetailsItem_Record_DurationText => GalleryDetailsItem?.Record?.DurationText;
        public object? GalleryDetailsItem_Record_Endpoint => GalleryDetailsItem?.Record?.Endpoint;
        public object? GalleryDetailsItem_Record_Error => GalleryDetailsItem?.Record?.Error;
        public object? GalleryDetailsItem_Record_EstimatedCost => GalleryDetailsItem?.Record?.EstimatedCost;
        public object? GalleryDetailsItem_Record_Model => GalleryDetailsItem?.Record?.Model;
        public object? GalleryDetailsItem_Record_OutputFormat => GalleryDetailsItem?.Record?.OutputFormat;
        public object? GalleryDetailsItem_Record_Provider => GalleryDetailsItem?.Record?.Provider;
        public object? GalleryDetailsItem_Record_RequestId => GalleryDetailsItem?.Record?.RequestId;
        public object? GalleryDetailsItem_Record_Resolution => GalleryDetailsItem?.Record?.Resolution;
        public bool SelectedGalleryItem_IsImage => SelectedGalleryItem?.IsImage ?? false;
        public bool SelectedGalleryItem_IsVideo => SelectedGalleryItem?.IsVideo ?? false;
        public bool SelectedGalleryItem_IsSelected => SelectedGalleryItem?.IsSelected ?? false;
        public object? SelectedGalleryItem_Preview => SelectedGalleryItem?.Preview;
        public bool FullscreenItem_IsImage => FullscreenItem?.IsImage ?? false;
        public bool FullscreenItem_IsVideo => FullscreenItem?.IsVideo ?? false;
        public object? FullscreenItem_Preview => FullscreenItem?.Preview;
        public object? SourceAudioItem_Duration => SourceAudioItem?.Duration;
        public object? SourceAudioItem_Prompt => SourceAudioItem?.Prompt;
        public string? SourceVideoItem_Id => SourceVideoItem?.Id;
        public object? SourceVideoItem_Duration => SourceVideoItem?.Duration;
        public object? SourceVideoItem_Preview => SourceVideoItem?.Preview;
        public object? SourceVideoItem_Prompt => SourceVideoItem?.Prompt;
        public string SourceVideoItem_ReferenceDetails => SourceVideoItem?.ReferenceDetails ?? "";
        public string SourceVideoItem_InputFileNameWithRange => SourceVideoItem?.InputFileNameWithRange ?? "";
        public object? TrimItem_Preview => TrimItem?.Preview;
        public object? TrimItem_Record_LocalPath => TrimItem?.Record?.LocalPath;
        public object? VideoEndFrameItem_Preview => VideoEndFrameItem?.Preview;
        public object? VideoStartFrameItem_Preview => VideoStartFrameItem?.Preview;

        /// <summary>
        /// Subscribes to this view model's own PropertyChanged. When a property listed in
        /// SelectionProjectionNames changes, it moves the item subscription to the new value and
        /// raises that property's projections. A listed name missing from the switch is stored with
        /// a null owner.
        /// </summary>
        private void InitializeNullableBindingProjections()
        {
            PropertyChanged += (_, args) =>
            {
                if (args.PropertyName is null || !SelectionProjectionNames.ContainsKey(args.PropertyName)) return;
                var owner = args.PropertyName switch
                {
                    nameof(SourceAudioItem) => SourceAudioItem,
                    nameof(SourceVideoItem) => SourceVideoItem,
                    nameof(VideoStartFrameItem) => VideoStartFrameItem,
                    nameof(VideoEndFrameItem) => VideoEndFrameItem,
                    nameof(TrimItem) => TrimItem,
                    nameof(GalleryDetailsItem) => GalleryDetailsItem,
                    nameof(SelectedGalleryItem) => SelectedGalleryItem,
                    nameof(FullscreenItem) => FullscreenItem,
                    _ => null
                };
                // Detaching the previous item stops its later edits from refreshing projections it
                // no longer backs.
                if (_selectionProjectionOwners.TryGetValue(args.PropertyName, out var oldOwner) && oldOwner is not null)
                    oldOwner.PropertyChanged -= OnSelectionProjectionOwnerChanged;
                _selectionProjectionOwners[args.PropertyName] = owner;
                if (owner is not null) owner.PropertyChanged += OnSelectionProjectionOwnerChanged;
                // This raise covers the swap itself, for example from an item to null, which sets
                // each projection to its fallback.
                foreach (var propertyName in SelectionProjectionNames[args.PropertyName]) RaisePropertyChanged(propertyName);
            };
        }

        /// <summary>
        /// Any change on an item re-raises every projection of every selection property it
        /// currently backs. An item that is both SelectedGalleryItem and FullscreenItem refreshes
        /// both sets.
        /// </summary>
        private void OnSelectionProjectionOwnerChanged(object? sender, PropertyChangedEventArgs args)
        {
            foreach (var entry in _selectionProjectionOwners)
                if (ReferenceEquals(entry.Value, sender))
                    foreach (var propertyName in SelectionProjectionNames[entry.Key]) RaisePropertyChanged(propertyName);
        }
        public ObservableCollection<string> InterfaceDesignOptions { get;  }
        public ObservableCollection<string> UiScaleOptions { get;  }
        public ObservableCollection<string> ImageQualityOptions { get;  }
        /// <summary>
        /// Values not in ImageQualityOptions are ignored, and so is setting the current value.
        /// Choosing "transparent" while the selected model resolves to Gpt2 also sets OutputFormat
        /// to PNG before the save and the cost refresh.
        /// </summary>
        public string ImageQuality
        {
            get => _imageQuality;
            set
            {
                if (ImageQualityOptions.Contains(value) && SetProperty(ref _imageQuality, value))
                {
                    if (TalnoVel.Windows.Services.ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id == ImageModelId.Gpt2 && value == "transparent") OutputFormat = "PNG";
                    QueueSave();
                    RefreshCostEstimateAsync();
                }
            }
        }
        /// <summary>
        /// Matches any model display name containing "GPT Image", ignoring case, and only in image
        /// mode.
        /// </summary>
        public bool ShowsImageQuality => IsImageMode && SelectedModel.Contains("GPT Image", System.StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Raises VideoAudioModeLabel too, because the label reads this flag.
        /// </summary>
        public bool VideoNoSpeak { get => _videoNoSpeak; set { if (SetProperty(ref _videoNoSpeak, value)) { RaisePropertyChanged(nameof(VideoAudioModeLabel)); QueueSave(); RefreshCostEstimateAsync(); } } }
        /// <summary>
        /// "No Speak" appears only while native audio is on. When it is off, the flag is kept but
        /// the label shows "Off". A Kling edit with a source video shows its Keep audio box, which
        /// has no "No Speak".
        /// </summary>
        public string VideoAudioModeLabel => VideoAudioEnabled ? (VideoNoSpeak && ShowsNoSpeech ? Localized("No Speak", "Без речи") : Localized("On", "Вкл.")) : Localized("Off", "Выкл.");
        /// <summary>
        /// These collections have only a getter, so bindings keep the same instance while its
        /// contents can still change.
        /// </summary>
        public ObservableCollection<string> CameraOptions { get;  }
        public ObservableCollection<string> LensOptions { get;  }
        public ObservableCollection<string> FocalLengthOptions { get;  }
        public ObservableCollection<string> DepthOfFieldOptions { get;  }
    }
}
