/*
 * Turns a model on disk into a GameObject, trying an .ac file first and then an .obj, and copies
 * the loader's table into ht. Both timer methods reset their reference tick, so successive calls
 * measure back-to-back intervals. getLogData returns the accumulated timing log and clears it.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using com.evnero.loaders.ac3d;

public class ModelLoader
{


	private long startTicks = 0, lastTicks = 0;

	public Hashtable ht;

	private string lData = string.Empty;

	public ModelLoader()
	{
		lData = string.Empty;
		startTimer();
	}

	public void startTimer()
	{
		startTicks = DateTime.Now.Ticks;
		lastTicks = startTicks;
	}

	public float getDeltaTime()
	{
		// Ticks are 100 ns, so 2,500,000 elapsed ticks divided by TicksPerSecond gives 0.25
		// seconds.
		float rt = ((DateTime.Now.Ticks - lastTicks) / (float)TimeSpan.TicksPerSecond);
		lastTicks = DateTime.Now.Ticks;
		return rt;
	}


	public float getTotalTime()
	{
		float rt = ((DateTime.Now.Ticks - startTicks) / (float)TimeSpan.TicksPerSecond);
		// startTimer resets both counters, so the next getDeltaTime also measures from this point.
		startTimer();
		return rt;
	}

	private void logData(string data)
	{
		lData = lData + " " + data;
	}

	public string getLogData()
	{
		string dt = lData;
		lData = string.Empty;
		return dt;
	}




	public AC3DModel parseAC3D(string path, string acFileName)
	{
		AC3DModel ac = null;

		AC3DLoader ac3d = new AC3DLoader();
		// These are static settings on AC3DLoader, so each load sets them again before reading.
		AC3DLoader.assetFlag = false;
		AC3DLoader.startPath = path;
		ac = ac3d.load(path + acFileName);

		logData("parseAC3D=" + getDeltaTime());

		return ac;
	}

	/// <summary>
	/// Returns null when neither file exists, and ht is then left unchanged.
	/// </summary>
	public GameObject loadModelFile(string path, string name)
	{
		string ac = name + ".ac";
		string obj = name + ".obj";

		if (File.Exists(path + ac))
		{
			AC3DModel ac1 = null;

			AC3DLoader ac3d = new AC3DLoader();
			AC3DLoader.assetFlag = false;
			AC3DLoader.startPath = path;
			ac1 = ac3d.load(path + ac);

			GameObject gobj = ac1.createGameObject();
			ht = ac1.ht;
			logData("parseAC3D=" + getDeltaTime());
			return gobj;
		}

		if (File.Exists(path + obj))
		{
			GameObject gobj = MyObjLoader.Instance.LoadObjFile(path+obj);
			gobj = MyObjLoader.Instance.organizeModel(gobj);
			ht = MyObjLoader.Instance.ht;
			return gobj;
		}

		return null;


	}




}//EOF class ModelLoader
