/*
 * Declares the only attribute selector, the accent policy, and a sequential record that pairs it
 * with a pointer to a native payload.
 */
using System;
using System.Runtime.InteropServices;

namespace BlurredLoginUIWindow.Class
{
    internal enum WindowCompositionAttribute
    {
        WCA_ACCENT_POLICY = 19
    }

    // Windows 官方内部定义的结构体（用于使用者调用 API ）
    [StructLayout(LayoutKind.Sequential)]
    internal struct WindowCompositionAttributeData
    {
        public WindowCompositionAttribute Attribute;
        public IntPtr Data;
        /// <summary>
        /// Holds the byte length of the block that Data points at.
        /// </summary>
        public int SizeOfData;
    }
}
