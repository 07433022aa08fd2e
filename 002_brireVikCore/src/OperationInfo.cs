namespace brireVik.Core;

/// <summary>
/// Script operation metadata and descriptors.
/// </summary>
public sealed record OperationInfo(string EntryFile, string ClassName, string Name, string Category, string Description, PortDescriptor[] Ports)
{
    /// <summary>
    /// Init-only and separate from the positional values, so it defaults to false.
    /// </summary>
    public bool IsSolver { get; init; }
}
