// Stand-in for the language model behind the agent programs (Claude Code, the ACP agent, Codex, OpenCode, Pi),
// which can't be had here. It serves the Anthropic Messages API (/v1/messages) and the OpenAI Responses API
// (/v1/responses), streamed and not, on 127.0.0.1; its answers come from Reply.cs. The port is the first
// argument, else MODEL_SERVER_PORT, else 4010. agent-env.sh points each program at it.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using ModelServer;

// Accepts requests in an endless loop, each on its own task. Serve reads the JSON body, routes by
// path, turns the request into an Ask, lets Reply.For choose the Answer and writes it either as
// one JSON object or as server-sent events. Ids come from one counter shared by all tasks and
// incremented atomically.
var port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("MODEL_SERVER_PORT") is { Length: > 0 } p ? p : "4010";
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Model stand-in listening on http://127.0.0.1:{port}/");
long ids = 0;
// Quotes and pluses stay as they are in the JSON the clients read.
var plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
string Id(string prefix) => prefix + Interlocked.Increment(ref ids).ToString("x8");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(async () =>
    {
        try { await Serve(context); }
        catch (Exception e) { Console.WriteLine("error " + e.Message); }
        finally { context.Response.Close(); }
    });
}

async Task Serve(HttpListenerContext context)
{
    var (request, response) = (context.Request, context.Response);
    var path = request.Url!.AbsolutePath.TrimEnd('/');
    var raw = await new StreamReader(request.InputStream).ReadToEndAsync();
    // An empty body is read as an empty object and still answered, whereas the real APIs reject a
    // request that lacks a model and messages or input.
    using var document = JsonDocument.Parse(raw.Length > 0 ? raw : "{}");
    var body = document.RootElement;
    var stream = body.TryGetProperty("stream", out var s) && s.ValueKind == JsonValueKind.True;
    var model = Str(body, "model") ?? "stand-in";
    // Tokens are estimated as a quarter of the raw request length plus one, not counted by a
    // tokenizer as the real APIs do, so a 400-character body reports 101.
    var tokens = raw.Length / 4 + 1;
    Ask? ask = null;
    // Routes match by path ending, so /messages answers like /v1/messages. No API key or version
    // header is checked, although the real APIs require them.
    if (request.HttpMethod == "POST" && path.EndsWith("/messages/count_tokens"))
        await Json(response, new JsonObject { ["input_tokens"] = tokens });
    else if (request.HttpMethod == "POST" && path.EndsWith("/messages"))
        await Anthropic(response, model, Reply.For(ask = FromAnthropic(body)), stream, tokens);
    else if (request.HttpMethod == "POST" && path.EndsWith("/responses"))
        await Responses(response, model, Reply.For(ask = FromResponses(body)), stream, tokens);
    else
    {
        // Every other route gets 404 here, including GET /v1/models, which both real APIs serve.
        response.StatusCode = 404;
        await Json(response, new JsonObject { ["error"] = new JsonObject { ["type"] = "not_found_error", ["message"] = $"The stand-in model has no {request.HttpMethod} {path}." } });
    }
    Console.WriteLine($"{request.HttpMethod} {path}{(stream ? " streamed" : "")} -> {response.StatusCode}" +
                      (ask is null ? "" : $" tools={ask.Tools.Count} title={ask.TitleWanted} afterTool={ask.AfterTool} text={Short(ask.Text)}"));
}

// ---- Anthropic Messages API ----

Ask FromAnthropic(JsonElement body)
{
    var messages = Arr(body, "messages").ToArray();
    var system = string.Join("\n", Texts(body.TryGetProperty("system", out var sys) ? sys : default));
    var users = messages.Where(m => Str(m, "role") == "user").Select(m => Texts(Content(m)).ToArray()).ToArray();
    var tools = Arr(body, "tools").Where(t => t.TryGetProperty("input_schema", out _))
                                  .Select(t => new Tool(Str(t, "name")!, t.GetProperty("input_schema"), false)).ToArray();
    var results = Arr(messages.LastOrDefault(m => Str(m, "role") != "system"), "content").Where(b => Str(b, "type") == "tool_result").ToArray();
    return new Ask(UserText(users), results.Length > 0, tools.Length == 0 && system.Contains("title", StringComparison.OrdinalIgnoreCase),
                   system + "\n" + string.Join("\n", messages.SelectMany(m => Texts(Content(m)))), tools,
                   string.Join("\n", results.SelectMany(r => Texts(Content(r)))));
}

