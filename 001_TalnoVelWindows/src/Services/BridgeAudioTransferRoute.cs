/*
 * Picks the destination for bridge audio and the model and provider that handle it, falling back
 * to Kling audio lip sync when nothing more specific applies. Voice-clone targets skip the catalog
 * entirely. Otherwise, models the provider supports are checked in order for reference, avatar and
 * then lip-sync handling.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed record BridgeAudioTransferRoute(VideoModelId Model, AIProvider Provider, BridgeAudioDestination Destination)
{
    public static BridgeAudioTransferRoute Resolve(VideoModelId model, AIProvider provider, bool voiceCloneTarget = false)
    {
        if (voiceCloneTarget)
            return new BridgeAudioTransferRoute(model, AIProvider.Fal, BridgeAudioDestination.VoiceCloneTarget);

        if (ProviderModelCatalog.Supports(provider, model))
        {
            // This throwaway options value exists only so the Seedance validator can report
            // whether this provider and model have reference limits.
            var probe = new VideoGenerationOptions(model, "", 5, "16:9", "720p", true, null, null, null, null, null,
                null, null, null, false, "Video", true, null, null, "genshin_klee2", "en", 1d, true, null, null,
                null, null, null, null, 0, null);
            if (FalCatalogVideo.Get(model)?.MaxAudioRefs > 0 ||
                SeedanceReferenceValidator.GetLimits(provider, probe) is not null)
                return new BridgeAudioTransferRoute(model, provider, BridgeAudioDestination.Reference);

            if (model is VideoModelId.KlingAvatarStandard or VideoModelId.KlingAvatarPro or VideoModelId.OmniHuman15
                or VideoModelId.Wan22Speech)
                return new BridgeAudioTransferRoute(model, provider, BridgeAudioDestination.Avatar);

            if (model == VideoModelId.SyncLipSyncV3)
                return new BridgeAudioTransferRoute(model, provider, BridgeAudioDestination.LipSync);

            // Kling V2.1 models are redirected to the lip-sync audio model, but only when the
            // provider offers that model.
            if (model is VideoModelId.KlingV21Standard or VideoModelId.KlingV21Pro &&
                ProviderModelCatalog.Supports(provider, VideoModelId.KlingLipSyncAudio))
                return new BridgeAudioTransferRoute(VideoModelId.KlingLipSyncAudio, provider, BridgeAudioDestination.LipSync);
        }

        // If the provider lacks the lip-sync model, the route carries the enum's default provider
        // value instead of the requested one.
        return new BridgeAudioTransferRoute(VideoModelId.KlingLipSyncAudio,
            ProviderModelCatalog.Supports(provider, VideoModelId.KlingLipSyncAudio) ? provider : default,
            BridgeAudioDestination.LipSync);
    }
}
