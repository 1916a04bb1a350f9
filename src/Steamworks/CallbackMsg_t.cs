/*
 * Sequential, 8-byte-packed interop struct for a callback message: user and callback ints, a
 * native pointer and an int.
 */
using System;
using System.Runtime.InteropServices;

namespace Steamworks
{
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	public struct CallbackMsg_t
	{
		#pragma warning disable // Disable all warnings
		public int m_hSteamUser;

		public int m_iCallback;

		public IntPtr m_pubParam;

		public int m_cubParam;
		#pragma warning restore // Re-enable all warnings
	}
}
