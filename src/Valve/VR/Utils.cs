/*
 * Copies a managed string into unmanaged memory as NUL-terminated UTF-8, encoding through a shared
 * static buffer that grows to fit.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Valve.VR
{
	public class Utils
	{
		private static byte[] buffer = new byte[1024];
		
		public static IntPtr ToUtf8(string managedString)
		{
			if (managedString == null) return IntPtr.Zero;
			
			var length = Encoding.UTF8.GetByteCount(managedString) + 1;
			if (buffer.Length < length)
				buffer = new byte[length];
			
			var written = Encoding.UTF8.GetBytes(managedString, 0, managedString.Length, buffer, 0);
			buffer[written] = 0;

			// The caller owns the result and must release it with Marshal.FreeHGlobal.
			IntPtr nativeUtf8 = Marshal.AllocHGlobal(written + 1);
			Marshal.Copy(buffer, 0, nativeUtf8, written + 1);
			return nativeUtf8;
		}
	}
}
