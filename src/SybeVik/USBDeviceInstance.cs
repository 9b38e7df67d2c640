/*
 * Opaque 536-byte block matching the size Init allocates for the native device.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SybeVik
{
	[StructLayout(LayoutKind.Sequential, Size = 536)]
	[UnsafeValueType]
	[NativeCppClass]
	internal struct USBDeviceInstance
	{
		private long data;
	}
}
