namespace brireVik.Extensions;

/// <summary>An extension contributes to the host through the context passed to
/// Activate.</summary>
public interface IBrireVikExtension
{
    /// <summary>
    /// The type's only member; the host supplies the context.
    /// </summary>
    void Activate(ExtensionContext context);
}
