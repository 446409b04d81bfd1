// Stand-in for fal.ai: the queue (submit, status, result, cancel), direct runs, file storage,
// the platform API (billing, pricing, usage) and the OpenRouter chat route. Every answer is computed
// from the request; each finished job lowers the balance by the price the pricing route quotes.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ProviderStandIn;

public sealed class FalJob(string id, string endpoint, JsonObject input)
{
    public string Id { get; } = id;
    public string Endpoint { get; } = endpoint;
    public JsonObject Input { get; } = input;
    public int Polls { get; set; }
    public string Status { get; set; } = "IN_QUEUE";
    public JsonObject? Result { get; set; }
    public string? Error { get; set; }
}

public static class FalRoutes
{
    private const string Queue = "queue.fal.run", Run = "fal.run", Api = "api.fal.ai", Storage = "rest.alpha.fal.ai", MediaHost = "v3.fal.media";
    private const string ChatEndpoint = "openrouter/router/openai/v1/chat/completions";
    // The prompt improver puts the user's own words after this line.
    private const string Marker = "User's requested task:\n";

    public static void Map(WebApplication app, StandInState state)
    {
        app.MapPost("/{**endpoint}", (string endpoint, HttpRequest request) => Authorized(request, async () =>
        {
            var input = await ReadObjectAsync(request);
            var job = new FalJob(Guid.NewGuid().ToString(), endpoint.Trim('/'), input);
            state.Jobs[job.Id] = job;
            var baseUrl = $"https://{Queue}/{job.Endpoint}/requests/{job.Id}";
            return Results.Json(new
            {
                request_id = job.Id, response_url = baseUrl, status_url = baseUrl + "/status", cancel_url = baseUrl + "/cancel", queue_position = 0
            });
        })).RequireHost(Queue);

        app.MapGet("/{**path}", (string path, HttpRequest request) => Authorized(request, async () =>
        {
            var match = Regex.Match(path, @"/requests/([^/]+)(/status)?$");
            if (!match.Success || !state.Jobs.TryGetValue(match.Groups[1].Value, out var found) || found is not FalJob job)
                return Results.Json(new { detail = "Request not found" }, statusCode: 404);
            if (match.Groups[2].Success) return Results.Json(await AdvanceAsync(state, job));
            if (job.Status != "COMPLETED") return Results.Json(new { detail = "Request is still in progress" }, statusCode: 400);
            return job.Result is null ? Results.Json(new { detail = job.Error }, statusCode: 422) : Results.Json(job.Result);
        })).RequireHost(Queue);

        app.MapPut("/{**path}", (string path, HttpRequest request) => Authorized(request, () =>
        {
            var match = Regex.Match(path, @"/requests/([^/]+)/cancel$");
            if (!match.Success || !state.Jobs.TryGetValue(match.Groups[1].Value, out var found) || found is not FalJob job)
                return Task.FromResult(Results.Json(new { detail = "Request not found" }, statusCode: 404));
            if (job.Status is "COMPLETED") return Task.FromResult(Results.Json(new { status = "ALREADY_COMPLETED" }, statusCode: 400));
            job.Status = "CANCELLED";
            return Task.FromResult(Results.Json(new { status = "CANCELLATION_REQUESTED" }));
        })).RequireHost(Queue);

        app.MapPost("/{**endpoint}", (string endpoint, HttpRequest request) => Authorized(request, async () =>
        {
            var input = await ReadObjectAsync(request);
            if (endpoint.Trim('/') == ChatEndpoint) return Results.Json(Chat(state, "fal", ChatEndpoint, input));
            var result = await GenerateAsync(state, endpoint.Trim('/'), input);
            return Results.Json(result);
        })).RequireHost(Run);

        app.MapPost("/storage/upload/initiate", (HttpRequest request) => Authorized(request, async () =>
        {
            var input = await ReadObjectAsync(request);
            var name = Path.GetFileName(Media.Text(input, "file_name")) is { Length: > 0 } given ? given : "upload.bin";
            var (path, url) = state.NewFile(MediaHost, name);
            var token = Path.GetFileName(Path.GetDirectoryName(path)!);
            return Results.Json(new { upload_url = $"https://{Storage}/storage/upload/put/{token}/{Uri.EscapeDataString(name)}", file_url = url });
        })).RequireHost(Storage);

        app.MapPut("/storage/upload/put/{token}/{name}", async (string token, string name, HttpRequest request) =>
        {
            var directory = Path.Combine(state.FilesDirectory, Path.GetFileName(token));
            if (!Directory.Exists(directory)) return Results.NotFound();
            await using var file = File.Create(Path.Combine(directory, Path.GetFileName(name)));
            await request.Body.CopyToAsync(file);
            return Results.Ok();
        }).RequireHost(Storage);

        app.MapGet("/files/{id}/{name}", (string id, string name) =>
        {
            var path = Path.Combine(state.FilesDirectory, Path.GetFileName(id), Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, ContentType(name)) : Results.NotFound();
        });

        app.MapGet("/v1/account/billing", (HttpRequest request) => Authorized(request, () => Task.FromResult(
            request.Query["expand"].Contains("credits")
                ? Results.Json(new { username = "stand-in", credits = new { current_balance = Math.Round(state.FalBalance, 4), currency = "USD" } })
                : Results.Json(new { username = "stand-in" })))).RequireHost(Api);

        app.MapGet("/v1/models/pricing", (HttpRequest request) => Authorized(request, () => Task.FromResult(Results.Json(new
        {
            prices = request.Query["endpoint_id"].Where(id => !string.IsNullOrWhiteSpace(id)).Select(id =>
            {
                var (price, unit) = UnitPrice(id!);
                return new { endpoint_id = id, unit_price = price, unit, currency = "USD" };
            }).ToArray(),
            has_more = false,
        })))).RequireHost(Api);

        app.MapGet("/v1/models/usage", (HttpRequest request) => Authorized(request, () =>
        {
            var start = DateTimeOffset.TryParse(request.Query["start"], out var s) ? s : DateTimeOffset.MinValue;
            var end = DateTimeOffset.TryParse(request.Query["end"], out var e) ? e : DateTimeOffset.MaxValue;
            var buckets = state.Spending("fal").Where(entry => entry.At >= start && entry.At <= end)
                .GroupBy(entry => new DateTimeOffset(entry.At.UtcDateTime.Date, TimeSpan.Zero))
                .OrderBy(day => day.Key)
                .Select(day => new
                {
                    bucket = day.Key.ToString("O"),
                    results = day.GroupBy(entry => entry.Endpoint).Select(group => new
                    {
                        endpoint_id = group.Key, request_count = group.Count(), cost = Math.Round(group.Sum(entry => entry.Cost), 6), currency = "USD"
                    }).ToArray()
                }).ToArray();
            return Task.FromResult(Results.Json(new { time_series = buckets, has_more = false, next_cursor = (string?)null }));
        })).RequireHost(Api);
    }

