/*
 * Wraps a native USB camera behind a managed driver. CameraSpecs subclasses hold each model's
 * fixed capabilities, and LowLevelDriver holds a pointer to the native device plus a managed copy
 * of the subframe (X, Y, Width, Height). Construction allocates and builds the native device, asks
 * it for a model code, picks the matching specs and sends their readout-pin setting to the device.
 * The binning, subframe, overscan and fast-readout setters each end in UpdateROI, so the device
 * region follows the latest managed values. StartExposure checks that region against the sensor
 * size divided by the current binning, and GetImage reads back as many rows as UpdateROI
 * requested. Capability queries answer from the specs; state queries go to the device.
 */
using System;
using System.Runtime.InteropServices;
using SybeVik;


namespace LLDrv
{
    /// <summary>
    /// Capability record for one camera model. The driver answers its capability queries from the
    /// one instance it picks at construction. Subclasses that do not assign PreScanPixels and
    /// OverScanPixels keep the defaults of 3 and 40.
    /// </summary>
    public class CameraSpecs
    {
		public short MaxBinX;
        public short MaxBinY;
        public float PixelSizeX;
        public float PixelSizeY;
        public bool CanSetTemperature;
        public bool CanGetCoolerPower;
        public int MaxADU;
        public double FullWellCapacity;
        public double ElectronsPerADU;
        public string Description;
        public bool CanAsymmetricBin;
        public int CameraXSize;
        public int CameraYSize;
        public bool IsColor;
        /// <summary>
        /// Each subclass stores here the same code that GetModel must return for the constructor to
        /// choose it. CCDGuide leaves it at 0. The codes 101 and 102 still fit in an sbyte, whose
        /// maximum is 127.
        /// </summary>
        public sbyte Model;
        public uint PreScanPixels = 3;
        public uint OverScanPixels = 40;
        public short DefaultGain;
        public short DefaultOffset;
        /// <summary>
        /// The constructor sends this value to the device. SetReverseReadoutPins also writes back
        /// into this field, so GetReverseReadoutPins reports the last requested value. The Lyuba
        /// classes leave it false.
        /// </summary>
        public bool ReverseReadoutPins;
    }

    /// <summary>
    /// Fallback specs for any unmatched model code. It is the only model here with both
    /// CanSetTemperature and CanGetCoolerPower false.
    /// </summary>
    public class CCDGuide : CameraSpecs
    {
        public CCDGuide()
        {
            MaxBinX = 2;
            MaxBinY = 2;
            PixelSizeX = 8.6f;
            PixelSizeY = 8.3f;
            CanSetTemperature = false;
            MaxADU = 65535;
            FullWellCapacity = 50000;
            ElectronsPerADU = 0.789f;
            Description = "Guide Camera";
            CanAsymmetricBin = true;
            CameraXSize = 752;
            CameraYSize = 582;
            IsColor = false;
            CanGetCoolerPower = false;
            DefaultGain = 185;
            DefaultOffset = 127;
            ReverseReadoutPins = false;
        }
    }

    public class DeepSkyMono : CameraSpecs
    {
        public DeepSkyMono()
        {
            MaxBinX = 2;
            MaxBinY = 2;
            PixelSizeX = 8.6f;
            PixelSizeY = 8.3f;
            CanSetTemperature = true;
            MaxADU = 65535;
            FullWellCapacity = 50000;
            ElectronsPerADU = 0.789f;
            Description = "Starfield G3 Deep Sky Monochromatic Camera";
            CanAsymmetricBin = true;
            CameraXSize = 752;
            CameraYSize = 582;
            IsColor = false;
            CanGetCoolerPower = true;
            Model = 1;
            DefaultGain = 185;
            DefaultOffset = 127;
            ReverseReadoutPins = false;
        }
    }
    
    public class DeepSkyColor : CameraSpecs
    {
        public DeepSkyColor()
        {
            MaxBinX = 2;
            MaxBinY = 2;
            PixelSizeX = 8.6f;
            PixelSizeY = 8.3f;
            CanSetTemperature = true;
            MaxADU = 65535;
            FullWellCapacity = 50000;
            ElectronsPerADU = 0.789f;
            Description = "Starfield G3 Deep Sky Color Camera";
            CanAsymmetricBin = true;
            CameraXSize = 752;
            CameraYSize = 582;
            IsColor = true;
            CanGetCoolerPower = true;
            Model = 2;
            DefaultGain = 185;
            DefaultOffset = 127;
            ReverseReadoutPins = false;
        }
    }

