// The host's part, which Unity plays in the game: it builds in code what a scene would hold, calls
// Start and Update through GameObject.SendMessage and calls Job.Finish once a frame.
using System;
using System.Collections;
using System.Globalization;
using System.Threading;
using UnityEngine;

public static class Program
{
	public static int Main(string[] args)
	{
		// Exit codes: 0 when a command ran, 1 when load finds no model, 2 for a usage error;
		// sticks takes MODE and the four axis values, plus WIDTH and HEIGHT when given eight
		// arguments.
		if (args.Length == 2 && args[0] == "download") return download(args[1]);
		if (args.Length == 3 && args[0] == "load") return load(args[1], args[2]);
		if ((args.Length == 6 || args.Length == 8) && args[0] == "sticks") return sticks(args);
		Console.WriteLine("usage: download URL | load FOLDER NAME | sticks MODE X Y Z W [WIDTH HEIGHT]");
		return 2;
	}

	private static int download(string url)
	{
		// Job.Finish is polled about every 16 ms until it returns true, and the model list printed
		// after comes from the shared Context.
		Job job = new Job();
		job.setURL(url);
		job.Start();
		while (!job.Finish())
			Thread.Sleep(16);
		Console.WriteLine("retCode " + job.retCode);
		Console.WriteLine("models in " + Application.persistentDataPath + ":");
		foreach (string model in Context.getContext().downloadedModels)
			Console.WriteLine("  " + model);
		return 0;
	}

	private static int load(string folder, string name)
	{
		ModelLoader loader = new ModelLoader();
		// The folder gets a trailing "/", the form FileUtils and AC3DLoader.startPath use for
		// paths.
		GameObject model = loader.loadModelFile(folder + "/", name);
		if (model == null)
		{
			Console.WriteLine("no model: neither " + name + ".ac nor " + name + ".obj in " + folder);
			return 1;
		}
		printTree(model.transform, "");
		// Hashtable order is arbitrary, so the keys are sorted to make the output stable;
		// ToArray(typeof(string)) needs every key to be a string.
		ArrayList keys = new ArrayList(loader.ht.Keys);
		keys.Sort();
		Console.WriteLine("ht: " + string.Join(", ", (string[])keys.ToArray(typeof(string))));
		return 0;
	}

	private static void printTree(Transform t, string indent)
	{
		MeshFilter mf = t.GetComponent<MeshFilter>();
		// A node with no MeshFilter or no mesh, such as a "world" root, prints 0 vertices.
		int vertices = mf == null || mf.mesh == null ? 0 : mf.mesh.vertices.Length;
		Console.WriteLine(indent + t.name + " " + t.localPosition + " vertices " + vertices);
		for (int i = 0; i < t.childCount; i++)
			printTree(t.GetChild(i), indent + "  ");
	}

	private static int sticks(string[] args)
	{
		// The resolution is set before any script's Start runs, with 1920x1080 when WIDTH and
		// HEIGHT are not given.
		Screen.SetResolution(args.Length == 8 ? int.Parse(args[6]) : 1920, args.Length == 8 ? int.Parse(args[7]) : 1080, false);
		Context ctx = Context.getContext();
		ctx.controlMode = int.Parse(args[1]);
		ctx.showControlSticks = 1;
		// Channels 1 to 4 are read from args[2] to args[5], since args[0] is the command and
		// args[1] the mode; "sticks 2 0.5 -1 0 0" sets CH1X to 0.5 and CH1Y to -1, parsed the same
		// in every locale.
		for (int ch = ModelControl.CH1X; ch <= ModelControl.CH1W; ch++)
			ctx.ctl.setAxis(ch, float.Parse(args[ch + 1], CultureInfo.InvariantCulture));
		GameObject[] cams = buildStickScene();
		// Start runs on every camera before any Update, as it would in a scene.
		foreach (GameObject cam in cams)
			cam.SendMessage("Start");
		for (int frame = 0; frame < 3; frame++)
		{
			foreach (GameObject cam in cams)
				cam.SendMessage("Update");
		}
		foreach (GameObject cam in cams)
		{
			Console.WriteLine(cam.name + " camera " + (cam.GetComponent<Camera>().enabled ? "on" : "off") + " rect " + cam.GetComponent<Camera>().rect);
			Console.WriteLine("  YGimbal_rot " + cam.transform.Find(gimbalPath).localRotation);
			Console.WriteLine("  XGimbal_rot " + cam.transform.Find(gimbalPath + "/XGimbal_mov/XGimbal_rot").localRotation);
		}
		return 0;
	}

	/// <summary>
	/// The top of the five-node chain that stickCamera builds under each camera and that the
	/// printout reads back.
	/// </summary>
	private const string gimbalPath = "stick8/YGimbal_mov/YGimbal_rot";

	/// <summary>
	/// The scene that CamStickControl expects: the flat stick textures, the close-up camera and the
	/// two stick cameras CamLJS and CamRJS, which it returns.
	/// </summary>
	public static GameObject[] buildStickScene()
	{
		// GameObject.Find returns the newest object of a name, so building this scene again makes
		// the new objects win.
		foreach (string name in new string[] { "LStick", "RStick", "LStickBase", "RStickBase" })
			new GameObject(name).AddComponent<GUITexture>();
		new GameObject("CloseUpCam").AddComponent<Camera>();
		// CamLJS reads channels 3 and 4 (Z, W), CamRJS channels 1 and 2 (X, Y).
		return new GameObject[] { stickCamera("CamLJS", 3, 4), stickCamera("CamRJS", 1, 2) };
	}

	private static GameObject stickCamera(string name, int ch1, int ch2)
	{
		GameObject cam = new GameObject(name);
		cam.AddComponent<Camera>();
		CamStickControl control = cam.AddComponent<CamStickControl>();
		control.ch1 = ch1;
		control.ch2 = ch2;
		Transform t = cam.transform;
		// Each node is parented to the one before, and t moves down, so the five names nest as a
		// chain rather than siblings.
		foreach (string node in (gimbalPath + "/XGimbal_mov/XGimbal_rot").Split('/'))
		{
			GameObject child = new GameObject(node);
			child.transform.parent = t;
			t = child.transform;
		}
		return cam;
	}
}
