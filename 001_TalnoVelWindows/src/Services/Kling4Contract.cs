/*
 * Checks Kling 4 video drafts against the Kie rules, prices them, and turns them into Kie request
 * payloads. Flash models are checked against their own tighter limits, then rewritten as their
 * standard counterparts and put through the standard checks. Request runs Validate first, picks
 * the endpoint from the original model, then applies the same Flash rewrite before building the
 * input dictionary. TranslatedPrompt is used in both places, so a prompt that names unknown
 * material fails at validation rather than at request time.
 */
using System.Text.RegularExpressions;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>Standard and Flash modes share request schemas.</summary>
public static class Kling4Contract
{
    private const string NoSpeechInstruction = "\nNo speech, dialogue or singing. Ambient sound only.";

    /// <summary>
    /// Flash ids map to their standard twin and every other id comes back unchanged, which is what
    /// IsFlash relies on.
    /// </summary>
    public static VideoModelId StandardMode(VideoModelId id) => id switch
    {
        VideoModelId.Kling4FlashText => VideoModelId.Kling4Text,
        VideoModelId.Kling4FlashImage => VideoModelId.Kling4Image,
        VideoModelId.Kling4FlashReferences => VideoModelId.Kling4References,
        VideoModelId.Kling4FlashEdit => VideoModelId.Kling4Edit,
        _ => id
    };
    public static bool IsFlash(VideoModelId id) => StandardMode(id) != id;
    /// <summary>
    /// Flash ids count as Kling 4 because they are mapped to standard mode before the membership
    /// test.
    /// </summary>
    public static bool IsKling4(VideoModelId id) => StandardMode(id) is VideoModelId.Kling4Text or VideoModelId.Kling4Image or VideoModelId.Kling4Keyframes or VideoModelId.Kling4References or VideoModelId.Kling4Edit;

    /// <summary>
    /// The frame limit is the duration plus one, kept between 0 and 10, so 3s allows 4 frames and
    /// anything from 9s up allows 10.
    /// </summary>
    public static int MaximumFrames(int duration) => Math.Min(10, Math.Max(0, duration + 1));

    /// <summary>
    /// Flash References uses the flash reference endpoint and every other Flash id uses the flash
    /// keyframe endpoint. Among standard ids, only Keyframes gets the keyframe endpoint.
    /// </summary>
    public static string Endpoint(VideoModelId id) => IsFlash(id)
        ? "kling-4.0/flash-" + (id == VideoModelId.Kling4FlashReferences ? "reference-to-video" : "keyframe-to-video")
        : "kling-4.0/" + (id == VideoModelId.Kling4Keyframes ? "keyframe-to-video" : "reference-to-video");

    /// <summary>Per-second credit rate; 200 credits equal one USD.</summary>
    public static double CreditRate(string resolution, bool hasVideo, bool flash = false) => flash
        ? (hasVideo ? 11.3 : 17.0)
        : (resolution == "1080p" ? hasVideo ? 25.5 : 42.5 : hasVideo ? 17.0 : 28.5);

    /// <summary>Generated seconds; with video input the larger of twice that and generated plus input seconds.</summary>
    public static double Quantity(int duration, double input, bool hasVideo) => hasVideo ? Math.Max(duration * 2, duration + input) : duration;

    public static GenerationCostEstimate Estimate(VideoGenerationOptions o, FalPricingInfo? live = null)
    {
        // A draft with no billable input seconds is priced as a draft without video.
        var input = o.Kling4?.KieBillableInputSeconds(o.Model) ?? 0;
        var hasVideo = input > 0;
        var quantity = Quantity(o.Duration, input, hasVideo);
        // A live KIE price wins when it is positive; otherwise the table rate is used. Both are
        // credits per second, divided by 200 to give USD. For example, standard 720p with no video
        // is 28.5 / 200 = 0.1425 USD per second, so 5s costs 0.7125.
        var unit = live is { Currency: "KIE", UnitPrice: > 0 } ? live.UnitPrice / 200 : CreditRate(o.Resolution, hasVideo, IsFlash(o.Model)) / 200;
        return new(unit, unit * quantity, "USD", "second", false, false);
    }

