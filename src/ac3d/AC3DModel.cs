using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace com.evnero.loaders.ac3d
{
	/// <summary>
	/// A loaded AC3D file. createGameObject builds one GameObject per OBJECT and fills ht.
	/// </summary>
	public class AC3DModel
	{
		// Each OBJECT's GameObject name -> its GameObject; a later duplicate name keeps the first.
		public Hashtable ht = new Hashtable();

		internal List<AC3DMaterial> materials = new List<AC3DMaterial>();
		internal List<AC3DObject> objects = new List<AC3DObject>();

		public GameObject createGameObject()
		{
			ht = new Hashtable();
			if (objects.Count == 1)
			{
				return createObject(objects[0], null);
			}
			// Several (or no) top-level objects are held by one "world" object.
			GameObject root = new GameObject("world");
			foreach (AC3DObject o in objects)
			{
				createObject(o, root);
			}
			return root;
		}

		private GameObject createObject(AC3DObject o, GameObject parent)
		{
			string name = string.IsNullOrEmpty(o.name) ? o.type : o.name;
			GameObject go = new GameObject(name);
			// Parent first: setting parent keeps the world pose, the local values follow.
			if (parent != null)
			{
				go.transform.parent = parent.transform;
			}
			go.transform.localPosition = new Vector3(o.loc[0], o.loc[1], -o.loc[2]);
			go.transform.localRotation = o.rot == null ? Quaternion.identity : toQuaternion(o.rot);
			go.transform.localScale = new Vector3(1, 1, 1);
			if (!ht.ContainsKey(name))
			{
				ht.Add(name, go);
			}
			buildMesh(o, go);
			foreach (AC3DObject k in o.kids)
			{
				createObject(k, go);
			}
			return go;
		}

		// Quaternion of S·R·S with S = diag(1, 1, -1): the entries with one z index change sign.
		private static Quaternion toQuaternion(float[] r)
		{
			double m00 = r[0], m01 = r[1], m02 = -r[2];
			double m10 = r[3], m11 = r[4], m12 = -r[5];
			double m20 = -r[6], m21 = -r[7], m22 = r[8];
			double x, y, z, w, s;
			double trace = m00 + m11 + m22;
			if (trace > 0)
			{
				s = Math.Sqrt(trace + 1.0) * 2;
				w = 0.25 * s;
				x = (m21 - m12) / s;
				y = (m02 - m20) / s;
				z = (m10 - m01) / s;
			}
			else if (m00 > m11 && m00 > m22)
			{
				s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2;
				w = (m21 - m12) / s;
				x = 0.25 * s;
				y = (m01 + m10) / s;
				z = (m02 + m20) / s;
			}
			else if (m11 > m22)
			{
				s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2;
				w = (m02 - m20) / s;
				x = (m01 + m10) / s;
				y = 0.25 * s;
				z = (m12 + m21) / s;
			}
			else
			{
				s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2;
				w = (m10 - m01) / s;
				x = (m02 + m20) / s;
				y = (m12 + m21) / s;
				z = 0.25 * s;
			}
			// Normalized, so a matrix with some scale still gives a rotation.
			double len = Math.Sqrt(x * x + y * y + z * z + w * w);
			if (len <= 0 || double.IsNaN(len))
			{
				return Quaternion.identity;
			}
			Quaternion q = new Quaternion();
			q.x = (float)(x / len);
			q.y = (float)(y / len);
			q.z = (float)(z / len);
			q.w = (float)(w / len);
			return q;
		}

		private void buildMesh(AC3DObject o, GameObject go)
		{
			List<Vector3> verts = new List<Vector3>();
			List<Vector2> uvs = new List<Vector2>();
			// One mesh vertex per distinct (vertex index, u, v).
			Dictionary<string, int> refMap = new Dictionary<string, int>();
			List<int> subMats = new List<int>();
			List<List<int>> subTris = new List<List<int>>();
			foreach (AC3DSurface s in o.surfaces)
			{
				// Low 4 bits of the flags: 0 polygon, 1 closed line, 2 line.
				if ((s.flags & 0xF) != 0 || s.vert == null || s.vert.Length < 3)
				{
					continue;
				}
				int[] p = new int[s.vert.Length];
				for (int i = 0; i < p.Length; i++)
				{
					int vi = s.vert[i];
					string key = vi + "|" + s.u[i].ToString("R", CultureInfo.InvariantCulture) + "|"
						+ s.v[i].ToString("R", CultureInfo.InvariantCulture);
					int idx;
					if (!refMap.TryGetValue(key, out idx))
					{
						idx = verts.Count;
						refMap.Add(key, idx);
						Vector3 v = o.verts[vi];
						verts.Add(new Vector3(v.x, v.y, -v.z));
						uvs.Add(new Vector2(o.texoff[0] + s.u[i] * o.texrep[0], o.texoff[1] + s.v[i] * o.texrep[1]));
					}
					p[i] = idx;
				}
				int sub = subMats.IndexOf(s.mat);
				if (sub < 0)
				{
					sub = subMats.Count;
					subMats.Add(s.mat);
					subTris.Add(new List<int>());
				}
				// Fan (p0,p1,p2),(p0,p2,p3)..., winding reversed because z is negated.
				List<int> tris = subTris[sub];
				for (int i = 1; i < p.Length - 1; i++)
				{
					tris.Add(p[0]);
					tris.Add(p[i + 1]);
					tris.Add(p[i]);
				}
			}
			if (subMats.Count == 0)
			{
				return;
			}

			Mesh mesh = new Mesh();
			mesh.name = go.name;
			if (verts.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			mesh.vertices = verts.ToArray();
			mesh.uv = uvs.ToArray();
			mesh.subMeshCount = subMats.Count;
			for (int i = 0; i < subTris.Count; i++)
			{
				mesh.SetTriangles(subTris[i].ToArray(), i);
			}
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();

			Texture2D tex = loadTexture(o.texture);
			Material[] mats = new Material[subMats.Count];
			for (int i = 0; i < mats.Length; i++)
			{
				mats[i] = createMaterial(subMats[i], tex);
			}
			MeshFilter filter = go.AddComponent<MeshFilter>();
			filter.mesh = mesh;
			MeshRenderer renderer = go.AddComponent<MeshRenderer>();
			renderer.materials = mats;
		}

		private Material createMaterial(int index, Texture2D tex)
		{
			// An index with no MATERIAL line gets a white "default" material.
			AC3DMaterial am = index >= 0 && index < materials.Count ? materials[index] : new AC3DMaterial();
			Material m = new Material(Shader.Find("Standard"));
			m.name = am.name;
			m.SetColor("_Color", new Color(am.rgb[0], am.rgb[1], am.rgb[2], 1 - am.trans));
			if (am.trans > 0)
			{
				m.SetFloat("_Mode", 3);
				m.renderQueue = 3000;
			}
			if (tex != null)
			{
				m.SetTexture("_MainTex", tex);
			}
			return m;
		}

		private Texture2D loadTexture(string file)
		{
			return string.IsNullOrEmpty(file) ? null : MyTextureLoader.LoadTexture(AC3DLoader.startPath + file, false);
		}
	}

	internal class AC3DMaterial
	{
		internal string name = "default";
		internal float[] rgb = { 1, 1, 1 };
		internal float trans = 0;
	}

	internal class AC3DSurface
	{
		internal int flags;
		internal int mat;
		// refs: vertex index and u, v of each corner.
		internal int[] vert;
		internal float[] u;
		internal float[] v;
	}

	internal class AC3DObject
	{
		internal string type = string.Empty;
		internal string name;
		internal string texture;
		internal float[] texrep = { 1, 1 };
		internal float[] texoff = { 0, 0 };
		// Rows of the 3x3 matrix R (parent point = R·v + loc), null when there is no rot.
		internal float[] rot;
		internal float[] loc = { 0, 0, 0 };
		internal List<Vector3> verts = new List<Vector3>();
		internal List<AC3DSurface> surfaces = new List<AC3DSurface>();
		internal List<AC3DObject> kids = new List<AC3DObject>();
	}
}
