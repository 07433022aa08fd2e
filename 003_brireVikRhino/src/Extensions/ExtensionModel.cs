namespace brireVik.Extensions;

/// <summary>One port of an Extension Script: its name, type, kind, direction, whether it is optional, and its
/// tooltip.</summary>
public sealed record ScriptPort(string Name, string Type, string Kind, bool IsOutput, bool IsOptional, string Tooltip);

/// <summary>One Extension Script: its file, its name, the category it sorts under, and its ports.</summary>
public sealed record ScriptInfo(string Path, string Name, string Category, IReadOnlyList<ScriptPort> Ports);
