// A stand-in for the Unity engine: meshes, materials, shaders and textures. They keep what the
// game's scripts store in them; nothing is drawn.
using System.Collections.Generic;
using N = System.Numerics;

namespace UnityEngine
{
	public class Mesh : Object
	{
		private Vector3[] verts = new Vector3[0];
		private Vector3[] norms = new Vector3[0];
		private Vector2[] uvs = new Vector2[0];
		private readonly List<int[]> submeshes = new List<int[]>();

		// Kept only; nothing here limits the indices.
		public Rendering.IndexFormat indexFormat = Rendering.IndexFormat.UInt16;

		// The arrays are copied in and out, as Unity does.
		public Vector3[] vertices
		{
			get { return (Vector3[])verts.Clone(); }
			set { verts = (Vector3[])value.Clone(); }
		}

		public Vector3[] normals
		{
			get { return (Vector3[])norms.Clone(); }
			set { norms = (Vector3[])value.Clone(); }
		}

		public Vector2[] uv
		{
			get { return (Vector2[])uvs.Clone(); }
			set { uvs = (Vector2[])value.Clone(); }
		}

		public int subMeshCount
		{
			get { return submeshes.Count; }
			set
			{
				while (submeshes.Count < value) submeshes.Add(new int[0]);
				if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
			}
		}

		public void SetTriangles(int[] triangles, int submesh)
		{
			submeshes[submesh] = (int[])triangles.Clone();
		}

		public int[] GetTriangles(int submesh)
		{
			return (int[])submeshes[submesh].Clone();
		}

		/// <summary>
		/// Each vertex gets the normalized sum of the normals of the triangles that use it.
		/// </summary>
		public void RecalculateNormals()
		{
			N.Vector3[] sum = new N.Vector3[verts.Length];
			foreach (int[] t in submeshes)
			{
				for (int i = 0; i + 2 < t.Length; i += 3)
				{
					N.Vector3 a = ToNumerics(verts[t[i]]);
					N.Vector3 n = N.Vector3.Cross(ToNumerics(verts[t[i + 1]]) - a, ToNumerics(verts[t[i + 2]]) - a);
					sum[t[i]] += n;
					sum[t[i + 1]] += n;
					sum[t[i + 2]] += n;
				}
			}
			norms = new Vector3[verts.Length];
			for (int i = 0; i < sum.Length; i++)
			{
				norms[i] = new Vector3(sum[i].X, sum[i].Y, sum[i].Z);
				norms[i].Normalize();
			}
		}

		/// <summary>
		/// Bounds serve only to cull what is drawn, so there is nothing to compute here.
		/// </summary>
		public void RecalculateBounds()
		{
		}

		private static N.Vector3 ToNumerics(Vector3 v)
		{
			return new N.Vector3(v.x, v.y, v.z);
		}
	}

	public class Shader : Object
	{
		public static Shader Find(string name)
		{
			Shader s = new Shader();
			s.name = name;
			return s;
		}
	}

	public class Material : Object
	{
		private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

		public Shader shader;
		public int renderQueue = 2000;

		public Material(Shader shader)
		{
			this.shader = shader;
		}

		public Color color
		{
			get
			{
				object c;
				return properties.TryGetValue("_Color", out c) ? (Color)c : new Color(1, 1, 1);
			}
			set { SetColor("_Color", value); }
		}

		public void SetColor(string name, Color value)
		{
			properties[name] = value;
		}

		public void SetTexture(string name, Texture value)
		{
			properties[name] = value;
		}

		public Texture GetTexture(string name)
		{
			object t;
			return properties.TryGetValue(name, out t) ? t as Texture : null;
		}

		public void SetFloat(string name, float value)
		{
			properties[name] = value;
		}

		public void SetInt(string name, int value)
		{
			SetFloat(name, value);
		}

		// Keywords only pick the shader variant that draws the material.
		public void EnableKeyword(string keyword)
		{
		}

		public void DisableKeyword(string keyword)
		{
		}
	}

	public enum TextureFormat
	{
		RGBA32 = 4
	}

	public class Texture : Object
	{
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
		{
		}

		/// <summary>
		/// Takes the bytes of a PNG or JPEG file. Decoding them is the renderer's work, which this
		/// stand-in does not do; it answers whether there was anything to take.
		/// </summary>
		public bool LoadImage(byte[] data)
		{
			return data.Length > 0;
		}
	}
}
