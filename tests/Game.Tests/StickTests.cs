using System;
using UnityEngine;
using Xunit;

public class StickTests
{
	private readonly Context ctx = Context.getContext();
	private readonly GameObject[] cams;

	// A fresh scene of example's host: cams[0] is CamLJS (ch1 3, ch2 4), cams[1] CamRJS (ch1 1, ch2 2).
	public StickTests()
	{
		Screen.SetResolution(1920, 1080, false);
		ctx.controlMode = 1;
		ctx.showControlSticks = 1;
		ctx.mType = 0;
		ctx.controlModeBoat = 0;
		ctx.demoMode = 0;
		ctx.model = null;
		float[] axes = { 0.5f, 0.2f, 1f, -1f };
		for (int ch = ModelControl.CH1X; ch <= ModelControl.CH1W; ch++)
			ctx.ctl.setAxis(ch, axes[ch - 1]);
		cams = Program.buildStickScene();
		send("Start");
	}

	private void send(string message)
	{
		foreach (GameObject cam in cams)
			cam.SendMessage(message);
	}

	// The stick gimbals' rotations: about X for the first, about Z for the second, in degrees.
	private static void assertGimbals(GameObject cam, float degX, float degZ)
	{
		Quaternion q1 = cam.transform.Find("stick8/YGimbal_mov/YGimbal_rot").localRotation;
		Quaternion q2 = cam.transform.Find("stick8/YGimbal_mov/YGimbal_rot/XGimbal_mov/XGimbal_rot").localRotation;
		Assert.Equal(Math.Sin(degX * Math.PI / 360), q1.x, 4);
		Assert.Equal(Math.Sin(degZ * Math.PI / 360), q2.z, 4);
	}

	private static void assertRect(GameObject cam, float x, float y, float w, float h)
	{
		Rect r = cam.GetComponent<Camera>().rect;
		Assert.Equal(x, r.x, 3);
		Assert.Equal(y, r.y, 3);
		Assert.Equal(w, r.width, 3);
		Assert.Equal(h, r.height, 3);
	}

	[Fact]
	public void GimbalsFollowTheAxesThroughTheControlMode()
	{
		send("Update");
		// mode 1: CamRJS turns by Z (ch2 2) and -X (ch1 1), CamLJS by W (ch2 4) and -Y (ch1 3); 30 degrees a full stick
		assertGimbals(cams[1], 30, -15);
		assertGimbals(cams[0], -30, -6);
		Assert.True(cams[0].GetComponent<Camera>().enabled);
	}

	[Fact]
	public void ViewportsFitLandscapeAndPortraitScreens()
	{
		send("Update");
		assertRect(cams[0], 0.05625f, 0.1f, 0.16875f, 0.3f);
		assertRect(cams[1], 0.73125f, 0.1f, 0.16875f, 0.3f);
		Screen.SetResolution(1080, 1920, false);
		send("Update");
		assertRect(cams[0], 0.1f, 0.05625f, 0.3f, 0.16875f);
		assertRect(cams[1], 0.6f, 0.05625f, 0.3f, 0.16875f);
	}

	[Fact]
	public void FlatSticksBelowFifteenFpsAndThreeDSticksAboveTwentyFive()
	{
		GUITexture flat = GameObject.Find("LStick").GetComponent<GUITexture>();
		Camera cam = cams[0].GetComponent<Camera>();
		ctx.fps = 15;
		send("Update");
		Assert.True(flat.enabled);
		Assert.False(cam.enabled);
		ctx.fps = 25;
		send("Update");
		Assert.True(flat.enabled);
		ctx.fps = 26;
		send("Update");
		Assert.False(flat.enabled);
		Assert.True(cam.enabled);
	}

	[Fact]
	public void BoatModeOverridesTheMappingUnlessTheModelMapsItsOwn()
	{
		ctx.controlMode = 2;
		ctx.mType = ModelControl.M_BOAT;
		ctx.controlModeBoat = 5;
		send("Update");
		// controlModeBoat 5 is the mode 1 layout: CamRJS turns by Z, not by Y as mode 2 would
		assertGimbals(cams[1], 30, -15);
		GameObject model = new GameObject("boat");
		model.AddComponent<ModelControl>().modelTransCapab = 1;
		ctx.model = model;
		send("Update");
		assertGimbals(cams[1], 6, -15);
	}
}
