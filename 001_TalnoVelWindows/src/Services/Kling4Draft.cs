using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// Complete Kling 4 intent — the chat consumes this, never bare asset lists, so
/// routing and payload serialization cannot desynchronize.
public sealed record Kling4Draft
{
    public IReadOnlyList<Kling4Asset> Images { get; init; } = Array.Empty<Kling4Asset>();
    public IReadOnlyList<Kling4Asset> Videos { get; init; } = Array.Empty<Kling4Asset>();
    public IReadOnlyList<Kling4Asset> Voices { get; init; } = Array.Empty<Kling4Asset>();
    public IReadOnlyList<Kling4Element> Elements { get; init; } = Array.Empty<Kling4Element>();

    /// First-middle endpoints, in conductor order; supplied sequentially, never
    /// populated while a non-empty shot plan exists.
    public Kling4Asset? First { get; init; }
    public IReadOnlyList<Kling4Asset> Middle { get; init; } = Array.Empty<Kling4Asset>();
    public Kling4Asset? Last { get; init; }

    /// Flash Edit's source clip, sent to fal as `video_url`; `Videos` then
    /// carries only its optional style-and-motion references (fal allows 0-4).
    public Kling4Asset? FlashEditSource { get; init; }

    /// API default is original sound ON; false sends `keep_original_sound:
    /// false` only on Pro/4K multi-shot payloads.
    public bool KeepOriginalSound { get; init; }

    /// Queue picker intent: `force_no_speech` on regular single-shot Flash
    /// payloads, including Flash Edit.
    public bool NoSpeech { get; init; }

    /// A non-empty ordered conductor plan replaces the prompt and every attached
    /// asset, including endpoints and voice blocks — fal/KIE police all-or-none.
    public IReadOnlyList<KlingShotInput>? Shots { get; init; }

    /// Every asset the given model's contract submits.
    public IReadOnlyList<Kling4Asset> Assets(VideoModelId id)
    {
        if (Kling4Contract.IsFlash(id))
        {
            IReadOnlyList<Kling4Asset>? flash = id switch
            {
                VideoModelId.Kling4FlashImage => First is { } f ? [f] : Array.Empty<Kling4Asset>(),
                VideoModelId.Kling4FlashEdit => FlashInputs(id, AIProvider.Fal).Assets(VideoModelId.Kling4Edit),
                VideoModelId.Kling4FlashText /* no media at all */ => Array.Empty<Kling4Asset>(),
                _ => null,
            };
            // A null here means a Flash model without its own case, such as Flash References,
            // which falls through to the full material list below.
            if (flash is not null) return flash;
        }
        return id switch
        {
            VideoModelId.Kling4Image => new[] { First, Last }.OfType<Kling4Asset>().ToArray(),
            VideoModelId.Kling4Text => Array.Empty<Kling4Asset>(),
            VideoModelId.Kling4Keyframes => new[] { First }.OfType<Kling4Asset>()
                .Concat(Middle)
                .Concat(new[] { Last }.OfType<Kling4Asset>()).ToArray(),
            _ => Images
                .Concat(Videos)
                .Concat(Voices)
                .Concat(Elements.SelectMany(e => e.Images.Concat(new[] { e.Video, e.Voice }.OfType<Kling4Asset>())))
                .ToArray(),
        };
    }

    /// The submitted inputs for a model's own contract; payload and the chat's
    /// request identity must agree on the same bytes.
    public Kling4Draft FlashInputs(VideoModelId model, AIProvider provider) => this with
    {
        // fal has no start-end-frames entry: references-mode endpoints upload but never reach the payload.
        First = model == VideoModelId.Kling4FlashImage ||
            (model == VideoModelId.Kling4FlashReferences && provider == AIProvider.Fal) ? First : null,
        Last = null, Middle = Array.Empty<Kling4Asset>(), Shots = null, Voices = Array.Empty<Kling4Asset>(),
        Videos = model == VideoModelId.Kling4FlashEdit && FlashEditSource is { } src
            ? new[] { src }.Concat(Videos).ToArray() : Videos,
        // fal has no element voice binding; bare voice_N cannot match the
        // payload's bracketed @Voice alias and failed as an unknown reference.
        Elements = provider == AIProvider.Fal
            ? Elements.Select(e => e with { Voice = null, VoiceId = null }).ToArray() : Elements,
    };

    /// <summary>
    /// Sums top-level Videos plus each element's video; elements without a video add nothing. KIE
    /// bills Flash References on this wider total.
    /// </summary>
    public double VideoSeconds =>
        Videos.Concat(Elements.Select(e => e.Video).OfType<Kling4Asset>()).Sum(e => e.Seconds);
    /// Request-file field `video_urls`: every provider schema grew this as
    /// required for References and Flash References. Plan clips and voice
    /// references do not belong here.
    public double ReferenceVideoSeconds => Videos.Sum(e => e.Seconds);
    /// KIE adapts service-submitted `video_list` inputs: this subset is billed
    /// and capped even when the prompt also names `video_1`.
    public double KieBillableInputSeconds(VideoModelId model) => model switch
    {
        VideoModelId.Kling4References => ReferenceVideoSeconds,
        VideoModelId.Kling4FlashReferences => VideoSeconds,
        _ => 0,
    };
    /// <summary>
    /// Counts each element once, not its inner images, video or voice.
    /// </summary>
    public int MaterialCount => Images.Count + Videos.Count + Voices.Count + Elements.Count;
}
