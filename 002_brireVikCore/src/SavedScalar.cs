/*
 * Converts plain runtime values to a Kind tag plus invariant-culture text that can be stored as
 * JSON and read back, and converts colours to and from hex text. Capture picks the tag for one
 * value or fills Items for a sequence, and returns null for anything it cannot represent. Restore
 * reverses this by switching on Kind. ColorText handles the #RRGGBB(AA) form a user sees, while
 * SavedScalar stores colours as eight-digit ARGB hex.
 */
using System.Drawing;
using System.Globalization;
using System.Text.Json.Serialization;

namespace brireVik.Core;

/// <summary>Keeps only plain values the single-Script Workspace can show; no reference to a plug-in object is recorded.</summary>
public sealed record SavedScalar(string Kind, string? Value)
{
    /// <summary>
    /// Only the array kinds set this, so scalar records leave it out of the JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Items { get; init; }

    /// <summary>
    /// Cases are tried in order, so string is matched before the sequence cases. A non-finite
    /// double, or a double sequence containing NaN or infinity, matches no later case and yields
    /// null.
    /// </summary>
    public static SavedScalar? Capture(object? value) => value switch
    {
        null => new SavedScalar("null", null),
        string text => new SavedScalar("string", text),
        bool flag => new SavedScalar("bool", flag ? "true" : "false"),
        int number => new SavedScalar("int", number.ToString(CultureInfo.InvariantCulture)),
        double number when double.IsFinite(number) => new SavedScalar("double", number.ToString("R", CultureInfo.InvariantCulture)),
        Color color => new SavedScalar("color", color.ToArgb().ToString("X8", CultureInfo.InvariantCulture)),
        DateTime time => new SavedScalar("datetime", time.ToString("O", CultureInfo.InvariantCulture)),
        Guid id => new SavedScalar("guid", id.ToString()),
        IEnumerable<double> items when items.All(double.IsFinite) => new SavedScalar("double[]", null)
        { Items = items.Select(d => d.ToString("R", CultureInfo.InvariantCulture)).ToArray() },
        IEnumerable<int> items => new SavedScalar("int[]", null)
        { Items = items.Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray() },
        IEnumerable<bool> items => new SavedScalar("bool[]", null)
        { Items = items.Select(b => b ? "true" : "false").ToArray() },
        IEnumerable<string> items => new SavedScalar("string[]", null) { Items = items.ToArray() },
        IEnumerable<Color> items => new SavedScalar("color[]", null)
        { Items = items.Select(c => c.ToArgb().ToString("X8", CultureInfo.InvariantCulture)).ToArray() },
        _ => null
    };

    /// <summary>
    /// Bad text throws FormatException, OverflowException or ArgumentException, and ValidateState
    /// relies on that. A "double" whose text is not finite falls through to the final throw. Arrays
    /// come back as List&lt;T&gt;, and "double[]" drops non-finite items.
    /// </summary>
    public object? Restore() => Kind switch
    {
        "null" => null,
        "string" => Value,
        "bool" => bool.Parse(Value!),
        "int" => int.Parse(Value!, CultureInfo.InvariantCulture),
        "double" when double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && double.IsFinite(d) => d,
        "color" => Color.FromArgb(int.Parse(Value!, NumberStyles.HexNumber, CultureInfo.InvariantCulture)),
        "datetime" => DateTime.Parse(Value!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        "guid" => Guid.Parse(Value!),
        "double[]" => Items!.Select(s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture))
            .Where(double.IsFinite).ToList(),
        "int[]" => Items!.Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToList(),
        "bool[]" => Items!.Select(bool.Parse).ToList(),
        "string[]" => Items!.ToList(),
        "color[]" => Items!.Select(s => Color.FromArgb(int.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture))).ToList(),
        _ => throw new InvalidDataException("Unsupported Workspace parameter: " + Kind)
    };
}

/// <summary>Shown as #RRGGBB or #RRGGBBAA; input accepts either form.</summary>
public static class ColorText
{
    public static Color? Parse(string text)
    {
        string hex = text.Trim().TrimStart('#');
        // Only six or eight hex digits, with an optional leading '#', are accepted; anything else
        // gives null.
        if ((hex.Length != 6 && hex.Length != 8) ||
            !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
            return null;
        // Six digits get an opaque alpha appended, so "FF8000" becomes 0xFF8000FF.
        if (hex.Length == 6) value = (value << 8) | 0xFF;
        // The digits are read as RRGGBBAA, so 0xFF8000FF gives A=255, R=255, G=128, B=0. This
        // order differs from the AARRGGBB hex that SavedScalar stores.
        return Color.FromArgb((int)(value & 0xFF), (int)(value >> 24), (int)(value >> 16 & 0xFF), (int)(value >> 8 & 0xFF));
    }

    /// <summary>
    /// Alpha is written only when it is below 255, so an opaque colour round-trips as six digits.
    /// </summary>
    public static string Format(Color c) =>
        $"#{c.R:X2}{c.G:X2}{c.B:X2}" + (c.A == 255 ? "" : c.A.ToString("X2", CultureInfo.InvariantCulture));
}