async Task Anthropic(HttpListenerResponse response, string model, Answer answer, bool stream, int tokens)
{
    var id = Id("msg_");
    var outputTokens = (answer.Text ?? answer.Input ?? "").Length / 4 + 1;
    var usage = new JsonObject { ["input_tokens"] = tokens, ["output_tokens"] = outputTokens, ["cache_creation_input_tokens"] = 0, ["cache_read_input_tokens"] = 0 };
    var stop = answer.Tool is null ? "end_turn" : "tool_use";
    JsonObject block = answer.Tool is null
        ? new() { ["type"] = "text", ["text"] = answer.Text }
        : new() { ["type"] = "tool_use", ["id"] = Id("toolu_"), ["name"] = answer.Tool, ["input"] = JsonNode.Parse(answer.Input!) };
    JsonObject? thinking = answer.Thought is null ? null : new() { ["type"] = "thinking", ["thinking"] = answer.Thought, ["signature"] = "stand-in" };
    if (!stream)
    {
        await Json(response, new JsonObject { ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
            ["content"] = thinking is null ? new JsonArray(block) : new JsonArray(thinking, block), ["stop_reason"] = stop, ["stop_sequence"] = null, ["usage"] = usage });
        return;
    }
    var events = Events(response);
    await events("message_start", new JsonObject { ["message"] = new JsonObject { ["id"] = id, ["type"] = "message", ["role"] = "assistant",
        ["model"] = model, ["content"] = new JsonArray(), ["stop_reason"] = null, ["stop_sequence"] = null,
        ["usage"] = new JsonObject { ["input_tokens"] = tokens, ["output_tokens"] = 1, ["cache_creation_input_tokens"] = 0, ["cache_read_input_tokens"] = 0 } } });
    // Each block starts empty and its thinking, text or input arrives in deltas, as the real API streams it.
    var index = 0;
    if (thinking is not null)
    {
        await events("content_block_start", new JsonObject { ["index"] = index, ["content_block"] = new JsonObject { ["type"] = "thinking", ["thinking"] = "", ["signature"] = "" } });
        foreach (var piece in Pieces(answer.Thought!))
            await events("content_block_delta", new JsonObject { ["index"] = index, ["delta"] = new JsonObject { ["type"] = "thinking_delta", ["thinking"] = piece } });
        await events("content_block_delta", new JsonObject { ["index"] = index, ["delta"] = new JsonObject { ["type"] = "signature_delta", ["signature"] = "stand-in" } });
        await events("content_block_stop", new JsonObject { ["index"] = index++ });
    }
    var start = block.DeepClone().AsObject();
    if (answer.Tool is null) start["text"] = ""; else start["input"] = new JsonObject();
    await events("content_block_start", new JsonObject { ["index"] = index, ["content_block"] = start });
    foreach (var piece in Pieces(answer.Text ?? answer.Input!))
    {
        if (answer.Slow) await Task.Delay(300);
        await events("content_block_delta", new JsonObject { ["index"] = index, ["delta"] = answer.Tool is null
            ? new JsonObject { ["type"] = "text_delta", ["text"] = piece }
            : new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = piece } });
    }
    await events("content_block_stop", new JsonObject { ["index"] = index });
    await events("message_delta", new JsonObject { ["delta"] = new JsonObject { ["stop_reason"] = stop, ["stop_sequence"] = null },
        ["usage"] = new JsonObject { ["output_tokens"] = outputTokens } });
    await events("message_stop", new JsonObject());
}

// ---- OpenAI Responses API ----

Ask FromResponses(JsonElement body)
{
    var input = body.TryGetProperty("input", out var i) ? i : default;
    var items = input.ValueKind == JsonValueKind.Array ? input.EnumerateArray().ToArray() : [];
    // A sub-agent's task, and its answer to the agent that started it, come as Codex's agent_message items.
    var users = input.ValueKind == JsonValueKind.String ? [[input.GetString()!]]
              : items.Where(m => Str(m, "role") == "user" || Str(m, "type") == "agent_message").Select(m => Texts(Content(m)).ToArray()).ToArray();
    // A namespace's tools (Codex's collaboration tools) are called by their own names, with the namespace's.
    var tools = Arr(body, "tools").SelectMany(t => Str(t, "type") == "namespace" ? Arr(t, "tools").Select(f => (Tool: f, Namespace: Str(t, "name"))) : [(t, null)])
                                  .Where(t => Str(t.Tool, "type") is "function" or "custom" && Str(t.Tool, "name") is not null)
                                  .Select(t => new Tool(Str(t.Tool, "name")!, t.Tool.TryGetProperty("parameters", out var schema) ? schema : default, Str(t.Tool, "type") == "custom", t.Namespace)).ToArray();
    var afterTool = items.Length > 0 && (Str(items[^1], "type") ?? "").EndsWith("_output");
    var instructions = Str(body, "instructions") ?? "";
    return new Ask(UserText(users), afterTool, tools.Length == 0 && instructions.Contains("title", StringComparison.OrdinalIgnoreCase),
                   instructions + "\n" + string.Join("\n", items.Length > 0 ? items.SelectMany(m => Texts(Content(m))) : users.SelectMany(u => u)), tools,
                   afterTool && items[^1].TryGetProperty("output", out var output) ? string.Join("\n", Texts(output)) : null);
}

