/*
 * Pins down how BridgeTransferPayload reads a transfer: when it counts as stale against a fixed
 * Now, which paths it offers as sources, and what clip length it expects. Every check uses
 * computed members of an in-memory payload, so nothing here touches the file system.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Tests.Models;

public class BridgeTransferPayloadTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ExportedAtDecidesStalenessBeforeCreatedAt()
    {
        var payload = new BridgeTransferPayload
        {
            CreatedAt = Now.AddMinutes(-10).ToString("O"),
            ExportedAt = Now.AddSeconds(-30).ToString("O"),
        };
        // CreatedAt is ten minutes old and would count as stale by itself, so this passing shows
        // ExportedAt is consulted first; 30 seconds old is fresh, while 121 seconds old is stale.
        Assert.False(payload.IsStale(Now));
        payload.ExportedAt = Now.AddSeconds(-121).ToString("O");
        Assert.True(payload.IsStale(Now));
    }

    [Fact]
    public void CreatedAtWithoutOffsetIsReadAsUtcAndUndatedPayloadsNeverGoStale()
    {
        // A time with no offset is read as UTC: three minutes before Now is stale and one minute
        // is not, so the limit lies past one minute. Text that does not parse never goes stale.
        Assert.True(new BridgeTransferPayload { CreatedAt = "2026-12-14T11:57:00" }.IsStale(Now));
        Assert.False(new BridgeTransferPayload { CreatedAt = "2026-12-14T11:59:00" }.IsStale(Now));
        Assert.False(new BridgeTransferPayload { CreatedAt = "not a date" }.IsStale(Now));
    }

    [Fact]
    public void AudioEditTransferPrefersTheAudioPath()
    {
        var payload = new BridgeTransferPayload
        {
            Action = "generate-video-edit",
            VideoPath = " /clips/shot.mp4 ",
            MediaPath = "/clips/voice.WAV",
        };
        // A media path ending in .WAV, with no MediaKind set, makes the transfer audio even under
        // a video action, and only that path is offered; once MediaKind is "video", the trimmed
        // video path comes first.
        Assert.True(payload.IsAudioTransfer);
        Assert.Equal(new[] { "/clips/voice.WAV" }, payload.SourceCandidates);

        payload.MediaKind = "video";
        Assert.False(payload.IsAudioTransfer);
        Assert.Equal(new[] { "/clips/shot.mp4", "/clips/voice.WAV" }, payload.SourceCandidates);
    }

    [Fact]
    public void ExpectedDurationNeedsAFinitePositiveRange()
    {
        Assert.Equal(7.5, new BridgeTransferPayload { StartSeconds = 12.5, EndSeconds = 20 }.ExpectedDuration);
        Assert.Null(new BridgeTransferPayload { StartSeconds = 20, EndSeconds = 12.5 }.ExpectedDuration);
        Assert.Null(new BridgeTransferPayload { StartSeconds = 0, EndSeconds = double.PositiveInfinity }.ExpectedDuration);
    }
}
