/*
 * Declares the Win32 call that copies a handle from one process into another.
 */
using System;
using System.Runtime.InteropServices;

namespace Elretra.Tools.NativeMethods
{
    public static class Kernel32
    {
        /// <summary>
        /// SetLastError keeps the Win32 error code for Marshal.GetLastWin32Error when the call
        /// returns false.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DuplicateHandle(IntPtr hSourceProcessHandle, IntPtr hSourceHandle, IntPtr hTargetProcessHandle,
            out IntPtr lpTargetHandle, uint dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, uint dwOptions);
    }
}
