/*
 * Picks the slot an imported asset goes into for Kling 4 models on Kie, checks slot capacities,
 * and removes or reorders assets in a draft. Remove and Move return a new draft together with a
 * map from old reference tokens to new ones. The caller then runs Result.Remap over the prompt, so
 * that @references keep pointing at the same assets after indices shift. Token and AddAliases give
 * both the old and the new positions the same naming scheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoVel.Windows.Models;
using static TalnoVel.Windows.Models.VideoModelId;

namespace TalnoVel.Windows.Services;

public static class Kling4InputArrangement
{
    public sealed record Result(Kling4Draft Draft, IReadOnlyDictionary<string, string> Tokens)
    {
        public string Remap(string prompt)
        {
            // Only @words not preceded by a letter, digit or underscore are matched, so text such
            // as a@b is not treated as a reference; tokens missing from the map are kept as they
            // are before PromptReferenceRepair.Clean runs.
            return PromptReferenceRepair.Clean(System.Text.RegularExpressions.Regex.Replace(prompt, @"(?<![\p{L}\p{N}_])@[\p{L}\p{N}_]+",
                match => Tokens.GetValueOrDefault(match.Value, match.Value)));
        }
    }

    /// <summary>
    /// Holds an asset with the token it had before the change, so that token can be paired with the
    /// one for its new position.
    /// </summary>
    private sealed record Entry(Kling4Asset Asset, string Token);

    /// <summary>
    /// Returns the model to use and the slot for an imported asset, or null for another provider, a
    /// non-Kling 4 model, a generate-image action or an unsupported kind.
    /// </summary>
    public static (VideoModelId, string)? BridgeTarget(AIProvider provider, VideoModelId model, string kind, string action)
    {
        if (provider is not AIProvider.Kie || !Kling4Contract.IsKling4(model)
            || action.Equals("generate-image", StringComparison.OrdinalIgnoreCase)) return null;
        var standard = Kling4Contract.StandardMode(model);
        if (kind == "image")
        {
            // Keyframe and references models take an imported image as the first frame and keep
            // the model; any other non-text mode, such as edit, falls through to the images slot.
            if (standard is Kling4Keyframes or Kling4References) return (model, "first");
            // A text-only model has no image slot, so an image import switches to the matching
            // references model, keeping the flash or non-flash variant.
            if (standard == Kling4Text)
                model = Kling4Contract.IsFlash(model) ? Kling4FlashReferences : Kling4References;
            return (model, "images");
        }
        if (kind == "video" && standard is Kling4References or Kling4Edit)
            return (model, model == Kling4FlashEdit ? "flashSource" : "videos");
        // Voices are offered only for the exact non-flash references model.
        if (kind == "audio" && provider == AIProvider.Kie && model == Kling4References)
            return (model, "voices");
        return null;
    }
    /// <summary>
    /// Reports whether one more asset fits the slot; MaterialCount caps the shared total at 15. The
    /// first and last slots also accept an import when already filled, because it replaces the
    /// current frame; otherwise the keyframe total must stay below MaximumFrames for the duration.
    /// </summary>
    public static bool CanImport(Kling4Draft draft, string slot, int duration, string? elementId = null)
    {
        // Null when elementId is missing or unknown, which makes every element slot refuse the
        // import.
        var element = draft.Elements.FirstOrDefault(e => e.Id == elementId);
        // Videos held by elements count toward the video limit: with 3 draft videos and 1 element
        // video, videos still allows a fifth, but a sixth is refused; an element that already has
        // a video may replace it.
        return slot switch
        {
            "images" => draft.Images.Count < 10 && draft.MaterialCount < 15,
            "flashSource" => draft.FlashEditSource is null,
            "flashVideos" => draft.Videos.Count + draft.Elements.Count(e => e.Video is not null) < 4
                && draft.Images.Count + draft.Videos.Count + draft.Elements.Count < 14,
            "videos" => draft.Videos.Count + draft.Elements.Count(e => e.Video is not null) < 5
                && draft.MaterialCount < 15,
            "voices" => draft.Voices.Count < 3 && draft.MaterialCount < 15,
            "middle" => draft.Middle.Count < 8 && draft.Assets(Kling4Keyframes).Count < Kling4Contract.MaximumFrames(duration),
            "first" => draft.First is not null || draft.Assets(Kling4Keyframes).Count < Kling4Contract.MaximumFrames(duration),
            "last" => draft.Last is not null || draft.Assets(Kling4Keyframes).Count < Kling4Contract.MaximumFrames(duration),
            "elementImage" => element is not null && element.Images.Count < 4,
            "elementVideo" => element is not null && (element.Video is not null
                || (draft.Elements.Count(e => e.Video is not null) < 3
                    && draft.Videos.Count + draft.Elements.Count(e => e.Video is not null) < 5)),
            "elementVoice" => element?.Category == "character",
            _ => false
        };
    }

    /// <summary>
    /// Drops the asset at index from one slot and returns the shorter draft with its token map, or
    /// null when the slot is unknown or empty or the index is out of range.
    /// </summary>
    public static Result? Remove(Kling4Draft draft, string slot, int index, string? elementId = null)
    {
        var count = slot switch
        {
            "first" => draft.First is null ? 0 : 1,
            "last" => draft.Last is null ? 0 : 1,
            "middle" => draft.Middle.Count,
            "images" => draft.Images.Count,
            "videos" or "flashVideos" => draft.Videos.Count,
            "flashSource" => draft.FlashEditSource is null ? 0 : 1,
            "voices" => draft.Voices.Count,
            "elements" => draft.Elements.Count,
            "elementImage" => draft.Elements.FirstOrDefault(e => e.Id == elementId)?.Images.Count ?? 0,
            _ => 0
        };
        if (index < 0 || index >= count) return null;
        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The removed token maps to an empty string and each later token moves down one: removing
        // index 1 of three images gives @Image1→@Image1, @Image2→"", @Image3→@Image2.
        for (var old = 0; old < count; old++)
        {
            var token = Token(slot, old);
            AddAliases(tokens, slot, token, old == index ? "" : Token(slot, old > index ? old - 1 : old));
        }
        // With-expressions and new arrays build the result, so the passed draft is not modified;
        // elementImage edits only the element whose Id matches.
        var next = slot switch
        {
            "first" => draft with { First = null },
            "last" => draft with { Last = null },
            "middle" => draft with { Middle = draft.Middle.Where((_, i) => i != index).ToArray() },
            "images" => draft with { Images = draft.Images.Where((_, i) => i != index).ToArray() },
            "flashSource" => draft with { FlashEditSource = null },
            "videos" or "flashVideos" => draft with { Videos = draft.Videos.Where((_, i) => i != index).ToArray() },
            "voices" => draft with { Voices = draft.Voices.Where((_, i) => i != index).ToArray() },
            "elements" => draft with { Elements = draft.Elements.Where((_, i) => i != index).ToArray() },
            "elementImage" => draft with { Elements = draft.Elements.Select(e => e.Id == elementId
                ? e with { Images = e.Images.Where((_, i) => i != index).ToArray() } : e).ToArray() },
            _ => draft
        };
        return new(next, tokens);
    }

    /// <summary>
    /// Reorders within one slot, or moves between the first, middle and last frames, and renumbers
    /// tokens for every slot involved; returns null for moves across other slots or elements, bad
    /// indices, or a full middle list.
    /// </summary>
    public static Result? Move(Kling4Draft draft, string sourceSlot, int sourceIndex, string targetSlot, int? targetIndex,
        string? sourceElement = null, string? targetElement = null)
    {
        var frame = IsFrame(sourceSlot) && IsFrame(targetSlot);
        if (!frame && (sourceSlot != targetSlot || sourceElement != targetElement)) return null;
        // Each list starts with entries carrying their current tokens; once the lists are edited,
        // an entry's position gives its new token.
        var slots = new Dictionary<string, List<Entry>>();
        if (frame)
        {
            slots["first"] = Entries(draft.First is null ? [] : [draft.First], "first");
            slots["middle"] = Entries(draft.Middle, "middle");
            slots["last"] = Entries(draft.Last is null ? [] : [draft.Last], "last");
        }
        else
        {
            var assets = sourceSlot switch
            {
                "images" => draft.Images,
                "videos" or "flashVideos" => draft.Videos,
                "voices" => draft.Voices,
                "elementImage" => draft.Elements.FirstOrDefault(e => e.Id == sourceElement)?.Images,
                _ => null
            };
            if (assets is null) return null;
            slots[sourceSlot] = Entries(assets, sourceSlot);
        }
        var source = slots[sourceSlot];
        var target = slots[targetSlot];
        if (sourceIndex < 0 || sourceIndex >= source.Count) return null;
        // A null targetIndex appends to the end of the target.
        var index = targetIndex ?? target.Count;
        var entry = source[sourceIndex];
        if (sourceSlot == targetSlot)
        {
            // Removal happens first, so an index equal to the original count is clamped to the new
            // end.
            if (source.Count < 2 || index < 0 || index > source.Count) return null;
            source.RemoveAt(sourceIndex);
            source.Insert(Math.Min(index, source.Count), entry);
        }
        else if (targetSlot is "first" or "last")
        {
            // An occupied first or last frame swaps places with the source asset instead of being
            // pushed out, so no asset is lost.
            if (target.Count > 0)
            {
                source[sourceIndex] = target[0];
                target[0] = entry;
            }
            else
            {
                source.RemoveAt(sourceIndex);
                target.Add(entry);
            }
        }
        else
        {
            // Middle keyframes are capped at 8.
            if (target.Count >= 8 || index < 0 || index > target.Count) return null;
            source.RemoveAt(sourceIndex);
            target.Insert(index, entry);
        }
        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Example: moving keyframe 1 onto an occupied last frame swaps them, giving
        // @keyframe_1→@last_frame and @last_frame→@keyframe_1.
        foreach (var (slot, entries) in slots)
            for (var entryIndex = 0; entryIndex < entries.Count; entryIndex++)
            {
                var old = entries[entryIndex].Token;
                var next = Token(slot, entryIndex);
                AddAliases(tokens, slot, old, next);
            }
        var changed = frame
            ? draft with
            {
                First = slots["first"].FirstOrDefault()?.Asset, Middle = Assets("middle"), Last = slots["last"].FirstOrDefault()?.Asset
            }
            : sourceSlot switch
        {
            "images" => draft with { Images = Assets(sourceSlot) },
            "videos" or "flashVideos" => draft with { Videos = Assets(sourceSlot) },
            "voices" => draft with { Voices = Assets(sourceSlot) },
            "elementImage" => draft with
            {
                Elements = draft.Elements.Select(e => e.Id == sourceElement ? e with { Images = Assets(sourceSlot) } : e).ToArray()
            },
            _ => draft
        };
        return new(changed, tokens);
        Kling4Asset[] Assets(string slot) => slots[slot].Select(e => e.Asset).ToArray();
    }

    public static bool IsFrame(string slot) => slot is "first" or "middle" or "last";

    private static void AddAliases(Dictionary<string, string> tokens, string slot, string old, string next)
    {
        tokens[old] = next;
        if (slot == "images") tokens[old.Replace("@Image", "@image_")] = next;
        if (slot is "videos" or "flashVideos" or "flashSource")
            tokens[old.Replace("@Video", "@video_")] = next;
        if (slot == "voices") tokens[old.Replace("@Audio", "@Voice")] = next;
    }
    private static List<Entry> Entries(IReadOnlyList<Kling4Asset> assets, string slot)
        => assets.Select((asset, index) => new Entry(asset, Token(slot, index))).ToList();
    private static string Token(string slot, int index) => slot switch
    {
        "first" => "@first_frame",
        "last" => "@last_frame",
        "middle" => $"@keyframe_{index + 1}",
        "images" => $"@Image{index + 1}",
        "videos" => $"@Video{index + 1}",
        "flashSource" => "@Video1",
        "flashVideos" => $"@Video{index + 2}",
        "voices" => $"@Audio{index + 1}",
        "elements" => $"@Element{index + 1}",
        _ => $"view{index + 1}"
    };
}
