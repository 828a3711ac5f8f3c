// A stand-in for the Unity engine: the screen, the log, the data folder and the blend modes.
using System;
using System.IO;

namespace UnityEngine
{
	public static class Screen
	{
		public static int width { get; private set; } = 1920;
		public static int height { get; private set; } = 1080;

		public static void SetResolution(int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}
	}

	public static class Application
	{
		private static string dataPath = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH")
			?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RCModelSim");

		/// <summary>
		/// The game's data folder, made when first asked for: $UNITY_PERSISTENT_DATA_PATH, else
		/// ~/.local/share/RCModelSim. Unlike in Unity, a test or the host may set it.
		/// </summary>
		public static string persistentDataPath
		{
			get
			{
				Directory.CreateDirectory(dataPath);
				return dataPath;
			}
			set { dataPath = value; }
		}
	}
}

namespace UnityEngine.Rendering
{
	public enum BlendMode
	{
		SrcAlpha = 5,
		OneMinusSrcAlpha = 10
	}

	public enum IndexFormat
	{
		UInt16,
		UInt32
	}
}
