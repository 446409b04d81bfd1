/*
 * Holds a fixed, in-memory catalog of video models and the groups they are listed under. The
 * catalog is built once, when the class is first used, and is read through static lookups. Three
 * tables work together: an ordered list of group definitions, a dictionary from model id to its
 * full definition, and a dictionary from group id to that group's ordered model ids. A caller
 * picks a group through Groups, GetGroup or FindGroupByDisplayName, then lists its models with
 * ForGroup, which resolves each stored id through Get. No method here changes the tables after
 * they are built.
 */
using System.Collections.Generic;
using System.Linq;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// The static fields below are initialized in the order they are written, GroupDefinitions first
/// and GroupModels last. None of them reads another field of this class, so that order does not
/// matter now; a field that read one declared below it would see null during type initialization.
/// In the definitions written with inline arrays, the int and string that follow the two arrays are
/// taken from those arrays. For example, VEO 3.1 passes 8 and "1080p" from [4,6,8] and
/// ["720p","1080p","4K"], and MiniMax H3 passes 5 and "2K" from 5..15 and ["768P","2K"].
/// </summary>
public static class VideoModelCatalog
{
    /// <summary>
    /// Fifteen groups, kept in the order shown. Each entry pairs a group id with its display label
    /// and one model id. In every entry here, that model id also appears in the same group's list
    /// in GroupModels. For example, VideoEdit names KlingO3Edit, which is in the VideoEdit list
    /// even though its own definition records KlingVideo. Veo has a model list but no entry here,
    /// which is why GetGroup redirects it. Only the ids present in this list can be found by
    /// GetGroup and FindGroupByDisplayName.
    /// </summary>
    private static readonly IReadOnlyList<VideoModelGroupDefinition> GroupDefinitions = new[]
    {
        new VideoModelGroupDefinition(VideoModelGroupId.Vidu, "Vidu", VideoModelId.ViduQ4Image),
        new VideoModelGroupDefinition(VideoModelGroupId.KlingVideo, "Kling Video", VideoModelId.KlingO3),
        new VideoModelGroupDefinition(VideoModelGroupId.KlingElements, "Kling Elements", VideoModelId.KlingO1Elements),
        new VideoModelGroupDefinition(VideoModelGroupId.KlingLipSync, "Lip Sync", VideoModelId.KlingLipSyncAudio),
        new VideoModelGroupDefinition(VideoModelGroupId.GeminiOmni, "Gemini", VideoModelId.GeminiOmniFlash),
        new VideoModelGroupDefinition(VideoModelGroupId.Sora, "Sora", VideoModelId.Sora2),
        new VideoModelGroupDefinition(VideoModelGroupId.Grok, "Grok", VideoModelId.GrokImagine15),
        new VideoModelGroupDefinition(VideoModelGroupId.Pixverse, "PixVerse", VideoModelId.Pixverse6MaxText),
        new VideoModelGroupDefinition(VideoModelGroupId.Flux, "FLUX", VideoModelId.Flux3),
        new VideoModelGroupDefinition(VideoModelGroupId.Seedance, "Seedance", VideoModelId.Seedance25),
        new VideoModelGroupDefinition(VideoModelGroupId.Minimax, "MiniMax", VideoModelId.MinimaxH3),
        new VideoModelGroupDefinition(VideoModelGroupId.Wan, "Wan", VideoModelId.Wan27),
        new VideoModelGroupDefinition(VideoModelGroupId.Runway, "Runway", VideoModelId.RunwayGen4),
        new VideoModelGroupDefinition(VideoModelGroupId.VideoEdit, "Video Edit", VideoModelId.KlingO3Edit),
        new VideoModelGroupDefinition(VideoModelGroupId.Enhance, "Enhance", VideoModelId.TopazVideoEnhance)
    };

    /// <summary>
    /// Returns the same list instance on every call, in declaration order, with no copy. Its
    /// fifteen entries include no Veo group, so anything that walks this list to build a group
    /// picker never shows Veo as a separate choice.
    /// </summary>
    public static IReadOnlyList<VideoModelGroupDefinition> Groups => GroupDefinitions;