    /// <summary>
    /// Differs from DeepSkyMono in its model code (3), its prescan and overscan (2 and 41), its
    /// default offset (123) and its reversed readout pins.
    /// </summary>
    public class DeepSkyG4Mono : CameraSpecs
    {
        public DeepSkyG4Mono()
        {
            MaxBinX = 2;
            MaxBinY = 2;
            PixelSizeX = 8.6f;
            PixelSizeY = 8.3f;
            CanSetTemperature = true;
            MaxADU = 65535;
            FullWellCapacity = 50000;
            ElectronsPerADU = 0.789f;
            Description = "Starfield G3 Deep Sky Monochromatic Camera";
            CanAsymmetricBin = true;
            CameraXSize = 752;
            CameraYSize = 582;
            IsColor = false;
            CanGetCoolerPower = true;
            Model = 3;
            PreScanPixels = 2;
            OverScanPixels = 41;
            DefaultGain = 185;
            DefaultOffset = 123;
            ReverseReadoutPins = true;
        }
    }

    public class DeepSkyG4Color : CameraSpecs
    {
        public DeepSkyG4Color()
        {
            MaxBinX = 2;
            MaxBinY = 2;
            PixelSizeX = 8.6f;
            PixelSizeY = 8.3f;
            CanSetTemperature = true;
            MaxADU = 65535;
            FullWellCapacity = 50000;
            ElectronsPerADU = 0.789f;
            Description = "Starfield G3 Deep Sky Color Camera";
            CanAsymmetricBin = true;
            CameraXSize = 752;
            CameraYSize = 582;
            IsColor = true;
            CanGetCoolerPower = true;
            Model = 4;
            PreScanPixels = 2;
            OverScanPixels = 41;
            DefaultGain = 185;
            DefaultOffset = 123;
            ReverseReadoutPins = true;
        }
    }

    /// <summary>
    /// Keeps the base prescan and overscan defaults, and ReverseReadoutPins stays false.
    /// </summary>
    public class LyubaMono : CameraSpecs
    {
        public LyubaMono()
        {
            MaxBinX = 2;
            MaxBinY = 2;
            PixelSizeX = 8.6f;
            PixelSizeY = 8.3f;
            CanSetTemperature = true;
            MaxADU = 65535;
            FullWellCapacity = 50000;
            ElectronsPerADU = 0.789f;
            Description = "Tundra Lyuba Monochromatic Camera";
            CanAsymmetricBin = true;
            CameraXSize = 752;
            CameraYSize = 582;
            IsColor = false;
            CanGetCoolerPower = true;
            Model = 101;
            DefaultGain = 185;
            DefaultOffset = 127;
        }
    }

    public class LyubaColor : CameraSpecs
    {
        public LyubaColor()
        {
            MaxBinX = 2;
            MaxBinY = 2;
            PixelSizeX = 8.6f;
            PixelSizeY = 8.3f;
            CanSetTemperature = true;
            MaxADU = 65535;
            FullWellCapacity = 50000;
            ElectronsPerADU = 0.789f;
            Description = "Tundra Lyuba Color Camera";
            CanAsymmetricBin = true;
            CameraXSize = 752;
            CameraYSize = 582;
            IsColor = true;
            CanGetCoolerPower = true;
            Model = 102;
            DefaultGain = 185;
            DefaultOffset = 127;
        }
    }

	public enum CameraStates
	{
		Idle,
		Exposing,
		Reading
	}

	public unsafe partial class LowLevelDriver
	{
		/// <summary>
		/// Assigned once in the constructor; SetReverseReadoutPins later changes its
		/// ReverseReadoutPins field.
		/// </summary>
		private CameraSpecs Specs;
		private int LastExposureDuration;
		/// <summary>
		/// Holds a boxed DateTime. Callers of GetLastExposureStartTime must unbox it as DateTime.
		/// </summary>
		private ValueType StartTime;
		/// <summary>
		/// The subframe fields start at 0. StartExposure rejects a Width or Height of 0, so both
		/// must be set before the first exposure.
		/// </summary>
		private int X;
		private int Y;
		private int Width;
		private int Height;
		/// <summary>
		/// Passed to every native call. It is null if the native allocation returned null.
		/// </summary>
		private unsafe USBDeviceInstance* Device;
		private CameraStates CurrentCameraState;
		private string LastError;
		/// <summary>
		/// Set only after the first successful native start. It gates GetLastExposureDuration and
		/// GetLastExposureStartTime.
		/// </summary>
		private bool IsFirstExposureDone;
		private bool AutoColor;
		private bool YCbCrOutput;

		public bool IsOrionRelease;

