namespace brireVik.Core;

/// <summary>Per-script numeric range override.</summary>
public sealed record NumericRange(double Min, double Max, double Step);
