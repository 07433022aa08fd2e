/*
 * An immutable port record; DefaultValue starts null and EnumValues empty.
 */
namespace brireVik.Core;

public sealed record PortDescriptor(string Name, string TypeName, PortAccess Access, bool IsOutput, bool IsOptional, string Tooltip)
{
    public string? DefaultValue { get; init; }
    public string[] EnumValues { get; init; } = [];
}
