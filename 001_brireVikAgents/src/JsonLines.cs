/*
 * Runs a read loop on the process's standard output from the moment of construction. Each line is
 * logged, and lines that parse as JSON objects are raised through Received. Exited fires when
 * output ends. Send writes one serialized message per line. Dispose stops dispatching, closes
 * standard input and kills the process five seconds later.
 */
namespace brireVik.Agents;

using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

// Moves line-delimited JSON between brireVik and a process' standard streams.
internal sealed class JsonLines : IDisposable
{
	public event Action<JsonElement> Received;
	public event Action Exited;

	readonly Process process;
	readonly Action<string> log;
	readonly SemaphoreSlim writing = new(1, 1);
	volatile bool disposed;

	public JsonLines(Process process, Action<string> log)
	{
		this.process = process;
		this.log = log;
		// Handlers should subscribe right after construction, because lines read before that are
		// only logged.
		Task.Run(Read);
	}

	public bool Running => !process.HasExited;

	public async Task Send(JsonNode message)
	{
		var line = message.ToJsonString();
		log("-> " + line);
		// The semaphore keeps concurrent senders from interleaving partial lines on standard
		// input.
		await writing.WaitAsync();
		try
		{
			await process.StandardInput.WriteLineAsync(line);
			await process.StandardInput.FlushAsync();
		}
		catch (Exception e) when (e is IOException or ObjectDisposedException)
		{
			throw new InvalidOperationException("The agent stopped. Details are in the agent log.", e);
		}
		finally
		{
			writing.Release();
		}
	}

	async Task Read()
	{
		try
		{
			while (await process.StandardOutput.ReadLineAsync() is { } line)
			{
				log("<- " + line);
				// After Dispose the loop keeps draining and logging output but no longer
				// dispatches it.
				if (disposed)
					continue;
				if (!line.TrimStart().StartsWith('{'))
					continue;
				// Malformed JSON is dropped silently. An exception from a handler is logged and
				// the loop keeps reading.
				try
				{
					// Cloning is needed because the element must outlive the document, which is
					// disposed at the end of this block.
					using var document = JsonDocument.Parse(line);
					Received?.Invoke(document.RootElement.Clone());
				}
				catch (JsonException)
				{
				}
				catch (Exception e)
				{
					log("handler " + e);
				}
			}
		}
		catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException or IOException)
		{
		}
		log("exit");
		// Exited is raised once when reading ends, including after Dispose.
		Exited?.Invoke();
	}

	public void Dispose()
	{
		disposed = true;
		try
		{
			process.StandardInput.Close();
		}
		catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
		{
		}
		// The process gets five seconds to exit on its own after standard input closes before it
		// is killed.
		_ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ => AgentProcess.Kill(process), TaskScheduler.Default);
	}
}