    public static FalPricingInfo? SelectPricing(VideoGenerationOptions o, IReadOnlyList<KiePricingRecord> records)
    {
        var hasVideo = (o.Kling4?.KieBillableInputSeconds(o.Model) ?? 0) > 0;
        // Flash Text and Flash Image are priced as keyframe products, matching the endpoint they
        // are sent to.
        var keyframe = o.Model is VideoModelId.Kling4Keyframes or VideoModelId.Kling4FlashText or VideoModelId.Kling4FlashImage;
        // The description must match a pricing record exactly apart from case. Standard References
        // at 1080p with a clip gives "kling 4.0, reference-to-video, 1080P with video input".
        // Keyframe descriptions carry no video suffix.
        var description = $"{(IsFlash(o.Model) ? "kling 4.0 flash" : "kling 4.0")}, {(keyframe ? "keyframe-to-video" : "reference-to-video")}, {o.Resolution.ToUpperInvariant()}" + (keyframe ? "" : hasVideo ? " with video input" : " no video input");
        var record = records.FirstOrDefault(r => r.ModelDescription.Equals(description, StringComparison.OrdinalIgnoreCase));
        // Returns null when nothing matches, which leaves Estimate on its table rates. The record
        // is tagged "KIE" so that Estimate accepts it.
        return record is null ? null : new(null, record.CreditPrice, record.CreditUnit, "KIE");
    }

