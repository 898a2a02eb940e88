/*
 * Names the screen edges a window can dock to, plus Auto.
 */
namespace RainmeterWpfDesktop;

public enum DockEdge
{
    Auto,
    Left,
    Right,
    Top
}