    /// <summary>
    /// Each status call moves the job one step: in queue, then running, then it is made and done.
    /// </summary>
    private static async Task<object> AdvanceAsync(StandInState state, FalJob job)
    {
        job.Polls++;
        if (job.Status == "IN_QUEUE" && job.Polls >= 2) job.Status = "IN_PROGRESS";
        else if (job.Status == "IN_PROGRESS")
        {
            try
            {
                job.Result = await GenerateAsync(state, job.Endpoint, job.Input);
                job.Status = "COMPLETED";
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IOException)
            {
                job.Error = exception.Message;
                job.Status = "FAILED";
            }
        }
        var logs = job.Status switch
        {
            "IN_PROGRESS" => new[] { new { message = "Generating…" } },
            "FAILED" => new[] { new { message = job.Error ?? "Generation failed." } },
            _ => Array.Empty<object>().Select(_ => new { message = "" }).ToArray()
        };
        return new
        {
            status = job.Status, queue_position = job.Status == "IN_QUEUE" ? 0 : (int?)null,
            response_url = $"https://{Queue}/{job.Endpoint}/requests/{job.Id}", logs
        };
    }

    /// <summary>Makes the job's media from its input and charges its price.</summary>
    public static async Task<JsonObject> GenerateAsync(StandInState state, string endpoint, JsonObject input)
    {
        var (price, _) = UnitPrice(endpoint);
        switch (Media.KindOf(endpoint))
        {
            case MediaKind.Video:
            {
                // A Seedance draft is remembered under its draft id; completing it renders the
                // draft's settings again at the resolution asked for.
                if (Media.Text(input, "draft_id") is { Length: > 0 } draftId && endpoint.EndsWith("/draft/complete"))
                {
                    if (!state.Jobs.TryGetValue("draft:" + draftId, out var kept) || kept is not JsonObject draftInput)
                        throw new ArgumentException("Unknown draft_id.");
                    var resolution = Media.Text(input, "resolution");
                    input = (JsonObject)draftInput.DeepClone();
                    input.Remove("draft");
                    input["resolution"] = resolution;
                }
                var seconds = Math.Clamp(Media.Seconds(input, 5), 1, 60);
                var (width, height) = Media.VideoSize(input);
                var (path, url) = state.NewFile(MediaHost, "video.mp4");
                await Media.WriteVideoAsync(path, width, height, seconds);
                state.Charge("fal", endpoint, price * seconds);
                var video = new JsonObject { ["video"] = new JsonObject { ["url"] = url, ["content_type"] = "video/mp4", ["width"] = width, ["height"] = height, ["duration"] = seconds } };
                if (input["draft"]?.GetValueKind() == JsonValueKind.True)
                {
                    var id = Guid.NewGuid().ToString("N");
                    state.Jobs["draft:" + id] = input.DeepClone();
                    video["draft_id"] = id;
                }
                return video;
            }
            case MediaKind.Audio:
            {
                // Audio made from a recording (cleaned or re-voiced) keeps the recording's length.
                var text = Media.Text(input, "text", "prompt", "lyrics");
                var source = state.LocalFile(Media.Text(input, "audio_url", "source_audio_url"));
                var seconds = source is not null && await Media.DurationAsync(source) is { } kept ? kept
                    : Math.Clamp(Media.Seconds(input, Math.Max(1, text.Length / 14.0)), 0.5, 240);
                var (path, url) = state.NewFile(MediaHost, "audio.mp3");
                await Media.WriteAudioAsync(path, seconds);
                state.Charge("fal", endpoint, price);
                return new JsonObject { ["audio"] = new JsonObject { ["url"] = url, ["content_type"] = "audio/mpeg", ["duration"] = seconds } };
            }
            default:
            {
                var count = (int)Math.Clamp(Media.Number(input, "num_images", "n") ?? 1, 1, 30);
                var (width, height) = Media.ImageSize(input);
                var prompt = Media.Text(input, "prompt");
                var images = new JsonArray();
                for (var index = 0; index < count; index++)
                {
                    var (path, url) = state.NewFile(MediaHost, $"image-{index + 1}.png");
                    Media.WritePng(path, width, height, prompt + "#" + index);
                    images.Add(new JsonObject { ["url"] = url, ["width"] = width, ["height"] = height, ["content_type"] = "image/png" });
                }
                state.Charge("fal", endpoint, price * count);
                return new JsonObject { ["images"] = images, ["prompt"] = prompt };
            }
        }
    }

