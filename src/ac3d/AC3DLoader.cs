using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace com.evnero.loaders.ac3d
{
	/// <summary>
	/// Reads an AC3D text file (header "AC3Db") into an AC3DModel: its MATERIAL lines and its tree
	/// of OBJECT blocks. An unreadable file throws.
	/// </summary>
	public class AC3DLoader
	{
		// Callers always set it false: models are read from files only.
		public static bool assetFlag = false;
		// Folder of the model, ending with "/"; textures are read from startPath + texture name.
		public static string startPath = string.Empty;

		private string text;
		private int pos;

		public AC3DModel load(string fileName)
		{
			text = File.ReadAllText(fileName);
			pos = 0;
			string line = nextLine();
			if (line == null || !line.StartsWith("AC3D", StringComparison.Ordinal))
			{
				throw new InvalidDataException("not an AC3D file: " + fileName);
			}
			AC3DModel model = new AC3DModel();
			while ((line = nextLine()) != null)
			{
				string[] t = split(line);
				if (t[0] == "MATERIAL")
				{
					model.materials.Add(parseMaterial(line));
				}
				else if (t[0] == "OBJECT")
				{
					model.objects.Add(parseObject(t));
				}
			}
			text = null;
			return model;
		}

		private AC3DMaterial parseMaterial(string line)
		{
			AC3DMaterial m = new AC3DMaterial();
			m.name = quoted(line);
			// The numbers follow the quoted name, which may hold spaces.
			int q = line.LastIndexOf('"');
			string[] t = split(q >= 0 ? line.Substring(q + 1) : line);
			for (int i = 0; i < t.Length; i++)
			{
				if (t[i] == "rgb" && i + 3 < t.Length)
				{
					m.rgb = new float[] { F(t[i + 1]), F(t[i + 2]), F(t[i + 3]) };
				}
				else if (t[i] == "trans" && i + 1 < t.Length)
				{
					m.trans = F(t[i + 1]);
				}
			}
			return m;
		}

		// head is the split "OBJECT type" line; the block ends with its kids (or the file).
		private AC3DObject parseObject(string[] head)
		{
			AC3DObject o = new AC3DObject();
			o.type = head.Length > 1 ? head[1] : string.Empty;
			AC3DSurface surf = null;
			string line;
			while ((line = nextLine()) != null)
			{
				string[] t = split(line);
				string k = t[0];
				if (k == "name")
				{
					o.name = quoted(line);
				}
				else if (k == "data")
				{
					// N characters of data follow on the next line(s); the blank rest of the
					// last line is skipped by nextLine.
					pos = Math.Min(text.Length, pos + I(t[1]));
				}
				else if (k == "texture")
				{
					o.texture = quoted(line);
				}
				else if (k == "texrep")
				{
					o.texrep = new float[] { F(t[1]), F(t[2]) };
				}
				else if (k == "texoff")
				{
					o.texoff = new float[] { F(t[1]), F(t[2]) };
				}
				else if (k == "rot")
				{
					o.rot = new float[9];
					for (int i = 0; i < 9; i++)
					{
						o.rot[i] = F(t[i + 1]);
					}
				}
				else if (k == "loc")
				{
					o.loc = new float[] { F(t[1]), F(t[2]), F(t[3]) };
				}
				else if (k == "numvert")
				{
					int n = I(t[1]);
					for (int i = 0; i < n; i++)
					{
						string[] v = split(needLine());
						o.verts.Add(new Vector3(F(v[0]), F(v[1]), F(v[2])));
					}
				}
				else if (k == "SURF")
				{
					surf = new AC3DSurface();
					surf.flags = parseFlags(t[1]);
					o.surfaces.Add(surf);
				}
				else if (k == "mat")
				{
					surf.mat = I(t[1]);
				}
				else if (k == "refs")
				{
					int n = I(t[1]);
					surf.vert = new int[n];
					surf.u = new float[n];
					surf.v = new float[n];
					for (int i = 0; i < n; i++)
					{
						string[] r = split(needLine());
						surf.vert[i] = I(r[0]);
						if (r.Length > 2)
						{
							surf.u[i] = F(r[1]);
							surf.v[i] = F(r[2]);
						}
					}
				}
				else if (k == "kids")
				{
					int n = I(t[1]);
					for (int i = 0; i < n; i++)
					{
						string[] c = split(needLine());
						if (c[0] != "OBJECT")
						{
							throw new InvalidDataException("OBJECT expected, found " + c[0]);
						}
						o.kids.Add(parseObject(c));
					}
					return o;
				}
				// numsurf, crease, url and unknown lines need nothing.
			}
			return o;
		}

		// The next non-blank line, trimmed, or null at the end of the text.
		private string nextLine()
		{
			while (pos < text.Length)
			{
				int e = text.IndexOf('\n', pos);
				if (e < 0)
				{
					e = text.Length;
				}
				string line = text.Substring(pos, e - pos).Trim();
				pos = e + 1;
				if (line.Length > 0)
				{
					return line;
				}
			}
			return null;
		}

		private string needLine()
		{
			string line = nextLine();
			if (line == null)
			{
				throw new InvalidDataException("unexpected end of AC3D file");
			}
			return line;
		}

		private static string[] split(string line)
		{
			return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
		}

		// The text between the first and last quote, else the second word.
		private static string quoted(string line)
		{
			int a = line.IndexOf('"');
			int b = line.LastIndexOf('"');
			if (a >= 0 && b > a)
			{
				return line.Substring(a + 1, b - a - 1);
			}
			string[] t = split(line);
			return t.Length > 1 ? t[1] : string.Empty;
		}

		private static int parseFlags(string s)
		{
			if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				return Convert.ToInt32(s.Substring(2), 16);
			}
			return I(s);
		}

		private static float F(string s)
		{
			return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		private static int I(string s)
		{
			return int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
		}
	}
}
