// Stand-in for KIE.ai: the task API (createTask, recordInfo, cancel), file upload and download,
// credits, official prices, Suno lyrics and the chat route. Answers are computed from each
// request: media of the asked kind and length, Suno tracks with their ids, lyrics drafts made from
// the prompt; every finished task lowers the credits by its price.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ProviderStandIn;

/// <summary>
/// Each create call (a media task or a lyrics request) stores a KieTask under a fresh id in
/// state.Jobs, and the matching status route moves it forward on each poll. A media task turns from
/// waiting to generating on its second recordInfo call and is made on the third, when MakeAsync
/// writes its files through Media and charges state by Price. Lyrics become ready on the second
/// record-info call, which charges 2 once. A failure from ffmpeg surfaces as a failed task, not as
/// an HTTP error. Answer mirrors codes 400 to 599 as the HTTP status and sends 200 otherwise.
/// RequireHost keeps each route on its own host.
/// </summary>
public sealed class KieTask(string id, string model, JsonObject input)
{
    public string Id { get; } = id;
    public string Model { get; } = model;
    public JsonObject Input { get; } = input;
    public int Polls { get; set; }
    public string State { get; set; } = "waiting";
    public string? ResultJson { get; set; }
    public string? FailMessage { get; set; }
    public long CreateTime { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

public static class KieRoutes
{
    private const string Api = "api.kie.ai", Upload = "kieai.redpandaai.co", FileHost = "tempfile.redpandaai.co";
    private const string ChatEndpoint = "gemini-3-8-flash-openai/v1/chat/completions";

    /// <summary>Credits per image, per second of video, per audio task.</summary>
    public static double Price(string model) => Media.KindOf(model) switch { MediaKind.Video => 20, MediaKind.Audio => 12, _ => 8 };

    public static void Map(WebApplication app, StandInState state)
    {
        app.MapPost("/api/v1/jobs/createTask", (HttpRequest request) => Authorized(request, async () =>
        {
            var body = await FalRoutes.ReadObjectAsync(request);
            var model = Media.Text(body, "model");
            if (model.Length == 0) return Answer(422, "model is required");
            var task = new KieTask("task_" + Guid.NewGuid().ToString("N"), model, body["input"] as JsonObject ?? []);
            state.Jobs[task.Id] = task;
            return Answer(200, "success", new JsonObject { ["taskId"] = task.Id });
        })).RequireHost(Api);

        app.MapGet("/api/v1/jobs/recordInfo", (HttpRequest request) => Authorized(request, async () =>
        {
            if (!state.Jobs.TryGetValue(request.Query["taskId"].ToString(), out var found) || found is not KieTask task) return Answer(404, "Task not found");
            await AdvanceAsync(state, task);
            return Answer(200, "success", new JsonObject
            {
                ["taskId"] = task.Id, ["model"] = task.Model, ["state"] = task.State, ["resultJson"] = task.ResultJson ?? "",
                ["failCode"] = task.FailMessage is null ? "" : "501", ["failMsg"] = task.FailMessage ?? "", ["createTime"] = task.CreateTime,
            });
        })).RequireHost(Api);

        app.MapPost("/api/v1/jobs/cancelTask", (HttpRequest request) => Authorized(request, async () =>
        {
            var body = await FalRoutes.ReadObjectAsync(request);
            if (!state.Jobs.TryGetValue(Media.Text(body, "taskId"), out var found) || found is not KieTask task) return Answer(404, "Task not found");
            if (task.State is "success" or "fail") return Answer(400, "Task already finished");
            task.State = "fail";
            task.FailMessage = "Cancelled by user";
            return Answer(200, "success", new JsonObject { ["taskId"] = task.Id });
        })).RequireHost(Api);

        app.MapPost("/api/file-stream-upload", (HttpRequest request) => Authorized(request, async () =>
        {
            var form = await request.ReadFormAsync();
            var file = form.Files.GetFile("file");
            if (file is null) return Answer(400, "file is required");
            var name = Path.GetFileName(form["fileName"].ToString()) is { Length: > 0 } given ? given : Path.GetFileName(file.FileName);
            var (path, url) = state.NewFile(FileHost, name);
            await using (var target = File.Create(path)) await file.CopyToAsync(target);
            return Answer(200, "File uploaded successfully", new JsonObject
            {
                ["fileName"] = name, ["filePath"] = form["uploadPath"] + "/" + name, ["downloadUrl"] = url,
                ["fileSize"] = file.Length, ["mimeType"] = FalRoutes.ContentType(name),
            });
        })).RequireHost(Upload);

        app.MapGet("/api/v1/chat/credit", (HttpRequest request) => Authorized(request, () =>
            Task.FromResult(Answer(200, "success", JsonValue.Create(Math.Round(state.KieCredits, 2)))))).RequireHost(Api);

        app.MapGet("/api/v1/pricing", (HttpRequest request) => Authorized(request, () =>
        {
            var keyword = request.Query["keyword"].ToString().Trim();
            var kind = Media.KindOf(keyword);
            var credits = Price(keyword);
            var unit = kind switch { MediaKind.Video => "per second", MediaKind.Audio => "per request", _ => "per image" };
            return Task.FromResult(Answer(200, "success", new JsonArray(new JsonObject
            {
                ["modelDescription"] = $"{keyword}, {unit}", ["creditPrice"] = credits, ["creditUnit"] = unit, ["usdPrice"] = credits / 200,
            })));
        })).RequireHost(Api);

        app.MapPost("/api/v1/lyrics", (HttpRequest request) => Authorized(request, async () =>
        {
            var body = await FalRoutes.ReadObjectAsync(request);
            var prompt = Media.Text(body, "prompt");
            if (prompt.Length == 0) return Answer(422, "prompt is required");
            var task = new KieTask("lyrics_" + Guid.NewGuid().ToString("N"), "lyrics", body);
            state.Jobs[task.Id] = task;
            return Answer(200, "success", new JsonObject { ["taskId"] = task.Id });
        })).RequireHost(Api);

        app.MapGet("/api/v1/lyrics/record-info", (HttpRequest request) => Authorized(request, () =>
        {
            if (!state.Jobs.TryGetValue(request.Query["taskId"].ToString(), out var found) || found is not KieTask task) return Task.FromResult(Answer(404, "Task not found"));
            task.Polls++;
            if (task.Polls < 2) return Task.FromResult(Answer(200, "success", new JsonObject { ["taskId"] = task.Id, ["status"] = "PENDING" }));
            if (task.State != "success") { task.State = "success"; state.Charge("kie", "lyrics", 2); }
            var drafts = new JsonArray(Lyrics(Media.Text(task.Input, "prompt"), 1), Lyrics(Media.Text(task.Input, "prompt"), 2));
            return Task.FromResult(Answer(200, "success", new JsonObject
            {
                ["taskId"] = task.Id, ["status"] = "SUCCESS", ["response"] = new JsonObject { ["taskId"] = task.Id, ["data"] = drafts },
            }));
        })).RequireHost(Api);

        app.MapPost("/" + ChatEndpoint, (HttpRequest request) => Authorized(request, async () =>
            Results.Json(FalRoutes.Chat(state, "kie", ChatEndpoint, await FalRoutes.ReadObjectAsync(request))))).RequireHost(Api);
    }

    /// <summary>Each status call moves the task one step: waiting, generating, then made.</summary>
    private static async Task AdvanceAsync(StandInState state, KieTask task)
    {
        // The task moves only as it is polled, so a task nobody asks about never finishes here,
        // whereas the real service runs a task on its own whether or not anyone checks its status.
        task.Polls++;
        if (task.State == "waiting" && task.Polls >= 2) { task.State = "generating"; return; }
        if (task.State != "generating") return;
        try
        {
            task.ResultJson = (await MakeAsync(state, task)).ToJsonString();
            task.State = "success";
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            task.State = "fail";
            task.FailMessage = exception.Message;
        }
    }

    private static async Task<JsonObject> MakeAsync(StandInState state, KieTask task)
    {
        var input = task.Input;
        if (task.Model.EndsWith("generate-persona", StringComparison.Ordinal))
        {
            if (Media.Text(input, "audio_id").Length == 0) throw new InvalidOperationException("audio_id is required");
            state.Charge("kie", task.Model, 1);
            return new JsonObject { ["personaId"] = "persona_" + Guid.NewGuid().ToString("N")[..12], ["name"] = Media.Text(input, "name") };
        }
        var urls = new JsonArray();
        var result = new JsonObject { ["resultUrls"] = urls };
        switch (Media.KindOf(task.Model))
        {
            case MediaKind.Video:
            {
                var seconds = Math.Clamp(Media.Seconds(input, 5), 1, 60);
                var (width, height) = Media.VideoSize(input);
                var (path, url) = state.NewFile(FileHost, "video.mp4");
                await Media.WriteVideoAsync(path, width, height, seconds);
                urls.Add(url);
                state.Charge("kie", task.Model, Price(task.Model) * seconds);
                break;
            }
            case MediaKind.Audio:
            {
                // Suno songs come as two takes, each with its own audio id.
                var suno = task.Model.StartsWith("ai-music-api/", StringComparison.Ordinal);
                var text = Media.Text(input, "prompt", "script", "text");
                var seconds = Math.Clamp(Media.Seconds(input, suno ? 30 : Math.Max(1, text.Length / 14.0)), 0.5, 240);
                var takes = suno && !task.Model.EndsWith("sounds", StringComparison.Ordinal) ? 2 : 1;
                var tracks = new JsonArray();
                for (var take = 0; take < takes; take++)
                {
                    var (path, url) = state.NewFile(FileHost, $"audio-{take + 1}.mp3");
                    await Media.WriteAudioAsync(path, seconds);
                    urls.Add(url);
                    tracks.Add(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["audioUrl"] = url, ["title"] = Media.Text(input, "title"), ["duration"] = seconds });
                }
                if (suno) result["sunoData"] = tracks;
                state.Charge("kie", task.Model, Price(task.Model) * takes);
                break;
            }
            default:
            {
                var count = (int)Math.Clamp(Media.Number(input, "num_images", "n") ?? 1, 1, 10);
                var (width, height) = Media.ImageSize(input);
                for (var index = 0; index < count; index++)
                {
                    var (path, url) = state.NewFile(FileHost, $"image-{index + 1}.png");
                    Media.WritePng(path, width, height, Media.Text(input, "prompt") + "#" + index);
                    urls.Add(url);
                }
                state.Charge("kie", task.Model, Price(task.Model) * count);
                break;
            }
        }
        return result;
    }

    /// <summary>A lyrics draft built from the prompt's own words.</summary>
    private static JsonObject Lyrics(string prompt, int draft)
    {
        var words = prompt.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var title = string.Join(' ', words.Take(4).Select(word => char.ToUpperInvariant(word[0]) + word[1..]));
        var line = string.Join(' ', words);
        var text = draft == 1
            ? $"[Verse]\n{line}\n{line}, all night long\n\n[Chorus]\n{title}, {title}\nSing it back to me"
            : $"[Verse]\nWhen I think of {line}\nEvery road leads home\n\n[Chorus]\n{title}\nWe were never alone";
        return new JsonObject { ["title"] = draft == 1 ? title : title + " (II)", ["text"] = text, ["status"] = "complete" };
    }

    private static IResult Answer(int code, string message, JsonNode? data = null) =>
        Results.Json(new JsonObject { ["code"] = code, ["msg"] = message, ["data"] = data }, statusCode: code is 200 ? 200 : code is >= 400 and < 600 ? code : 200);

    /// <summary>
    /// Any header of "Bearer " followed by at least one character passes in this stub, unlike the
    /// real service, which answers 401 to a key it does not know.
    /// </summary>
    private static async Task<IResult> Authorized(HttpRequest request, Func<Task<IResult>> answer)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || header.Length <= 7)
            return Answer(401, "You do not have access permissions");
        return await answer();
    }
}
