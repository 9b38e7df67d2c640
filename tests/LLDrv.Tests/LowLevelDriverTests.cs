/*
 * Tests LowLevelDriver against the device layer, picking the camera model through LLDRV_MODEL
 * before each driver is constructed. Each test sets binning and a subframe, then checks either the
 * returned values or the exception message caught by Refusal. Commands the device writes to
 * standard error are captured to check what reached the camera.
 */
using System;
using System.IO;
using LLDrv;
using Xunit;

// Every test sets LLDRV_MODEL, which each new LowLevelDriver reads: they must run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LLDrv.Tests
{
	public unsafe class LowLevelDriverTests
	{
		/// <summary>
		/// Setting null deletes the variable, so the driver sees no camera plugged in.
		/// </summary>
		private static LowLevelDriver Open(string model)
		{
			Environment.SetEnvironmentVariable("LLDRV_MODEL", model);
			return new LowLevelDriver();
		}

		private static void SetSubframe(LowLevelDriver driver, int x, int y, int width, int height)
		{
			driver.SetSubframeX(x);
			driver.SetSubframeY(y);
			driver.SetSubframeWidth(width);
			driver.SetSubframeHeight(height);
		}

		/// <summary>
		/// Assert.Throws matches the exact type, so this also checks that the driver throws plain
		/// Exception and not a subclass.
		/// </summary>
		private static string Refusal(Action action)
		{
			return Assert.Throws<Exception>(action).Message;
		}

		[Fact]
		public void OpensTheModelThatTheCameraReports()
		{
			LowLevelDriver driver = Open("3");
			Assert.True(driver.IsConnected());
			Assert.False(driver.IsColor());
			// Model 3 reports reversed readout pins straight after opening, which matches the
			// first line expected at 421.
			Assert.True(driver.GetReverseReadoutPins());
			driver.Disconnect();
			Assert.False(driver.IsConnected());
		}

		[Fact]
		public void NoCameraGivesTheGuideCameraAndNoExposure()
		{
			LowLevelDriver driver = Open(null);
			Assert.False(driver.IsConnected());
			Assert.Equal("Guide Camera", driver.GetDescription());
			Assert.False(driver.CanSetTemperature());
			SetSubframe(driver, 0, 0, 10, 10);
			// Even with no camera, the subframe is valid, so the refusal comes from the device's
			// start command.
			Assert.Equal("Start exposure failed.", Refusal(() => driver.StartExposure(0)));
			Assert.Equal("No exposure", Refusal(() => driver.GetLastExposureDuration()));
		}

		[Fact]
		public void SetBinTakesOneToMaxBinOnEachAxis()
		{
			LowLevelDriver driver = Open("1");
			driver.SetBin(2, 1);
			Assert.Equal((short)2, driver.GetBinX());
			Assert.Equal((short)1, driver.GetBinY());
			Assert.Equal("Invalid Binning values", Refusal(() => driver.SetBin(0, 1)));
			// X accepts 2 but Y refuses 3, and 0 is refused on either axis.
			Assert.Equal("Invalid Binning values", Refusal(() => driver.SetBin(1, 3)));
		}

		[Fact]
		public void StartExposureRecordsTheDurationAndStartTime()
		{
			LowLevelDriver driver = Open("1");
			Assert.Equal("No exposure", Refusal(() => driver.GetLastExposureStartTime()));
			SetSubframe(driver, 0, 0, 752, 582);
			DateTime before = DateTime.Now;
			driver.StartExposure(100);
			Assert.Equal(100, driver.GetLastExposureDuration());
			Assert.InRange((DateTime)driver.GetLastExposureStartTime(), before, DateTime.Now);
			driver.StopExposure();
			// StopExposure also resets the recorded duration to 0.
			Assert.Equal(0, driver.GetLastExposureDuration());
		}

		[Fact]
		public void StartExposureChecksTheSubframeAgainstTheBinnedSensor()
		{
			LowLevelDriver driver = Open("1");
			driver.SetBin(2, 2);
			// At 2x2 the 752 x 582 sensor becomes 376 x 291, so x 376 plus width 376 overruns and
			// gives "Invalid x". The duration is checked before any of the subframe values.
			SetSubframe(driver, 376, 0, 376, 291);
			Assert.Equal("Invalid duration", Refusal(() => driver.StartExposure(-1)));
			Assert.Equal("Invalid x", Refusal(() => driver.StartExposure(0)));
			SetSubframe(driver, 0, 291, 376, 291);
			Assert.Equal("Invalid y", Refusal(() => driver.StartExposure(0)));
			SetSubframe(driver, 0, 0, 377, 291);
			Assert.Equal("Invalid width", Refusal(() => driver.StartExposure(0)));
			SetSubframe(driver, 0, 0, 376, 0);
			Assert.Equal("Invalid height", Refusal(() => driver.StartExposure(0)));
			SetSubframe(driver, 0, 0, 376, 291);
			driver.StartExposure(0);
		}

		[Fact]
		public void GetImageReturnsTheSubframeWithoutTheAddedRow()
		{
			LowLevelDriver driver = Open("2");
			SetSubframe(driver, 3, 5, 4, 3);
			driver.StartExposure(0);
			int[,] image = (int[,])driver.GetImage();
			Assert.Equal(4, image.GetLength(0));
			Assert.Equal(3, image.GetLength(1));
			// The device fills each pixel with ROI x + column + ROI y + row, so [1, 0] is 3 + 1 +
			// 5 + 0 = 9 and [3, 2] is 13.
			Assert.Equal(3 + 1 + 5, image[1, 0]);
			Assert.Equal(3 + 3 + 5 + 2, image[3, 2]);
		}

		[Fact]
		public void GetImageFailsWhenTheExposureOutlastsTheTimeout()
		{
			LowLevelDriver driver = Open("2");
			SetSubframe(driver, 0, 0, 4, 4);
			// Until a call has failed, reading the last error throws instead of returning text.
			Assert.Equal("No error message", Refusal(() => driver.GetLastError()));
			driver.StartExposure(5000);
			// 5000 ms remain against a 100 ms timeout, so the device refuses, GetImage returns
			// null and the error is recorded.
			Assert.Null(driver.GetImage(100));
			Assert.Equal("Image download failed.", driver.GetLastError());
		}

		/// <summary>
		/// At 1x1 the shift is (4 - y mod 4) mod 4, for example y 5 gives 3. After SetBin(2, 2) the
		/// shift reads 0.
		/// </summary>
		[Theory]
		[InlineData(4, 0)]
		[InlineData(5, 3)]
		[InlineData(6, 2)]
		[InlineData(7, 1)]
		public void ColorShiftFollowsSubframeYAtOneByOneOnly(int y, int shift)
		{
			LowLevelDriver driver = Open("2");
			driver.SetSubframeY(y);
			Assert.Equal(shift, driver.GetLastImageColorShiftY());
			driver.SetBin(2, 2);
			Assert.Equal(0, driver.GetLastImageColorShiftY());
		}

		[Fact]
		public void CoolingDutyCycleIsHalvedAndGivesPowerAndTemperature()
		{
			LowLevelDriver driver = Open("1");
			// The duty cycle is halved to 2500, giving 50 percent power and 20 - 2500 / 200 = 7.5
			// C. A duty cycle of 1 halves to 0, which gives no power.
			driver.SetCoolingDutyCycle(5000);
			Assert.Equal(2500, driver.GetCoolingDutyCycle());
			Assert.Equal(50.0, driver.GetCoolingPower());
			double temperature;
			Assert.True(driver.GetTemperature(&temperature));
			Assert.Equal(7.5, temperature);
			driver.SetCoolingDutyCycle(1);
			Assert.Equal(0.0, driver.GetCoolingPower());
		}

		[Fact]
		public void FirmwareAndHardwareVersionNeedAConnectedCamera()
		{
			LowLevelDriver driver = Open("1");
			// The device reports the firmware byte 105, which the driver shows as 1.05 in the
			// current culture's format.
			Assert.Equal(1.05f.ToString(), driver.GetFirmware());
			Assert.Equal(41, driver.GetHardwareVersion());
			driver.Disconnect();
			Assert.Null(driver.GetFirmware());
			Assert.Equal(-1, driver.GetHardwareVersion());
		}

		[Fact]
		public void OpeningGuidingReadoutAndProgrammingCommandsReachTheCamera()
		{
			StringWriter sent = new StringWriter();
			TextWriter error = Console.Error;
			// Restoring the writer in finally keeps later tests' error output on the console even
			// if a call throws.
			Console.SetError(sent);
			LowLevelDriver driver;
			try
			{
				driver = Open("3");
				// The expected line shows 464, the low 16 bits of 65536 + 464.
				driver.PulseGuide(1, 65536 + 464);
				// A single false is sent to both pins.
				driver.SetReverseReadoutPins(false);
				driver.EnterProgrammingMode();
			}
			finally
			{
				Console.SetError(error);
			}
			string[] lines = { "camera: reverse readout pins True, True", "camera: guide pulse 1 for 464 ms", "camera: reverse readout pins False, False", "camera: programming mode" };
			Assert.Equal(lines, sent.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
			Assert.False(driver.GetReverseReadoutPins());
		}
	}
}