async Task Responses(HttpListenerResponse response, string model, Answer answer, bool stream, int tokens)
{
    var id = Id("resp_");
    var itemId = Id(answer.Tool is null ? "msg_" : "fc_");
    var outputTokens = (answer.Text ?? answer.Input ?? "").Length / 4 + 1;
    var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    // A thought goes first, as a reasoning item with a summary; the answer's item follows it.
    var (reasoningId, at) = (Id("rs_"), answer.Thought is null ? 0 : 1);
    JsonObject Summary(string text) => new() { ["type"] = "summary_text", ["text"] = text };
    JsonObject Reasoning(bool done) => new() { ["type"] = "reasoning", ["id"] = reasoningId, ["summary"] = done ? new JsonArray(Summary(answer.Thought!)) : new JsonArray() };
    JsonObject Item(string status) => answer.Tool is null
        ? new() { ["type"] = "message", ["id"] = itemId, ["role"] = "assistant", ["status"] = status,
                  ["content"] = status == "completed" ? new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = answer.Text, ["annotations"] = new JsonArray() }) : new JsonArray() }
        : answer.Freeform
        ? new() { ["type"] = "custom_tool_call", ["id"] = itemId, ["call_id"] = "call_" + itemId, ["name"] = answer.Tool, ["status"] = status,
                  ["input"] = status == "completed" ? answer.Input : "" }
        : new() { ["type"] = "function_call", ["id"] = itemId, ["call_id"] = "call_" + itemId, ["name"] = answer.Tool, ["status"] = status,
                  ["arguments"] = status == "completed" ? answer.Input : "", ["namespace"] = answer.Namespace };
    // Usage reports 0 cached tokens and 0 reasoning tokens even when a thought is streamed. Output
    // tokens come only from the answer's text or input, at a quarter of its length plus one.
    JsonObject Response(string status) => new()
    {
        ["id"] = id, ["object"] = "response", ["created_at"] = created, ["model"] = model, ["status"] = status,
        ["output"] = status != "completed" ? new JsonArray() : at == 0 ? new JsonArray(Item("completed")) : new JsonArray(Reasoning(true), Item("completed")),
        ["usage"] = status == "completed" ? new JsonObject { ["input_tokens"] = tokens, ["input_tokens_details"] = new JsonObject { ["cached_tokens"] = 0 },
            ["output_tokens"] = outputTokens, ["output_tokens_details"] = new JsonObject { ["reasoning_tokens"] = 0 }, ["total_tokens"] = tokens + outputTokens } : null
    };
    if (!stream) { await Json(response, Response("completed")); return; }

    var events = Events(response);
    var sequence = 0;
    Task Send(string type, JsonObject data) { data["sequence_number"] = sequence++; return events(type, data); }
    await Send("response.created", new JsonObject { ["response"] = Response("in_progress") });
    if (answer.Thought is not null)
    {
        JsonObject Part(JsonObject data) { data["item_id"] = reasoningId; data["output_index"] = 0; data["summary_index"] = 0; return data; }
        await Send("response.output_item.added", new JsonObject { ["output_index"] = 0, ["item"] = Reasoning(false) });
        await Send("response.reasoning_summary_part.added", Part(new JsonObject { ["part"] = Summary("") }));
        foreach (var piece in Pieces(answer.Thought))
            await Send("response.reasoning_summary_text.delta", Part(new JsonObject { ["delta"] = piece }));
        await Send("response.reasoning_summary_text.done", Part(new JsonObject { ["text"] = answer.Thought }));
        await Send("response.reasoning_summary_part.done", Part(new JsonObject { ["part"] = Summary(answer.Thought) }));
        await Send("response.output_item.done", new JsonObject { ["output_index"] = 0, ["item"] = Reasoning(true) });
    }
    await Send("response.output_item.added", new JsonObject { ["output_index"] = at, ["item"] = Item("in_progress") });
    if (answer.Tool is null)
    {
        var part = new JsonObject { ["type"] = "output_text", ["text"] = "", ["annotations"] = new JsonArray() };
        await Send("response.content_part.added", new JsonObject { ["item_id"] = itemId, ["output_index"] = at, ["content_index"] = 0, ["part"] = part.DeepClone() });
        foreach (var piece in Pieces(answer.Text!))
            await Send("response.output_text.delta", new JsonObject { ["item_id"] = itemId, ["output_index"] = at, ["content_index"] = 0, ["delta"] = piece });
        await Send("response.output_text.done", new JsonObject { ["item_id"] = itemId, ["output_index"] = at, ["content_index"] = 0, ["text"] = answer.Text });
        part["text"] = answer.Text;
        await Send("response.content_part.done", new JsonObject { ["item_id"] = itemId, ["output_index"] = at, ["content_index"] = 0, ["part"] = part.DeepClone() });
    }
    else
    {
        var kind = answer.Freeform ? "custom_tool_call_input" : "function_call_arguments";
        foreach (var piece in Pieces(answer.Input!))
            await Send($"response.{kind}.delta", new JsonObject { ["item_id"] = itemId, ["output_index"] = at, ["delta"] = piece });
        await Send($"response.{kind}.done", new JsonObject { ["item_id"] = itemId, ["output_index"] = at, [answer.Freeform ? "input" : "arguments"] = answer.Input });
    }
    await Send("response.output_item.done", new JsonObject { ["output_index"] = at, ["item"] = Item("completed") });
    await Send("response.completed", new JsonObject { ["response"] = Response("completed") });
}

