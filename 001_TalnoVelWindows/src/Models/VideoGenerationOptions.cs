/*
 * Holds every setting for one video generation request in a single immutable value. The model,
 * prompt, duration, aspect ratio, resolution and audio flag are required, while media inputs,
 * references, metadata, lip-sync voice settings and continuation identifiers are optional. Being a
 * record, it supports copies through `with` expressions.
 */
using TalnoVel.Windows.Services;
using System.Collections.Generic;

namespace TalnoVel.Windows.Models;

/// <summary>
/// The first six parameters have no defaults, so every construction must supply them; the rest can
/// be set through named arguments. Record equality compares the list and dictionary members by
/// reference, so two instances with equal contents still differ unless they share those collection
/// objects.
/// </summary>
public sealed record VideoGenerationOptions(
    VideoModelId Model,
    string Prompt,
    int Duration,
    string AspectRatio,
    string Resolution,
    bool NativeAudio,
    string? StartImageDataUri = null,
    string? EndImageDataUri = null,
    string? SourceVideoUrl = null,
    IReadOnlyList<string>? ReferenceImageDataUris = null,
    IReadOnlyList<VideoElementInput>? Elements = null,
    string? SourceAudioUrl = null,
    IReadOnlyList<string>? ReferenceVideoUrls = null,
    IReadOnlyList<string>? ReferenceAudioUrls = null,
    bool MultiShotEnabled = false,
    string MotionCharacterOrientation = "Video",
    bool MotionKeepOriginalSound = true,
    IReadOnlyList<KlingShotInput>? MultiPrompt = null,
    VideoRequestOptions? RequestOptions = null,
    string LipSyncVoiceId = "genshin_klee2",
    string LipSyncVoiceLanguage = "en",
    double LipSyncVoiceSpeed = 1,
    bool KeepSourceAudio = true,
    IReadOnlyList<SeedanceAudioReferenceMetadata>? ReferenceAudioMetadata = null,
    VideoMediaReferenceMetadata? SourceVideoMetadata = null,
    IReadOnlyList<VideoMediaReferenceMetadata>? ReferenceVideoMetadata = null,
    SeedanceAudioReferenceMetadata? SourceAudioMetadata = null,
    IReadOnlyDictionary<string, MediaSourceSelection>? InputSelections = null,
    double? ReferenceTokens = null,
    int ReferenceAudioPitchCents = 0,
    Kling4Draft? Kling4 = null,
    bool IsContinuation = false,
    string? SourceGenerationId = null,
    string? RootGenerationId = null,
    int? RemixVersion = null);