		/// <summary>
		/// Opens the device and takes the specs of the model code that it reports. Any other code,
		/// such as the 0 of a camera that does not answer, gives the guide camera's specs.
		/// </summary>
		public LowLevelDriver()
		{
			// Must run first, because GetModel queries the device that Init creates.
			this.Init();
			this.Specs = this.GetModel() switch
			{
				1 => new DeepSkyMono(),
				2 => new DeepSkyColor(),
				3 => new DeepSkyG4Mono(),
				4 => new DeepSkyG4Color(),
				101 => new LyubaMono(),
				102 => new LyubaColor(),
				_ => new CCDGuide()
			};
			// Must follow the Specs assignment, because the setter writes into Specs.
			this.SetReverseReadoutPins(this.Specs.ReverseReadoutPins);
		}

		private void Init()
		{
			// Allocates 536 bytes, the declared size of USBDeviceInstance, and constructs the
			// device in place. If Construct throws, the finally block frees the block. If
			// allocation returns null, Device stays null and nothing is freed.
			USBDeviceInstance* usbDeviceInstance = (USBDeviceInstance*)DeviceNative.Allocate(536ul);
			bool constructed = false;
			USBDeviceInstance* device;
			try
			{
				device = (usbDeviceInstance == null) ? null : DeviceNative.Construct(usbDeviceInstance);
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					DeviceNative.Free(usbDeviceInstance);
				}
			}
			this.Device = device;
		}

