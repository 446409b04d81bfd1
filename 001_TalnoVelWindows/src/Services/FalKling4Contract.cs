/*
 * Maps Kling 4 video options onto fal.ai endpoints, checks them against fal.ai's limits, estimates
 * cost and builds the request payload. Flash modes are first projected onto their standard modes
 * with Flash-specific inputs, so most rules and payload fields are shared. Request always calls
 * Validate first, so the payload code can rely on the checked invariants. Prompt text passes
 * through Translate before it is sent, and Validate runs the same translation so it can fail
 * early.
 */
using System.Text.RegularExpressions;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class FalKling4Contract
{
    /// <summary>
    /// Any model not listed, including other Kling 4 modes, throws here; Validate relies on this as
    /// its first check.
    /// </summary>
    public static string Endpoint(VideoModelId id) => id switch
    {
        VideoModelId.Kling4FlashText => "kling/v4/flash/text-to-video",
        VideoModelId.Kling4FlashImage => "kling/v4/flash/image-to-video",
        VideoModelId.Kling4FlashReferences => "kling/v4/flash/reference-to-video",
        VideoModelId.Kling4FlashEdit => "kling/v4/flash/video-to-video",
        VideoModelId.Kling4Text => "kling/v4/text-to-video",
        VideoModelId.Kling4Image => "kling/v4/image-to-video",
        VideoModelId.Kling4References => "kling/v4/reference-to-video",
        VideoModelId.Kling4Edit => "kling/v4/video-to-video/edit",
        _ => throw new ArgumentException("This Kling 4 mode is unavailable on fal.ai.")
    };

    /// <summary>
    /// For standard, non-Edit modes with shots, the shot durations are summed: shots of 4 and 6
    /// seconds give 10, and o.Duration is ignored. Otherwise o.Duration is used.
    /// </summary>
    public static int OutputDuration(VideoGenerationOptions o) =>
        !Kling4Contract.IsFlash(o.Model) && o.Model != VideoModelId.Kling4Edit
        && o.Kling4?.Shots is { Count: > 0 } shots ? shots.Sum(x => x.Duration) : o.Duration;

    public static GenerationCostEstimate Estimate(VideoGenerationOptions o)
    {
        var flash = Kling4Contract.IsFlash(o.Model);
        if (flash) o = ProjectFlash(o);
        var d = o.Kling4 ?? new();
        var gross = OutputDuration(o);
        // cap is the input-video seconds the price counts: VideoSeconds for References, and for
        // Edit either VideoSeconds (Flash) or ReferenceVideoSeconds (standard). Other modes use 0.
        var cap = o.Model == VideoModelId.Kling4References ? d.VideoSeconds :
            o.Model == VideoModelId.Kling4Edit ? flash ? d.VideoSeconds : d.ReferenceVideoSeconds : 0;
        var audio = o.Model == VideoModelId.Kling4Edit || cap > 0;
        // Example: a standard 720p References run of 10 seconds with 4 video seconds is
        // audio-priced at .094. The cost is .094 × max(20, 14) = 1.88. A standard 1080p Text run
        // of 10 seconds is priced at .235 × 10 = 2.35.
        var rate = flash ? audio ? .063 : .094 : o.Resolution == "1080p" ? audio ? .141 : .235 : audio ? .094 : .157;
        return new(rate, rate * (audio ? Math.Max(gross * 2, gross + cap) : gross), "USD", "second");
    }

    private static VideoGenerationOptions ProjectFlash(VideoGenerationOptions o) =>
        o with
        {
            Model = Kling4Contract.StandardMode(o.Model),
            Kling4 = (o.Kling4 ?? new()).FlashInputs(o.Model, AIProvider.Fal)
        };

    public static void Validate(VideoGenerationOptions o)
    {
        Endpoint(o.Model);
        var flash = Kling4Contract.IsFlash(o.Model);
        // Flash-only checks run on the projected options, so Model now holds the standard mode
        // while flash still remembers the original.
        if (flash)
        {
            if (o.Model == VideoModelId.Kling4FlashEdit && o.Kling4?.FlashEditSource is null)
                throw new ArgumentException("Add the Source video to edit.");
            o = ProjectFlash(o);
            // The translated prompt is thrown away, so this call only matters for any exception it
            // raises.
            if (o.Model == VideoModelId.Kling4Image)
                Kling4Contract.TranslatedPrompt(PromptReferenceRepair.Clean(o.Prompt),
                    VideoModelId.Kling4Keyframes, o.Kling4);
            if (o.Resolution != "720p" || o.Duration is < 3 or > 20)
                throw new ArgumentException("Kling Flash supports 720p and 3–20 seconds.");
            // The 20.05 and 8.05 values give 0.05 seconds of slack over the stated 20 and 8 second
            // limits.
            if ((o.Model is VideoModelId.Kling4References or VideoModelId.Kling4Edit)
                && (o.Kling4.VideoSeconds > 20.05 || o.Kling4.Elements.Any(e => e.Video?.Seconds > 8.05)))
                throw new ArgumentException("Kling Flash clips share 20 seconds; video elements must be 3–8 seconds.");
        }
        var d = o.Kling4 ?? new();
        // Edit ignores shots entirely, matching the way OutputDuration and Request treat it.
        IReadOnlyList<KlingShotInput> shots = o.Model == VideoModelId.Kling4Edit ? [] : d.Shots ?? [];
        if (shots.Count == 0 && (!flash || o.Model != VideoModelId.Kling4Image)
            && string.IsNullOrWhiteSpace(o.Prompt)) throw new ArgumentException("Enter a prompt or add shot prompts.");
        // Length is counted in runes, so a character outside the basic plane counts once. NoSpeech
        // adds a fixed 51 to each count because Request then appends a suffix to every prompt.
        if (o.Prompt.EnumerateRunes().Count() + (d.NoSpeech ? 51 : 0) > 26000)
            throw new ArgumentException("Kling 4 on fal.ai: maximum 26000 prompt characters.");
        var gross = OutputDuration(o);
        if (gross is < 3 or > 30 || o.Resolution is not ("720p" or "1080p")) throw new ArgumentException("Kling 4: choose 3–30 seconds and 720p or 1080p.");
        foreach (var s in shots) if (string.IsNullOrWhiteSpace(s.Prompt)
            || s.Prompt.EnumerateRunes().Count() + (d.NoSpeech ? 51 : 0) > 512 || s.Duration is < 1 or > 30)
            throw new ArgumentException("Each shot needs 1–512 characters and 1–30 seconds; total 3–30 seconds.");
        if (o.Model == VideoModelId.Kling4Image && d.First is null) throw new ArgumentException("Add the Start frame.");
        if (!flash && o.Model == VideoModelId.Kling4Edit && d.Videos.Count != 1) throw new ArgumentException("Kling 4 Edit requires exactly one Source video.");
        // Reference and Edit modes share the caps on images, elements and materials. A References
        // start frame counts toward both the image and material limits.
        if (o.Model is VideoModelId.Kling4References or VideoModelId.Kling4Edit)
        {
            if (d.Images.Count + (o.Model == VideoModelId.Kling4References && d.First is not null ? 1 : 0)
                is > 10 || d.Elements.Count > 7 || d.MaterialCount + (d.First is null ? 0 : 1) > 15)
                throw new ArgumentException("Kling 4: up to 10 images, 7 elements and 15 materials.");
            if (d.Voices.Count > 0) throw new ArgumentException("fal.ai uses an Element Voice ID. Remove standalone Voice refs or use KIE.ai.");
            if (d.Videos.Count + d.Elements.Count(e => e.Video is not null) > 5
                || (d.Elements.Count(e => e.Video is not null) > 3 || d.VideoSeconds > 30.05))
                throw new ArgumentException("Videos and video elements share 5 clips / 30 seconds.");
            if (d.Elements.Count(e => !string.IsNullOrWhiteSpace(e.VoiceId)) > 3)
                throw new ArgumentException("Up to three elements can carry a Voice ID.");
            // Each element must be either a single video with no images, or 2–4 images, where the
            // first is the front view.
            foreach (var e in d.Elements)
            {
                if (e.Voice is not null) throw new ArgumentException("On fal.ai use an Element Voice ID instead of an audio file.");
                if (e.Video is not null && (!flash && o.Model == VideoModelId.Kling4Edit || e.Images.Count > 0))
                    throw new ArgumentException("Edit accepts image Elements only. Use either images or one video per reference Element.");
                if (e.Video is null && e.Images.Count is < 2 or > 4)
                    throw new ArgumentException("Image Elements need a front view and 1–3 additional views.");
            }
        }
        // A References start frame is not included in Assets, so it is appended here to get the
        // same size checks.
        foreach (var a in d.Assets(o.Model).Concat(o.Model == VideoModelId.Kling4References && d.First is not null ? [d.First] : []))
        {
            // Size limits are in bytes: 31457280 is 30 MB. Dimensions are checked only when both
            // width and height are known. Max(h, 1) avoids dividing by zero. For example,
            // 1920×1080 (ratio 1.78) passes, while 300×900 (ratio 0.33) fails.
            if (a.Kind == "image" && (a.Bytes > 31457280 || a.Width is int w && a.Height is int h
                && (Math.Min(w, h) < 300 || (double)w / Math.Max(h, 1) is < .4 or > 2.5)))
                throw new ArgumentException("Kling 4 images: maximum 30 MB, minimum 300 px per side, ratio 0.4–2.5.");
            // NaN or infinite durations are rejected. 314572800 bytes is 300 MB. Sides must fall
            // between 700 and 4553 px.
            if (a.Kind == "video" && (!double.IsFinite(a.Seconds) || a.Seconds is < 3 or > 30.05
                || a.Bytes > 314572800
                || a.Width is int vw && a.Height is int vh
                && (Math.Min(vw, vh) < 700 || Math.Max(vw, vh) > 4553
                || (double)vw / Math.Max(vh, 1) is < .4 or > 2.5)))
                throw new ArgumentException("Kling 4 on fal.ai: video 3–30s, sides 700–4553 px, maximum 300 MB. Use Trim.");
        }
        Translate(o.Prompt, o.Model, d);
        foreach (var s in shots) Translate(s.Prompt, o.Model, d);
    }

    private static string Translate(string text, VideoModelId id, Kling4Draft d)
    {
        text = PromptReferenceRepair.Clean(text);
        // Image mode rewrites the frame tokens into plain words and returns early, skipping
        // TranslatedPrompt and the @Image/@Video renaming.
        if (id == VideoModelId.Kling4Image)
            return text.Replace("@first_frame", "the start frame", StringComparison.OrdinalIgnoreCase)
                .Replace("@last_frame", "the end frame", StringComparison.OrdinalIgnoreCase);
        if (id == VideoModelId.Kling4References && d.First is not null)
            text = text.Replace("@first_frame", "the start frame", StringComparison.OrdinalIgnoreCase);
        // Edit prompts are translated as References prompts.
        text = Kling4Contract.TranslatedPrompt(text, id == VideoModelId.Kling4Edit ? VideoModelId.Kling4References : id, d);
        // Tokens are case-folded into fal's form: "@image_3" becomes "@Image3" and "@VIDEO_2"
        // becomes "@Video2".
        return Regex.Replace(Regex.Replace(text, @"@image_(\d+)", "@Image$1", RegexOptions.IgnoreCase),
            @"@video_(\d+)", "@Video$1", RegexOptions.IgnoreCase);
    }

    public static MediaGenerationRequest Request(VideoGenerationOptions o)
    {
        Validate(o);
        // The endpoint is read before projection, so Flash modes still target their Flash endpoint
        // while the payload uses the standard-mode rules.
        var e = Endpoint(o.Model);
        var flash = Kling4Contract.IsFlash(o.Model);
        if (flash) o = ProjectFlash(o);
        var d = o.Kling4 ?? new();
        string Adapt(string value) =>
            Translate(value, o.Model, d) + (d.NoSpeech ? "\nNo speech, dialogue or singing. Ambient sound only." : "");
        var input = new Dictionary<string, object> { ["duration"] = OutputDuration(o), ["resolution"] = o.Resolution };
        // Shots take precedence: with at least one shot, only multi_prompt is sent and o.Prompt is
        // left out.
        if (o.Model != VideoModelId.Kling4Edit && d.Shots is { Count: > 0 } shots)
            input["multi_prompt"] = shots.Select(s => new { prompt = Adapt(s.Prompt), duration = s.Duration }).ToArray();
        else if (!flash || o.Model != VideoModelId.Kling4Image || o.Prompt.Length > 0 || d.NoSpeech)
            input["prompt"] = Adapt(o.Prompt);
        if (o.Model is VideoModelId.Kling4Text or VideoModelId.Kling4References)
            input["aspect_ratio"] = o.Model == VideoModelId.Kling4Text && o.AspectRatio == "auto" ? "16:9" : o.AspectRatio;
        // Validate has already required a start frame for this mode, so First is non-null here.
        if (o.Model == VideoModelId.Kling4Image) { input["start_image_url"] = d.First!.Path; if (d.Last is not null) input["end_image_url"] = d.Last.Path; }
        // The first video is always the edit source. Only Flash sends any further videos, as
        // video_urls.
        if (o.Model == VideoModelId.Kling4Edit) { input["video_url"] = d.Videos[0].Path; if (flash && d.Videos.Count > 1) input["video_urls"] = d.Videos.Skip(1).Select(a => a.Path).ToArray(); }
        if (o.Model is VideoModelId.Kling4References or VideoModelId.Kling4Edit)
        {
            if (d.Images.Count > 0) input["image_urls"] = d.Images.Select(a => a.Path).ToArray();
            if (o.Model == VideoModelId.Kling4References) { if (d.First is not null) input["start_image_url"] = d.First.Path; if (d.Videos.Count > 0) input["video_urls"] = d.Videos.Select(a => a.Path).ToArray(); }
            if (d.Elements.Count > 0) input["elements"] = d.Elements.Select(e => { var source = new Dictionary<string, object>();
                if (e.Video is not null) source["video_url"] = e.Video.Path;
                else { source["frontal_image_url"] = e.Images.First().Path; source["reference_image_urls"] = e.Images.Skip(1).Select(a => a.Path).ToArray(); }
                // Voice IDs are sent only for References elements, trimmed of surrounding
                // whitespace.
                if (o.Model == VideoModelId.Kling4References && !string.IsNullOrWhiteSpace(e.VoiceId)) source["voice_id"] = e.VoiceId.Trim();
                return source; }).ToArray();
        }
        return new(e, input, "video", ".mp4");
    }
}
