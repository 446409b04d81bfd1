/*
 * Checks a video generation request against per-model and per-provider input rules and returns the
 * first problem as a user-facing message, or null when every check passes. ValidationMessage first
 * sends catalog, Kling4, Wan3 and Vidu models to their own contract validators and returns their
 * verdict. Every other model falls through to a long chain of checks that each return early, so
 * the order of the checks decides which message the user sees. Validate turns the same result into
 * an exception. CheckDuration and HighestReferenceIndex are shared helpers for media length bounds
 * and for @Image/@Element numbering in prompts.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class VideoInputValidator
{
	/// <summary>
	/// Only reads options; returns null when no check fails, otherwise the message of the first
	/// check that fails.
	/// </summary>
	public static string? ValidationMessage(AIProvider provider, VideoGenerationOptions options)
	{
		// The provider-agnostic lookup decides whether the model is in the catalog at all. The
		// provider-specific lookup below then separates a known model on the wrong provider from
		// an unknown model, which is why Get is called twice.
		if (FalCatalogVideo.Get(options.Model) is not null)
		{
			FalCatalogVideo? spec = FalCatalogVideo.Get(options.Model, provider);
			if (spec is null)
			{
				return "This mode is unavailable through the selected provider.";
			}
			string message = spec.ValidationMessage(options);
			if (message is not null)
			{
				return message;
			}
			// For Kie, building the Kie request serves as one more check: any ArgumentException it
			// throws becomes the message, and the built request is discarded.
			if (provider == AIProvider.Kie)
			{
				try
				{
					Release262Video.KieRequest(options);
				}
				catch (ArgumentException exception)
				{
					return exception.Message;
				}
			}
			return null;
		}
		// Kling4 validation reports problems by throwing, so its exception message becomes the
		// return value; Wan3 and Vidu return messages directly. Once any of these branches
		// matches, none of the checks below run.
		if (Kling4Contract.IsKling4(options.Model))
		{
			try
			{
				Kling4Contract.Validate(options, provider);
				return null;
			}
			catch (ArgumentException exception)
			{
				return exception.Message;
			}
		}
		if (Wan3Contract.IsWan3(options.Model))
		{
			return Wan3Contract.ValidationMessage(provider, options);
		}
		if (ViduQ4Contract.IsVidu(options.Model))
		{
			return ViduQ4Contract.ValidationMessage(provider, options);
		}
		// Kie-specific rules run before the general ones, so a Kie message takes precedence over
		// any generic message below.
		if (provider == AIProvider.Kie)
		{
			string message = KieVideoInputValidator.ValidationMessage(options);
			if (message is not null)
			{
				return message;
			}
		}
		VideoModelId model = options.Model;
		VideoModelDefinition definition = VideoModelCatalog.Get(model);
		// Null lists count as zero, so the later arithmetic needs no null checks.
		int referenceImageCount = options.ReferenceImageDataUris?.Count ?? 0;
		int referenceVideoCount = options.ReferenceVideoUrls?.Count ?? 0;
		int referenceAudioCount = options.ReferenceAudioUrls?.Count ?? 0;
		bool hasSourceVideo = !string.IsNullOrWhiteSpace(options.SourceVideoUrl);
		int elementCount = options.Elements?.Count ?? 0;
		bool hasStartImage = !string.IsNullOrWhiteSpace(options.StartImageDataUri);
		// Each flag groups model ids that share the checks below, so adding a model to a group
		// gives it all of that group's limits.
		bool isKlingNativeAudio = model is VideoModelId.GrokImagineSpeech or VideoModelId.VeoDialogue;
		bool isKlingNativeAudioFirstLast = model is VideoModelId.Kling21FirstLastNativeAudio or VideoModelId.Kling30NativeAudio;
		bool isSyncEdit = model is VideoModelId.KlingO3Edit or VideoModelId.KlingO1Edit or VideoModelId.KlingO3ProEdit;
		bool isKlingElements = model is VideoModelId.KlingO1Elements or VideoModelId.KlingO3Elements or VideoModelId.KlingO3ProElements;
		bool isKlingNativeAvatar = model is VideoModelId.KlingAiAvatar or VideoModelId.ByteDanceOmniHuman15 or VideoModelId.SyncLipSyncV3Image or VideoModelId.Wan22Speech or VideoModelId.OmniHuman15 or VideoModelId.OmniHuman2;
		// For Kie, the requirement comes from the provider catalog's input kind instead of the
		// model definition. A missing Kie spec compares as null, not VideoRequired, so no source
		// video is demanded.
		bool requiresSourceVideo = provider != AIProvider.Kie
			? definition.RequiresSourceVideo
			: ProviderModelCatalog.GetVideoSpec(provider, model)?.InputKind == ProviderVideoInputKind.VideoRequired;
		if (requiresSourceVideo && !hasSourceVideo)
		{
			return "Add a source video for " + definition.DisplayName + ".";
		}
		// An End Frame without a Start Frame is allowed only on Fal with multi-shot enabled and at
		// least one shot; every other combination is rejected.
		if (options.EndImageDataUri is not null && !hasStartImage)
		{
			IReadOnlyList<KlingShotInput>? multiShots = options.MultiPrompt;
			if (provider != AIProvider.Fal || !options.MultiShotEnabled || multiShots is null || multiShots.Count == 0)
			{
				return "End Frame needs a Start Frame. Move it to Start Frame or add the first frame.";
			}
		}
		if (isKlingNativeAvatar && !hasStartImage)
		{
			return "Add an avatar image.";
		}
		if (isKlingNativeAvatar && string.IsNullOrWhiteSpace(options.SourceAudioUrl))
		{
			return "Add audio for Avatar.";
		}
		if (model is VideoModelId.KlingLipSyncAudio or VideoModelId.SyncLipSyncV3 && string.IsNullOrWhiteSpace(options.SourceAudioUrl))
		{
			return "Add an audio file for Lip Sync.";
		}
		// Null request options or a null mode are checked as "cut_off".
		if (model == VideoModelId.SyncLipSyncV3 && !Sync3Contract.IsMode(options.RequestOptions?.Sync3DurationMode ?? "cut_off"))
		{
			return "Choose a supported Sync 3 duration mode.";
		}
		// The trimmed prompt is measured in text elements, so an accented letter built from
		// combining marks counts as one character.
		if (model == VideoModelId.KlingLipSyncText && StringInfo.ParseCombiningCharacters(options.Prompt.Trim()).Length > 120)
		{
			return "Lip Sync text must be 120 characters or shorter.";
		}
		if ((model == VideoModelId.KlingMotionTransfer || model == VideoModelId.Kling26MotionControl || model == VideoModelId.Wan22AnimateMove) && !hasStartImage)
		{
			return "Add a character image for Motion Transfer.";
		}
		if (model == VideoModelId.GeminiOmniFlashImage && !hasStartImage)
		{
			return "Add a source image for Gemini Omni Flash Image-to-Video.";
		}
		if (model == VideoModelId.GeminiOmniFlashReference)
		{
			if (referenceImageCount == 0 && referenceVideoCount == 0)
			{
				return "Add an image or short video reference.";
			}
			if (referenceVideoCount > 3)
			{
				return "Gemini Omni accepts up to 3 video references.";
			}
		}
		// Kie is exempt from the Start Frame requirement for this model.
		if (model == VideoModelId.GrokImagine15 && provider != AIProvider.Kie && !hasStartImage)
		{
			return "Add a Start Frame image for Grok Imagine 1.5.";
		}
		if (model == VideoModelId.Wan22AnimateReplace && referenceImageCount == 0 && !hasStartImage)
		{
			return "Add one replacement image.";
		}
		if (isKlingElements && referenceImageCount + elementCount == 0)
		{
			return "Add at least one Kling Element or Image Ref.";
		}
		if (model == VideoModelId.KlingO1Elements && (options.Elements?.Any((VideoElementInput x) => x.VideoUrl is not null) ?? false))
		{
			return "Kling O1 Elements supports image elements only. Use Kling O3 Elements for video elements.";
		}
		if (isSyncEdit || isKlingElements)
		{
			// The limit is 7 on Kie with an elements model, or for a non-edit model whose elements
			// carry no video; otherwise it is 4. Example: Fal, KlingO3Elements, one video element
			// gives 4, and any edit model gives 4.
			int referenceLimit = provider == AIProvider.Kie && isKlingElements || !isSyncEdit && !(options.Elements?.Any((VideoElementInput element) => element.VideoUrl is not null) ?? false) ? 7 : 4;
			if (referenceImageCount + elementCount > referenceLimit)
			{
				return $"This combination supports up to {referenceLimit} references.";
			}
			// The main prompt and every shot prompt are joined, so a tag in any shot counts.
			string combinedPrompt = options.Prompt + "\n" + string.Join("\n", options.MultiPrompt?.Select((KlingShotInput x) => x.Prompt) ?? Array.Empty<string>());
			int highestImage = HighestReferenceIndex(combinedPrompt, "@Image");
			int highestElement = HighestReferenceIndex(combinedPrompt, "@Element");
			// When there are no image refs but an elements model has an element with an image, one
			// extra image is counted. Example: 0 refs and one image element give 1, so @Image1
			// passes and @Image2 fails.
			int availableImages = referenceImageCount + (referenceImageCount == 0 && isKlingElements && (options.Elements?.Any((VideoElementInput element) => element.ImageDataUri is not null) ?? false) ? 1 : 0);
			if (highestImage > availableImages)
			{
				return $"Add @Image{highestImage} or remove its reference from the prompt.";
			}
			// For edit models only elements with an image count toward @Element numbering; for
			// elements models every element counts.
			int elementMediaCount = !isSyncEdit ? elementCount : options.Elements?.Count((VideoElementInput x) => x.ImageDataUri is not null) ?? 0;
			if (highestElement > elementMediaCount)
			{
				return $"Add @Element{highestElement} image element or remove its reference from the prompt.";
			}
		}
		bool isSeedanceReference = isKlingNativeAudioFirstLast || isKlingNativeAudio || model == VideoModelId.Wan27Reference || VideoGenerationRequestFactory.IsSeedance(model);
		if (isSeedanceReference)
		{
			if (VideoGenerationRequestFactory.IsSeedanceEdit(model) && !hasSourceVideo && referenceImageCount + referenceVideoCount + referenceAudioCount == 0)
			{
				return "Add at least one reference image, video, or audio.";
			}
			if (provider == AIProvider.Fal && isKlingNativeAudio && options.RequestOptions?.SeedanceTask is "editing" or "extension" && !hasSourceVideo)
			{
				return "Add Source Video for editing or extension.";
			}
			if ((provider == AIProvider.WaveSpeed && model == VideoModelId.Seedance25Edit) && hasSourceVideo && referenceVideoCount > 0)
			{
				return "WaveSpeedAI Seedance 2.5 Edit does not accept additional video references. Remove them and use Source Video.";
			}
			// The source video counts as a video reference, except for Seedance25Edit on providers
			// other than Fal, Kie and Runware. Example: WaveSpeed with a source video and no refs
			// gives 0, while Fal gives 1.
			int effectiveVideoReferenceCount = referenceVideoCount + ((hasSourceVideo && (model != VideoModelId.Seedance25Edit || provider is AIProvider.Fal or AIProvider.Kie or AIProvider.Runware)) ? 1 : 0);
			// Per-kind limits are 12/12/12 for MinimaxH3Max, 30/10/10 for the native-audio group
			// and 9/3/3 otherwise, as images/videos/audio.
			int maximumReferenceImages = ((model == VideoModelId.MinimaxH3Max) ? 12 : (isKlingNativeAudio ? 30 : 9));
			int maximumVideoReferences = ((model == VideoModelId.MinimaxH3Max) ? 12 : (isKlingNativeAudio ? 10 : 3));
			int maximumAudioReferences = ((model == VideoModelId.MinimaxH3Max) ? 12 : (isKlingNativeAudio ? 10 : 3));
			if (referenceImageCount > maximumReferenceImages)
			{
				return $"Use at most {maximumReferenceImages} reference images.";
			}
			if (effectiveVideoReferenceCount > maximumVideoReferences)
			{
				return $"Use at most {maximumVideoReferences} video references.";
			}
			if (referenceAudioCount > maximumAudioReferences)
			{
				return $"Use at most {maximumAudioReferences} audio references.";
			}
			// Example: Kie with 9 images, 3 videos and 3 audio totals 15 and passes; one more
			// reference fails.
			int maximumReferences = (isKlingNativeAudio ? 50 : ((provider == AIProvider.Kie) ? 15 : 12));
			if (referenceImageCount + effectiveVideoReferenceCount + referenceAudioCount > maximumReferences)
			{
				return $"Use at most {maximumReferences} references in total.";
			}
			if (isKlingNativeAudioFirstLast && referenceAudioCount > 0 && referenceImageCount + referenceVideoCount + (hasSourceVideo ? 1 : 0) == 0)
			{
				return "MiniMax H3 audio needs at least one image or video reference.";
			}
		}
		VideoMediaReferenceMetadata? sourceVideo = options.SourceVideoMetadata;
		// Minimum and maximum source video seconds per model. Motion models allow 30s unless
		// orientation is "image" in any case, which allows 10s. Edit models allow 15.5s for Kie
		// O3Edit, 15s for Fal non-O1 and 10s otherwise. The fallback range is 0 to infinity, or
		// 1–15s for Seedance edit, first-last native audio and Wan27Reference.
		var duration = model switch
		{
			VideoModelId.KlingLipSyncAudio => (MinimumSeconds: 2.0, MaximumSeconds: 10.0),
			VideoModelId.KlingLipSyncText => (MinimumSeconds: 2.0, MaximumSeconds: 60.0),
			VideoModelId.KlingMotionTransfer or VideoModelId.Kling26MotionControl or VideoModelId.Wan22AnimateMove => (MinimumSeconds: 3.0, MaximumSeconds: options.MotionCharacterOrientation.Equals("image", StringComparison.OrdinalIgnoreCase) ? 10.0 : 30.0),
			VideoModelId.KlingO3Edit or VideoModelId.KlingO1Edit or VideoModelId.KlingO3ProEdit => (MinimumSeconds: 3.0, MaximumSeconds: provider == AIProvider.Kie && model == VideoModelId.KlingO3Edit ? 15.5 : (provider == AIProvider.Fal && model != VideoModelId.KlingO1Edit ? 15.0 : 10.0)),
			VideoModelId.Wan27Edit => (MinimumSeconds: 2.0, MaximumSeconds: 10.0),
			VideoModelId.GrokImagineEdit => (MinimumSeconds: 0.0, MaximumSeconds: 8.0),
			VideoModelId.Seedance25Edit => (MinimumSeconds: provider switch
		{
			AIProvider.Kie => 2.0,
			AIProvider.Fal => 1.8,
			_ => 4.0,
		}, MaximumSeconds: provider == AIProvider.Kie ? 30.0 : 30.2),
			_ => VideoGenerationRequestFactory.IsSeedanceEdit(model) || isKlingNativeAudioFirstLast || model == VideoModelId.Wan27Reference ? (MinimumSeconds: 1.0, MaximumSeconds: 15.0) : (MinimumSeconds: 0.0, MaximumSeconds: double.PositiveInfinity),
		};
		// A missing or unreadable duration passes here because CheckDuration treats it as unknown.
		string? problem = CheckDuration(sourceVideo?.DurationSeconds, duration.MinimumSeconds, duration.MaximumSeconds, "Source video");
		if (problem is not null)
		{
			return problem;
		}
		// Unlike CheckDuration, these models reject a missing or non-positive duration, but only
		// when metadata exists. The 15s bound is exclusive, so exactly 15.0 fails, and the size
		// limit is 52,428,800 bytes, also exclusive.
		if (model is VideoModelId.Flux3VideoEdit or VideoModelId.ParticleLabVideoEdit && sourceVideo is not null)
		{
			if (!sourceVideo.DurationSeconds.HasValue || !(sourceVideo.DurationSeconds > 0))
			{
				return "Could not read the source video duration.";
			}
			double minimum = model == VideoModelId.Flux3VideoEdit ? 0.7 : 1.0;
			if (sourceVideo.DurationSeconds < minimum || sourceVideo.DurationSeconds >= 15)
			{
				return $"FLUX 3 source video must be at least {minimum:0.#}s and shorter than 15s. Use Trim.";
			}
			if (sourceVideo.ByteCount >= 50L * 1024 * 1024)
			{
				return "FLUX 3 source video must be smaller than 50 MB. Use Trim.";
			}
		}
		// The source video is appended so the per-video checks and the totals include it.
		VideoMediaReferenceMetadata[] referenceVideos = (options.ReferenceVideoMetadata ?? Array.Empty<VideoMediaReferenceMetadata>()).Concat((sourceVideo is null) ? Array.Empty<VideoMediaReferenceMetadata>() : new VideoMediaReferenceMetadata[1] { sourceVideo }).ToArray();
		if (isKlingNativeAudioFirstLast || isKlingNativeAudio)
		{
			// The first-last group allows 2–15s per item and a 15.05s total. The native-audio
			// group allows 1.8–30.2s per item, a 30.2s total and 200 MiB per video. Missing
			// durations add 0 to the totals, and the total messages print referenceMaximum, so
			// 15.05 shows as 15.
			double referenceMinimum = (isKlingNativeAudioFirstLast ? 2.0 : 1.8);
			double referenceMaximum = (isKlingNativeAudioFirstLast ? 15.0 : 30.2);
			foreach (VideoMediaReferenceMetadata referenceVideo in referenceVideos)
			{
				if (isKlingNativeAudio && referenceVideo.ByteCount > 200L * 1024 * 1024)
				{
					return "Seedance 2.5 reference video exceeds 200 MB. Use Trim.";
				}
				string message = CheckDuration(referenceVideo.DurationSeconds, referenceMinimum, referenceMaximum, "Reference video");
				if (message is not null)
				{
					return message;
				}
			}
			foreach (SeedanceAudioReferenceMetadata referenceAudio in options.ReferenceAudioMetadata ?? Array.Empty<SeedanceAudioReferenceMetadata>())
			{
				string message = CheckDuration(referenceAudio.DurationSeconds, referenceMinimum, referenceMaximum, "Reference audio");
				if (message is not null)
				{
					return message;
				}
			}
			if ((referenceVideos.Sum((VideoMediaReferenceMetadata x) => x.DurationSeconds ?? 0.0)) > (isKlingNativeAudioFirstLast ? 15.05 : 30.2))
			{
				return $"Reference videos may total at most {referenceMaximum:0.#} seconds.";
			}
			if ((options.ReferenceAudioMetadata ?? Array.Empty<SeedanceAudioReferenceMetadata>()).Sum((SeedanceAudioReferenceMetadata x) => x.DurationSeconds ?? 0.0) > (isKlingNativeAudioFirstLast ? 15.05 : 30.2))
			{
				return $"Reference audio may total at most {referenceMaximum:0.#} seconds.";
			}
		}
		// Only Fal is checked here, each video at 0.1–3s; the source video is not included because
		// only ReferenceVideoMetadata is read.
		if (model == VideoModelId.GeminiOmniFlashReference && provider == AIProvider.Fal)
		{
			foreach (VideoMediaReferenceMetadata referenceVideo in options.ReferenceVideoMetadata ?? Array.Empty<VideoMediaReferenceMetadata>())
			{
				string message = CheckDuration(referenceVideo.DurationSeconds, 0.1, 3.0, "Gemini Omni video reference");
				if (message is not null)
				{
					return message;
				}
			}
		}
		// Audio must be 4–300s inclusive, and NaN or infinity is rejected here, unlike in
		// CheckDuration. Null metadata makes the byte comparison false, so unknown audio passes.
		// The prompt is counted in runes, so a surrogate pair counts once.
		if (model == VideoModelId.OmniHuman2)
		{
			double? audioDuration = options.SourceAudioMetadata?.DurationSeconds;
			if (audioDuration.HasValue)
			{
				double value = audioDuration.GetValueOrDefault();
				if (!double.IsFinite(value) || value < 4 || value > 300)
				{
					return "OmniHuman 2.0 audio must be 4–300 seconds. Use Trim.";
				}
			}
			if (options.SourceAudioMetadata?.ByteCount >= 15_000_000)
			{
				return "OmniHuman 2.0 audio must be smaller than 15 MB.";
			}
			if (provider == AIProvider.Kie && options.Prompt.EnumerateRunes().Count() > 300)
			{
				return "OmniHuman 2.0 on KIE.ai: maximum 300 prompt characters.";
			}
		}
		if (model == VideoModelId.OmniHuman15)
		{
			// The limit is 60s on Kie or at 720p, otherwise 30s, and it is exclusive. Example: Fal
			// at 1080p with exactly 30.0s fails, and zero length also fails.
			double maximumDuration = ((provider == AIProvider.Kie || options.Resolution == "720p") ? 60.0 : 30.0);
			double? audioDuration = options.SourceAudioMetadata?.DurationSeconds;
			if (audioDuration.HasValue)
			{
				double value = audioDuration.GetValueOrDefault();
				if (!double.IsFinite(value) || value <= 0 || value >= maximumDuration)
				{
					return $"OmniHuman 1.5 audio must be shorter than {maximumDuration:0}s at {options.Resolution}. Use Trim.";
				}
			}
			if (provider == AIProvider.Kie && options.SourceAudioMetadata?.ByteCount > 10_000_000)
			{
				return "OmniHuman 1.5 audio must be 10 MB or smaller.";
			}
			if (provider == AIProvider.Kie && options.Prompt.EnumerateRunes().Count() > 300)
			{
				return "OmniHuman 1.5 on KIE.ai accepts up to 300 prompt characters.";
			}
		}
		// The remaining avatar models accept 1–120s of audio; unknown durations pass.
		if (isKlingNativeAvatar && model != VideoModelId.SyncLipSyncV3Image && model != VideoModelId.OmniHuman2)
		{
			SeedanceAudioReferenceMetadata? audio = options.SourceAudioMetadata;
			if (audio is not null)
			{
				string message = CheckDuration(audio.DurationSeconds, 1.0, 120.0, "Avatar audio");
				if (message is not null)
				{
					return message;
				}
			}
		}
		// Lip Sync audio must be 2–60s and at most 5,242,880 bytes, a limit checked only when
		// metadata is present.
		if (model == VideoModelId.KlingLipSyncAudio && options.SourceAudioMetadata is not null)
		{
			SeedanceAudioReferenceMetadata audio = options.SourceAudioMetadata;
			string message = CheckDuration(audio.DurationSeconds, 2.0, 60.0, "Lip Sync audio");
			if (message is not null)
			{
				return message;
			}
			if (audio.ByteCount > 5L * 1024 * 1024)
			{
				return "Lip Sync audio must be 5 MB or smaller.";
			}
		}
		return null;
	}

	/// <summary>
	/// Throws ArgumentException with the message from ValidationMessage, naming options as the
	/// parameter; returns normally when there is no problem.
	/// </summary>
	public static void Validate(AIProvider provider, VideoGenerationOptions options)
	{
		var message = ValidationMessage(provider, options);
		if (message is not null)
		{
			throw new ArgumentException(message, nameof(options));
		}
	}

	/// <summary>
	/// A null, NaN, infinite, zero or negative duration counts as unknown and returns null. Both
	/// bounds are inclusive, and messages format bounds with "0.#", so 1.8 prints as 1.8 and 15.0
	/// as 15.
	/// </summary>
	private static string? CheckDuration(double? duration, double minimum, double maximum, string label)
	{
		if (!duration.HasValue || !double.IsFinite(duration.Value) || duration <= 0)
		{
			return null;
		}
		if (duration < minimum)
		{
			return $"{label} must be at least {minimum:0.#}s.";
		}
		if (duration > maximum)
		{
			return $"{label} must be {maximum:0.#}s or shorter. Use Trim.";
		}
		return null;
	}

	private static int HighestReferenceIndex(string prompt, string prefix)
		=> Regex.Matches(prompt, Regex.Escape(prefix) + "([0-9]+)", RegexOptions.IgnoreCase)
			.Select(x => int.TryParse(x.Groups[1].Value, out int number) ? number : int.MaxValue)
			.DefaultIfEmpty()
			.Max();
}
