/*
 * Opens the camera and prints its description, size and firmware. It then exposes a 200 x 150
 * subframe at 2x2 binning, prints its first and last pixels, and reports cooling power and
 * temperature before disconnecting.
 */
using System;
using LLDrv;

// Captures one 2x2-binned frame: Capture [exposure in ms, 500 when none is given]
unsafe
{
	int duration = args.Length > 0 ? int.Parse(args[0]) : 500;
	LowLevelDriver camera = new LowLevelDriver();
	if (!camera.IsConnected())
	{
		Console.WriteLine("No camera is connected.");
		return;
	}
	Console.WriteLine($"{camera.GetDescription()}, {camera.GetCameraXSize()} x {camera.GetCameraYSize()} pixels, firmware {camera.GetFirmware()}");

	camera.SetBin(2, 2);
	camera.SetSubframeX(10);
	camera.SetSubframeY(20);
	camera.SetSubframeWidth(200);
	camera.SetSubframeHeight(150);
	camera.StartExposure(duration);
	int[,] image = (int[,])camera.GetImage();
	// The image is indexed [column, row], so [199, 149] is the last pixel of the 200 x 150
	// subframe.
	Console.WriteLine($"Image {image.GetLength(0)} x {image.GetLength(1)}: pixel [0, 0] = {image[0, 0]}, pixel [199, 149] = {image[199, 149]}");

	camera.SetCoolingDutyCycle(2000);
	double temperature;
	camera.GetTemperature(&temperature);
	Console.WriteLine($"Cooling power {camera.GetCoolingPower()}, temperature {temperature} C");
	camera.Disconnect();
}