    /// <summary>The stand-in's price list: per image, per second of video, per audio request.</summary>
    public static (double Price, string Unit) UnitPrice(string endpoint) => endpoint == ChatEndpoint
        ? (0.0004, "request")
        : Media.KindOf(endpoint) switch
        {
            MediaKind.Video => (0.10, "second"),
            MediaKind.Audio => (0.03, "request"),
            _ => (0.04, "image")
        };

    /// <summary>
    /// The chat route answers with the user's request tidied: spaces collapsed, a capital first
    /// letter and a closing full stop. Reference tokens pass through unchanged. A request that lists
    /// indexed words with their vowel counts (the lyrics stress editor) is answered with a stress
    /// position for each word: its last vowel, a plain rule standing in for the language model.
    /// </summary>
    public static JsonObject Chat(StandInState state, string provider, string endpoint, JsonObject input)
    {
        var text = "";
        if (input["messages"] is JsonArray messages)
            foreach (var message in messages.OfType<JsonObject>().Where(m => m["role"]?.ToString() == "user"))
                text = message["content"] switch
                {
                    JsonArray parts => parts.OfType<JsonObject>().Where(p => p["type"]?.ToString() == "text").Select(p => p["text"]?.ToString() ?? "")
                        .OrderByDescending(part => part.Contains(Marker)).FirstOrDefault() ?? text,
                    JsonNode node => node.ToString(),
                    _ => text
                };
        if (text.LastIndexOf(Marker, StringComparison.Ordinal) is var at and >= 0) text = text[(at + Marker.Length)..];
        var tidied = Regex.Replace(text, @"\s+", " ").Trim();
        if (tidied.Length > 0) tidied = char.ToUpperInvariant(tidied[0]) + tidied[1..];
        if (tidied.Length > 0 && !".!?".Contains(tidied[^1])) tidied += ".";
        if (StressWords(text) is { } words)
            tidied = new JsonObject { ["stresses"] = new JsonArray(words.Select(word => (JsonNode?)(word?["vowels"]?.GetValue<int>() ?? 1)).ToArray()) }.ToJsonString();
        var (price, _) = UnitPrice(ChatEndpoint);
        state.Charge(provider, endpoint, price);
        return new JsonObject
        {
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            ["object"] = "chat.completion",
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0, ["finish_reason"] = "stop",
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = tidied }
            }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = Math.Max(1, text.Length / 4), ["completion_tokens"] = Math.Max(1, tidied.Length / 4), ["cost"] = price }
        };
    }

    private static JsonArray? StressWords(string text)
    {
        if (!text.TrimStart().StartsWith('{')) return null;
        try { return JsonNode.Parse(text)?["words"] as JsonArray; }
        catch (JsonException) { return null; }
    }

    private static async Task<IResult> Authorized(HttpRequest request, Func<Task<IResult>> answer)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Key ", StringComparison.Ordinal) || header.Length <= 4)
            return Results.Json(new { detail = "No user found for Key ID and Secret" }, statusCode: 401);
        return await answer();
    }

    public static async Task<JsonObject> ReadObjectAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        var body = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(body)) return [];
        try { return JsonNode.Parse(body) as JsonObject ?? []; }
        catch (JsonException) { return []; }
    }

    public static string ContentType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".mp4" => "video/mp4",
        ".mp3" => "audio/mpeg", ".wav" => "audio/wav", _ => "application/octet-stream"
    };
}
