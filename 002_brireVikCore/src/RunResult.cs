/*
 * Holds a status, elapsed milliseconds, optional error, log lines and optional status line.
 */
namespace brireVik.Core;

public sealed record RunResult(string Status, long ElapsedMs, string? Error, IReadOnlyList<string> Log)
{
    public string? StatusLine { get; init; }
}
