/*
 * Covers how usage reports are built: turning a picked pair of days into a time range, parsing the
 * usage time series into daily and per-category totals, and merging locally recorded generations
 * with a provider report. Every test runs in UTC with a fixed Now, so day boundaries fall at
 * midnight UTC.
 */
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Tests.Models;

public class UsageReportTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 15, 0, 0, TimeSpan.Zero);

    [Fact]
    public void SelectedDateRangeSwapsAReversedSelectionAndEndsPastDaysBeforeMidnight()
    {
        // The days are passed later first. The range still starts at midnight of the earlier day
        // and ends one tick before midnight after the later day, so the whole of the last day is
        // included.
        var (start, end) = UsageReport.SelectedDateRange(new DateOnly(2026, 12, 3), new DateOnly(2026, 12, 1), Now, TimeZoneInfo.Utc);
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero), start);
        Assert.Equal(new DateTimeOffset(2026, 12, 4, 0, 0, 0, TimeSpan.Zero).AddTicks(-1), end);
        // When the selected end day lies after Now, the range is cut off at Now itself.
        Assert.Equal(Now, UsageReport.SelectedDateRange(new DateOnly(2026, 12, 10), new DateOnly(2026, 12, 20), Now, TimeZoneInfo.Utc).End);
    }

    [Fact]
    public void ParserBuildsDaysAndCategoriesFromTheUsageTimeSeries()
    {
        using var page = JsonDocument.Parse("""
            {"time_series":[
              {"bucket":"2026-12-12T00:00:00Z","results":[{"endpoint_id":"fal-ai/kling-video/v3/pro/text-to-video","cost":"1,5"},{"endpoint_id":"fal-ai/nano-banana-pro","cost":0.15}]},
              {"bucket":"2026-12-13T00:00:00Z","results":[{"endpoint_id":"fal-ai/minimax/speech-2.8-hd","cost":0.25}]}]}
            """);
        // The range runs from start to Now and covers three days. Day one is 1.5 + 0.15 = 1.65,
        // day two is 0.25, and the day of Now has no entries, so it gives 0. The Video total of
        // 1.5 shows that the string cost "1,5" is read as 1.5.
        var report = UsageReportParser.Parse([page.RootElement.Clone()], new DateTimeOffset(2026, 12, 12, 0, 0, 0, TimeSpan.Zero), Now, Now, TimeZoneInfo.Utc);
        Assert.Equal(new[] { 1.65, 0.25, 0 }, report.Daily.Select(day => Math.Round(day.Cost, 2)));
        Assert.Equal(1.5, report.CategoryTotals.Single(total => total.Category == UsageCategory.Video).Cost);
        Assert.Equal(0.25, report.CategoryTotals.Single(total => total.Category == UsageCategory.Audio).Cost);
    }

    [Fact]
    public void CombinedReportConvertsKieCreditsAndLetsTheFalReportReplaceLocalFalRecords()
    {
        var start = new DateTimeOffset(2026, 12, 13, 0, 0, 0, TimeSpan.Zero);
        GenerationRecord[] records =
        [
            new() { Provider = "Kie", Endpoint = "kling-3.0/video", MediaType = "video", EstimatedCost = 200, Currency = "credits", CreatedAt = Now.AddHours(-1) },
            new() { Provider = "Fal", Endpoint = "fal-ai/nano-banana-pro", EstimatedCost = 0.15, CreatedAt = Now.AddHours(-2) },
            new() { Provider = "Fal", Endpoint = "fal-ai/nano-banana-pro", EstimatedCost = 9, State = "failed", CreatedAt = Now.AddHours(-2) },
        ];
        // With no provider report, the failed record's 9 is left out, so 1.15 = 0.15 + 200
        // credits; that sets 200 credits at 1.00.
        var local = UsageReport.MakeCombined(records, start, Now, null, Now, TimeZoneInfo.Utc);
        Assert.Equal(1.15, Math.Round(local.TotalCost, 2));

        var fal = UsageReport.Make([new(Now.AddHours(-3), "fal-ai/flux", 2, "USD")], [new(Now.AddHours(-3), "fal-ai/flux", 2, "USD")], start, Now, Now, TimeZoneInfo.Utc);
        // With a report passed as the fal argument, its 2.00 takes the place of the local Fal
        // record, so the total is 2.00 + 1.00 from credits = 3.00.
        var combined = UsageReport.MakeCombined(records, start, Now, fal, Now, TimeZoneInfo.Utc);
        Assert.Equal(3.0, Math.Round(combined.TotalCost, 2));
    }
}
