/*
 * Pairs outgoing requests with their responses over a JsonLines. Request gives each message a new
 * numeric id, stores a completion under that id, sends the message and waits for the matching
 * reply. Route sorts incoming messages into three kinds. A message with both method and id is a
 * request, answered through OnRequest. One with only a method is a notification. One with only a
 * numeric id completes a pending request. When the process exits, every pending request fails.
 */
namespace brireVik.Agents;

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

// JSON-RPC correlation above JsonLines. It keeps ACP and Codex' app-server sharing request IDs out of
// individual harnesses while each protocol still owns its handshake and notification names.
internal sealed class JsonRpc
{
	/// <summary>
	/// A null result is sent as an empty object. If this is unset, requests get a method-not-found
	/// error.
	/// </summary>
	public Func<string, JsonElement, Task<JsonNode>> OnRequest;
	public Action<string, JsonElement> OnNotification;

	readonly JsonLines lines;
	readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> pending = new();
	readonly bool tagged;
	long nextId;

	public JsonRpc(JsonLines lines, bool tagged)
	{
		this.lines = lines;
		this.tagged = tagged;
		lines.Received += Route;
		lines.Exited += () =>
		{
			foreach (var completion in pending.Values)
				completion.TrySetException(new InvalidOperationException("The agent stopped."));
		};
	}

	public async Task<JsonElement> Request(string method, JsonNode parameters, TimeSpan? timeout = null)
	{
		// Ids start at 1 and are unique within this instance.
		var id = Interlocked.Increment(ref nextId);
		// Continuations run asynchronously, so completing from the read loop does not run the
		// caller's code on the reader and stall it.
		var done = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
		pending[id] = done;
		try
		{
			await lines.Send(Message(new JsonObject
			{
				["id"] = id,
				["method"] = method,
				["params"] = parameters,
			}));
			// On timeout WaitAsync throws TimeoutException. The finally block removes the entry,
			// so a late reply is ignored by Route.
			return await done.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(60));
		}
		finally
		{
			pending.TryRemove(id, out _);
		}
	}

	/// <summary>
	/// Without parameters the params key is left out entirely.
	/// </summary>
	public Task Notify(string method, JsonNode parameters = null) => lines.Send(Message(parameters == null ? new JsonObject { ["method"] = method } : new JsonObject
		{
			["method"] = method,
			["params"] = parameters,
		}));

	JsonObject Message(JsonObject message)
	{
		// Only tagged peers get the "jsonrpc": "2.0" field.
		if (tagged)
			message["jsonrpc"] = "2.0";
		return message;
	}

	void Route(JsonElement message)
	{
		var method = Json.Str(message, "method");
		// Responses with string ids are not matched, because pending ids are numbers.
		var hasId = message.TryGetProperty("id", out var id) && id.ValueKind is JsonValueKind.String or JsonValueKind.Number;
		var parameters = message.TryGetProperty("params", out var p) ? p : default;
		// Reparsing the raw id echoes it back with its original type, string or number.
		if (method != null && hasId)
			_ = Answer(JsonNode.Parse(id.GetRawText()), method, parameters);
		else if (method != null)
			OnNotification?.Invoke(method, parameters);
		else if (hasId && id.ValueKind == JsonValueKind.Number && pending.TryGetValue(id.GetInt64(), out var completion))
		{
			// The error's message field is used if present, otherwise the raw error JSON. A
			// missing result completes with an Undefined element.
			if (message.TryGetProperty("error", out var error))
				completion.TrySetException(new InvalidOperationException(Json.Str(error, "message") ?? error.GetRawText()));
			else
				completion.TrySetResult(message.TryGetProperty("result", out var result) ? result : default);
		}
	}

	async Task Answer(JsonNode id, string method, JsonElement parameters)
	{
		JsonObject response;
		try
		{
			if (OnRequest == null)
				throw new NotSupportedException("brireVik does not handle " + method + ".");
			var result = await OnRequest(method, parameters);
			response = new JsonObject { ["id"] = id, ["result"] = result ?? new JsonObject() };
		}
		catch (Exception e)
		{
			// -32601 is the JSON-RPC method-not-found code and -32603 is internal error.
			response = new JsonObject { ["id"] = id, ["error"] = new JsonObject { ["code"] = e is NotSupportedException ? -32601 : -32603, ["message"] = e.Message } };
		}
		// If the agent has already gone, the failed reply is dropped.
		try
		{
			await lines.Send(Message(response));
		}
		catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException or IOException)
		{
		}
	}
}
