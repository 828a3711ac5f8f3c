using System.IO;
using UnityEngine;

public class MyTextureLoader
{
	/// <summary>
	/// Reads a PNG or JPEG file into a texture. A normal map holds directions, not colours, so it
	/// is kept linear. Returns null when the file is not there.
	/// </summary>
	public static Texture2D LoadTexture(string fileName, bool normalMap)
	{
		if (!File.Exists(fileName)) return null;
		Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, normalMap);
		tex.LoadImage(File.ReadAllBytes(fileName));
		tex.name = Path.GetFileNameWithoutExtension(fileName);
		return tex;
	}
}
