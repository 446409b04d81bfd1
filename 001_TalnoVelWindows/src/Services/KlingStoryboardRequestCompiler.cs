/*
 * Turns 1–6 multi-shot drafts on Kie into shot inputs whose prompts begin with the shared prompt,
 * builds Kling30 storyboard options from them for ValidateStoryboard, and returns the shots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class KlingStoryboardRequestCompiler
{
    public static IReadOnlyList<KlingShotInput> Compile(AIProvider provider, IReadOnlyList<KlingShotInput> drafts,
        string sharedPrompt, string? endImage = null)
    {
        if (provider is not AIProvider.Kie)
            throw new ArgumentException("Multi-Shot is unavailable through this provider.", nameof(provider));
        if (drafts.Count is < 1 or > 6) throw new ArgumentException("Use 1–6 shots.", nameof(drafts));
        var shots = drafts.Select((draft, index) =>
        {
            if (string.IsNullOrWhiteSpace(draft.Prompt)) throw new ArgumentException($"Describe shot {index + 1}.", nameof(drafts));
            // Both texts are trimmed and joined by a blank line, and an empty part is dropped:
            // shared "" and shot " Pan left " give "Pan left".
            return new KlingShotInput(
                string.Join("\n\n", new[] { sharedPrompt.Trim(), draft.Prompt.Trim() }.Where(value => value.Length > 0)),
                draft.Duration);
        }).ToArray();
        // The request duration is the sum of the shot durations; these options are built only for
        // ValidateStoryboard, and the shots are returned instead of the options.
        var options = new VideoGenerationOptions(
            VideoModelId.Kling30, sharedPrompt, shots.Sum(shot => shot.Duration), "16:9", "1080p", false,
            null, endImage, null, null, null, null, null, null, true, "Video", true, shots);
        VideoGenerationRequestFactory.ValidateStoryboard(options, provider);
        return shots;
    }
}
