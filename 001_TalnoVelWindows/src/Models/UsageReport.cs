/*
 * Builds per-day and per-category spending reports for AI usage, either from fetched line items or
 * from locally recorded generation records. Make is the shared core: it buckets dated items into
 * calendar days of the given zone, from the start day to an end capped at the fetch time, and
 * emits every day in that span even when it is empty; it also sums category totals for every
 * UsageCategory value. MakeLocal filters records for one provider, and MakeCombined deduplicates
 * records across providers and can merge a USD fal report; both convert Kie credit amounts to USD
 * and then call Make. SelectedDateRange turns a picked date range into the start and end instants
 * these builders take.
 */
using System.Linq;
using System.Text.Json.Serialization;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.Models;

/// <summary>
/// Daily has one entry per zone day between the start and the capped end. LineItems keeps the
/// category items, or the daily items when no category items were given.
/// </summary>
public sealed record UsageReport(
    DateTimeOffset FetchedAt,
    DateTimeOffset StartDate,
    DateTimeOffset EndDate,
    string Currency,
    IReadOnlyList<UsageDaySpend> Daily,
    IReadOnlyList<UsageCategoryTotal> CategoryTotals,
    IReadOnlyList<UsageLineItem> LineItems)
{
    /// <summary>Aligns an inclusive date selection to account-time midnights, capped at now.</summary>
    public static (DateTimeOffset Start, DateTimeOffset End) SelectedDateRange(
        DateOnly first,
        DateOnly last,
        DateTimeOffset now,
        TimeZoneInfo zone)
    {
        // Gives the zone's midnight with that zone's offset on that date, so a day next to a
        // daylight-saving change still gets the offset in force at its midnight.
        DateTimeOffset Midnight(DateOnly date)
        {
            DateTime local = date.ToDateTime(TimeOnly.MinValue);
            return new DateTimeOffset(local, zone.GetUtcOffset(local));
        }

        // A reversed selection is swapped, so a range picked backwards still works.
        if (first > last) (first, last) = (last, first);
        // A start after today is clamped to today's midnight. The end is the last tick of the last
        // day (the next midnight minus one tick) when that day is before today; otherwise it is
        // now. For example, picking only yesterday ends at 23:59:59.9999999 yesterday, and picking
        // through today ends at now.
        DateOnly today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        return (
            Midnight(first <= today ? first : today),
            last < today ? Midnight(last.AddDays(1)).AddTicks(-1) : now
        );
    }

    /// <summary>
    /// Only Daily is summed, so undated items or items outside the day span add nothing.
    /// </summary>
    public double TotalCost => Daily.Sum(x => x.Cost);

    [JsonIgnore] public int PositiveLineItemCount => LineItems.Count(x => x.Cost > 0);

    /// <summary>
    /// Newest first, and undated items sort last by falling back to MinValue. At most 18 are kept.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<UsageLineItem> DisplayLineItems =>
        LineItems.Where(x => x.Cost > 0).OrderByDescending(x => x.Date ?? DateTimeOffset.MinValue).Take(18).ToArray();

    /// <summary>
    /// A day counts when its Date, converted into the zone, falls on the zone's current date. The
    /// zone defaults to the local zone and the time to the current UTC time.
    /// </summary>
    public double TodayCost(TimeZoneInfo? zone = null, DateTimeOffset? now = null)
    {
        TimeZoneInfo timezone = zone ?? TimeZoneInfo.Local;
        DateTimeOffset localNow = TimeZoneInfo.ConvertTime(now ?? DateTimeOffset.UtcNow, timezone);
        DateOnly today = DateOnly.FromDateTime(localNow.DateTime);
        return Daily
            .Where(x => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(x.Date, timezone).DateTime) == today)
            .Sum(x => x.Cost);
    }

    public static UsageReport Make(
        IReadOnlyList<UsageLineItem> dailyItems,
        IReadOnlyList<UsageLineItem> categoryItems,
        DateTimeOffset start,
        DateTimeOffset end,
        DateTimeOffset? now = null,
        TimeZoneInfo? zone = null,
        string? currency = null)
    {
        DateTimeOffset fetchedAt = now ?? DateTimeOffset.UtcNow;
        TimeZoneInfo timezone = zone ?? TimeZoneInfo.Local;
        // The currency falls back to the first daily item's, then the first category item's, then
        // "USD".
        currency ??= (dailyItems.FirstOrDefault() ?? categoryItems.FirstOrDefault())?.Currency ?? "USD";

        DateOnly startDay = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(start, timezone).DateTime);
        // Capping the end at fetchedAt stops future days from being emitted. If the start day is
        // after the end day, the loop below never runs and Daily is empty.
        DateOnly endDay = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(end < fetchedAt ? end : fetchedAt, timezone).DateTime);
        Dictionary<DateOnly, UsageLineItem[]> grouped = dailyItems
            .Where(x => x.Date is not null)
            .GroupBy(x => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(x.Date!.Value, timezone).DateTime))
            .ToDictionary(x => x.Key, x => x.ToArray());

        List<UsageDaySpend> days = [];
        for (DateOnly day = startDay; day <= endDay; day = day.AddDays(1))
        {
            UsageLineItem[] items = grouped.GetValueOrDefault(day) ?? [];
            // The Unspecified kind lets GetUtcOffset read this value as a time in the zone itself.
            DateTime offsetDate = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
            days.Add(new(
                new DateTimeOffset(offsetDate, timezone.GetUtcOffset(offsetDate)),
                items.Sum(x => x.Cost),
                currency,
                items.GroupBy(x => x.Category).ToDictionary(x => x.Key, x => x.Sum(y => y.Cost))
            ));
        }

        // Every enum value gets a total, zero when nothing matches. Totals come from
        // categoryItems, not from the daily items.
        UsageCategoryTotal[] totals = Enum.GetValues<UsageCategory>()
            .Select(category => new UsageCategoryTotal(
                category,
                categoryItems.Where(x => x.Category == category).Sum(x => x.Cost),
                currency))
            .ToArray();

        return new UsageReport(
            fetchedAt,
            start,
            end,
            currency,
            days,
            totals,
            categoryItems.Count == 0 ? dailyItems : categoryItems);
    }

    public static UsageReport MakeLocal(
        IEnumerable<GenerationRecord> records,
        AIProvider provider,
        DateTimeOffset start,
        DateTimeOffset end,
        DateTimeOffset? now = null,
        TimeZoneInfo? zone = null)
    {
        DateTimeOffset fetchedAt = now ?? DateTimeOffset.UtcNow;
        DateTimeOffset actualEnd = end < fetchedAt ? end : fetchedAt;
        // A record is kept only if its provider parses and matches, its cost is non-null and
        // non-negative, it falls within start to the capped end, and its endpoint is not blank;
        // Kie records must also be completed. Kie credit amounts become USD and Kie items are
        // labelled USD.
        UsageLineItem[] items = records
            .Where(x => Enum.TryParse(x.Provider, out AIProvider recordProvider)
                && recordProvider == provider
                && x.EstimatedCost is >= 0
                && (provider != AIProvider.Kie || x.State.Equals("completed", StringComparison.OrdinalIgnoreCase))
                && x.CreatedAt >= start && x.CreatedAt <= actualEnd
                && !string.IsNullOrWhiteSpace(x.Endpoint))
            .Select(x => new UsageLineItem(
                x.CreatedAt, x.Endpoint,
                provider == AIProvider.Kie &&
                    x.Currency.ToUpperInvariant() is "KIE" or "CREDITS" or "CR"
                        ? KieModelContract.USD(x.EstimatedCost!.Value)
                        : x.EstimatedCost!.Value, provider == AIProvider.Kie ? "USD" : x.Currency))
            .ToArray();
        // The same items feed both the daily buckets and the category totals.
        return Make(
            items,
            items,
            start,
            end,
            fetchedAt,
            zone,
            provider == AIProvider.Kie ? "USD" : items.FirstOrDefault()?.Currency ?? "USD");
    }

    public static UsageReport MakeCombined(IEnumerable<GenerationRecord> records, DateTimeOffset start, DateTimeOffset end,
        UsageReport? falReport = null, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        DateTimeOffset fetchedAt = now ?? DateTimeOffset.UtcNow;
        DateTimeOffset actualEnd = end < fetchedAt ? end : fetchedAt;
        // When the fal report is in USD, local Fal rows are left out below, so Fal spending comes
        // only from that report.
        bool useFal = falReport?.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase) == true;
        // Rows are grouped by provider plus request id, or record id when the request id is blank,
        // ignoring case, so one task yields one line item.
        UsageLineItem[] localItems = records
            .Where(x => !x.IsInputAsset
                && x.State.Equals("completed", StringComparison.OrdinalIgnoreCase)
                && x.EstimatedCost is { } cost && double.IsFinite(cost) && cost >= 0
                && x.CreatedAt >= start && x.CreatedAt <= actualEnd
                && (x.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase)
                    || (x.Provider.Equals("Kie", StringComparison.OrdinalIgnoreCase)
                        && x.Currency.ToUpperInvariant() is "KIE" or "CREDITS" or "CR"))
                && (!useFal || !x.Provider.Equals("Fal", StringComparison.OrdinalIgnoreCase)))
            .GroupBy(x => x.Provider + ":" + (string.IsNullOrWhiteSpace(x.RequestId) ? x.Id : x.RequestId),
                StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                GenerationRecord first = group.First();
                GenerationRecord[] completedRows = group
                    .Where(row => row.TaskTotalCost is { } total && double.IsFinite(total) && total >= 0)
                    .ToArray();
                // A task total on any row wins, taking the largest. Otherwise audio takes the
                // largest estimate. Anything else takes the largest estimate per distinct output
                // and adds them up: outputs A (0.1, 0.1) and B (0.2) give 0.1 + 0.2 = 0.3.
                double taskCost = completedRows.Length > 0
                    ? completedRows.Max(row => KieUsd(row, row.TaskTotalCost!.Value))
                    : UsageLineItem.Classify(first.Endpoint ?? first.MediaType) == UsageCategory.Audio
                        ? group.Max(row => KieUsd(row, row.EstimatedCost!.Value))
                        : group.GroupBy(row => row.RemoteUrl ?? row.LocalPath ?? row.Id, StringComparer.Ordinal)
                            .Sum(output => output.Max(row => KieUsd(row, row.EstimatedCost!.Value)));
                return new UsageLineItem(first.CreatedAt, first.Provider + " / " + (first.Endpoint ?? first.MediaType), taskCost, "USD");
            }).ToArray();
        if (!useFal)
        {
            return Make(localItems, localItems, start, end, fetchedAt, zone, "USD");
        }

        // Each fal day's category costs become items dated to that day, labelled with the
        // lowercased category.
        UsageLineItem[] falItems = falReport!.Daily.SelectMany(day => day.CategoryCosts
            .Select(category => new UsageLineItem(
                day.Date,
                "fal.ai / " + category.Key.ToString().ToLowerInvariant(),
                category.Value,
                "USD")))
            .ToArray();
        // Fal category totals have no date, so Make skips them for Daily and uses them only for
        // category totals.
        UsageLineItem[] falTotals = falReport.CategoryTotals
            .Select(category => new UsageLineItem(
                null,
                "fal.ai / " + category.Category.ToString().ToLowerInvariant(),
                category.Cost,
                "USD"))
            .ToArray();
        UsageReport report = Make(
            falItems.Concat(localItems).ToArray(),
            falTotals.Concat(localItems).ToArray(),
            start,
            end,
            fetchedAt,
            zone,
            "USD");
        // The synthetic fal items are swapped out for the fal report's own line items, followed by
        // the local task items.
        return report with { LineItems = falReport.LineItems.Concat(localItems).ToArray() };
    }

    /// <summary>
    /// Any credit-style currency is converted to USD; other amounts pass through unchanged.
    /// </summary>
    internal static double KieUsd(GenerationRecord row, double cost) =>
        row.Currency.ToUpperInvariant() is "KIE" or "CREDITS" or "CR" ? KieModelContract.USD(cost) : cost;
}
