/*
 * Builds camera-look prompts from presets that are loaded once from an embedded JSON resource and
 * grouped by section: Camera, Lens, FocalLength and DepthOfField. Options feeds UI lists, Find
 * resolves a selection by preset id or label, and Compile appends the matched presets' prompt text
 * after the user's prompt. The id checks in Compile only match ids spelled exactly as in the JSON.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed record CameraPresetDefinition(string Id, string Label, string Description, string Prompt,
    string DefaultDepth);

public static class CameraPresetCatalog
{
    /// <summary>
    /// This is loaded during type initialization, so a missing or unreadable resource surfaces as a
    /// TypeInitializationException the first time the class is used.
    /// </summary>
    private static readonly Dictionary<string, List<CameraPresetDefinition>> Presets = Load();

    /// <summary>
    /// Throws KeyNotFoundException for a section the JSON does not define.
    /// </summary>
    public static IReadOnlyList<CameraPresetDefinition> Get(string section) => Presets[section];

    public static IReadOnlyList<string> Options(string section)
    {
        // "Default" is a synthetic first entry. Passing it to Find returns null unless some preset
        // uses that id or label, and Compile treats null as no selection.
        List<string> options = ["Default"];
        options.AddRange(Get(section).Select(static x => x.Label));
        return new ReadOnlyCollection<string>(options);
    }

    /// <summary>
    /// Matching is case-sensitive on either id or label, so callers may store either one. The first
    /// match in JSON order wins.
    /// </summary>
    public static CameraPresetDefinition? Find(string section, string value) =>
        Get(section).FirstOrDefault(x => x.Id == value || x.Label == value);

    public static string Compile(string userPrompt, string cameraValue, string lensValue, string focalValue,
        string depthValue, bool raw)
    {
        // Raw mode returns the prompt untouched, even when presets are selected.
        if (raw) return userPrompt;

        var camera = Find("Camera", cameraValue);
        var lens = Find("Lens", lensValue);
        var focal = Find("FocalLength", focalValue);
        var depth = Find("DepthOfField", depthValue);

        // No selected preset means the user's prompt stays literal.
        if (camera is null && lens is null && focal is null && depth is null) return userPrompt;

        // Automatic depth preserves the focal-length's intent when depth is not
        // explicitly selected. Macro remains shallow even on a deep-focus
        // camera; phone, action and disposable cameras stay deep; wide lenses
        // stay deep; portrait and telephoto lenses stay shallow; otherwise the
        // camera's default depth or medium applies. Explicit non-auto
        // selections always win.
        if (depth?.Id == "auto")
        {
            // Example: auto depth with focal 24mm_wide on an ordinary camera whose default is
            // shallow resolves to deep_focus. If the resolved id is not in the JSON, depth becomes
            // null and no depth prompt is added.
            depth = Find("DepthOfField",
                focal?.Id == "100mm_macro" ? "shallow_depth" :
                camera?.Id is "iphone_standard_camera" or "action_camera" or "disposable_camera" ? "deep_focus" :
                focal?.Id is "14mm_ultra_wide" or "24mm_wide" ? "deep_focus" :
                focal?.Id is "85mm_portrait" or "135mm_telephoto" or "200mm_telephoto"
                    ? "shallow_depth"
                    : string.IsNullOrWhiteSpace(camera?.DefaultDepth) ? "medium_depth" : camera.DefaultDepth);
        }

        // The joined prompt runs in this order: user prompt, general direction, camera, focal
        // length, depth, lens, optional macro note, closing consistency note.
        List<string> directions =
        [
            userPrompt,
            "CAMERA LOOK DIRECTION: Apply the selected visual treatment to the requested subject, scene and artistic medium. Preserve the user's lighting, pose, composition and output aspect ratio unless a selected control specifically changes them. Focal-length numbers describe final full-frame-equivalent framing; these are image directions, not a simulation of exact camera hardware."
        ];

        if (camera is not null) directions.Add(camera.Prompt);
        if (focal is not null) directions.Add(focal.Prompt);
        if (depth is not null) directions.Add(depth.Prompt);
        if (lens is not null)
        {
            var lensPrompt = lens.Prompt;
            if (lens.Id == "anamorphic")
            {
                // This relies on depth already being resolved from auto above, so an auto depth
                // that became deep_focus gets the deep-focus wording.
                lensPrompt += depth?.Id == "deep_focus"
                    ? " Retain deep focus; oval bokeh is only visible if the scene has naturally out-of-focus highlights."
                    : " Where highlights are out of focus, use vertically oval bokeh consistent with the selected depth of field.";
            }
            else if (lens.Id == "fisheye" && focal is not null &&
                focal.Id is not ("14mm_ultra_wide" or "24mm_wide"))
            {
                // Keep the visible framing aligned with the selected focal-length
                // label. An extra 180° fisheye stretch would widen the view and
                // make the output look "too far" even though a macro/telephoto
                // focal length was selected.
                lensPrompt = "LENS CHARACTER: FISHEYE-INSPIRED CURVED PROJECTION. Retain the subject size and framing requested by the selected focal control, while bending off-axis straight lines and stretching the outer field. Treat this as a deliberate creative projection, not a physically literal fisheye at the selected millimeter value. Do not widen the composition or move the camera closer solely to add curvature.";
            }
            else if (lens.Id == "tilt_shift")
            {
                // Any other depth id, including no depth at all, gets neutral wording that rules
                // out a miniature blur band.
                var intent = depth?.Id switch
                {
                    "deep_focus" => "Align the tilted focus plane with the important subject plane to extend apparent sharpness. Keep the scene broadly readable; a miniature blur band is not part of this deep-focus choice.",
                    "medium_depth" => "Use a gently tilted focus plane through the subject, with modest directional focus falloff consistent with medium depth of field.",
                    "shallow_depth" or "ultra_shallow_f14" => "Tilt the sharp focus plane through the intended subject detail; use deliberate directional focus falloff whose strength matches the selected shallow depth. Apply a miniature impression only if appropriate to the user's subject and scene.",
                    _ => "Orient the focus plane to suit the important subject surfaces; preserve the prompt's intended sharpness and do not impose a miniature blur band."
                };
                lensPrompt += " " + intent;
            }

            directions.Add(lensPrompt);
        }
        // This note can only come from an explicit deep-focus choice, because auto resolution
        // sends macro to shallow_depth.
        if (focal?.Id == "100mm_macro" && depth?.Id == "deep_focus")
            directions.Add("MACRO + DEEP FOCUS: Show the requested small subject and its important detail in focus, using a stopped-down or focus-stacked macro appearance. Keep magnification and surface detail believable; do not invent microscopic structures.");
        directions.Add("Preserve the requested artistic medium and the reference details that the user wants to keep. Within that medium, make lighting, surface texture, perspective and focus internally consistent with the selected camera look.");

        // Paragraphs are separated by blank lines, and blank entries such as an empty user prompt
        // or preset prompt are dropped.
        return string.Join("\n\n", directions.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    private static Dictionary<string, List<CameraPresetDefinition>> Load()
    {
        using var stream = typeof(CameraPresetCatalog).Assembly
            .GetManifestResourceStream("TalnoVel.Windows.Resources.CameraPresets.json")
            ?? throw new InvalidOperationException("Camera Builder presets are missing.");
        return JsonSerializer.Deserialize<Dictionary<string, List<CameraPresetDefinition>>>(stream)!;
    }
}
