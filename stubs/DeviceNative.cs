// Stand-in for the native USB layer and the camera behind it, neither of which exists here. It keeps
// its state in the device block that Allocate hands out. A camera is plugged in when the environment
// variable LLDRV_MODEL holds a model code. Commands that have nothing to read back are written to
// standard error, one line each.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace SybeVik
{
	internal static unsafe class DeviceNative
	{
		/// <summary>
		/// The camera's state, laid over the first bytes of the 536-byte device block.
		/// </summary>
		private struct State
		{
			public bool Connected;
			public sbyte Model;
			public byte BinX;
			public byte BinY;
			public uint RoiX;
			public uint RoiY;
			public uint RoiWidth;
			public uint RoiHeight;
			public ushort CoolingDutyCycle;
			public bool ImagePending;
			public DateTime ExposureEnd;
		}

		private static State* StateOf(USBDeviceInstance* device)
		{
			return (State*)device;
		}

		public static void* Allocate(ulong size)
		{
			return (void*)Marshal.AllocHGlobal((nint)size);
		}

		public static void Free(void* block)
		{
			Marshal.FreeHGlobal((nint)block);
		}

		public static USBDeviceInstance* Construct(USBDeviceInstance* device)
		{
			bool plugged = sbyte.TryParse(Environment.GetEnvironmentVariable("LLDRV_MODEL"), out sbyte model);
			*StateOf(device) = new State { Connected = plugged, Model = model, BinX = 1, BinY = 1 };
			return device;
		}

		public static bool IsConnected(USBDeviceInstance* device)
		{
			return StateOf(device)->Connected;
		}

		public static void Disconnect(USBDeviceInstance* device)
		{
			StateOf(device)->Connected = false;
		}

		public static void GetModel(USBDeviceInstance* device, sbyte* model)
		{
			if (StateOf(device)->Connected)
			{
				*model = StateOf(device)->Model;
			}
		}

		public static bool GetFirmware(USBDeviceInstance* device, byte* firmware)
		{
			*firmware = 105;
			return StateOf(device)->Connected;
		}

		/// <summary>
		/// This camera does not report its hardware version.
		/// </summary>
		public static int GetHardwareVersion(USBDeviceInstance* device)
		{
			return -1;
		}

		public static void SetBinning(USBDeviceInstance* device, byte x, byte y)
		{
			StateOf(device)->BinX = x;
			StateOf(device)->BinY = y;
		}

		public static short GetBinX(USBDeviceInstance* device)
		{
			return StateOf(device)->BinX;
		}

		public static short GetBinY(USBDeviceInstance* device)
		{
			return StateOf(device)->BinY;
		}

		public static void SetROI(USBDeviceInstance* device, uint x, uint y, uint width, uint height)
		{
			State* state = StateOf(device);
			state->RoiX = x;
			state->RoiY = y;
			state->RoiWidth = width;
			state->RoiHeight = height;
		}

		public static bool StartExposure(USBDeviceInstance* device, uint duration)
		{
			State* state = StateOf(device);
			if (!state->Connected)
			{
				return false;
			}
			state->ExposureEnd = DateTime.UtcNow.AddMilliseconds(duration);
			state->ImagePending = true;
			return true;
		}

		public static void StopExposure(USBDeviceInstance* device)
		{
			StateOf(device)->ImagePending = false;
		}

		/// <summary>
		/// Waits for the exposure's end, then fills the ROI row by row with pixel = ROI x + column +
		/// ROI y + row. Fails when no image is pending or the exposure outlasts a timeout above 0.
		/// </summary>
		public static bool GetImage(USBDeviceInstance* device, ushort* pixels, int timeout)
		{
			State* state = StateOf(device);
			TimeSpan left = state->ExposureEnd - DateTime.UtcNow;
			if (!state->ImagePending || (timeout > 0 && left.TotalMilliseconds > timeout))
			{
				return false;
			}
			if (left > TimeSpan.Zero)
			{
				Thread.Sleep(left);
			}
			for (uint row = 0; row < state->RoiHeight; row++)
			{
				for (uint column = 0; column < state->RoiWidth; column++)
				{
					*pixels++ = (ushort)(state->RoiX + column + state->RoiY + row);
				}
			}
			state->ImagePending = false;
			return true;
		}

		public static void SetCoolingDutyCycle(USBDeviceInstance* device, ushort cycle)
		{
			StateOf(device)->CoolingDutyCycle = cycle;
		}

		public static ushort GetCoolingDutyCycle(USBDeviceInstance* device)
		{
			return StateOf(device)->CoolingDutyCycle;
		}

		public static bool IsCoolingEnabled(USBDeviceInstance* device)
		{
			return StateOf(device)->CoolingDutyCycle > 0;
		}

		/// <summary>
		/// Writes 20 degrees C less one degree per 200 of raw duty cycle.
		/// </summary>
		public static bool GetTemperature(USBDeviceInstance* device, double* temperature)
		{
			*temperature = 20 - StateOf(device)->CoolingDutyCycle / 200.0;
			return StateOf(device)->Connected;
		}

		public static bool SetTemperaturePIDGain(USBDeviceInstance* device, byte errorGain, byte differentialGain, byte timeFactor)
		{
			Console.Error.WriteLine($"camera: temperature PID gains {errorGain}, {differentialGain}, time factor {timeFactor}");
			return StateOf(device)->Connected;
		}

		public static void SetReverseReadoutPins(USBDeviceInstance* device, bool first, bool second)
		{
			Console.Error.WriteLine($"camera: reverse readout pins {first}, {second}");
		}

		public static void ChangeOverscan(USBDeviceInstance* device, bool useVertical, bool useHorizontal, bool third)
		{
			Console.Error.WriteLine($"camera: overscan vertical {useVertical}, horizontal {useHorizontal}, {third}");
		}

		public static void SetFastReadout(USBDeviceInstance* device, bool fastReadout)
		{
			Console.Error.WriteLine($"camera: fast readout {fastReadout}");
		}

		public static void PulseGuide(USBDeviceInstance* device, byte direction, ushort duration)
		{
			Console.Error.WriteLine($"camera: guide pulse {direction} for {duration} ms");
		}

		public static void EnterProgrammingMode(USBDeviceInstance* device)
		{
			Console.Error.WriteLine("camera: programming mode");
		}
	}
}