		public void SetReverseReadoutPins([MarshalAs(UnmanagedType.U1)] bool reverse)
		{
			this.Specs.ReverseReadoutPins = reverse;
			// The same flag is passed for both native arguments.
			DeviceNative.SetReverseReadoutPins(this.Device, reverse, reverse);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetReverseReadoutPins()
		{
			return this.Specs.ReverseReadoutPins;
		}

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsConnected()
		{
			return DeviceNative.IsConnected(this.Device);
		}

        public void Disconnect()
		{
			DeviceNative.Disconnect(this.Device);
		}

		/// <summary>
		/// Each factor must be between 1 and its MaxBin, and unequal factors need CanAsymmetricBin.
		/// With a MaxBin of 2, (2,1) passes on every model here, while (3,3) and (0,1) throw. The
		/// byte casts cannot truncate once the checks pass. UpdateROI follows because the
		/// odd-height padding depends on BinY.
		/// </summary>
		public void SetBin(int x, int y)
		{
			if (x < 1 || y < 1)
			{
				throw new Exception("Invalid Binning values");
			}
			if (x > this.Specs.MaxBinX || y > this.Specs.MaxBinY)
			{
				throw new Exception("Invalid Binning values");
			}
			if (x != y && !this.Specs.CanAsymmetricBin)
			{
				throw new Exception("Invalid Binning values");
			}
			DeviceNative.SetBinning(this.Device, (byte)x, (byte)y);
			this.UpdateROI();
		}

		public short GetBinX()
		{
			return DeviceNative.GetBinX(this.Device);
		}

		public short GetBinY()
		{
			return DeviceNative.GetBinY(this.Device);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetTemperature(double* temperature)
		{
			return DeviceNative.GetTemperature(this.Device, temperature);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool SetTemperaturePIDGain(byte errorGain, byte differentialGain, byte timeFactor)
		{
			return DeviceNative.SetTemperaturePIDGain(this.Device, errorGain, differentialGain, timeFactor);
		}

		public int GetCameraXSize()
		{
			return this.Specs.CameraXSize;
		}

		public int GetCameraYSize()
		{
			return this.Specs.CameraYSize;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool CanAsymmetricBin()
		{
			return this.Specs.CanAsymmetricBin;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool CanGetCoolerPower()
		{
			return this.Specs.CanGetCoolerPower;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool CanSetTemperature()
		{
			return this.Specs.CanSetTemperature;
		}

		public string GetDescription()
		{
			return this.Specs.Description;
		}

		public double GetElectronsPerADU()
		{
			return this.Specs.ElectronsPerADU;
		}

		public double GetFullWellCapacity()
		{
			return this.Specs.FullWellCapacity;
		}

		/// <summary>
		/// Maps Y mod 4 to a row shift: 0 gives 0, 1 gives 3, 2 gives 2 and 3 gives 1. For example,
		/// Y=5 gives 3. The result is 0 whenever IsLastImageColor is false.
		/// </summary>
		public int GetLastImageColorShiftY()
		{
			if (!this.IsLastImageColor())
			{
				return 0;
			}
			int y = this.Y;
			if (y % 4 == 0)
			{
				return 0;
			}
			if (y % 2 == 0)
			{
				return 2;
			}
			if ((y + 1) % 4 == 0)
			{
				return 1;
			}
			if ((y + 3) % 4 == 0)
			{
				return 3;
			}
			return 0;
		}

		public int GetHardwareVersion()
		{
			if (!DeviceNative.IsConnected(this.Device))
			{
				return -1;
			}
			// A disconnected camera gives -1. A -1 from the device while it is connected is
			// replaced by 41.
			int version = DeviceNative.GetHardwareVersion(this.Device);
			if (version != -1)
			{
				return version;
			}
			return 41;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsColor()
		{
			return this.Specs.IsColor;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsLastImageColor()
		{
			// Reports color only at 1x1 binning. The binning is read live from the device, so
			// changing it after an exposure changes the answer.
			return this.Specs.IsColor
				&& DeviceNative.GetBinY(this.Device) == 1
				&& DeviceNative.GetBinX(this.Device) == 1;
		}

		public string GetLastError()
		{
			// Only GetImage sets LastError, and a later successful read does not clear it.
			if (this.LastError == null)
			{
				throw new Exception("No error message");
			}
			return this.LastError;
		}

		public int GetLastExposureDuration()
		{
			if (!this.IsFirstExposureDone)
			{
				throw new Exception("No exposure");
			}
			return this.LastExposureDuration;
		}

		/// <summary>
		/// Limits are in binned pixels. For example, a width of 752 at BinX 2 allows X from 0 to
		/// 375 and Width from 1 to 376. A duration of 0 is accepted.
		/// </summary>
		public void StartExposure(int duration)
		{
			if (duration < 0)
			{
				throw new Exception("Invalid duration");
			}
			if (this.X < 0 || this.X >= this.Specs.CameraXSize / this.GetBinX())
			{
				throw new Exception("Invalid x");
			}
			if (this.Y < 0 || this.Y >= this.Specs.CameraYSize / this.GetBinY())
			{
				throw new Exception("Invalid y");
			}
			if (this.Width <= 0 || this.Width > this.Specs.CameraXSize / this.GetBinX())
			{
				throw new Exception("Invalid width");
			}
			if (this.Height <= 0 || this.Height > this.Specs.CameraYSize / this.GetBinY())
			{
				throw new Exception("Invalid height");
			}
			// The duration and start time are recorded before the native call, so a failed start
			// that throws has already overwritten them.
			this.LastExposureDuration = duration;
			this.StartTime = DateTime.Now;
			if (!DeviceNative.StartExposure(this.Device, (uint)duration))
			{
				throw new Exception("Start exposure failed.");
			}
			this.IsFirstExposureDone = true;
		}

		public void StopExposure()
		{
			// IsFirstExposureDone is not cleared, so GetLastExposureDuration returns 0 after a
			// stop.
			this.LastExposureDuration = 0;
			DeviceNative.StopExposure(this.Device);
		}

		public ValueType GetLastExposureStartTime()
		{
			if (!this.IsFirstExposureDone)
			{
				throw new Exception("No exposure");
			}
			return this.StartTime;
		}

		public int GetMaxADU()
		{
			return this.Specs.MaxADU;
		}

		public short GetMaxBinX()
		{
			return this.Specs.MaxBinX;
		}

		public short GetMaxBinY()
		{
			return this.Specs.MaxBinY;
		}

		public void SetSubframeX(int x)
		{
			this.X = x;
			this.UpdateROI();
		}

		public void SetSubframeY(int y)
		{
			this.Y = y;
			this.UpdateROI();
		}

		public void SetSubframeWidth(int width)
		{
			this.Width = width;
			this.UpdateROI();
		}

		public void SetSubframeHeight(int height)
		{
			this.Height = height;
			this.UpdateROI();
		}

		public int GetSubframeX()
		{
			return this.X;
		}

		public int GetSubframeY()
		{
			return this.Y;
		}

		public float GetPixelSizeX()
		{
			return this.Specs.PixelSizeX;
		}

		public float GetPixelSizeY()
		{
			return this.Specs.PixelSizeY;
		}

		public void PulseGuide(int direction, int duration)
		{
			// The casts truncate. A duration of 70000 reaches the device as 4464, and direction
			// keeps only its low byte.
			DeviceNative.PulseGuide(this.Device, (byte)direction, (ushort)duration);
		}

		public object GetImage()
		{
			return this.GetImage(0);
		}

		/// <summary>
		/// Reads the rows that UpdateROI sent and returns int[Width, Height], indexed [x, y], without
		/// the row it added. The timeout is in milliseconds; 0 waits as long as the exposure lasts.
		/// A failed read stores a message for GetLastError and returns null.
		/// </summary>
		public object GetImage(int timeout)
		{
			// Uses the same padding rule as UpdateROI. For example, Height 291 at BinY 1 reads 292
			// rows into a Width*292 buffer, while at BinY 2 it reads 291.
			int rows = (this.Height % 2 != 0 && (uint)DeviceNative.GetBinY(this.Device) <= 1u) ? this.Height + 1 : this.Height;
			ushort[] pixels = new ushort[this.Width * rows];
			// Pins the managed array so the native read can write into it during the call.
			fixed (ushort* buffer = pixels)
			{
				if (!DeviceNative.GetImage(this.Device, buffer, timeout))
				{
					this.LastError = "Image download failed.";
					return null;
				}
			}
			// The copy loop stops at Height, so the padded row is dropped. Each ushort widens to
			// int.
			int[,] image = new int[this.Width, this.Height];
			for (int y = 0; y < this.Height; y++)
			{
				for (int x = 0; x < this.Width; x++)
				{
					// The buffer is row-major. For example, with Width 100, pixel (3,2) comes from
					// index 203.
					image[x, y] = pixels[y * this.Width + x];
				}
			}
			return image;
		}

		public void EnterProgrammingMode()
		{
			DeviceNative.EnterProgrammingMode(this.Device);
		}

		public void SetCoolingDutyCycle(ushort cycle)
		{
			// Halves the value before sending it, so 200 is sent as 100. GetCoolingDutyCycle
			// returns the device value without scaling it back.
			DeviceNative.SetCoolingDutyCycle(this.Device, (ushort)(cycle >> 1));
		}

		public ushort GetCoolingDutyCycle()
		{
			return DeviceNative.GetCoolingDutyCycle(this.Device);
		}

		public double GetCoolingPower()
		{
			if (DeviceNative.IsCoolingEnabled(this.Device))
			{
				// Divides the device duty cycle by 50, so 100 gives 2.0. The result is 0.0
				// whenever cooling is disabled.
				return DeviceNative.GetCoolingDutyCycle(this.Device) / 50.0;
			}
			return 0.0;
		}

		public void ChangeOverscan([MarshalAs(UnmanagedType.U1)] bool useVertical, [MarshalAs(UnmanagedType.U1)] bool useHorizontal)
		{
			// The third native argument is always false. UpdateROI follows this call.
			DeviceNative.ChangeOverscan(this.Device, useVertical, useHorizontal, false);
			this.UpdateROI();
		}

		private void UpdateROI()
		{
			// At BinY 1, an odd height is padded by one row. For example, Y=10 with Height 5
			// requests 6 rows. GetImage sizes its buffer by the same test, so the two rules must
			// change together.
			if (this.Height % 2 != 0 && (uint)DeviceNative.GetBinY(this.Device) <= 1u)
			{
				DeviceNative.SetROI(this.Device, (uint)this.X, (uint)this.Y, (uint)this.Width, (uint)(this.Height + 1));
			}
			else
			{
				DeviceNative.SetROI(this.Device, (uint)this.X, (uint)this.Y, (uint)this.Width, (uint)this.Height);
			}
		}

		public void SetFastReadout([MarshalAs(UnmanagedType.U1)] bool fastReadout)
		{
			DeviceNative.SetFastReadout(this.Device, fastReadout);
			this.UpdateROI();
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsFastReadout()
		{
			return false;
		}

		public string GetFirmware()
		{
			if (!DeviceNative.IsConnected(this.Device))
			{
				return null;
			}
			// A one-byte native buffer is zeroed before the read, so a read that writes nothing
			// still gives 0, and freed after it.
			byte* buffer = (byte*)DeviceNative.Allocate(1ul);
			if (buffer != null)
			{
				*buffer = 0;
			}
			if (!DeviceNative.GetFirmware(this.Device, buffer))
			{
				DeviceNative.Free(buffer);
				return null;
			}
			// Divides the byte by 100, so 123 becomes 1.23. Convert.ToString formats it with the
			// current culture, giving "1.23" or "1,23".
			float firmware = *buffer / 100f;
			DeviceNative.Free(buffer);
			return Convert.ToString(firmware);
		}

		/// <summary>
		/// Reads the model code into a one-byte buffer zeroed beforehand and freed afterwards. The
		/// code is returned even if the native call did nothing.
		/// </summary>
		public byte GetModel()
		{
			sbyte* buffer = (sbyte*)DeviceNative.Allocate(1ul);
			if (buffer != null)
			{
				*buffer = 0;
			}
			DeviceNative.GetModel(this.Device, buffer);
			// Reinterprets the signed byte, so -1 becomes 255 and falls through to CCDGuide.
			byte model = (byte)*buffer;
			DeviceNative.Free(buffer);
			return model;
		}
	}
}
