// Stand-in for Eto.Drawing (no registry serves Rhino's Eto): only the members brireVik calls, plain working behaviour.
namespace Eto.Drawing;

public readonly record struct Size(int Width, int Height);
