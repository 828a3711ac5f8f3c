/*
 * Checks ModelLoader and MyObjLoader against small model files written into a temporary folder for
 * each test. The files cover an AC3D tree, OBJ files with joint markers and an MTL file, and one
 * test bakes a transform into mesh vertices. Positions are compared in world space through
 * localToWorldMatrix, within 1e-4. The expected values show the loaders negating z and reversing
 * the triangle winding to match.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Loads models the way the game does, each test in a fresh folder that is deleted afterwards.
public class LoadTests : IDisposable
{
	private readonly string dir = Path.Combine(Path.GetTempPath(), "LoadTests-" + Guid.NewGuid().ToString("N"));

	// A world with body (a quad of material 0, a triangle of material 1, a texture) and its child
	// wing, whose rot turns x to -z in AC3D's right-handed frame.
	private static readonly string[] Ac =
	{
		"AC3Db",
		"MATERIAL \"red\" rgb 1 0 0  amb 0.2 0.2 0.2  emis 0 0 0  spec 0.5 0.5 0.5  shi 10  trans 0",
		"MATERIAL \"glass\" rgb 0 1 0  amb 0.2 0.2 0.2  emis 0 0 0  spec 0.5 0.5 0.5  shi 10  trans 0.5",
		"OBJECT world",
		"kids 1",
		"OBJECT poly",
		"name \"body\"",
		"loc 1 2 3",
		"texture \"skin.png\"",
		"crease 30.0",
		"numvert 7",
		"0 0 0", "1 0 0", "1 1 0", "0 1 0", "0 0 1", "1 0 1", "0 1 1",
		"numsurf 2",
		"SURF 0x10", "mat 0", "refs 4", "0 0 0", "1 1 0", "2 1 1", "3 0 1",
		"SURF 0x10", "mat 1", "refs 3", "4 0 0", "5 1 0", "6 0 1",
		"kids 1",
		"OBJECT poly",
		"name \"wing\"",
		"data 4",
		"kids",
		"loc 0 0 2",
		"rot 0 0 1  0 1 0  -1 0 0",
		"numvert 0",
		"numsurf 0",
		"kids 0"
	};

	public LoadTests()
	{
		Directory.CreateDirectory(dir);
	}

	public void Dispose()
	{
		Directory.Delete(dir, true);
	}

	private void Write(string name, params string[] lines)
	{
		File.WriteAllText(Path.Combine(dir, name), string.Join("\n", lines) + "\n");
	}

	private GameObject Load(string name, out Hashtable ht)
	{
		ModelLoader loader = new ModelLoader();
		// The name is given without an extension; the loader picks the file type itself.
		GameObject go = loader.loadModelFile(dir + "/", name);
		ht = loader.ht;
		return go;
	}

	private static Vector3 World(Transform t, Vector3 p)
	{
		return t.localToWorldMatrix.MultiplyPoint(p);
	}

	private static bool IsNear(Vector3 a, Vector3 b)
	{
		return (a - b).magnitude < 1e-4f;
	}

	private static void Near(Vector3 expected, Vector3 actual)
	{
		Assert.True(IsNear(expected, actual), "expected " + expected + ", got " + actual);
	}

	/// <summary>
	/// The cross product of b-a and c-a, normalized; its sign follows the order of a, b and c, so
	/// it shows a triangle's winding.
	/// </summary>
	private static Vector3 Normal(Vector3 a, Vector3 b, Vector3 c)
	{
		Vector3 u = b - a, w = c - a;
		Vector3 n = new Vector3(u.y * w.z - u.z * w.y, u.z * w.x - u.x * w.z, u.x * w.y - u.y * w.x);
		n.Normalize();
		return n;
	}

	[Fact]
	public void AcModelGivesTreePlacementSubmeshesMaterialsAndHt()
	{
		Write("plane.ac", Ac);
		// Any non-empty bytes are taken as an image, so three letters are enough for the texture
		// to load.
		Write("skin.png", "png");
		Hashtable ht;
		GameObject world = Load("plane", out ht);

		Assert.Equal("world", world.name);
		Assert.Equal(1, world.transform.childCount);
		Transform body = world.transform.Find("body");
		Transform wing = world.transform.Find("body/wing");
		Assert.Equal(new[] { "body", "wing", "world" }, ht.Keys.Cast<string>().OrderBy(k => k));
		Assert.Same(wing.gameObject, ht["wing"]);
		Near(new Vector3(1, 2, -3), body.localPosition);
		// The wing's loc 0 0 2 is relative to body: (1,2,-3) plus the mirrored (0,0,-2) gives
		// (1,2,-5).
		Near(new Vector3(1, 2, -5), World(wing, Vector3.zero));
		// x goes to -z in AC3D, so to +z once z is negated.
		Near(new Vector3(1, 2, -4), World(wing, new Vector3(1, 0, 0)));

		Mesh mesh = body.GetComponent<MeshFilter>().mesh;
		Vector3[] v = mesh.vertices;
		Assert.Equal(2, mesh.subMeshCount);
		int[] quad = mesh.GetTriangles(0);
		int[] tri = mesh.GetTriangles(1);
		// The four-vertex quad is split into two triangles, six indices; the triangle keeps its
		// three.
		Assert.Equal(6, quad.Length);
		Assert.Equal(3, tri.Length);
		// Both faces point to +z in AC3D; mirrored, they must point to -z, so the winding is reversed.
		foreach (int[] t in new[] { quad, tri })
		{
			for (int i = 0; i < t.Length; i += 3)
			{
				Near(new Vector3(0, 0, -1), Normal(v[t[i]], v[t[i + 1]], v[t[i + 2]]));
			}
		}
		// The triangle's vertices all sit at z = 1 in the file, so every one must come out at -1.
		Assert.All(tri, i => Assert.Equal(-1f, v[i].z));

		Material[] mats = body.GetComponent<MeshRenderer>().materials;
		Assert.Equal(2, mats.Length);
		Assert.Equal(new Color(1, 0, 0, 1), mats[0].color);
		// trans 0.5 becomes alpha 0.5 and moves the material to render queue 3000, while the
		// opaque red one keeps alpha 1.
		Assert.Equal(new Color(0, 1, 0, 0.5f), mats[1].color);
		Assert.Equal(3000, mats[1].renderQueue);
		Assert.All(mats, m => Assert.NotNull(m.GetTexture("_MainTex")));
	}

	[Fact]
	public void AcComesBeforeObjAndNeitherGivesNull()
	{
		Write("m.ac", "AC3Db", "OBJECT world", "kids 0");
		Write("m.obj", "o Part", "v 0 0 0", "v 1 0 0", "v 0 1 0", "usemtl a", "f 1 2 3");
		Hashtable ht;
		// Both files exist; the root is the AC3D world, not the OBJ's Part, so the .ac file is
		// taken first.
		Assert.Equal("world", Load("m", out ht).name);
		Assert.True(ht.ContainsKey("world"));
		Assert.Null(Load("none", out ht));
	}

	// Read with a culture whose decimal separator is a comma; Finger's vertices carry a w component.
	[Fact]
	public void ObjMarkerBecomesJointAndKeepsPartInPlace()
	{
		// Origin (1,0,0); (0,0,0), (1,2,0) and (1,0,3) lie at 1, 2 and 3: the Y, X and Z axes, so the
		// joint is turned 90 degrees about z. Hand's joint, nested in Arm's, is at (1,3,0), not turned.
		Write("arm.obj",
			"o Arm.XYZObject", "v 1 0 0", "v 0 0 0", "v 1 2 0", "v 1 0 3", "usemtl m", "f 1 2 3 4",
			"o Arm.Upper", "v 2 0 1", "v 3 0 1", "v 2 1 1", "f 5 6 7",
			"o Arm.Hand.XYZObject", "v 1 3 0", "v 1 4 0", "v 3 3 0", "v 1 3 3", "f 8 9 10 11",
			"o Arm.Hand.Finger", "v 2 3 0.5 1", "v 2.5 3 0.5 1", "v 2 4 0.5 1", "vn 0 0 1", "f 12//1 13//1 14//1");
		// ht outlives loads and keeps the first node of a name, so drop those left by another model.
		MyObjLoader.Instance.ht.Remove("Arm_rot");
		MyObjLoader.Instance.ht.Remove("Hand_rot");
		Hashtable ht;
		CultureInfo culture = CultureInfo.CurrentCulture;
		// de-DE uses a comma as its decimal separator, so values such as 0.5 and 2.5 load right
		// only if parsing ignores the current culture.
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		GameObject root;
		try
		{
			root = Load("arm", out ht);
		}
		finally
		{
			CultureInfo.CurrentCulture = culture;
		}

		Assert.Equal(1, root.transform.childCount);
		Transform mov = root.transform.Find("Arm_mov");
		// The joint sits at the marker's origin (1,0,0), and its local x maps to world +y: the
		// 90-degree turn about z.
		Near(new Vector3(1, 0, 0), mov.localPosition);
		Near(new Vector3(1, 1, 0), World(mov, new Vector3(1, 0, 0)));
		Assert.Null(mov.GetComponent<MeshFilter>());
		Assert.Null(mov.GetComponent<MeshRenderer>());
		Transform rot = mov.Find("Arm_rot");
		Assert.Same(rot.gameObject, ht["Arm_rot"]);
		Transform upper = rot.Find("Upper");
		Assert.Equal(2, rot.childCount);
		// Upper's first vertex (2,0,1) stays where it was, mirrored to (2,0,-1), through both
		// joint transforms.
		Near(new Vector3(2, 0, -1), World(upper, upper.GetComponent<MeshFilter>().mesh.vertices[0]));

		Transform hand = rot.Find("Hand_mov");
		Transform handRot = hand.Find("Hand_rot");
		Assert.Same(handRot.gameObject, ht["Hand_rot"]);
		Near(new Vector3(1, 3, 0), World(hand, Vector3.zero));
		Near(new Vector3(1, 3, 0), World(handRot, Vector3.zero));
		Transform finger = handRot.Find("Finger");
		Mesh mesh = finger.GetComponent<MeshFilter>().mesh;
		Vector3[] world = Array.ConvertAll(mesh.vertices, p => World(finger, p));
		Assert.Equal(3, world.Length);
		// The fourth value 1 leaves x, y and z as they are and z is negated; Contains keeps the
		// check independent of vertex order.
		foreach (Vector3 e in new[] { new Vector3(2, 3, -0.5f), new Vector3(2.5f, 3, -0.5f), new Vector3(2, 4, -0.5f) })
		{
			Assert.Contains(world, p => IsNear(e, p));
		}
		// The file's normal (0,0,1) must come out as (0,0,-1) in world space, mirrored like the
		// positions.
		Assert.All(mesh.normals, n => Near(new Vector3(0, 0, -1), finger.localToWorldMatrix.MultiplyVector(n)));
	}

	[Fact]
	public void MtlGivesColourTransparencyAndTexture()
	{
		Write("paint.mtl", "newmtl Paint", "Kd 0.2 0.4 0.6", "d 0.5", "map_Kd paint.png");
		Write("paint.png", "png");
		Material m = Assert.Single(MyObjLoader.Instance.LoadMTLFile(Path.Combine(dir, "paint.mtl")));
		Assert.Equal("Paint", m.name);
		// Kd gives red, green and blue and d gives alpha; d 0.5 also moves the material to render
		// queue 3000.
		Assert.Equal(new Color(0.2f, 0.4f, 0.6f, 0.5f), m.color);
		Assert.Equal(3000, m.renderQueue);
		Assert.NotNull(m.GetTexture("_MainTex"));
	}

	[Fact]
	public void SetTransformDefaultsKeepsGeometryWhereItWas()
	{
		GameObject go = new GameObject("placed");
		Mesh mesh = new Mesh();
		mesh.vertices = new[] { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 2) };
		go.AddComponent<MeshFilter>().mesh = mesh;
		go.transform.localPosition = new Vector3(1, 2, 3);
		// A rotation about two axes, so the check covers rotation as well as position.
		go.transform.localRotation = Quaternion.Euler(30, 60, 0);
		Vector3[] before = Array.ConvertAll(mesh.vertices, p => World(go.transform, p));

		MyObjLoader.Instance.setTransformDefaults(go);

		// Position and rotation are reset, and each vertex is rewritten so that its world position
		// stays the same as before.
		Near(Vector3.zero, go.transform.localPosition);
		Assert.Equal(Quaternion.identity, go.transform.localRotation);
		Vector3[] after = mesh.vertices;
		for (int i = 0; i < before.Length; i++)
		{
			Near(before[i], World(go.transform, after[i]));
		}
	}
}