    public static void Validate(VideoGenerationOptions o, AIProvider provider = AIProvider.Kie)
    {
        if (provider == AIProvider.Fal) { FalKling4Contract.Validate(o); return; }
        if (IsFlash(o.Model))
        {
            if (o.Model == VideoModelId.Kling4FlashEdit) throw new ArgumentException("Kling Flash Edit is available on fal.ai.");
            // The draft is first turned into the Flash input set, so the clip-length check below
            // measures what will actually be sent.
            var fd = (o.Kling4 ?? new()).FlashInputs(o.Model, provider);
            if (o.Resolution != "720p" || o.Duration is < 3 or > 20) throw new ArgumentException("Kling Flash supports 720p and 3–20 seconds.");
            // The 0.001 tolerance lets clips that add up to a rounded 20 seconds pass.
            if (o.Model == VideoModelId.Kling4FlashReferences && fd.VideoSeconds > 20.001) throw new ArgumentException("Kling Flash clips share 20 seconds. Use Trim.");
            // The Flash checks are tighter, and the recursive call then applies every standard
            // rule as well: a 720p, 3–20s Flash draft also meets the standard 3–30s range. Flash
            // Image is checked as Keyframes.
            Validate(o with { Model = o.Model == VideoModelId.Kling4FlashImage ? VideoModelId.Kling4Keyframes : StandardMode(o.Model), Kling4 = fd }, AIProvider.Kie);
            return;
        }
        if (o.Model is VideoModelId.Kling4Image or VideoModelId.Kling4Edit) throw new ArgumentException("This Kling 4 mode is available through fal.ai.");
        var d = o.Kling4 ?? new();
        // Runes are counted so that characters outside the Basic Multilingual Plane count once.
        // The No Speech text is included because Request appends it to the prompt.
        if (string.IsNullOrWhiteSpace(o.Prompt)
            || o.Prompt.EnumerateRunes().Count() + (d.NoSpeech ? NoSpeechInstruction.Length : 0) > 8000)
            throw new ArgumentException("Kling 4: enter 1–8000 prompt characters including No Speech instructions.");
        if (o.Duration is < 3 or > 30 || o.Resolution is not ("720p" or "1080p")) throw new ArgumentException("Kling 4: choose 3–30 seconds and 720p or 1080p.");
        if (!Array.Exists(["auto", "16:9", "9:16", "1:1", "21:9"], a => a == o.AspectRatio)) throw new ArgumentException("Choose a supported Kling 4 aspect ratio.");
        if (o.Model == VideoModelId.Kling4Keyframes && d.First is null) throw new ArgumentException("Add the Start frame for Keyframes.");
        // For example, a 5s Keyframes draft allows 6 frames: Start, End and up to 4 middle frames.
        if (o.Model == VideoModelId.Kling4Keyframes && (d.Middle.Count > 8 || d.Assets(o.Model).Count > MaximumFrames(o.Duration))) throw new ArgumentException($"{o.Duration}s allows at most {MaximumFrames(o.Duration)} frames including Start and End. Remove a frame or choose a longer duration.");
        if (o.Model == VideoModelId.Kling4References)
        {
            if (d.Images.Count > 10 || d.Videos.Count > 5 || d.Voices.Count > 3 || d.Elements.Count > 7 || d.MaterialCount > 15) throw new ArgumentException("Kling 4: up to 10 images, 5 videos, 3 voices, 7 elements; 15 materials total.");
            // Video elements count toward the same clip and seconds budget as plain reference
            // videos.
            var vv = d.Elements.Select(e => e.Video).OfType<Kling4Asset>().ToArray();
            if (vv.Length > 3 || d.Videos.Count + vv.Length > 5 || d.VideoSeconds > 30.001) throw new ArgumentException("Videos and video elements share a limit of 5 clips / 30 seconds; up to 3 video elements.");
            if (d.Videos.Any(v => v.Seconds is < 2 or > 30.001)) throw new ArgumentException("Reference videos must be 2–30 seconds. Use Trim.");
            foreach (var e in d.Elements)
            {
                if (e.Description.EnumerateRunes().Count() > 100) throw new ArgumentException("Element description: maximum 100 characters.");
                // The pixel check only runs when both dimensions are known.
                if (e.Video is { } vid) { if (e.Images.Count > 0 || vid.Seconds is < 3 or > 8.001 || e.Category != "character") throw new ArgumentException("Video elements require one continuous 3–8s character clip, without images."); if (vid.Width is { } vw && vid.Height is { } vh && Math.Min(vw, vh) < 700) throw new ArgumentException("Video elements require a shortest side of at least 700 pixels."); }
                else if (e.Images.Count is < 2 or > 4) throw new ArgumentException("Image elements require 2–4 views. Use Image refs for one image.");
                if (e.Voice is not null && e.Category != "character") throw new ArgumentException("Only character elements can have a voice.");
            }
        }
        // These checks cover every asset the model sends, including keyframe images and element
        // media.
        foreach (var v in d.Assets(o.Model).Where(a => a.Kind == "video"))
            if (!double.IsFinite(v.Seconds) || v.Seconds <= 0 || (v.Width is { } vw && vw <= 0) || (v.Height is { } vh && vh <= 0))
                throw new ArgumentException("Kling 4 video references must contain a playable video track and a valid duration.");
        foreach (var a in d.Assets(o.Model).Where(a => a.Kind == "audio"))
            if (!double.IsFinite(a.Seconds) || a.Seconds <= 0) throw new ArgumentException("Kling 4 voice references must contain playable audio.");
        foreach (var i in d.Assets(o.Model).Where(a => a.Kind == "image"))
            if (i.Width is { } iw && i.Height is { } ih && (iw < 300 || ih < 300 || iw > 65536 || ih > 65536 || (double)iw / Math.Max(1, ih) is < .4 or > 2.5))
                throw new ArgumentException("Kling 4 images: each side 300–65536 px, aspect ratio 0.4–2.5.");
        // The result is thrown away; the call is made only so that an unresolved @name throws
        // here.
        TranslatedPrompt(o.Prompt, o.Model, d);
    }

    /// <summary>Maps Studio @names to Kie material placeholders without broad prompt rewriting.</summary>
    public static string TranslatedPrompt(string text, VideoModelId id, Kling4Draft d)
    {
        // Keys ignore case, so "@image2" also finds "Image2". Studio names and the Kie
        // placeholders both appear as keys, so a prompt written in either form passes.
        var map = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        if (id == VideoModelId.Kling4References)
        {
            for (var i = 1; i <= d.Images.Count; i++) { map[$"Image{i}"] = $"image_{i}"; map[$"image_{i}"] = $"image_{i}"; }
            for (var i = 1; i <= d.Videos.Count; i++) { map[$"Video{i}"] = $"video_{i}"; map[$"video_{i}"] = $"video_{i}"; }
            // Studio's Audio names become Voice names, matching the names Request gives to the
            // voices it sends.
            for (var i = 1; i <= d.Voices.Count; i++) { map[$"Audio{i}"] = $"Voice{i}"; map[$"Voice{i}"] = $"Voice{i}"; }
            for (var i = 1; i <= d.Elements.Count; i++) map[$"Element{i}"] = $"Element{i}";
        }
        if (id == VideoModelId.Kling4Keyframes)
        {
            // End-frame placeholders are only valid when that frame exists. For models other than
            // References and Keyframes the map stays empty, so any @name throws.
            if (d.First is not null) map["first_frame"] = "first_frame"; if (d.Last is not null) map["last_frame"] = "last_frame";
            for (var i = 1; i <= d.Middle.Count; i++) map[$"keyframe_{i}"] = $"keyframe_{i}";
        }
        // The lookbehind skips an @ that follows a letter, digit or underscore, so "a@b" is left
        // alone. With two images, "@image2 runs" becomes "@image_2 runs", while "@Image3" throws.
        return Regex.Replace(text, @"(?<![\p{L}\p{N}_])@([\p{L}\p{N}_]+)", m => "@" + (map.TryGetValue(m.Groups[1].Value, out var target) ? target : throw new ArgumentException($"Prompt references missing material @{m.Groups[1].Value}.")));
    }

