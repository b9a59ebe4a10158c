/*
 * Copies a .NET string into unmanaged memory as NUL-terminated UTF-8 for the OpenVR wrapper.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Valve.VR
{
    // The helpers OpenVR.cs expects (the C# wrapper's companion utility class).
    public class Utils
    {
        /// <summary>
        /// A shared scratch buffer that grows to the longest string seen.
        /// </summary>
        private static byte[] buffer = new byte[1024];

        public static IntPtr ToUtf8(string managedString)
        {
            if (managedString == null) return IntPtr.Zero;
            int len = Encoding.UTF8.GetByteCount(managedString) + 1;
            if (buffer.Length < len) buffer = new byte[len];
            int w = Encoding.UTF8.GetBytes(managedString, 0, managedString.Length, buffer, 0);
            buffer[w] = 0; // NUL terminator
            // The caller owns this memory and frees it with Marshal.FreeHGlobal.
            IntPtr ptr = Marshal.AllocHGlobal(w + 1);
            Marshal.Copy(buffer, 0, ptr, w + 1);
            return ptr;
        }
    }
}
