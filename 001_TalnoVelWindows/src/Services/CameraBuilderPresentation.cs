namespace TalnoVel.Windows.Services;

/// <summary>How the camera builder names a selection, and which depth of field "automatic" stands for.</summary>
public static class CameraBuilderPresentation
{
    /// <summary>The preset's label, or "Default" when nothing of that section is chosen.</summary>
    public static string Label(string section, string value, bool isRussian) =>
        CameraPresetCatalog.Find(section, value)?.Label ?? (isRussian ? "По умолчанию" : "Default");

    /// <summary>
    /// The depth preset that automatic depth resolves to for a camera and focal length, by the
    /// rule the prompt compiler uses; an explicit depth stays as it is.
    /// </summary>
    public static string ResolveDepth(string depthValue, string cameraValue, string focalValue)
    {
        if (CameraPresetCatalog.Find("DepthOfField", depthValue)?.Id != "auto") return depthValue;
        var camera = CameraPresetCatalog.Find("Camera", cameraValue);
        var focal = CameraPresetCatalog.Find("FocalLength", focalValue);
        return focal?.Id == "100mm_macro" ? "shallow_depth" :
            camera?.Id is "iphone_standard_camera" or "action_camera" or "disposable_camera" ? "deep_focus" :
            focal?.Id is "14mm_ultra_wide" or "24mm_wide" ? "deep_focus" :
            focal?.Id is "85mm_portrait" or "135mm_telephoto" or "200mm_telephoto" ? "shallow_depth" :
            string.IsNullOrWhiteSpace(camera?.DefaultDepth) ? "medium_depth" : camera.DefaultDepth;
    }
}