    /// <summary>
    /// Maps each catalogued model id to its definition. It is filled with index initializers, so a
    /// key written twice keeps the later value instead of throwing. Entries come either from
    /// FalCatalogVideo.Definition, given only the id and group, or from the constructor, whose
    /// fourth and fifth arguments take the slots that ViduQ4Contract.Durations and
    /// ViduQ4Contract.Resolutions fill. Enumerable.Range(start, count) yields start through start +
    /// count - 1, so Range(3, 18) gives 3..20 and Range(4, 27) gives 4..30. Calls that end early,
    /// or skip ahead to a named argument such as UsesReferences, leave the remaining parameters at
    /// their declared defaults.
    /// </summary>
    private static readonly IReadOnlyDictionary<VideoModelId, VideoModelDefinition> Definitions = new Dictionary<VideoModelId, VideoModelDefinition>
    {
        [VideoModelId.Pixverse6MaxText] = FalCatalogVideo.Definition(VideoModelId.Pixverse6MaxText, VideoModelGroupId.Pixverse), [VideoModelId.Pixverse6MaxImage] = FalCatalogVideo.Definition(VideoModelId.Pixverse6MaxImage, VideoModelGroupId.Pixverse),
        [VideoModelId.Grok15LiteText] = FalCatalogVideo.Definition(VideoModelId.Grok15LiteText, VideoModelGroupId.Grok), [VideoModelId.Grok15LiteImage] = FalCatalogVideo.Definition(VideoModelId.Grok15LiteImage, VideoModelGroupId.Grok), [VideoModelId.Grok15Keyframes] = FalCatalogVideo.Definition(VideoModelId.Grok15Keyframes, VideoModelGroupId.Grok),
        [VideoModelId.KieVideoUpscale] = FalCatalogVideo.Definition(VideoModelId.KieVideoUpscale, VideoModelGroupId.Enhance),
        [VideoModelId.Omni12Text] = FalCatalogVideo.Definition(VideoModelId.Omni12Text, VideoModelGroupId.GeminiOmni), [VideoModelId.Omni12Image] = FalCatalogVideo.Definition(VideoModelId.Omni12Image, VideoModelGroupId.GeminiOmni), [VideoModelId.Omni12References] = FalCatalogVideo.Definition(VideoModelId.Omni12References, VideoModelGroupId.GeminiOmni), [VideoModelId.Omni12Edit] = FalCatalogVideo.Definition(VideoModelId.Omni12Edit, VideoModelGroupId.GeminiOmni), [VideoModelId.Omni12Extend] = FalCatalogVideo.Definition(VideoModelId.Omni12Extend, VideoModelGroupId.GeminiOmni), [VideoModelId.Omni12Upscale] = FalCatalogVideo.Definition(VideoModelId.Omni12Upscale, VideoModelGroupId.GeminiOmni),
        [VideoModelId.H3TurboText] = FalCatalogVideo.Definition(VideoModelId.H3TurboText, VideoModelGroupId.Minimax), [VideoModelId.H3TurboImage] = FalCatalogVideo.Definition(VideoModelId.H3TurboImage, VideoModelGroupId.Minimax), [VideoModelId.H3TurboReferences] = FalCatalogVideo.Definition(VideoModelId.H3TurboReferences, VideoModelGroupId.Minimax), [VideoModelId.H3TurboExtend] = FalCatalogVideo.Definition(VideoModelId.H3TurboExtend, VideoModelGroupId.Minimax),
        [VideoModelId.FluxMaxText] = FalCatalogVideo.Definition(VideoModelId.FluxMaxText, VideoModelGroupId.Flux), [VideoModelId.FluxMaxImage] = FalCatalogVideo.Definition(VideoModelId.FluxMaxImage, VideoModelGroupId.Flux), [VideoModelId.FluxMaxKeyframes] = FalCatalogVideo.Definition(VideoModelId.FluxMaxKeyframes, VideoModelGroupId.Flux),
        [VideoModelId.ViduQ4Image] = new(VideoModelId.ViduQ4Image, VideoModelGroupId.Vidu, "Vidu Q4 Image", ViduQ4Contract.Durations, ViduQ4Contract.Resolutions, 5, "720p", true, 0.095, false, true, false),
        [VideoModelId.ViduQ4References] = new(VideoModelId.ViduQ4References, VideoModelGroupId.Vidu, "Vidu Q4 References", ViduQ4Contract.Durations, ViduQ4Contract.Resolutions, 5, "720p", true, 0.095, UsesReferences: true),

        [VideoModelId.Kling4FlashText] = new(VideoModelId.Kling4FlashText, VideoModelGroupId.KlingVideo, "Kling 4.0 Flash · Text", Enumerable.Range(3, 18).ToArray(), ["720p"], 5, "720p", true), [VideoModelId.Kling4FlashImage] = new(VideoModelId.Kling4FlashImage, VideoModelGroupId.KlingVideo, "Kling 4.0 Flash · Start frame", Enumerable.Range(3, 18).ToArray(), ["720p"], 5, "720p", true, 0, false, false, false), [VideoModelId.Kling4FlashReferences] = new(VideoModelId.Kling4FlashReferences, VideoModelGroupId.KlingVideo, "Kling 4.0 Flash · References", Enumerable.Range(3, 18).ToArray(), ["720p"], 5, "720p", true, UsesReferences: true), [VideoModelId.Kling4FlashEdit] = new(VideoModelId.Kling4FlashEdit, VideoModelGroupId.KlingVideo, "Kling 4.0 Flash · Edit", Enumerable.Range(3, 18).ToArray(), ["720p"], 5, "720p", true),
        [VideoModelId.Kling4Text] = new(VideoModelId.Kling4Text, VideoModelGroupId.KlingVideo, "Kling 4.0 · Text", Enumerable.Range(3, 28).ToArray(), ["720p", "1080p"], 5, "720p"), [VideoModelId.Kling4References] = new(VideoModelId.Kling4References, VideoModelGroupId.KlingVideo, "Kling 4.0 · References", Enumerable.Range(3, 28).ToArray(), ["720p", "1080p"], 5, "720p", UsesReferences: true), [VideoModelId.Kling4Keyframes] = new(VideoModelId.Kling4Keyframes, VideoModelGroupId.KlingVideo, "Kling 4.0 · Keyframes", Enumerable.Range(3, 28).ToArray(), ["720p", "1080p"], 5, "720p"), [VideoModelId.Kling4Image] = new(VideoModelId.Kling4Image, VideoModelGroupId.KlingVideo, "Kling 4.0 · Image", Enumerable.Range(3, 28).ToArray(), ["720p", "1080p"], 5, "720p"), [VideoModelId.Kling4Edit] = new(VideoModelId.Kling4Edit, VideoModelGroupId.KlingVideo, "Kling 4.0 · Edit", Enumerable.Range(3, 28).ToArray(), ["720p", "1080p"], 5, "720p"),
        [VideoModelId.Kling3Turbo] = new(VideoModelId.Kling3Turbo, VideoModelGroupId.KlingVideo, "Kling 3.0 Turbo", Enumerable.Range(3, 13).ToArray(), ["720p", "1080p"], 5, "1080p"), [VideoModelId.Kling25Turbo] = new(VideoModelId.Kling25Turbo, VideoModelGroupId.KlingVideo, "Kling 2.5 Turbo Pro", [5,10], ["1080p"], 5, "1080p"), [VideoModelId.Kling21Master] = new(VideoModelId.Kling21Master, VideoModelGroupId.KlingVideo, "Kling 2.1 Master", [5,10], ["1080p"], 5, "1080p"), [VideoModelId.Kling21Pro] = new(VideoModelId.Kling21Pro, VideoModelGroupId.KlingVideo, "Kling 2.1 Pro", [5,10], ["1080p"], 5, "1080p", UsesImage: true), [VideoModelId.Kling21Standard] = new(VideoModelId.Kling21Standard, VideoModelGroupId.KlingVideo, "Kling 2.1 Standard", [5,10], ["720p"], 5, "720p", UsesImage: true),
        [VideoModelId.Kling30] = new(VideoModelId.Kling30, VideoModelGroupId.KlingVideo, "Kling 3.0 Pro", Enumerable.Range(3,13).ToArray(), ["1080p","4K"], 5, "1080p", true, 0.14, false, false, true), [VideoModelId.Kling30FourK] = new(VideoModelId.Kling30FourK, VideoModelGroupId.KlingVideo, "Kling 3.0 4K", Enumerable.Range(3,13).ToArray(), ["4K"], 5, "4K", true, 0.42, false, false, true), [VideoModelId.KlingO3] = new(VideoModelId.KlingO3, VideoModelGroupId.KlingVideo, "Kling O3", Enumerable.Range(3,13).ToArray(), ["1080p","4K"], 5, "1080p", true, 0.112, false, false, true), [VideoModelId.KlingO1Elements] = new(VideoModelId.KlingO1Elements, VideoModelGroupId.KlingElements, "Kling O1 Elements", Enumerable.Range(3,13).ToArray(), ["1080p"], 5, "1080p", true, UsesReferences: true), [VideoModelId.KlingO3Elements] = new(VideoModelId.KlingO3Elements, VideoModelGroupId.KlingElements, "Kling O3 Elements", Enumerable.Range(3,13).ToArray(), ["1080p"], 5, "1080p", true, UsesReferences: true), [VideoModelId.KlingO3Elements4K] = new(VideoModelId.KlingO3Elements4K, VideoModelGroupId.KlingElements, "Kling O3 Elements 4K", Enumerable.Range(3,13).ToArray(), ["4K"], 5, "4K", true, UsesReferences: true),
        [VideoModelId.KlingO3ProEdit] = new(VideoModelId.KlingO3ProEdit, VideoModelGroupId.KlingVideo, "Kling O3 Pro Edit", Enumerable.Range(3,13).ToArray(), ["1080p"], 5, "1080p", false, 0.168, true, false, true), [VideoModelId.KlingO3Edit] = new(VideoModelId.KlingO3Edit, VideoModelGroupId.KlingVideo, "Kling O3 Standard Edit", Enumerable.Range(3,13).ToArray(), ["1080p"], 5, "1080p", false, 0.126, true, false, true), [VideoModelId.KlingO1Edit] = new(VideoModelId.KlingO1Edit, VideoModelGroupId.KlingVideo, "Kling O1 Edit", Enumerable.Range(3,8).ToArray(), ["1080p"], 5, "1080p", false, 0.168, true, false, true),
        [VideoModelId.OmniHuman15] = new(VideoModelId.OmniHuman15, VideoModelGroupId.KlingLipSync, "OmniHuman 1.5", [1], ["720p","1080p"], 1, "1080p", false, 0.16, false, true, false), [VideoModelId.OmniHuman2] = new(VideoModelId.OmniHuman2, VideoModelGroupId.KlingLipSync, "OmniHuman 2.0", [1], ["720p"], 1, "720p", false, 0.105, false, true, false),
        [VideoModelId.KlingLipSyncAudio] = new(VideoModelId.KlingLipSyncAudio, VideoModelGroupId.KlingLipSync, "Kling Lip Sync Audio", [5,10], ["1080p"], 5, "1080p", false, 0, true, false, false), [VideoModelId.KlingLipSyncText] = new(VideoModelId.KlingLipSyncText, VideoModelGroupId.KlingLipSync, "Kling Lip Sync Text", [5,10], ["1080p"], 5, "1080p", false, 0, true, false, true),
        [VideoModelId.SyncLipSyncV3Image] = new(VideoModelId.SyncLipSyncV3Image, VideoModelGroupId.KlingLipSync, "Sync 3 Image to Video", [1], ["1080p"], 1, "1080p", false, 0, false, true, false), [VideoModelId.SyncLipSyncV3] = new(VideoModelId.SyncLipSyncV3, VideoModelGroupId.KlingLipSync, "Sync 3 Video to Video", [1], ["Source"], 1, "Source", false, 0, true, false, false),
        [VideoModelId.KlingMotionTransfer] = new(VideoModelId.KlingMotionTransfer, VideoModelGroupId.KlingVideo, "Kling Motion Transfer", [5,10,15,30], ["1080p"], 10, "1080p", false, 0, true, true, false),
        [VideoModelId.KlingAvatarStandard] = new(VideoModelId.KlingAvatarStandard, VideoModelGroupId.KlingLipSync, "Kling Avatar Standard", [5,10,15,30,60], ["1080p"], 10, "1080p", false, 0, false, true, false),
        [VideoModelId.KlingAvatarPro] = new(VideoModelId.KlingAvatarPro, VideoModelGroupId.KlingLipSync, "Kling Avatar Pro", [5,10,15,30,60], ["1080p"], 10, "1080p", false, 0, false, true, false),
        [VideoModelId.Kling26] = new(VideoModelId.Kling26, VideoModelGroupId.KlingVideo, "Kling 2.6 Pro 1080p", [5,10], ["1080p"], 5, "1080p", true, 0.07), [VideoModelId.Kling26MotionControl] = new(VideoModelId.Kling26MotionControl, VideoModelGroupId.KlingVideo, "Kling 2.6 Motion Control", [5,10,15,30], ["720p","1080p"], 5, "1080p", false, 0, true, true, false), [VideoModelId.Veo31] = new(VideoModelId.Veo31, VideoModelGroupId.GeminiOmni, "VEO 3.1", [4,6,8], ["720p","1080p","4K"], 8, "1080p", true, 0.15), [VideoModelId.Veo31Fast] = new(VideoModelId.Veo31Fast, VideoModelGroupId.GeminiOmni, "VEO 3.1 Fast", [4,6,8], ["720p","1080p","4K"], 8, "1080p", true, 0.10), [VideoModelId.Veo31Lite] = new(VideoModelId.Veo31Lite, VideoModelGroupId.GeminiOmni, "VEO 3.1 Lite", [4,6,8], ["720p","1080p","4K"], 8, "4K"),
        [VideoModelId.GeminiOmniFlash] = new(VideoModelId.GeminiOmniFlash, VideoModelGroupId.GeminiOmni, "Gemini Omni Flash", Enumerable.Range(3,8).ToArray(), ["360p","720p","1080p","4K"], 8, "720p", false, 0.10), [VideoModelId.GeminiOmniFlashImage] = new(VideoModelId.GeminiOmniFlashImage, VideoModelGroupId.GeminiOmni, "Gemini Omni Flash Image-to-Video", Enumerable.Range(3,8).ToArray(),["360p","720p","1080p","4K"],8,"720p",false,1.0,false,false,true), [VideoModelId.GeminiOmniFlashReference] = new(VideoModelId.GeminiOmniFlashReference, VideoModelGroupId.GeminiOmni, "Gemini Omni Flash References", Enumerable.Range(3,8).ToArray(),["360p","720p","1080p","4K"],8,"720p",false,1.0,false,false,true), [VideoModelId.GeminiOmniFlashEdit] = new(VideoModelId.GeminiOmniFlashEdit, VideoModelGroupId.GeminiOmni, "Gemini Omni Flash Edit", [1], ["360p","720p","1080p","4K"], 1, "720p", false, 1.0, true, false, true),
        [VideoModelId.Sora2] = new(VideoModelId.Sora2, VideoModelGroupId.Sora, "Sora 2", [4,8,12,16,20], ["720p","1080p"], 4, "720p"), [VideoModelId.Sora2Pro] = new(VideoModelId.Sora2Pro, VideoModelGroupId.Sora, "Sora 2 Pro", [4,8,12,16,20], ["1080p"], 4, "1080p"),
        [VideoModelId.GrokImagine15] = new(VideoModelId.GrokImagine15, VideoModelGroupId.Grok, "Grok Imagine Video 1.5", Enumerable.Range(1,15).ToArray(), ["720p","480p"], 6, "720p", false, 0.14),
        [VideoModelId.GrokImagine] = new(VideoModelId.GrokImagine, VideoModelGroupId.Grok, "Grok Imagine Video (KIE.ai)", Enumerable.Range(1,15).ToArray(), ["480p","720p"], 1, "720p"), [VideoModelId.GrokImagineEdit] = new(VideoModelId.GrokImagineEdit, VideoModelGroupId.Grok, "Grok Imagine Video Edit", [8], ["720p","480p","auto"], 8, "720p", false, 0.08, true, false, true),
        [VideoModelId.Flux3] = new(VideoModelId.Flux3, VideoModelGroupId.Flux, "FLUX 3 Video", Enumerable.Range(5,16).ToArray(), ["720p","1080p"], 5, "1080p", true, 0.29), [VideoModelId.Flux3Edit] = new(VideoModelId.Flux3Edit, VideoModelGroupId.Flux, "FLUX 3 Extend Video", Enumerable.Range(5,16).ToArray(), ["720p","1080p"], 5, "1080p", true, 0.54, true, false, true), [VideoModelId.Flux3VideoEdit] = new(VideoModelId.Flux3VideoEdit, VideoModelGroupId.Flux, "FLUX.3 Edit Video", [1], ["Source"], 1, "Source", false, 0.03, true, false, true),
        [VideoModelId.Pika22] = new(VideoModelId.Pika22, VideoModelGroupId.KlingVideo, "Pika 2.2", [5,10], ["720p","1080p"], 5, "1080p", false, 0.04), [VideoModelId.Seedance20Fast] = new(VideoModelId.Seedance20Fast, VideoModelGroupId.Seedance, "Seedance 2.0 Fast", Enumerable.Range(4,12).ToArray(), ["480p","720p"], 5, "720p", true, 0.0112, false, false, true), [VideoModelId.Seedance20] = new(VideoModelId.Seedance20, VideoModelGroupId.Seedance, "Seedance 2.0", Enumerable.Range(4,12).ToArray(), ["480p","720p","1080p"], 5, "1080p", true, 0.014, false, false, true), [VideoModelId.Seedance20Mini] = new(VideoModelId.Seedance20Mini, VideoModelGroupId.Seedance, "Seedance 2.0 Mini", Enumerable.Range(4,12).ToArray(), ["480p","720p"], 5, "720p", true, 0.007, false, false, true), [VideoModelId.Seedance25] = new(VideoModelId.Seedance25, VideoModelGroupId.Seedance, "Seedance 2.5", Enumerable.Range(4,27).ToArray(), ["480p","720p","1080p"], 5, "720p", true, 0.03), [VideoModelId.Seedance15Pro] = new(VideoModelId.Seedance15Pro, VideoModelGroupId.Seedance, "Seedance 1.5 Pro", [5,10], ["480p","720p","1080p"], 5, "1080p", true),
        [VideoModelId.Seedance20FastEdit] = new(VideoModelId.Seedance20FastEdit, VideoModelGroupId.Seedance, "Seedance 2.0 Fast Edit", Enumerable.Range(4,12).ToArray(), ["480p","720p"], 5, "720p", true, UsesReferences: true), [VideoModelId.Seedance20Edit] = new(VideoModelId.Seedance20Edit, VideoModelGroupId.Seedance, "Seedance 2.0 Edit", Enumerable.Range(4,12).ToArray(), ["480p","720p","1080p"], 5, "1080p", true, UsesReferences: true), [VideoModelId.Seedance20MiniEdit] = new(VideoModelId.Seedance20MiniEdit, VideoModelGroupId.Seedance, "Seedance 2.0 Mini Edit", Enumerable.Range(4,12).ToArray(), ["480p","720p"], 5, "720p", true, UsesReferences: true), [VideoModelId.Seedance25Edit] = new(VideoModelId.Seedance25Edit, VideoModelGroupId.Seedance, "Seedance 2.5 References / Edit", Enumerable.Range(4,27).ToArray(), ["480p","720p","1080p"], 5, "720p", true, 0.03, false, false, true),
        [VideoModelId.MinimaxHailuo02] = new(VideoModelId.MinimaxHailuo02, VideoModelGroupId.Minimax, "MiniMax (Hailuo 02)", [6,10], ["512P","768P","1080p"], 6, "768P", false, 0.045), [VideoModelId.MinimaxHailuo02Pro] = new(VideoModelId.MinimaxHailuo02Pro, VideoModelGroupId.Minimax, "MiniMax Hailuo 02 Pro", [6], ["1080p"], 6, "1080p", false, 0.08), [VideoModelId.MinimaxH3] = new(VideoModelId.MinimaxH3, VideoModelGroupId.Minimax, "MiniMax H3", Enumerable.Range(5,11).ToArray(), ["768P","2K"], 5, "2K", false, 0.06), [VideoModelId.MinimaxH3Max] = new(VideoModelId.MinimaxH3Max, VideoModelGroupId.Minimax, "MiniMax H3 Max", Enumerable.Range(5,11).ToArray(), ["480P","768P","1080P"], 5, "768P", false, 0.08), [VideoModelId.Hailuo23Standard] = new(VideoModelId.Hailuo23Standard, VideoModelGroupId.Minimax, "Hailuo 2.3 Standard", [6,10], ["768P","1080P"], 6, "1080P", false), [VideoModelId.Hailuo23Pro] = new(VideoModelId.Hailuo23Pro, VideoModelGroupId.Minimax, "Hailuo 2.3 Pro", [6,10], ["768P","1080P"], 6, "1080P", false),
        [VideoModelId.Wan3Text] = new(VideoModelId.Wan3Text, VideoModelGroupId.Wan, "Wan " + Wan3Contract.Label(VideoModelId.Wan3Text), Wan3Contract.Durations, Wan3Contract.Resolutions, 5, "720p", true, 0.10),
        [VideoModelId.Wan3Frames] = new(VideoModelId.Wan3Frames, VideoModelGroupId.Wan, "Wan " + Wan3Contract.Label(VideoModelId.Wan3Frames), Wan3Contract.Durations, Wan3Contract.Resolutions, 5, "720p", true, 0.10, false, true, false),
        [VideoModelId.Wan3References] = new(VideoModelId.Wan3References, VideoModelGroupId.Wan, "Wan " + Wan3Contract.Label(VideoModelId.Wan3References), Wan3Contract.Durations, Wan3Contract.Resolutions, 5, "720p", true, 0.10, UsesReferences: false),
        [VideoModelId.Wan3File] = new(VideoModelId.Wan3File, VideoModelGroupId.Wan, "Wan " + Wan3Contract.Label(VideoModelId.Wan3File), Wan3Contract.Durations, Wan3Contract.Resolutions, 5, "720p", true, 0.10, UsesReferences: false),
        [VideoModelId.Wan3Link] = new(VideoModelId.Wan3Link, VideoModelGroupId.Wan, "Wan " + Wan3Contract.Label(VideoModelId.Wan3Link), Wan3Contract.Durations, Wan3Contract.Resolutions, 5, "720p", true, 0.10, UsesReferences: false),
        [VideoModelId.Wan3PrimeText] = new(VideoModelId.Wan3PrimeText, VideoModelGroupId.Wan, "Wan " + Wan3Contract.Label(VideoModelId.Wan3PrimeText), Wan3Contract.Durations, Wan3Contract.Resolutions, 5, "720p", true, 0.10),
        [VideoModelId.Wan3PrimeFrames] = new(VideoModelId.Wan3PrimeFrames, VideoModelGroupId.Wan, "Wan " + Wan3Contract.Label(VideoModelId.Wan3PrimeFrames), Wan3Contract.Durations, Wan3Contract.Resolutions, 5, "720p", true, 0.10, false, true, false),
        [VideoModelId.Wan3PrimeReferences] = new(VideoModelId.Wan3PrimeReferences, VideoModelGroupId.Wan, "Wan " + Wan3Contract.Label(VideoModelId.Wan3PrimeReferences), Wan3Contract.Durations, Wan3Contract.Resolutions, 5, "720p", true, 0.10, UsesReferences: false),
        [VideoModelId.Wan3PrimeFile] = new(VideoModelId.Wan3PrimeFile, VideoModelGroupId.Wan, "Wan " + Wan3Contract.Label(VideoModelId.Wan3PrimeFile), Wan3Contract.Durations, Wan3Contract.Resolutions, 5, "720p", true, 0.10, UsesReferences: false),
        [VideoModelId.Wan3PrimeLink] = new(VideoModelId.Wan3PrimeLink, VideoModelGroupId.Wan, "Wan " + Wan3Contract.Label(VideoModelId.Wan3PrimeLink), Wan3Contract.Durations, Wan3Contract.Resolutions, 5, "720p", true, 0.10, UsesReferences: false),
        [VideoModelId.Wan27] = new(VideoModelId.Wan27, VideoModelGroupId.Wan, "Wan 2.7", [5,10], ["1080p","720p"], 5, "1080p", false, 0.10), [VideoModelId.Wan27Reference] = new(VideoModelId.Wan27Reference, VideoModelGroupId.Wan, "Wan 2.7 Reference", Enumerable.Range(2,9).ToArray(), ["720p","1080p"], 5, "1080p", false, 0, false, false, true), [VideoModelId.Wan27Edit] = new(VideoModelId.Wan27Edit, VideoModelGroupId.Wan, "Wan 2.7 Edit", Enumerable.Range(2,9).ToArray(), ["1080p","720p"], 5, "1080p", false, 0.10, true, false, true),
        [VideoModelId.Wan26] = new(VideoModelId.Wan26, VideoModelGroupId.Wan, "Wan 2.6", [5,10,15], ["720p","1080p"], 5, "1080p"), [VideoModelId.Wan26Flash] = new(VideoModelId.Wan26Flash, VideoModelGroupId.Wan, "Wan 2.6 Flash", [5,10,15], ["720p","1080p"], 5, "1080p", true, 0, false, true, true), [VideoModelId.Wan26VideoEdit] = new(VideoModelId.Wan26VideoEdit, VideoModelGroupId.Wan, "Wan 2.6 Video-to-Video", [5,10], ["720p","1080p"], 5, "1080p", false, 0, true, false, true), [VideoModelId.Wan26FlashVideoEdit] = new(VideoModelId.Wan26FlashVideoEdit, VideoModelGroupId.Wan, "Wan 2.6 Flash Video-to-Video", [5,10], ["720p","1080p"], 5, "1080p", true, 0, true, false, true), [VideoModelId.Wan25] = new(VideoModelId.Wan25, VideoModelGroupId.Wan, "Wan 2.5", [5,10], ["720p","1080p"], 5, "1080p", false, 0, false, false, true),
        [VideoModelId.Wan22Turbo] = new(VideoModelId.Wan22Turbo, VideoModelGroupId.Wan, "Wan 2.2 Turbo", [5], ["480p","580p","720p"], 5, "720p"), [VideoModelId.Wan22Speech] = new(VideoModelId.Wan22Speech, VideoModelGroupId.Wan, "Wan 2.2 Speech-to-Video", [5], ["480p","580p","720p"], 5, "720p", true, 0, false, true, true), [VideoModelId.Wan22AnimateMove] = new(VideoModelId.Wan22AnimateMove, VideoModelGroupId.Wan, "Wan 2.2 Animate Move", [5], ["480p","580p","720p"], 5, "720p", false, 0, true, true, false), [VideoModelId.Wan22AnimateReplace] = new(VideoModelId.Wan22AnimateReplace, VideoModelGroupId.Wan, "Wan 2.2 Animate Replace", [5], ["480p","580p","720p"], 5, "720p", false, 0, true, true, false), [VideoModelId.WanVaceEdit] = new(VideoModelId.WanVaceEdit, VideoModelGroupId.Wan, "Wan VACE Edit", Enumerable.Range(2,9).ToArray(), ["720p"], 5, "720p", false, 0, true, false, true),
        [VideoModelId.RunwayGen4] = new(VideoModelId.RunwayGen4, VideoModelGroupId.Runway, "Runway", [5,10], ["720p","1080p"], 5, "1080p", false), [VideoModelId.RunwayAleph] = new(VideoModelId.RunwayAleph, VideoModelGroupId.Runway, "Runway Aleph Edit", [5], ["720p"], 5, "720p", false, 0, true, false, true),
        [VideoModelId.TopazVideoEnhance] = new(VideoModelId.TopazVideoEnhance, VideoModelGroupId.Enhance, "Topaz Video Enhance", [1], ["2x","4x"], 1, "2x", false, 0.02, true, false, false)
    };