    public static MediaGenerationRequest Request(VideoGenerationOptions o)
    {
        Validate(o);
        // The endpoint has to be taken before the Flash rewrite; after the rewrite IsFlash is
        // false and the standard endpoint would be picked.
        var endpoint = Endpoint(o.Model);
        if (IsFlash(o.Model))
        {
            // Only Flash Text turns "auto" into 16:9; the other modes keep the chosen ratio.
            o = o with { Kling4 = (o.Kling4 ?? new()).FlashInputs(o.Model, AIProvider.Kie), AspectRatio = o.Model == VideoModelId.Kling4FlashText && o.AspectRatio == "auto" ? "16:9" : o.AspectRatio, Model = o.Model == VideoModelId.Kling4FlashImage ? VideoModelId.Kling4Keyframes : StandardMode(o.Model) };
        }
        var d = o.Kling4 ?? new();
        var prompt = TranslatedPrompt(o.Prompt, o.Model, d);
        if (d.NoSpeech) { prompt += NoSpeechInstruction; }
        var input = new Dictionary<string,object?>{["prompt"]=prompt,["duration"]=o.Duration,["resolution"]=o.Resolution};
        if (o.Model == VideoModelId.Kling4Keyframes)
        {
            // Validate has already rejected a Keyframes draft without a Start frame, including
            // Flash Image checked as Keyframes.
            input["first_frame_url"]=d.First!.Path;
            if (d.Last is not null) input["last_frame_url"]=d.Last.Path;
            if (d.Middle.Count>0) input["keyframe_urls"]=d.Middle.Select(a=>a.Path).ToArray();
        }
        else
        {
            // Keyframes payloads carry no aspect ratio, while every other mode sends it, "auto"
            // included.
            input["aspect_ratio"]=o.AspectRatio;
            if (o.Model==VideoModelId.Kling4References)
            {
                if (d.Images.Count>0) input["image_urls"]=d.Images.Select(a=>a.Path).ToArray();
                // keep_original_sound is sent only when there are reference videos.
                if (d.Videos.Count>0) { input["video_urls"]=d.Videos.Select(a=>a.Path).ToArray(); input["keep_original_sound"]=d.KeepOriginalSound; }
                // Voices are numbered from 1 in draft order, so "@Audio1" in the prompt points to
                // the first voice.
                if (d.Voices.Count>0) input["voices"]=d.Voices.Select((a,i)=>new Dictionary<string,string>{["name"]="Voice"+(i+1),["url"]=a.Path}).ToArray();
                if (d.Elements.Count>0) input["elements"]=d.Elements.Select((e,i)=>
                {
                    // Element names follow draft order, matching the Element placeholders in the
                    // prompt.
                    var m = new Dictionary<string,object?>{["name"]="Element"+(i+1),["tag"]=e.Category};
                    // A video element sends its clip and no images; an image element sends its 2–4
                    // views.
                    if (e.Video is {} v) m["video_url"]=v.Path; else m["image_urls"]=e.Images.Select(a=>a.Path).ToArray();
                    if (e.Description.Length>0) m["description"]=e.Description;
                    if (e.Voice is {} vo) m["voice_url"]=vo.Path;
                    return m;
                }).ToArray();
            }
        }
        // The endpoint is also passed as the model name, with a video result saved as .mp4.
        return new(endpoint,new Dictionary<string,object?>{["model"]=endpoint,["input"]=input},"video",".mp4");
    }
}
