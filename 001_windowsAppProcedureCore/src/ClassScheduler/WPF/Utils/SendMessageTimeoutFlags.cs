/*
 * Bit flags for SendMessageTimeout that combine with OR, so SMTO_BLOCK | SMTO_ABORTIFHUNG gives
 * 0x3.
 */
using System;

namespace ClassScheduler.WPF.Utils
{
    [Flags]
    public enum SendMessageTimeoutFlags : uint
    {
        SMTO_NORMAL = 0x0,
        SMTO_BLOCK = 0x1,
        SMTO_ABORTIFHUNG = 0x2,
        SMTO_NOTIMEOUTIFNOTHUNG = 0x8,
        SMTO_ERRORONEXIT = 0x20
    }
}
