using TalnoVel.Windows.Services;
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
        static byte[] Varint(ulong value) { var bytes = new List<byte>(); do { var b = (byte)(value & 0x7F); value >>= 7; bytes.Add(value == 0 ? b : (byte)(b | 0x80)); } while (value != 0); return bytes.ToArray(); }
        static byte[] Field(int number, byte[] payload) => [.. Varint((ulong)(number << 3 | 2)), .. Varint((ulong)payload.Length), .. payload];
        static byte[] Number(int number, long value) => [.. Varint((ulong)(number << 3)), .. Varint((ulong)value)];
        static byte[] Text(int number, string value) => Field(number, System.Text.Encoding.UTF8.GetBytes(value));
        static byte[] Tensor(string name, params long[] dims) => [.. Text(1, name), .. Field(2, Field(1, [.. Number(1, 1), .. Field(2, dims.SelectMany(d => Field(1, Number(1, d))).ToArray())]))];
        byte[] node = [.. Text(1, "x"), .. Text(2, "y"), .. Text(4, "ReduceMean"),
            .. Field(5, [.. Text(1, "axes"), .. Number(8, 1), .. Number(20, 7)]),
            .. Field(5, [.. Text(1, "keepdims"), .. Number(3, 0), .. Number(20, 2)])];
        byte[] graph = [.. Field(1, node), .. Text(2, "brightness"), .. Field(11, Tensor("x", 1, 3, 392, 518)), .. Field(12, Tensor("y", 1, 392, 518))];
        return [.. Number(1, 7), .. Field(7, graph), .. Field(8, [.. Text(1, ""), .. Number(2, 13)])];
    }

    [Fact]
    public async Task DepthMapWritesAVideoOfTheSourceLength()
    {
        var directory = MediaFiles.Directory();
        var model = Path.Combine(directory, "brightness.onnx");
        await File.WriteAllBytesAsync(model, BrightnessModel());
        var source = MediaFiles.Video(directory, 1, fps: 6, audio: false);
        var depth = await WindowsDepthMapProcessor.PrepareAsync(source, Path.Combine(directory, "Depth"), modelOverride: model);
        var info = (await WindowsInputMetadataReader.VideoAsync(depth))!;
        Assert.Equal((320u, 240u), (info.Width, info.Height));
        Assert.Equal(1.0, info.Metadata.DurationSeconds!.Value, 1);
    }
}
