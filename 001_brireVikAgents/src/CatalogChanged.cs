namespace brireVik.Agents;

/// Something outside the conversation changed what you can start one with — new model choices,
/// providers, or available tools.
public sealed record CatalogChanged() : AgentEvent("");
