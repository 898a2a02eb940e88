/*
 * Three stacking choices for a window: bottom, normal or topmost.
 */
namespace RainmeterWpfDesktop;

public enum ZOrderMode
{
    Bottom,
    Normal,
    Topmost
}
