/*
 * Runs the whole app headlessly against a hand-built ONNX model placed where the app looks for its
 * depth model, then drives the depth-map button on a Seedance edit. BrightnessModel serialises a
 * minimal ONNX protobuf from small local encoders. The test points XDG_DATA_HOME at a temporary
 * folder holding that model, opens a window, imports a source video that is too long, then a short
 * one. It checks that the refusal message appears and that the resulting depth video joins the
 * video references.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.ViewModels;
using TalnoVel.Windows.Tests.Support;

namespace TalnoVel.Windows.Tests.Services;

public class DepthMapTests
{
    /// <summary>
    /// A tiny ONNX model written by hand: ReduceMean over the colour channels of the
    /// [1,3,392,518] input, so each "depth" value is the pixel's mean brightness.
    /// </summary>
    private static byte[] BrightnessModel()
    {
        // Base-128 varint as protobuf writes it: seven bits per byte, low group first, high bit
        // set on every byte but the last; 300 becomes 0xAC 0x02.
        static byte[] Varint(ulong value) { var bytes = new List<byte>(); do { var b = (byte)(value & 0x7F); value >>= 7; bytes.Add(value == 0 ? b : (byte)(b | 0x80)); } while (value != 0); return bytes.ToArray(); }
        // Length-delimited field: the tag is the field number shifted left three with wire type 2,
        // then the payload length as a varint, then the payload.
        static byte[] Field(int number, byte[] payload) => [.. Varint((ulong)(number << 3 | 2)), .. Varint((ulong)payload.Length), .. payload];
        // Varint field with wire type 0; the tag is just the field number shifted left three.
        static byte[] Number(int number, long value) => [.. Varint((ulong)(number << 3)), .. Varint((ulong)value)];
        static byte[] Text(int number, string value) => Field(number, System.Text.Encoding.UTF8.GetBytes(value));
        // ONNX ValueInfoProto: name, then a TypeProto whose tensor type has element type 1 (float)
        // and a shape made of one dimension entry per dim_value.
        static byte[] Tensor(string name, params long[] dims) => [.. Text(1, name), .. Field(2, Field(1, [.. Number(1, 1), .. Field(2, dims.SelectMany(d => Field(1, Number(1, d))).ToArray())]))];
        // Node reading "x" and writing "y"; the attributes average over axis 1 (the three
        // channels) and drop that axis, which yields the [1,392,518] output.
        byte[] node = [.. Text(1, "x"), .. Text(2, "y"), .. Text(4, "ReduceMean"),
            .. Field(5, [.. Text(1, "axes"), .. Number(8, 1), .. Number(20, 7)]),
            .. Field(5, [.. Text(1, "keepdims"), .. Number(3, 0), .. Number(20, 2)])];
        byte[] graph = [.. Field(1, node), .. Text(2, "brightness"), .. Field(11, Tensor("x", 1, 3, 392, 518)), .. Field(12, Tensor("y", 1, 392, 518))];
        // IR version 7 with opset 13, where ReduceMean still takes its axes as an attribute; a
        // later opset expects axes as an input instead.
        return [.. Number(1, 7), .. Field(7, graph), .. Field(8, [.. Text(1, ""), .. Number(2, 13)])];
    }

    /// <summary>
    /// Through App's window: the depth map of a Seedance source video, made with the model the
    /// program finds in its own models folder, joins the video references.
    /// </summary>
    [Fact]
    public Task DepthMapOfTheSourceVideoJoinsTheSeedanceReferences() => HeadlessApp.Run(async () =>
    {
        // The app resolves its models folder under XDG_DATA_HOME, so the model must sit at
        // TalnoVel/Models beneath the temporary data home before the window opens.
        var dataHome = Directory.CreateTempSubdirectory("talnovel-data-home-").FullName;
        var models = Directory.CreateDirectory(Path.Combine(dataHome, "TalnoVel", "Models")).FullName;
        await File.WriteAllBytesAsync(Path.Combine(models, "depth-anything-v2-small.onnx"), BrightnessModel());
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // This is a process-wide setting, so the finally block restores the earlier value even
        // when an assertion fails.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try
        {
            var runtime = new AppRuntime();
            var window = runtime.Open(first: true);
            var model = (MainWindowViewModel)window.DataContext!;
            Assert.True(await AppRuntime.Until(() => model.IsWorkspaceReady));
            model.OnLicenseStatusChanged(true);
            model.SelectVideoCommand.Execute(null);
            model.SelectedModel = VideoModelCatalog.Get(VideoModelId.Seedance20Edit).DisplayName;
            var button = window.FindControl<Button>("DepthMapButton")!;
            // The button stays hidden until a source video is present.
            Assert.False(button.IsVisible);
            // A 61-second, 64x48 clip at one frame per second is one second over the 60-second
            // limit, so the click must end in the error text below.
            Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.SourceVideo, [MediaFiles.Video(runtime.DataDirectory, 61, 64, 48, fps: 1, audio: false, name: "long.mp4")]));
            Assert.True(button.IsVisible);
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The button is disabled while the depth map runs; waiting for it to come back and for
            // the "Could not" prefix means the attempt has finished.
            Assert.True(await AppRuntime.Until(() => button.IsEnabled && model.ActivityText.StartsWith("Could not")), model.ActivityText);
            Assert.Equal("Could not make the depth map: Depth map supports selections up to 60 seconds. Use Trim to select a shorter clip.", model.ActivityText);

            // Replacing the source with a one-second video at 6 fps keeps it well inside the
            // limit.
            Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.SourceVideo, [MediaFiles.Video(runtime.DataDirectory, 1, fps: 6, audio: false)]));
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.True(await AppRuntime.Until(() => model.VideoReferenceVideos.Count == 1, 60), model.ActivityText);
            var info = (await WindowsInputMetadataReader.VideoAsync(model.VideoReferenceVideos[0].Record.LocalPath!))!;
            // The depth video keeps the 320x240 size of the source clip and its one-second length.
            Assert.Equal((320u, 240u), (info.Width, info.Height));
            Assert.Equal(1.0, info.Metadata.DurationSeconds!.Value, 1);
            window.Close();
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
    });
}
