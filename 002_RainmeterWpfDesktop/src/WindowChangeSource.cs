/*
 * Tells whether a reported change came from a user drag or from code.
 */
namespace RainmeterWpfDesktop;

public enum WindowChangeSource
{
    User,
    Code
}
