/*
 * Generates a TTS voice preview for a normalized set of options and keeps the resulting audio in a
 * cache directory. One semaphore serializes every lookup and generation. On a cache miss, GetAsync
 * writes a job file next to the cache path before calling the provider session, and rewrites it
 * once a request ID arrives. If a later call finds that job file with a saved submission, it
 * recovers that submission instead of submitting again. Finished audio is copied into place
 * through a temp file, and only then is the job file deleted.
 */
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>Disk cache for TTS voice previews.</summary>
public sealed class TtsVoicePreviewService
{
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
	private readonly IProviderGenerationRouter _router;
	private readonly string _cacheDirectory;
	/// <summary>
	/// Allows one holder at a time and is shared by all GetAsync calls on this instance, whatever
	/// their provider.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);

	public TtsVoicePreviewService(IProviderGenerationRouter router, string cacheDirectory)
	{
		_router = router;
		_cacheDirectory = cacheDirectory;
	}

	public Task<TtsVoicePreviewOutcome> GetAsync(
		AudioGenerationOptions options,
		Func<FalQueueProgress, Task>? onProgress = null,
		CancellationToken cancellationToken = default) =>
		GetAsync(AIProvider.Fal, options, onProgress, cancellationToken);

	public async Task<TtsVoicePreviewOutcome> GetAsync(
		AIProvider provider,
		AudioGenerationOptions options,
		Func<FalQueueProgress, Task>? onProgress = null,
		CancellationToken cancellationToken = default)
	{
		// Reduces the caller's options to preview options, so the cache name and request depend
		// only on these fields.
		options = AudioTtsCatalog.PreviewOptions(options.Model, options.Voice, options.Language, options.Stability, options.Temperature);
		var path = Path.Combine(_cacheDirectory, AudioTtsCatalog.PreviewCacheName(options, provider));
		var jobPath = path + ".job.json";
		var captured = _router.CaptureSession(provider);
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// The second flag is true only on this cache-hit path; the final return passes false
			// there.
			if (FindCachedPreview(path) is { } cached)
				return new TtsVoicePreviewOutcome(cached, true, false);

			Directory.CreateDirectory(_cacheDirectory);
			var existing = File.Exists(jobPath)
				? JsonSerializer.Deserialize<PreviewJob>(await File.ReadAllTextAsync(jobPath, cancellationToken).ConfigureAwait(false), JsonOptions)
				: null;
			// A job saved without a provider reads back as the default AIProvider value for this
			// comparison.
			if (existing is not null && existing.Provider.GetValueOrDefault() != provider)
				throw new InvalidOperationException("The saved preview belongs to another provider. No new generation was submitted.");
			// A job without a submission means an earlier run stopped after writing the job but
			// before a request ID was saved. The file is left in place, so every later call for
			// these options throws here too.
			if (existing is { Submission: null })
				throw new InvalidOperationException("The previous paid voice preview was interrupted before its task ID was saved. Check the provider request history before regenerating it.");
			var request = ProviderRequestFactory.CreateAudio(provider, options);
			var recovered = existing?.Submission is not null;
			PreviewJob job = existing ?? new(options, null, provider);
			var submitting = false;
			// Persisted before any provider call, so an interruption from here on leaves a marker
			// on disk.
			await WriteJobAsync(jobPath, job, cancellationToken).ConfigureAwait(false);
			// Rewrites the job on the "submitting" stage and again whenever a request ID is
			// present. It uses CancellationToken.None so cancellation cannot skip saving the ID.
			async Task SaveAndReportAsync(FalQueueProgress progress)
			{
				if (progress.Stage == "submitting")
				{
					submitting = true;
					job = new(options, null, provider);
					await WriteJobAsync(jobPath, job, CancellationToken.None).ConfigureAwait(false);
				}
				if (!string.IsNullOrWhiteSpace(progress.Submission.RequestId))
				{
					job = new(options, progress.Submission, provider);
					await WriteJobAsync(jobPath, job, CancellationToken.None).ConfigureAwait(false);
				}
				if (onProgress is not null)
					await onProgress(progress).ConfigureAwait(false);
			}

			MediaGenerationOutcome outcome;
			try
			{
				// Recovery reuses the options saved in the job and takes the first returned
				// variation.
				outcome = recovered
					? (await captured.RecoverAudioVariationsAsync(provider, job.Options, request, job.Submission!, SaveAndReportAsync, cancellationToken).ConfigureAwait(false)).First()
					: await captured.GenerateAudioAsync(provider, options, SaveAndReportAsync, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception exception) when (!recovered && job.Submission is null && (!submitting || IsDefinitiveSubmissionRejection(exception)))
			{
				// Deleted only while no request ID was saved and either submission never began or
				// the provider rejected it outright. For example, a 401 after submitting deletes
				// the file, while a timeout keeps it, so the next call throws at the
				// interrupted-job check.
				File.Delete(jobPath);
				throw;
			}
			if (!File.Exists(outcome.LocalPath) || new FileInfo(outcome.LocalPath).Length == 0)
				throw new IOException("Voice preview downloaded but contains no audio.");
			// The final extension comes from the downloaded file's contents, not from the cache
			// name.
			path = Path.ChangeExtension(path, VoicePreviewAudioFormat.ExtensionForFile(outcome.LocalPath));
			var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				File.Copy(outcome.LocalPath, temp);
				// Overwriting from a temp copy means the cache path never holds a partial file,
				// and the job is removed only after the move succeeds.
				File.Move(temp, path, true);
				File.Delete(jobPath);
			}
			finally
			{
				if (File.Exists(temp))
					File.Delete(temp);
			}
			return new TtsVoicePreviewOutcome(path, false, recovered);
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Treats 400, 401, 403, 404 or 422 from either exception type as the provider refusing the
	/// request.
	/// </summary>
	public static bool IsDefinitiveSubmissionRejection(Exception exception) =>
		exception is ProviderApiException { StatusCode: 400 or 401 or 403 or 404 or 422 }
			or FalApiException { StatusCode: 400 or 401 or 403 or 404 or 422 };

	/// <summary>
	/// Probes each known extension of the base path. If a file's content implies a different
	/// extension, it is copied to that name, unless that name already exists, and the normalized
	/// name is returned. A format error is remembered and rethrown only if no extension yields a
	/// hit.
	/// </summary>
	private static string? FindCachedPreview(string legacyPath)
	{
		InvalidDataException? mislabeled = null;
		foreach (var legacyExtension in VoicePreviewAudioFormat.Extensions)
		{
			var cached = Path.ChangeExtension(legacyPath, legacyExtension);
			if (!File.Exists(cached))
				continue;
			try
			{
				var extension = VoicePreviewAudioFormat.ExtensionForFile(cached);
				var normalized = Path.ChangeExtension(legacyPath, extension);
				if (!cached.Equals(normalized, StringComparison.OrdinalIgnoreCase) && !File.Exists(normalized))
				{
					var clonePath = normalized + "." + Guid.NewGuid().ToString("N") + ".tmp";
					try
					{
						File.Copy(cached, clonePath);
						File.Move(clonePath, normalized, true);
					}
					finally
					{
						if (File.Exists(clonePath))
							File.Delete(clonePath);
					}
				}
				// Returns only when the normalized file's content matches its extension.
				if (File.Exists(normalized) && VoicePreviewAudioFormat.ExtensionForFile(normalized) == extension)
					return normalized;
			}
			catch (InvalidDataException exception)
			{
				mislabeled = exception;
			}
		}
		if (mislabeled is not null)
			throw mislabeled;
		return null;
	}

	public void Invalidate(string path)
	{
		var full = Path.GetFullPath(path);
		// Appending the separator stops a sibling directory that shares the prefix, such as
		// "cache2" beside "cache", from passing.
		if (!full.StartsWith(Path.GetFullPath(_cacheDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("Preview path is outside the preview cache.");
		if (File.Exists(path))
			File.Delete(path);
	}

	/// <summary>
	/// Writes to a unique temp file and then moves it over the target, so readers see either the
	/// old job or the complete new one.
	/// </summary>
	private static async Task WriteJobAsync(string path, PreviewJob job, CancellationToken cancellationToken)
	{
		var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(job, JsonOptions), cancellationToken).ConfigureAwait(false);
			File.Move(temp, path, true);
		}
		finally
		{
			if (File.Exists(temp))
				File.Delete(temp);
		}
	}

	/// <summary>
	/// Provider defaults to null, so job files written without it still deserialize.
	/// </summary>
	private sealed record PreviewJob(AudioGenerationOptions Options, FalQueueSubmission? Submission, AIProvider? Provider = null);
}
