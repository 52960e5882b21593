using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace HSUtils
{
    /// <summary>
    /// Conversions between byte arrays, unmanaged memory and text.
    /// </summary>
    public static class ConversionUtilities
    {
        public static string ByteArrayToHexString(byte[] data)
        {
            return ByteArrayToHexString(data, string.Empty);
        }

        public static string ByteArrayToHexString(byte[] data, string separator)
        {
            return string.Join(separator, data.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Copy unmanaged bytes into a new array; null for IntPtr.Zero.
        /// </summary>
        public static byte[] IntPtrToByteArray(IntPtr data, int length)
        {
            if (data == IntPtr.Zero)
                return null;
            byte[] bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            return bytes;
        }
    }
}
