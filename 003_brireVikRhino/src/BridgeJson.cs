/*
 * Immutable records carrying a pick request, a playback state and labelled lists of
 * visible-flagged elements.
 */
namespace brireVik.Rhino;

internal sealed record PickRequest(string Name, string Mode, int Index);

internal sealed record SolveState(bool Playing, int Frame, bool Done, bool Stalled,
                                  double Rate, int? FramesPerSecond, bool Held);

internal sealed record PickedElement(string Label, bool Visible);
/// <summary>
/// Record equality compares the Items array by reference, not by its element contents.
/// </summary>
internal sealed record PickedList(string Label, PickedElement[] Items);
