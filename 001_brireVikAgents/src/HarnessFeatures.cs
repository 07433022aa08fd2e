namespace brireVik.Agents;

/// The capabilities a harness exposes.
public sealed record HarnessFeatures(bool Steer, bool Rewind, bool Permissions, bool Compact = true);
