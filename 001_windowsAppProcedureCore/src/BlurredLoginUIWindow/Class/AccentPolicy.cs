/*
 * Mirrors native Windows accent structures so that an accent state, flags, a gradient color and an
 * animation id can be handed to unmanaged code.
 */
using System.Runtime.InteropServices;

namespace BlurredLoginUIWindow.Class
{
    internal enum AccentState
    {
        ACCENT_DISABLED = 0,
        ACCENT_ENABLE_GRADIENT = 1,
        ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
        ACCENT_ENABLE_BLURBEHIND = 3,
        ACCENT_ENABLE_ACRYLICBLURBEHIND = 4,
        ACCENT_INVALID_STATE = 5
    }

    /// <summary>
    /// Sequential layout keeps the four fields in their declared order when the struct is
    /// marshaled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AccentPolicy
    {
        public AccentState AccentState;
        public uint AccentFlags;
        public uint GradientColor;
        public uint AnimationId;
    }
}