    /// <summary>
    /// Lists the model ids each group offers, in the order ForGroup returns them. One id may sit in
    /// several lists while its definition records a single group. KlingO3ProEdit appears under both
    /// KlingVideo and VideoEdit, and Veo31 under both Veo and GeminiOmni, but their definitions say
    /// KlingVideo and GeminiOmni. The Veo key has no matching group definition. Every id listed
    /// here must also be a key in Definitions, because ForGroup resolves each one through Get and
    /// would throw on a missing id.
    /// </summary>
    private static readonly IReadOnlyDictionary<VideoModelGroupId, IReadOnlyList<VideoModelId>> GroupModels = new Dictionary<VideoModelGroupId, IReadOnlyList<VideoModelId>>
    {
        [VideoModelGroupId.Vidu] = [ VideoModelId.ViduQ4Image, VideoModelId.ViduQ4References ],
        [VideoModelGroupId.KlingVideo] = [ VideoModelId.Kling4Text, VideoModelId.Kling4Image, VideoModelId.Kling4Edit, VideoModelId.Kling4References, VideoModelId.Kling4Keyframes, VideoModelId.Kling4FlashText, VideoModelId.Kling4FlashImage, VideoModelId.Kling4FlashReferences, VideoModelId.Kling4FlashEdit, VideoModelId.KlingO3, VideoModelId.KlingO3ProEdit, VideoModelId.KlingO3Edit, VideoModelId.KlingO1Edit, VideoModelId.Kling30, VideoModelId.Kling3Turbo, VideoModelId.Kling26, VideoModelId.Kling25Turbo, VideoModelId.Kling21Master, VideoModelId.Kling21Pro, VideoModelId.Kling21Standard, VideoModelId.KlingMotionTransfer, VideoModelId.Kling26MotionControl ],
        [VideoModelGroupId.VideoEdit] = [ VideoModelId.KlingO3ProEdit, VideoModelId.KlingO3Edit, VideoModelId.KlingO1Edit, VideoModelId.GeminiOmniFlashEdit, VideoModelId.GrokImagineEdit, VideoModelId.Flux3VideoEdit, VideoModelId.Flux3Edit, VideoModelId.Seedance25Edit, VideoModelId.Seedance20FastEdit, VideoModelId.Seedance20Edit, VideoModelId.Seedance20MiniEdit, VideoModelId.Wan27Edit, VideoModelId.Wan26FlashVideoEdit, VideoModelId.Wan26VideoEdit, VideoModelId.Wan22AnimateReplace, VideoModelId.WanVaceEdit, VideoModelId.RunwayAleph ],

        [VideoModelGroupId.KlingElements] = [ VideoModelId.KlingO1Elements, VideoModelId.KlingO3Elements, VideoModelId.KlingO3Elements4K ],
        [VideoModelGroupId.KlingLipSync] = [ VideoModelId.KlingLipSyncAudio, VideoModelId.KlingLipSyncText, VideoModelId.OmniHuman15, VideoModelId.OmniHuman2, VideoModelId.SyncLipSyncV3, VideoModelId.SyncLipSyncV3Image, VideoModelId.KlingAvatarStandard, VideoModelId.KlingAvatarPro ],
        [VideoModelGroupId.Veo] = [ VideoModelId.Veo31Fast, VideoModelId.Veo31, VideoModelId.Veo31Lite ],
        [VideoModelGroupId.GeminiOmni] = [ VideoModelId.Omni12Text, VideoModelId.Omni12Image, VideoModelId.Omni12References, VideoModelId.Omni12Edit, VideoModelId.Omni12Extend, VideoModelId.Omni12Upscale, VideoModelId.GeminiOmniFlash, VideoModelId.GeminiOmniFlashImage, VideoModelId.GeminiOmniFlashReference, VideoModelId.GeminiOmniFlashEdit, VideoModelId.Veo31Fast, VideoModelId.Veo31, VideoModelId.Veo31Lite ],
        [VideoModelGroupId.Sora] = [ VideoModelId.Sora2 ],
        [VideoModelGroupId.Grok] = [ VideoModelId.GrokImagine15, VideoModelId.Grok15LiteText, VideoModelId.Grok15LiteImage, VideoModelId.Grok15Keyframes, VideoModelId.GrokImagine, VideoModelId.GrokImagineEdit ],
        [VideoModelGroupId.Pixverse] = [ VideoModelId.Pixverse6MaxText, VideoModelId.Pixverse6MaxImage ],
        [VideoModelGroupId.Flux] = [ VideoModelId.FluxMaxText, VideoModelId.FluxMaxImage, VideoModelId.FluxMaxKeyframes, VideoModelId.Flux3, VideoModelId.Flux3VideoEdit, VideoModelId.Flux3Edit ],
        [VideoModelGroupId.Seedance] = [ VideoModelId.Seedance25, VideoModelId.Seedance25Edit, VideoModelId.Seedance20Fast, VideoModelId.Seedance20, VideoModelId.Seedance20Mini, VideoModelId.Seedance15Pro, VideoModelId.Seedance20FastEdit, VideoModelId.Seedance20Edit, VideoModelId.Seedance20MiniEdit ],
        [VideoModelGroupId.Minimax] = [ VideoModelId.H3TurboText, VideoModelId.H3TurboImage, VideoModelId.H3TurboReferences, VideoModelId.H3TurboExtend, VideoModelId.MinimaxH3Max, VideoModelId.MinimaxH3, VideoModelId.Hailuo23Pro, VideoModelId.Hailuo23Standard, VideoModelId.MinimaxHailuo02Pro, VideoModelId.MinimaxHailuo02 ],
        [VideoModelGroupId.Wan] = [ VideoModelId.Wan3Text, VideoModelId.Wan3Frames, VideoModelId.Wan3References, VideoModelId.Wan3File, VideoModelId.Wan3Link, VideoModelId.Wan3PrimeText, VideoModelId.Wan3PrimeFrames, VideoModelId.Wan3PrimeReferences, VideoModelId.Wan3PrimeFile, VideoModelId.Wan3PrimeLink, VideoModelId.Wan27, VideoModelId.Wan27Reference, VideoModelId.Wan27Edit, VideoModelId.Wan26Flash, VideoModelId.Wan26, VideoModelId.Wan26FlashVideoEdit, VideoModelId.Wan26VideoEdit, VideoModelId.Wan25, VideoModelId.Wan22Turbo, VideoModelId.Wan22Speech, VideoModelId.Wan22AnimateMove, VideoModelId.Wan22AnimateReplace, VideoModelId.WanVaceEdit ],
        [VideoModelGroupId.Runway] = [ VideoModelId.RunwayGen4, VideoModelId.RunwayAleph ],
        [VideoModelGroupId.Enhance] = [ VideoModelId.TopazVideoEnhance, VideoModelId.KieVideoUpscale ]
    };

