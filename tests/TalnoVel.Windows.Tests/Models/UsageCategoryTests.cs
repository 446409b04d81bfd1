/*
 * Checks how UsageLineItem sorts an endpoint into a category. Audio words are tested before video
 * words, then image words, and anything unmatched falls to Tools. Matching ignores letter case,
 * both through the Category property and through the static Classify.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Tests.Models;

public class UsageCategoryTests
{
    [Theory]
    [InlineData("fal-ai/elevenlabs/tts/v3", UsageCategory.Audio)]
    [InlineData("fal-ai/suno/music-video", UsageCategory.Audio)] // audio words win over video words
    [InlineData("fal-ai/kling-video/v3/pro/text-to-video", UsageCategory.Video)]
    [InlineData("fal-ai/nano-banana-pro/edit", UsageCategory.Image)]
    [InlineData("fal-ai/birefnet", UsageCategory.Tools)]
    public void EndpointsAreClassifiedInAudioVideoImageOrder(string endpoint, UsageCategory expected)
    {
        Assert.Equal(expected, new UsageLineItem(null, endpoint, 1, "USD").Category);
    }

    [Fact]
    public void ClassificationIgnoresCase()
    {
        Assert.Equal(UsageCategory.Video, UsageLineItem.Classify("FAL-AI/VEO3.1"));
    }
}
