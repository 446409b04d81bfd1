/*
 * Builds a usage report from paged usage JSON whose shape is not fixed. For each page, Parse picks
 * a timeline part and a breakdown part, and Extract walks each part recursively, emitting one line
 * item per object that holds a non-negative cost. The helpers try fixed key lists in order to find
 * a date, an endpoint label and a currency. A date found on an outer object is passed down to
 * nested items that have none of their own.
 */
using System.Globalization;
using System.Text.Json;

namespace TalnoVel.Windows.Models;

public static class UsageReportParser
{
    /// <summary>
    /// Keys are tried in list order and the first usable match wins, so endpoint_id beats model,
    /// which beats type.
    /// </summary>
    private static readonly string[] DateKeys = ["date", "day", "time", "timestamp", "start", "start_time", "startTime", "start_date", "startDate", "period_start", "periodStart", "bucket", "bucket_start", "bucketStart"];
    private static readonly string[] CostKeys = ["cost", "total_cost", "totalCost", "usage_cost", "usageCost", "amount", "price", "value", "total"];
    private static readonly string[] EndpointKeys = ["endpoint_id", "endpointId", "endpoint", "model", "model_id", "modelId", "model_name", "modelName", "provider", "category", "unit", "path", "route", "request_path", "requestPath", "operation", "type"];

    public static UsageReport Parse(IEnumerable<JsonElement> pages, DateTimeOffset start, DateTimeOffset end, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        var timeline = new List<UsageLineItem>();
        var breakdown = new List<UsageLineItem>();
        foreach (var page in pages)
        {
            // "data" appears in both key lists, so a page holding only data feeds the same
            // elements to both sides. A page that is not an object, such as a bare array, is used
            // whole for both.
            var timelineValue = FirstProperty(page, ["time_series", "timeSeries", "data", "items"]) ?? page;
            var breakdownValue = FirstProperty(page, ["summary", "summaries", "breakdown", "data"]) ?? page;
            var extractedTimeline = Extract(timelineValue).ToArray();
            var extractedBreakdown = Extract(breakdownValue).ToArray();
            // When one side extracts nothing, it takes the other side's items, so a page with only
            // a breakdown still fills the timeline.
            timeline.AddRange(extractedTimeline.Length == 0 ? extractedBreakdown : extractedTimeline);
            breakdown.AddRange(extractedBreakdown.Length == 0 ? extractedTimeline : extractedBreakdown);
        }
        return UsageReport.Make(timeline, breakdown, start, end, now, zone);
    }

    public static IEnumerable<UsageLineItem> Extract(JsonElement value, DateTimeOffset? inheritedDate = null)
    {
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var entry in value.EnumerateArray())
                foreach (var item in Extract(entry, inheritedDate)) yield return item;
        else if (value.ValueKind == JsonValueKind.Object)
        {
            var date = DateValue(value) ?? inheritedDate;
            double? cost = null;
            foreach (var key in CostKeys)
            {
                // If a key's value fails to parse, the next key is tried. Commas become dots
                // first, so "12,5" parses as 12.5. Object values give JSON text, which never
                // parses.
                if (value.TryGetProperty(key, out var raw) && double.TryParse(raw.ToString().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed))
                {
                    cost = parsed;
                    break;
                }
            }
            // A costed object ends the descent and its children are not visited. With no cost or a
            // negative one, every property value is searched, with this object's date passed down.
            if (cost is { } value1 && value1 >= 0)
                yield return new UsageLineItem(date, StringValue(value, EndpointKeys) ?? "other", value1, (StringValue(value, ["currency", "currency_code", "currencyCode"]) ?? "USD").ToUpperInvariant());
            else foreach (var property in value.EnumerateObject())
                foreach (var item in Extract(property.Value, date)) yield return item;
        }
    }

    private static DateTimeOffset? DateValue(JsonElement value)
    {
        foreach (var key in DateKeys)
        {
            if (!value.TryGetProperty(key, out var raw)) continue;
            // Numbers above 10,000,000,000 are read as milliseconds and smaller ones as seconds:
            // 1700000000 becomes 1700000000000 ms. An out-of-range value is swallowed and the next
            // key is tried.
            if (raw.ValueKind == JsonValueKind.Number && raw.TryGetDouble(out var number))
                try { return DateTimeOffset.FromUnixTimeMilliseconds((long)(number > 10_000_000_000 ? number : number * 1000)); } catch (ArgumentOutOfRangeException) { }
            if (raw.ValueKind == JsonValueKind.String && raw.GetString() is { } text)
            {
                // Strings without an offset are taken as UTC, and the exact day formats are tried
                // before the general parse.
                if (DateTimeOffset.TryParseExact(text, ["yyyy-MM-dd", "yyyyMMdd"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var exact)) return exact;
                if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)) return parsed;
            }
        }
        return null;
    }

    private static string? StringValue(JsonElement value, IEnumerable<string> keys)
    {
        foreach (var key in keys)
            if (value.TryGetProperty(key, out var raw))
            {
                if (raw.ValueKind == JsonValueKind.Object)
                {
                    // An object value is searched with an inner key list. If that finds nothing,
                    // the outer loop moves on to the next key.
                    if (StringValue(raw, ["endpoint_id", "endpointId", "id", "name", "model_id", "modelId", "model_name", "modelName", "path", "type"]) is { } nested) return nested;
                }
                else if (raw.ValueKind is JsonValueKind.String or JsonValueKind.Number && !string.IsNullOrWhiteSpace(raw.ToString()))
                    return raw.ToString();
            }
        return null;
    }

    private static JsonElement? FirstProperty(JsonElement value, IEnumerable<string> keys)
    {
        if (value.ValueKind != JsonValueKind.Object) return null;
        foreach (var key in keys)
            if (value.TryGetProperty(key, out var result)) return result;
        return null;
    }
}
