/*
 * Places the frames that arrived over the bridge into whichever input bank is active now. Each
 * frame records the banks it has already reached, so the same frame is never pushed into a bank
 * twice. A frame that finds no free room stays pending for a later projection. The other two
 * members import bridge audio with its source and hash, and compare paths for the duplicate
 * checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LibVLCSharp.Shared;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
	private void ProjectBridgeFrames()
	{
		// Projection is skipped while workspace state is being applied or workflow inputs are
		// being projected, so bridge frames never mix into inputs that are being restored.
		if (_bridgeFrames.Count == 0 || _isApplyingWorkspaceState || _isProjectingWorkflowInputs || CurrentBridgeFrameBank() is not { } bank) return;
		foreach (var frame in _bridgeFrames)
		{
			// A frame also waits while its file is missing locally.
			if (frame.Delivered.Contains(bank) || !frame.Item.HasLocalFile) continue;
			switch (bank)
			{
				case BridgeFrameBank.Images:
					// In every case, "break" means the frame is already present or was just
					// placed, and it falls through to be marked delivered. "continue" means there
					// was no room, and the frame stays undelivered so a later call can try again.
					if (ReferenceImages.Any(item => SameBridgeSource(item.Record.LocalPath, frame.Item.Record.LocalPath))) break;
					if (!CanAddImageReference) continue;
					AddReference(frame.Item, scheduleSave: false);
					break;
				case BridgeFrameBank.KlingPhotos:
					if (_kling4.Images.Any(asset => asset.Path == frame.Asset.Path)) break;
					if (!Kling4InputArrangement.CanImport(_kling4, "images", VideoDuration)) continue;
					SetKling4(_kling4 with { Images = [.. _kling4.Images, frame.Asset] });
					break;
				case BridgeFrameBank.KlingFrames:
					if (_kling4.First?.Path == frame.Asset.Path || _kling4.Last?.Path == frame.Asset.Path) break;
					// The first frame fills First. A second fills Last, unless the flash variant
					// is active or Last is already taken, in which case it waits.
					if (_kling4.First == null) SetKling4(_kling4 with { First = frame.Asset });
					else if (IsKling4Flash || _kling4.Last != null) continue;
					else SetKling4(_kling4 with { Last = frame.Asset });
					break;
				case BridgeFrameBank.MultiPhotos:
				case BridgeFrameBank.EditPhotos:
					if (VideoReferenceImages.Any(item => SameBridgeSource(item.Record.LocalPath, frame.Item.Record.LocalPath))) break;
					if (!CanAddVideoReferenceImage) continue;
					VideoReferenceImages.Add(frame.Item);
					break;
				default:
					// Other banks fill the start frame first. Only the Frames bank goes on to the
					// end frame, and only when that slot is visible and the Gemini source panel is
					// not shown.
					if (SameBridgeSource(VideoStartFrameItem?.Record.LocalPath, frame.Item.Record.LocalPath)) break;
					if (bank == BridgeFrameBank.Frames && SameBridgeSource(VideoEndFrameItem?.Record.LocalPath, frame.Item.Record.LocalPath)) break;
					if (VideoStartFrameItem == null) VideoStartFrameItem = frame.Item;
					else if (bank == BridgeFrameBank.Frames && ShowsVideoEndFrame && !ShowsGeminiSourceImagePanel && VideoEndFrameItem == null) VideoEndFrameItem = frame.Item;
					else continue;
					break;
			}
			// Reached only through "break", after the frame was placed or found already present.
			frame.Delivered.Add(bank);
		}
	}
	private GalleryItemViewModel AddBridgeAudio(string storedPath, string originalPath, string contentHash, string sourceName)
	{
		var item = AddImportedAudio(storedPath, sourceName + " selection audio");
		item.Record.ImportedSourcePath = originalPath;
		item.Record.ImportedContentSha256 = contentHash;
		// The preview refresh is started but not awaited. The item is returned at once.
		RefreshMediaPreviewAsync(item);
		return item;
	}
	/// <summary>
	/// Only the first path is normalised with GetFullPath. The second is compared exactly as given,
	/// ignoring case. A null or blank first path never matches.
	/// </summary>
	private static bool SameBridgeSource(string? first, string second) => !string.IsNullOrWhiteSpace(first)
		&& string.Equals(Path.GetFullPath(first), second, StringComparison.OrdinalIgnoreCase);
}
