namespace TalnoVel.Windows.Models;

/// <summary>
/// Names the hosted services the tool can call. Adding a member changes the numbers of any that
/// follow, so stored numeric values would shift.
/// </summary>
public enum AIProvider
{
    Fal,
    Kie,
    Replicate,
    Runware,
    WaveSpeed
}

public enum AudioGenerationMode
{
    TextToSpeech,
    VoiceClone,
    Music,
    SoundEffects
}

/// <summary>
/// Members keep their declared order. Inserting one in the middle renumbers later entries wherever
/// they are stored as integers.
/// </summary>
public enum AudioModelId
{
    Gemini31FlashTts,
    MinimaxSpeech28Hd,
    ElevenLabsV3,
    Qwen3Tts06B,
    Qwen3Tts17B,
    MinimaxVoiceClone,
    Suno,
    Gemini38FlashTts,
    ChatterboxHdSpeechToSpeech,
    Gemini38FlashLiteTts,
    ElevenV4,
    ElevenV4Turbo,
    ElevenEffectsV3,
    SunoSpeech,
    HeygenVoice,
    HeygenVoiceTurbo
}

public enum BifrostHotkeyAction
{
    ImageToImage,
    ImageToVideo,
    VideoToVideo
}

/// <summary>
/// New image models go at the end, so the integer values of existing members never change.
/// </summary>
public enum ImageModelId
{
    NanoBananaLite,
    NanoBanana2,
    NanoBananaPro,
    GptImage2,
    Flux2MaxEdit,
    FluxInpaint,
    GrokImagine,
    Seedream45,
    Seedream5Lite,
    GptImage25Flare,
    GptImage25Sunburst,
    GrokImagine2,
    TopazImageEnhance,
    Seedream5Pro,
    Seedream5Flash,
    NanoBanana21,
    GptImage26Flare,
    GptImage26Sunburst,
    GptImage26Economy,
    Flux3Klein,
    MinimaxH3Image,
    MinimaxH3ImageHighspeed,
    Seedream55,
    Seedream55Layerize,
    Krea3
}

/// <summary>
/// Automatic lets the receiving code pick the slot; every other member names one fixed input slot.
/// </summary>
public enum MediaInputTarget
{
    Automatic,
    ImageReferences,
    VideoStartFrame,
    VideoEndFrame,
    KlingElement,
    LipSyncSourceVideo,
    LipSyncAudio,
    MotionCharacterImage,
    MotionReferenceVideo,
    KlingEditSourceVideo,
    KlingEditImageReference,
    MediaImageReference,
    MediaVideoReference,
    MediaAudioReference,
    AvatarImage,
    AvatarAudio,
    AudioVoiceSample,
    SunoImageReference,
    SunoVideoReference,
    SunoAudioReference,
    SpeechSourceRecording
}

/// <summary>
/// Says which input a video model needs before it can be submitted.
/// </summary>
public enum ProviderVideoInputKind
{
    PromptOrImage,
    ImageRequired,
    VideoRequired,
    ReferenceMedia
}

public enum UsageCategory
{
    Image,
    Video,
    Audio,
    Tools
}

/// <summary>
/// Groups video models by family for display.
/// </summary>
public enum VideoModelGroupId
{
    KlingVideo,
    KlingElements,
    KlingLipSync,
    Veo,
    GeminiOmni,
    Sora,
    Grok,
    Seedance,
    Minimax,
    Wan,
    Enhance,
    Flux,
    Pika,
    Runway,
    VideoTools,
    VideoEdit,
    Vidu,
    Pixverse
}

/// <summary>
/// Several members share a family and differ only by input mode, such as text, image, references or
/// edit. A new member should be added at the end.
/// </summary>
public enum VideoModelId
{
    Kling30,
    KlingO3,
    KlingO3Edit,
    KlingO1Edit,
    Kling26,
    KlingMotionTransfer,
    KlingO1Elements,
    KlingO3Elements,
    KlingO3Elements4K,
    KlingLipSyncAudio,
    KlingLipSyncText,
    Veo31,
    Veo31Fast,
    GeminiOmniFlash,
    GeminiOmniFlashImage,
    GeminiOmniFlashReference,
    GeminiOmniFlashEdit,
    Sora2,
    GrokImagine15,
    GrokImagine,
    GrokImagineEdit,
    Seedance20Fast,
    Seedance20,
    Seedance20Mini,
    Seedance20FastEdit,
    Seedance20Edit,
    Seedance20MiniEdit,
    MinimaxHailuo02,
    Wan27,
    Wan27Reference,
    Wan27Edit,
    TopazVideoEnhance,
    Kling3Turbo,
    Kling25Turbo,
    Kling21Master,
    Kling21Pro,
    Kling21Standard,
    Kling30FourK,
    KlingO3ProEdit,
    SyncLipSyncV3Image,
    KlingAvatarStandard,
    KlingAvatarPro,
    Kling26MotionControl,
    Veo31Lite,
    Sora2Pro,
    Flux3,
    Flux3Edit,
    Flux3VideoEdit,
    Pika22,
    Seedance25,
    Seedance25Edit,
    Seedance15Pro,
    MinimaxHailuo02Pro,
    MinimaxH3,
    MinimaxH3Max,
    Hailuo23Standard,
    Hailuo23Pro,
    Wan26,
    Wan26Flash,
    Wan26VideoEdit,
    Wan26FlashVideoEdit,
    Wan25,
    Wan22Turbo,
    Wan22Speech,
    Wan22AnimateMove,
    Wan22AnimateReplace,
    WanVaceEdit,
    RunwayGen4,
    RunwayAleph,
    OmniHuman15,
    OmniHuman2,
    SyncLipSyncV3,
    ViduQ4Image,
    ViduQ4References,
    Kling4Text,
    Kling4References,
    Kling4Keyframes,
    Kling4Image,
    Kling4Edit,
    Wan3Text,
    Wan3Frames,
    Wan3References,
    Wan3File,
    Wan3Link,
    Wan3PrimeText,
    Wan3PrimeFrames,
    Wan3PrimeReferences,
    Wan3PrimeFile,
    Wan3PrimeLink,
    Kling4FlashText,
    Kling4FlashImage,
    Kling4FlashReferences,
    Kling4FlashEdit,
    Omni12Text,
    Omni12Image,
    Omni12References,
    Omni12Edit,
    Omni12Extend,
    Omni12Upscale,
    H3TurboText,
    H3TurboImage,
    H3TurboReferences,
    H3TurboExtend,
    FluxMaxText,
    FluxMaxImage,
    FluxMaxKeyframes,
    Pixverse6MaxText,
    Pixverse6MaxImage,
    Grok15LiteText,
    Grok15LiteImage,
    Grok15Keyframes,
    KieVideoUpscale
}
