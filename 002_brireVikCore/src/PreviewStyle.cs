using System.Text.RegularExpressions;

namespace brireVik.Core;

/// <summary>Optional per-object preview overrides. All fields are nullable; an unset
/// field means no override.</summary>
public sealed record PreviewStyle(string? Color = null, int? Weight = null, int? Size = null, int? Shading = null)
{
    /// <summary>Hex color check with 0..32 / 0..64 / 0..100 inclusive ranges for
    /// the numeric fields.</summary>
    public bool IsValid =>
        (Color == null || Regex.IsMatch(Color, @"^#[0-9A-Fa-f]{6}$")) &&
        (Weight == null || Weight is >= 0 and <= 32) &&
        (Size == null || Size is >= 0 and <= 64) &&
        (Shading == null || Shading is >= 0 and <= 100);
}
