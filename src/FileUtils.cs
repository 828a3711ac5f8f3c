using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using UnityEngine;

/// <summary>
/// File helpers for the model download. path ends with "/", dir may be empty, and name may be a
/// folder entry of a zip ("A/"). Deleting what is not there, or is no file, is no error.
/// </summary>
public class FileUtils
{
	/// <summary>
	/// The lines of the text at url, or null when it cannot be read.
	/// </summary>
	public static string[] readWebFileLines(string url)
	{
		try
		{
			WebClient client = new WebClient();
			List<string> lines = new List<string>();
			using (StringReader reader = new StringReader(client.DownloadString(url)))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
					lines.Add(line);
			}
			return lines.ToArray();
		}
		catch (Exception ex)
		{
			Debug.Log("readWebFileLines Exception " + ex.Message);
			return null;
		}
	}

	public static void DeleteFile(string path, string dir, string name)
	{
		string fileName = fullName(path, dir, name);
		if (File.Exists(fileName))
			File.Delete(fileName);
	}

	public static void DeleteDir(string path, string name)
	{
		if (Directory.Exists(path + name))
			Directory.Delete(path + name, true);
	}

	/// <summary>
	/// The file's lines, or null when it is not there.
	/// </summary>
	public static string[] ReadAllLines(string path, string dir, string name)
	{
		string fileName = fullName(path, dir, name);
		return File.Exists(fileName) ? File.ReadAllLines(fileName) : null;
	}

	public static void WriteAllLines(string path, string dir, string name, string[] lines)
	{
		File.WriteAllLines(fullName(path, dir, name), lines);
	}

	private static string fullName(string path, string dir, string name)
	{
		return dir.Length == 0 ? path + name : path + dir + "/" + name;
	}
}