// ---- shared ----

// The user's own words: the last text of the latest user message that has some, past the tagged blocks
// (<system-reminder>, <environment_context>) that the programs add as messages of their own.
static string UserText(string[][] users)
{
    for (var i = users.Length - 1; i >= 0; i--)
        if (users[i].LastOrDefault(t => !t.TrimStart().StartsWith('<')) is { } text) return text.Trim();
    return users.LastOrDefault(u => u.Length > 0)?.Last().Trim() ?? "";
}

// Codex sends the tool arguments its schemas mark "encrypted" (a sub-agent's task) as encrypted_content, in plain text here.
static IEnumerable<string> Texts(JsonElement content) => content.ValueKind switch
{
    JsonValueKind.String => [content.GetString()!],
    JsonValueKind.Array => content.EnumerateArray().Where(b => Str(b, "type") is null or "text" or "input_text" or "output_text" or "encrypted_content")
                                  .Select(b => b.ValueKind == JsonValueKind.String ? b.GetString() : Str(b, "text") ?? Str(b, "encrypted_content")).OfType<string>(),
    _ => []
};

static JsonElement Content(JsonElement message) => message.TryGetProperty("content", out var c) ? c : default;
static string? Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
static IEnumerable<JsonElement> Arr(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];
static string Short(string text) => text.Length > 60 ? text[..60] + "…" : text.ReplaceLineEndings(" ");

// Words (or JSON in chunks) one delta each, so the clients see a real stream.
static IEnumerable<string> Pieces(string text)
{
    for (var at = 0; at < text.Length;)
    {
        var next = text.IndexOf(' ', at + 1);
        next = next < 0 ? text.Length : Math.Min(next, at + 40);
        yield return text[at..next];
        at = next;
    }
}

async Task Json(HttpListenerResponse response, JsonNode body)
{
    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString(plain));
    response.ContentType = "application/json";
    response.ContentLength64 = bytes.Length;
    await response.OutputStream.WriteAsync(bytes);
}

// Server-sent events: each one named, its data carrying the same name as "type".
Func<string, JsonObject, Task> Events(HttpListenerResponse response)
{
    response.ContentType = "text/event-stream";
    response.Headers["Cache-Control"] = "no-cache";
    response.SendChunked = true;
    return async (type, data) =>
    {
        var typed = new JsonObject { ["type"] = type };
        foreach (var (key, value) in data) typed[key] = value?.DeepClone();
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"event: {type}\ndata: {typed.ToJsonString(plain)}\n\n"));
        await response.OutputStream.FlushAsync();
    };
}
