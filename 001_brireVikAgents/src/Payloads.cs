using System.Text.Json;

namespace brireVik.Agents;

/// <summary>
/// A palette entry: a command by name, with its description.
/// </summary>
public sealed record CommandInfo(string Name, string Description);

/// <summary>A skill, for the settings screen: <paramref name="Id"/> is the <c>/command</c> that expands it.</summary>
public sealed record SkillInfo(string Id, string Name, string Description);