    /// <summary>
    /// Copies the dictionary's values into a new array on every access. Each read allocates, and
    /// writing into the returned array leaves the catalog unchanged. It returns every definition,
    /// whichever group lists name it or whether any list names it at all, so it can hold models
    /// that ForGroup never returns for any group.
    /// </summary>
    public static IReadOnlyCollection<VideoModelDefinition> All => Definitions.Values.ToArray();
    /// <summary>
    /// Reads the dictionary indexer directly with no fallback. An id without an entry throws
    /// KeyNotFoundException rather than returning null. ForGroup calls this for every listed id, so
    /// one id missing from Definitions makes that whole group's listing fail. Use FindByDisplayName
    /// when absence must be tolerated.
    /// </summary>
    public static VideoModelDefinition Get(VideoModelId id) => Definitions[id];
    /// <summary>
    /// Redirects Veo to GeminiOmni before matching and passes every other id through unchanged. The
    /// search then scans the fifteen group definitions in order. For example, GetGroup(Veo) returns
    /// the entry labelled "Gemini", whose listed model id is GeminiOmniFlash. First throws
    /// InvalidOperationException when nothing matches, which happens for any group id other than
    /// Veo that has no entry in GroupDefinitions.
    /// </summary>
    public static VideoModelGroupDefinition GetGroup(VideoModelGroupId id) => GroupDefinitions.First(group => group.Id == (id == VideoModelGroupId.Veo ? VideoModelGroupId.GeminiOmni : id));
    /// <summary>
    /// First replaces the legacy label "Kling Lip Sync", in any letter case, with "Lip Sync". It
    /// then compares against each group's label ignoring case and returns the first match, or null
    /// when none matches. For example, "kling lip sync" becomes "Lip Sync" and finds the
    /// KlingLipSync group, and "flux" matches "FLUX". A null argument throws
    /// NullReferenceException, because Equals is called on it. No label maps to the Veo group,
    /// since Veo has no definition.
    /// </summary>
    public static VideoModelGroupDefinition? FindGroupByDisplayName(string displayName)
        => GroupDefinitions.FirstOrDefault(group => group.DisplayName.Equals(displayName.Equals("Kling Lip Sync", System.StringComparison.OrdinalIgnoreCase) ? "Lip Sync" : displayName, System.StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Looks up the group's id list and resolves each id through Get. It builds a new array on
    /// every call, in list order, and returns an empty array for a group id with no list. This does
    /// not follow the Veo redirect in GetGroup: ForGroup(Veo) yields only the three VEO
    /// definitions, while the Gemini group that GetGroup(Veo) returns lists thirteen models,
    /// including those three.
    /// </summary>
    public static IReadOnlyList<VideoModelDefinition> ForGroup(VideoModelGroupId id) => GroupModels.TryGetValue(id, out var models) ? models.Select(Get).ToArray() : [];
    /// <summary>
    /// Scans every definition and returns the first whose display name equals the argument,
    /// ignoring case, or null when none does. It is a linear search over all entries. If two
    /// definitions shared a display name, the one returned would depend on dictionary enumeration
    /// order. Names for entries built by FalCatalogVideo.Definition come from that helper, so they
    /// can only be matched by the exact text it produces.
    /// </summary>
    public static VideoModelDefinition? FindByDisplayName(string displayName)
        => Definitions.Values.FirstOrDefault(model => model.DisplayName.Equals(displayName, System.StringComparison.OrdinalIgnoreCase));
}
