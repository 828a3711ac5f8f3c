using System;
using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// The game's one context: the settings and state that its scripts share.
/// </summary>
public class Context
{
	private static Context ctx = new Context();

	public static bool noStart = false;
	public static bool debugFlag = false;

	public float fps = 0;
	public float timeleft = 0;
	public Controller ctl = new Controller();
	private GX gx = new GX();

	public GameObject mobj;
	public GameObject model;
	public int mType = 0;

	public int showControlSticks = 0;
	public bool showCloseCam = false;
	public int camMode = 0;
	public int controlMode = 2;
	public int controlModeBoat = 0;
	public int demoMode = 0;

	// names of the model folders in Application.persistentDataPath
	public ArrayList downloadedModels = new ArrayList();

	public static Context getContext()
	{
		return ctx;
	}

	public GX getGX()
	{
		return gx;
	}

	/// <summary>
	/// Registers the folders in Application.persistentDataPath that hold params.txt, in place of
	/// the list before.
	/// </summary>
	public void loadDownloadedModels()
	{
		ArrayList models = new ArrayList();
		foreach (string dir in Directory.GetDirectories(Application.persistentDataPath))
		{
			if (File.Exists(Path.Combine(dir, "params.txt")))
				models.Add(Path.GetFileName(dir));
		}
		models.Sort(StringComparer.Ordinal);
		downloadedModels = models;
		Debug.Log("Context: " + models.Count + " downloaded models");
	}
}
