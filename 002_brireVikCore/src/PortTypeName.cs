namespace brireVik.Core;

// Declared port type names come in two shapes: C# style ("List<Rhino.Geometry.Point3d>") and the reflection form
// Name`1[[...,Culture=...,PublicKeyToken=...]]. Both need the same element extraction.
public static class PortTypeName
{
    public static string Element(string typeName)
    {
        var text = typeName.Trim();
        if (text.Contains('<'))
            text = text[(text.IndexOf('<') + 1)..].TrimEnd('>');
        else if (text.Contains('`') && text.Contains('['))
            text = text[(text.IndexOf('[') + 1)..].TrimStart('[');
        // Only the text before the first comma survives, so "Dictionary<string, int>" yields
        // "string" and "int[]" yields "int".
        return text.Split(',')[0].Replace("[]", "").TrimEnd(']').Trim();
    }
}
