/*
 * Computes the durations used to price a video generation request. InputDuration measures the
 * source, reference or driving audio seconds that matter for a model. OutputDuration picks the
 * billed seconds through an ordered chain of provider and model rules, where the first match wins.
 * OptionsForEstimate copies the options with that billed duration before estimating. All metadata
 * durations pass through Valid, so null, NaN, infinite or non-positive values count as zero.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class VideoEstimateInputContext
{
	/// <summary>True when the final request needs the exact sum of uploaded reference durations for pricing.</summary>
	public static bool UsesMultiReferenceMedia(VideoModelId model) =>
		FalCatalogVideo.Get(model)?.HasReferencePanel == true
		|| Wan3Contract.Mode(model) == "references"
		|| VideoGenerationRequestFactory.IsSeedance(model)
		|| model is VideoModelId.Wan27Reference or VideoModelId.KlingO3ReferenceHd
			or VideoModelId.KlingO3ProReference or VideoModelId.ViduQ4References;

	/// <summary>Avatar models price their driving voice.</summary>
	private static bool IsAvatar(VideoModelId model) =>
		model is VideoModelId.Wan22SpeechV3 or VideoModelId.Wan22FastSingleAudio
			or VideoModelId.Wan27AudioToVideo or VideoModelId.Wan22Speech or VideoModelId.SyncLipSyncV3Audio or VideoModelId.SyncLipSyncV3Full;

	/// <summary>Motion models follow a driving source video.</summary>
	private static bool IsMotion(VideoModelId model) =>
		model is VideoModelId.KlingMotionTransfer or VideoModelId.Kling26MotionControl or VideoModelId.Wan22AnimateMove;

	/// <summary>Edit models transform an uploaded source video.</summary>
	private static bool IsVideoEdit(VideoModelId model) =>
		model is VideoModelId.KlingO3Edit or VideoModelId.KlingO1Edit or VideoModelId.GeminiOmniFlashEdit
			or VideoModelId.GrokImagineEdit or VideoModelId.Wan27Edit or VideoModelId.TopazVideoEnhance
			or VideoModelId.KlingO3ProEdit or VideoModelId.Flux3Edit or VideoModelId.Flux3VideoEdit
			or VideoModelId.Wan26VideoEdit or VideoModelId.Wan26FlashVideoEdit or VideoModelId.Wan22AnimateReplace
			or VideoModelId.WanVaceEdit or VideoModelId.RunwayAleph;

	/// <summary>Source duration used by providers that derive final billable length.</summary>
	public static double InputDuration(VideoGenerationOptions options)
	{
		// These two models take their length from Sync3Contract, giving 0 when it has none.
		if (options.Model is VideoModelId.SyncLipSyncV3Image or VideoModelId.SyncLipSyncV3)
			return Sync3Contract.OutputDuration(options) ?? 0;
		var sourceDuration = Valid(options.SourceVideoMetadata?.DurationSeconds);
		// For Seedance25Edit in editing mode, the source is cut to the selected length. A missing
		// manual value defaults to 4, and the last argument reports that absence.
		if (sourceDuration > 0 && (options.Model == VideoModelId.Seedance25Edit) && options.RequestOptions?.SeedanceTask == "editing")
			sourceDuration = SeedanceTiming.SelectedDuration(sourceDuration, options.RequestOptions.ManualEditDuration ?? 4, options.RequestOptions.ManualEditDuration is null);
		if (options.Model == VideoModelId.GeminiOmniFlashReference)
			return sourceDuration + (options.ReferenceVideoMetadata ?? []).Sum(metadata => Valid(metadata.DurationSeconds));
		if (UsesMultiReferenceMedia(options.Model))
			return sourceDuration + (options.ReferenceVideoMetadata ?? []).Sum(metadata => Valid(metadata.DurationSeconds));
		// Avatar models are measured by their driving audio alone.
		if (IsAvatar(options.Model))
			return Valid(options.SourceAudioMetadata?.DurationSeconds);
		if (IsMotion(options.Model) || IsVideoEdit(options.Model) || options.Model == VideoModelId.KlingLipSyncText)
			return sourceDuration;
		if (options.Model == VideoModelId.KlingLipSyncAudio)
		{
			var audio = Valid(options.SourceAudioMetadata?.DurationSeconds);
			// Prefers the audio length and falls back to the source video when the audio is
			// unknown.
			return audio > 0 ? audio : sourceDuration;
		}
		// Models not matched above report no input duration.
		return 0;
	}

	/// <summary>True when a current Seedance request spends the exact decoded source duration.</summary>
	public static bool SeedanceUsesSource(AIProvider provider, VideoModelId model, bool hasSource, string task) =>
		hasSource && VideoGenerationRequestFactory.IsSeedance(model)
		&& (model != VideoModelId.Seedance25 && model != VideoModelId.Seedance25Edit
			|| model == VideoModelId.Seedance25Edit && provider is AIProvider.Fal or AIProvider.WaveSpeed && task == "editing");

	/// <summary>Duration that the provider actually bills.</summary>
	public static int OutputDuration(AIProvider provider, VideoGenerationOptions options)
	{
		if (options.Model is VideoModelId.SyncLipSyncV3Image or VideoModelId.SyncLipSyncV3)
			return Seconds(Sync3Contract.OutputDuration(options), options.Duration);
		// On Kie, Omni models given any source or reference video bill their full input duration,
		// rounded up.
		if (provider == AIProvider.Kie && Release262Video.IsKieOmni(options.Model) && (options.SourceVideoUrl is not null || options.ReferenceVideoUrls is { Count: > 0 }))
			return Seconds(InputDuration(options), options.Duration);
		if (FalCatalogVideo.Get(options.Model) is { } catalog)
			return catalog.Timed ? options.Duration : Seconds(options.SourceVideoMetadata?.DurationSeconds, options.Duration);
		if (options.RequestOptions?.ManualEditDuration is int manualEdit)
			return manualEdit;
		if (SeedanceUsesSource(provider, options.Model, options.SourceVideoUrl is not null, options.RequestOptions?.SeedanceTask ?? "reference"))
		{
			var output = Seconds(options.SourceVideoMetadata?.DurationSeconds, options.Duration);
			// Outside the two named Wan27 models, the billed length is at least 4 seconds. For
			// example, a 2.3 s source rounds to 3 and is then raised to 4.
			return options.Model is VideoModelId.Wan27Motion or VideoModelId.Wan27Edit ? output : Math.Max(4, output);
		}
		if (provider == AIProvider.Fal && Kling4Contract.IsKling4(options.Model))
			return FalKling4Contract.OutputDuration(options);
		// Multi-shot prompts bill the sum of their shots, so shots of 3 and 5 give 8.
		if (options.MultiPrompt is { Count: > 0 })
			return options.MultiPrompt.Sum(shot => shot.Duration);
		if (options.Model == VideoModelId.Flux3Edit)
			return options.Duration;
		// Seedance25Edit bills the source length on Fal and WaveSpeed always, and on Kie only in
		// editing mode.
		if (options.Model == VideoModelId.Seedance25Edit && (provider is AIProvider.Fal or AIProvider.WaveSpeed || provider == AIProvider.Kie && options.RequestOptions?.SeedanceTask == "editing"))
			return Seconds(options.SourceVideoMetadata?.DurationSeconds, options.Duration);
		// Multi-reference models bill the requested duration, even though InputDuration sums their
		// references.
		if (UsesMultiReferenceMedia(options.Model))
			return options.Duration;
		if (IsAvatar(options.Model))
			return Seconds(options.SourceAudioMetadata?.DurationSeconds, options.Duration);
		if (IsVideoEdit(options.Model) || IsMotion(options.Model) || options.Model is VideoModelId.Kling26Motion or VideoModelId.Kling30MotionHd)
		{
			var source = Valid(options.SourceVideoMetadata?.DurationSeconds);
			// Uses the source video when valid, otherwise the driving audio, and otherwise the
			// requested duration.
			return Seconds(source > 0 ? source : options.SourceAudioMetadata?.DurationSeconds, options.Duration);
		}
		return options.Duration;
	}

	/// <summary>Applies provider-priced overrides before estimating.</summary>
	public static VideoGenerationOptions OptionsForEstimate(AIProvider provider, VideoGenerationOptions options) => options with
	{
		Duration = OutputDuration(provider, options),
		NativeAudio = provider == AIProvider.Kie && options.Model == VideoModelId.Wan27Edit ? options.KeepSourceAudio : options.NativeAudio
	};

	private static int Seconds(double? seconds, int fallback)
	{
		var value = Valid(seconds);
		// Rounds up with a 1-second floor: 4.2 gives 5, 0.3 gives 1, and an invalid value gives
		// the fallback.
		return value > 0 ? Math.Max(1, (int)Math.Ceiling(value)) : fallback;
	}

	/// <summary>Maps source pixels to the nearest Seedance editor aspect.</summary>
	public static string ClosestSeedanceAspect(double width, double height)
	{
		// Missing, infinite or non-positive dimensions fall back to 16:9.
		if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
			return "16:9";
		var ratio = width / height;
		// Distance is the absolute log of the ratio quotient, so being wider or taller counts the
		// same. For example, 1000×800 (1.25) is 0.065 from 4:3 and 0.223 from 1:1, so 4:3 wins.
		return new[] { ("21:9", 21.0 / 9), ("16:9", 16.0 / 9), ("4:3", 4.0 / 3), ("1:1", 1.0), ("3:4", 3.0 / 4), ("9:16", 9.0 / 16) }
			.MinBy(choice => Math.Abs(Math.Log(choice.Item2 / ratio))).Item1;
	}

	private static double Valid(double? seconds) => seconds is { } value && double.IsFinite(value) && value > 0 ? value : 0;
}
