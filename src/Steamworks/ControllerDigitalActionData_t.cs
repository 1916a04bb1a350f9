/*
 * One-byte-packed interop struct holding a digital action's state and active bytes, exactly two
 * bytes long.
 */
using System.Runtime.InteropServices;

namespace Steamworks
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct ControllerDigitalActionData_t
	{
		#pragma warning disable // Disable all warnings
		public byte bState;

		public byte bActive;
		#pragma warning restore // Re-enable all warnings
	}
}
