/*
 * Classifies a reported window change as a move, a resize, or both.
 */
namespace RainmeterWpfDesktop;

public enum WindowChangeKind
{
    Moved,
    Resized,
    MovedAndResized
}
