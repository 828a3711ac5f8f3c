/*
 * Loads Wavefront OBJ files and their MTL material libraries into Unity GameObjects, then
 * optionally rebuilds a pivot hierarchy from marker meshes inside the model. LoadObjFile parses
 * the OBJ into one child GameObject per group or object name (or per material when splitByMaterial
 * is set), each holding one submesh per material, and LoadMTLFile turns the referenced library
 * into Standard (Specular setup) materials. organizeModel then walks the loaded tree in a fixed
 * order: names are trimmed, children are nested under '.XYZObject' markers renamed with '_mov',
 * each marker's shape becomes its local pose while its meshes move into that frame, '_rot' nodes
 * are inserted and recorded in ht, and marker meshes are stripped. The static flags are read by
 * both stages, so they must keep their values from loading through organizing.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System;


public class MyObjLoader
{
    /// <summary>
    /// Created by Instance on first access and then reused, so ht keeps its entries across every
    /// organizeModel call made through it.
    /// </summary>
    private static MyObjLoader _instance;
    private Hashtable htNames;
    /// <summary>
    /// Maps each '_rot' node name to its GameObject, filled by insertRotNodes; a name already
    /// present is ignored, so the first node with that name wins.
    /// </summary>
    public Hashtable ht = new Hashtable();
    /// <summary>
    /// Read both while parsing and in getRotMatrix, so it must keep the same value from loading
    /// through organizeModel.
    /// </summary>
    public static bool convertLeftHanded = true;
    public static bool clearXYZ = true;
    /// <summary>
    /// When true, g and o lines are ignored and each usemtl name becomes its own child object, so
    /// every child holds a single material.
    /// </summary>
    public static bool splitByMaterial = false;
    /// <summary>
    /// Folders tried by OBJGetFilePath relative to the referencing file; '%FileName%' becomes the
    /// file's base name, so for 'car.obj' the second entry is 'car_Textures' plus the separator.
    /// </summary>
    public static string[] searchPaths = new string[]
    { string.Empty, "%FileName%_Textures" + Path.DirectorySeparatorChar };

    public MyObjLoader()
    {
    }

    public static MyObjLoader Instance
    {
        get
        {
            return _instance ?? (_instance = new MyObjLoader());
        }
    }

    public GameObject LoadObjFile(string fn)
    {
        return LoadObjFile1(fn);
    }

    /// <summary>
    /// Order matters: nestObjects creates the '_mov' names that the later steps search for, and
    /// transformObjects must read the marker vertices before clearXYZObject drops those meshes.
    /// </summary>
    public GameObject organizeModel(GameObject go)
    {
        //resolve and remove .xyz objects
        cleanupNames(go);
        nestObjects(go);
        transformObjects(go);
        insertRotNodes(go);
        clearXYZObject(go);
        return go;
    }

    /// <summary>
    /// Bakes go's world matrix into go's own mesh, then resets its local transform, so the
    /// geometry stays where it was. Only go's MeshFilter changes; children are untouched.
    /// </summary>
    public void setTransformDefaults(GameObject go)
    {
        // For go at the root with position (1,0,0) and scale 2, a vertex at (1,0,0) is baked to
        // (3,0,0) before the transform becomes identity.
        Matrix4x4 m = go.transform.localToWorldMatrix;
        transformObjMesh(m, go);
        go.transform.localRotation = Quaternion.identity;
        go.transform.localPosition = new Vector3(0, 0, 0);
        go.transform.localScale = new Vector3(1, 1, 1);
    }

    public void savePrefab(GameObject go, string toFolder)
    {

    }

    /// <summary>
    /// Cuts every name in the subtree at its first underscore, so 'Door_Cube.001' becomes 'Door';
    /// an underscore at index 0 is kept because IndexOf must be greater than 0.
    /// </summary>
    private void cleanupNames(GameObject go)
    {
        if (go == null) return;
        if (go.name.IndexOf("_") > 0)
        {
            go.name = go.name.Substring(0, go.name.IndexOf("_"));
        }
        for (int i = 0; i < go.transform.childCount; i++)
        {
            cleanupNames(go.transform.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// A marker 'Door.XYZObject' is renamed 'Door'; every other child named 'Door.' plus a rest,
    /// such as 'Door.Panel', is renamed to the rest ('Panel') and moved under it, and the marker
    /// ends as 'Door_mov'. All markers are renamed in the first pass before any prefix scan, so a
    /// marker 'Door.Handle.XYZObject' is itself caught by the 'Door.' scan and ends nested as
    /// 'Handle_mov' under 'Door_mov'.
    /// </summary>
    private void nestObjects(GameObject go)
    {
        int i;
        i = go.transform.childCount;
        Transform[] tt = new Transform[i];
        string[] tnames = new string[i];
        string name = null;
        Transform parent = null;
        ArrayList movs = new ArrayList();
        for (int j = 0; j < i; j++)
        {
            tt[j] = go.transform.GetChild(j);
            tnames[j] = tt[j].gameObject.name;
            int p = tnames[j].IndexOf(".XYZObject");
            if (p > 0)
            {
                name = tnames[j].Substring(0, p);
                parent = tt[j];
                parent.name = name;
                movs.Add(parent);
            };
        }
        // Without markers the children stay as they are; this is also where each recursive call
        // ends.
        if (movs.Count == 0) return;
        ArrayList[] lm = new ArrayList[movs.Count];
        for (int j = 0; j < movs.Count; j++)
        {
            lm[j] = new ArrayList();
            parent = movs[j] as Transform;
            name = parent.gameObject.name;
            string newname = string.Empty;
            // Children are re-read for each marker because earlier scans have renamed them; the
            // child count is unchanged until the reparent loop, so tnames from the first pass is
            // long enough.
            i = go.transform.childCount;
            tt = new Transform[i];
            for (int j1 = 0; j1 < i; j1++)
            {
                tt[j1] = go.transform.GetChild(j1);
                if (tt[j1] == null) continue;
                if (tt[j1] == parent) continue;
                tnames[j1] = tt[j1].gameObject.name;
                // The name must be longer than prefix plus dot, so a child named exactly 'Door.'
                // is not moved.
                if (tnames[j1].Length > name.Length + 1)
                {
                    string s = tnames[j1].Substring(0, name.Length + 1);
                    if (s.CompareTo(name + ".") == 0)
                    {
                        newname = tnames[j1].Substring(name.Length + 1);
                        tt[j1].gameObject.name = newname;
                        lm[j].Add(tt[j1]);
                    }
                }
            }
        }
        //reparent
        for (int j = 0; j < movs.Count; j++)
        {
            parent = movs[j] as Transform;

            for (int j1 = 0; j1 < lm[j].Count; j1++)
            {
                (lm[j][j1] as Transform).parent = parent;
            }
            //recursive call
            parent.gameObject.name = parent.gameObject.name + "_mov";
            // Recursion groups any markers lying below the new parent; assigning Transform.parent
            // keeps world positions, so no geometry moves here.
            nestObjects(parent.gameObject);
        }
    }

    /// <summary>
    /// Walks the whole subtree and under every '_mov' node inserts a '_rot' node at that node's
    /// world position and rotation, which takes over all former children: 'Door_mov/Panel' becomes
    /// 'Door_mov/Door_rot/Panel'. A '_mov' node without children gets a '_rot' holding one '_empty'
    /// child at the same pose.
    /// </summary>
    private void insertRotNodes(GameObject go)
    {
        if (go == null) return;
        int p = go.name.IndexOf("_mov");
        if (p > 0)
        { //insert new node
            // go's transform does not change below, so its world pose serves _rot and _empty alike.
            Matrix4x4 world = go.transform.localToWorldMatrix;
            // A new GameObject starts at the scene root, so the local values set here are world
            // values until it is parented.
            GameObject ob = new GameObject();
            ob.transform.localPosition = world.GetColumn(3);
            ob.transform.localRotation = QuaternionFromMatrix(world);
            ob.transform.localScale = go.transform.localScale;
            ob.name = go.name.Substring(0, p) + "_rot";
            //collect children from go
            ArrayList children = new ArrayList();
            // Children are collected before ob is parented, so ob does not end up under itself.
            for (int j = 0; j < go.transform.childCount; j++)
            {
                children.Add(go.transform.GetChild(j));
            }
            // Setting Transform.parent keeps world position and rotation, so neither ob nor the
            // moved children shift.
            ob.transform.parent = go.transform;
            //reparent to ob
            for (int j = 0; j < children.Count; j++)
            {
                (children[j] as Transform).parent = ob.transform;
            }
            //if no renderer present, save location in an empty object
            if (ob.transform.childCount == 0)
            {
                GameObject c = new GameObject();
                c.transform.localPosition = world.GetColumn(3);
                c.transform.localRotation = QuaternionFromMatrix(world);
                c.transform.localScale = go.transform.localScale;
                c.transform.parent = ob.transform;
                c.name = "_empty";
            }

            // Hashtable.Add throws on a duplicate key; the catch keeps the first node for that
            // name and lets the walk continue.
            try
            {
                ht.Add(ob.name, ob);
            }
            catch (Exception)
            {

            }
        }
        // go's only child is now ob, so the recursion descends through ob into any nested '_mov'
        // nodes.
        for (int j = 0; j < go.transform.childCount; j++)
        {
            insertRotNodes(go.transform.GetChild(j).gameObject);
        }
    }

    private void insertRotNodesOrig(GameObject go)
    {
        int ic = go.transform.childCount;
        string name;
        for (int i = 0; i < ic; i++)
        {
            Transform t = go.transform.GetChild(i);
            int p = t.gameObject.name.IndexOf("_mov");
            if (p > 0)
            { //insert new node
                ArrayList rr = new ArrayList();
                int n = t.childCount;
                GameObject ob = null;
                Vector3 p1;
                Quaternion q1;
                Vector3 i1 = new Vector3(1, 1, 1);
                p1 = t.localToWorldMatrix.GetColumn(3);
                q1 = QuaternionFromMatrix(t.localToWorldMatrix);
                if (n == 0)
                {
                    ob = new GameObject();
                    ob.name = t.name.Substring(0, p) + "-empty";
                    ob.transform.localPosition = p1;
                    ob.transform.localRotation = q1;
                    ob.transform.localScale = i1;
                    ob.transform.parent = t;
                }
                n = t.childCount;
                for (int j = 0; j < n; j++)
                {
                    rr.Add(t.GetChild(j));
                }

                name = t.gameObject.name.Substring(0, p);
                ob = new GameObject();
                ob.name = name + "_rot";
                ob.transform.localPosition = p1;
                ob.transform.localRotation = q1;
                ob.transform.localScale = i1;
                ob.transform.parent = t;
                try
                {
                    ht.Add(ob.name, ob);
                }
                catch (Exception)
                {

                }
                //reparent
                for (int j = 0; j < rr.Count; j++)
                {
                    (rr[j] as Transform).parent = ob.transform;
                }
                insertRotNodes(ob);
            }
        }
    }


    /// <summary>
    /// For each direct '_mov' child, derives a frame from its marker mesh, sets it as the child's
    /// local pose and multiplies the inverse into the meshes of the child and all descendants, so
    /// world geometry is unchanged when the child's local transform was identity before. A nested
    /// '_mov' mesh is moved into its parent's frame before the recursion reads it, so its frame
    /// comes out relative to that parent, matching its local pose.
    /// </summary>
    private void transformObjects(GameObject go)
    {
        int ic = go.transform.childCount;
        for (int i = 0; i < ic; i++)
        {
            Transform t = go.transform.GetChild(i);
            //search for _mov nodes
            if (t.gameObject.name.IndexOf("_mov") > 0)
            {
                // Each '_mov' node must carry a MeshFilter holding the marker shape.
                MeshFilter mf = t.gameObject.GetComponent<MeshFilter>();
                Vector3[] adjVert = mf.sharedMesh.vertices;
                Matrix4x4 m = getRotMatrix(adjVert);
                Vector3 p1 = m.GetColumn(3);
                Quaternion q1 = QuaternionFromMatrix(m);
                // Scale is reset to 1 because getRotMatrix normalizes its axes, so m carries no
                // scale.
                Vector3 hh = new Vector3(1, 1, 1);
                t.localPosition = p1;
                t.localRotation = q1;
                t.localScale = hh;
                // The inverse cancels the new pose: a marker at (5,0,0) with unrotated axes gives
                // m a translation of (5,0,0), and every vertex in the subtree shifts by (-5,0,0).
                Matrix4x4 mi = m.inverse;
                transformGO(mi, t.gameObject);
                transformObjects(t.gameObject);
            }
        }
    }

    /// <summary>
    /// Rewrites go's own mesh in place: points get the full matrix, normals go through
    /// MultiplyVector, which applies rotation and scale but no translation. Editing sharedMesh
    /// changes the mesh itself, so every MeshFilter sharing it sees the result.
    /// </summary>
    private void transformObjMesh(Matrix4x4 m, GameObject go)
    {
        MeshFilter mf = go.GetComponent<MeshFilter>();
        if (mf != null)
        {
            Vector3[] adjVert = mf.sharedMesh.vertices;
            if (adjVert == null) return;
            for (int i = 0; i < adjVert.Length; i++)
            {
                adjVert[i] = m.MultiplyPoint(adjVert[i]);
            }
            mf.sharedMesh.vertices = adjVert;
            adjVert = mf.sharedMesh.normals;
            if (adjVert == null) return;
            for (int i = 0; i < adjVert.Length; i++)
            {
                adjVert[i] = m.MultiplyVector(adjVert[i]);
            }
            mf.sharedMesh.normals = adjVert;
        }

    }


    /// <summary>
    /// Same per-mesh rewrite as transformObjMesh, repeated for every descendant so a whole subtree
    /// moves into a new frame; objects without a MeshFilter just pass the matrix on to their
    /// children.
    /// </summary>
    private void transformGO(Matrix4x4 m, GameObject go)
    {
        Transform t = go.transform;
        MeshFilter mf = go.GetComponent<MeshFilter>();
        if (mf != null)
        {
            Vector3[] adjVert = mf.sharedMesh.vertices;
            if (adjVert == null) return;
            for (int i = 0; i < adjVert.Length; i++)
            {
                adjVert[i] = m.MultiplyPoint(adjVert[i]);
            }
            mf.sharedMesh.vertices = adjVert;
            adjVert = mf.sharedMesh.normals;
            if (adjVert == null) return;
            for (int i = 0; i < adjVert.Length; i++)
            {
                adjVert[i] = m.MultiplyVector(adjVert[i]);
            }
            mf.sharedMesh.normals = adjVert;
        }
        //search for _mov nodes
        int ic = t.childCount;
        for (int i = 0; i < ic; i++)
        {
            Transform k = t.GetChild(i);
            transformGO(m, k.gameObject);
        }

    }

    //removes .XYZObject meshes
    private void clearXYZObject(GameObject go)
    {
        // On '_mov' nodes (here a '_mov' at index 0 counts too) removes the Renderer and
        // MeshFilter left from the marker; on every node with a mesh it first recomputes bounds
        // after the vertex rewrites of transformObjects. DestroyImmediate removes components at
        // once rather than at frame end, so the rest of this walk already sees them gone.
        Transform t = go.transform;
        if (go.name.IndexOf("_mov") >= 0)
        {   //remove renderer
            if (go.GetComponent<Renderer>() != null)
            {
                go.GetComponent<Renderer>().enabled = false;
                GameObject.DestroyImmediate(go.GetComponent<Renderer>());
            }
        }
        MeshFilter mf = go.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null)
            mf.sharedMesh.RecalculateBounds();
        if (go.name.IndexOf("_mov") >= 0)
        {
            if (mf != null && mf.sharedMesh != null)
                mf.sharedMesh = null;
            //destroy mesh filter
            if(mf!=null)
                GameObject.DestroyImmediate(mf);
        }

        for (int i = 0; i < t.childCount; i++)
        {
            clearXYZObject(t.GetChild(i).gameObject);
        }
    }



    /// <summary>
    /// Create a quaternion from a rotation matrix
    /// </summary>
    private Quaternion QuaternionFromMatrix(Matrix4x4 m)
    {
        // Takes each component's magnitude from the diagonal and its sign from an off-diagonal
        // difference, keeping w non-negative; it expects a pure rotation in the upper 3x3.
        // Identity gives w = 1 and x = y = z = 0; a 90 degree turn about Z (m00 = m11 = 0, m22 =
        // 1, m10 = 1, m01 = -1) gives w = z = sqrt(2)/2, z positive because m10 - m01 = 2.
        Quaternion q = new Quaternion();
        // Max(0, ...) keeps rounding error from producing a negative square root argument.
        q.w = Mathf.Sqrt(Mathf.Max(0, 1 + m[0, 0] + m[1, 1] + m[2, 2])) / 2;
        q.x = Mathf.Sqrt(Mathf.Max(0, 1 + m[0, 0] - m[1, 1] - m[2, 2])) / 2;
        q.y = Mathf.Sqrt(Mathf.Max(0, 1 - m[0, 0] + m[1, 1] - m[2, 2])) / 2;
        q.z = Mathf.Sqrt(Mathf.Max(0, 1 - m[0, 0] - m[1, 1] + m[2, 2])) / 2;
        q.x *= Mathf.Sign(q.x * (m[2, 1] - m[1, 2]));
        q.y *= Mathf.Sign(q.y * (m[0, 2] - m[2, 0]));
        q.z *= Mathf.Sign(q.z * (m[1, 0] - m[0, 1]));
        return q;
    }

    /// <summary>
    /// Reads a marker made of four points: an origin and three arms whose lengths stand in the
    /// ratio 1:2:3. The shortest arm gives the Y axis, the middle one X and the longest Z; the
    /// normalized axes become the matrix columns and the origin the translation. Example: origin
    /// (0,0,0) with arms to (0,1,0), (2,0,0) and (0,0,3) gives X = (1,0,0), Y = (0,1,0), Z =
    /// (0,0,1) and no translation.
    /// </summary>
    private Matrix4x4 getRotMatrix(Vector3[] adjVert1)
    {

        Vector3[] adjVert = new Vector3[4];

        //filter out non unique vertices
        if (adjVert1.Length != 4)
        {
            // A marker mesh repeats corners across faces; a Hashtable keyed by Vector3 (exact
            // Equals) keeps one of each, and the first four in its enumeration order are used.
            // With fewer than four distinct points the unused slots stay (0,0,0).
            Hashtable ht11 = new Hashtable();
            for (int i = 0; i < adjVert1.Length; i++)
            {
                if (ht11[adjVert1[i]] == null)
                    ht11.Add(adjVert1[i], adjVert1[i]);
            }
            int z = 0;
            foreach (DictionaryEntry de in ht11)
            {
                adjVert[z] = (Vector3)de.Value;
                z++;
                if (z >= 4) break;
            }
        }
        else
        {
            for (int i = 0; i < 4; i++)
            {
                adjVert[i] = adjVert1[i];
            }
        }
        Vector3 v3X, v3Y, v3Z, v3Pos;
        Matrix4x4 m = new Matrix4x4();
        m.m00 = 1; m.m01 = 0; m.m02 = 0; m.m03 = 0;
        m.m10 = 0; m.m11 = 1; m.m12 = 0; m.m13 = 0;
        m.m20 = 0; m.m21 = 0; m.m22 = 1; m.m23 = 0;
        m.m30 = 0; m.m31 = 0; m.m32 = 0; m.m33 = 1;
        if (adjVert.Length != 4)
        {
            Debug.Log("MyOBJLoader:getRotMatrix: wrong vertexx number in XYZObject ");
            return m;
        }
        // The origin is found and swapped into slot 0; a shape without the 1:2:3 ratios yields the
        // identity matrix after a log line.
        int i0 = getCoordIndex(adjVert[0], adjVert[1], adjVert[2], adjVert[3]);
        if (i0 < 0)
        {
            Debug.Log("MyOBJLoader:getRotMatrix: wrong proportions in XYZObject ");
            return m;
        }
        Vector3 pp; pp = adjVert[0]; adjVert[0] = adjVert[i0]; adjVert[i0] = pp;
        float[] d = getDist(adjVert[0], adjVert[1], adjVert[2], adjVert[3]);
        float temp = 0;
        // Three compare-and-swap steps sort the arm lengths ascending, moving the matching points
        // along so d[k] stays the distance to adjVert[k+1].
        if (d[0] > d[1])
        {
            temp = d[1]; d[1] = d[0]; d[0] = temp;
            pp = adjVert[2]; adjVert[2] = adjVert[1]; adjVert[1] = pp;
        }
        if (d[0] > d[2])
        {
            temp = d[2]; d[2] = d[0]; d[0] = temp;
            pp = adjVert[3]; adjVert[3] = adjVert[1]; adjVert[1] = pp;
        }
        if (d[1] > d[2])
        {
            temp = d[2]; d[2] = d[1]; d[1] = temp;
            pp = adjVert[3]; adjVert[3] = adjVert[2]; adjVert[2] = pp;
        }
        d[1] = d[1] / d[0]; d[2] = d[2] / d[0]; d[0] = 1;
        if ((d[1] > 1.9f) && (d[1] < 2.1f)) d[1] = 2;
        if ((d[2] > 1.9f) && (d[2] < 2.1f)) d[2] = 3;
        v3Pos = adjVert[0];
        v3X = adjVert[2];
        v3Y = adjVert[1];
        v3Z = adjVert[3];
        v3X.x = v3X.x - v3Pos.x;
        v3X.y = v3X.y - v3Pos.y;
        v3X.z = v3X.z - v3Pos.z;
        v3Y.x = v3Y.x - v3Pos.x;
        v3Y.y = v3Y.y - v3Pos.y;
        v3Y.z = v3Y.z - v3Pos.z;
        v3Z.x = v3Z.x - v3Pos.x;
        v3Z.y = v3Z.y - v3Pos.y;
        v3Z.z = v3Z.z - v3Pos.z;
        v3X.Normalize();
        v3Y.Normalize();
        v3Z.Normalize();
        float ss = 1;
        // Loading negated z, so an arm drawn along +z arrives as (0,0,-3); negating the Z column
        // restores (0,0,1) and gives QuaternionFromMatrix a proper rotation.
        if (convertLeftHanded) ss = -1;
        m.m00 = v3X.x;
        m.m01 = v3Y.x;
        m.m02 = v3Z.x * ss;
        m.m03 = v3Pos.x;
        m.m10 = v3X.y;
        m.m11 = v3Y.y;
        m.m12 = v3Z.y * ss;
        m.m13 = v3Pos.y;
        m.m20 = v3X.z;
        m.m21 = v3Y.z;
        m.m22 = v3Z.z * ss;
        m.m23 = v3Pos.z;
        m.m30 = 0;
        m.m31 = 0;
        m.m32 = 0;
        m.m33 = 1;
        return m;
    }

    /// <summary>
    /// Distances from p0 to p1, p2 and p3 in that order; getRotMatrix relies on d[k] matching point
    /// k+1.
    /// </summary>
    private float[] getDist(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        float[] d = new float[3];
        d[0] = (p0 - p1).magnitude;
        d[1] = (p0 - p2).magnitude;
        d[2] = (p0 - p3).magnitude;
        return d;
    }

    /// <summary>
    /// Tests p0 as a marker origin: its distances to the other three, sorted and divided by the
    /// shortest, must fall within (1.9, 2.1) and (2.9, 3.1). Distances 0.5, 1.0, 1.5 give ratios 2
    /// and 3 and pass; 1, 1, 1 fail. A zero shortest distance gives infinite or NaN ratios, which
    /// fail.
    /// </summary>
    private bool checkCoordCenter(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        float[] d = new float[3];
        float temp = 0;
        d[0] = (p0 - p1).magnitude;
        d[1] = (p0 - p2).magnitude;
        d[2] = (p0 - p3).magnitude;
        if (d[0] > d[1])
        {
            temp = d[1]; d[1] = d[0]; d[0] = temp;
        }
        if (d[0] > d[2])
        {
            temp = d[2]; d[2] = d[0]; d[0] = temp;
        }
        if (d[1] > d[2])
        {
            temp = d[2]; d[2] = d[1]; d[1] = temp;
        }
        d[1] = d[1] / d[0]; d[2] = d[2] / d[0]; d[0] = 1;
        if ((d[1] > 1.9f) && (d[1] < 2.1f) && (d[2] > 2.9f) && (d[2] < 3.1f)) return true;
        return false;
    }
    /// <summary>
    /// finds the index of vertex, that is at the (1,1,1) relative position from others
    /// returns -1 on error
    /// </summary>	
    private int getCoordIndex(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        // Each point is tried as origin in turn and the first match wins; the other three may come
        // in any order since checkCoordCenter sorts their distances.
        if (checkCoordCenter(p0, p1, p2, p3)) return 0;
        if (checkCoordCenter(p1, p0, p2, p3)) return 1;
        if (checkCoordCenter(p2, p1, p0, p3)) return 2;
        if (checkCoordCenter(p3, p1, p2, p0)) return 3;
        return -1;
    }

    /// <summary>
    /// Parses with the invariant culture so '.' decimals read the same on any locale. With three
    /// numbers z is kept and negated under convertLeftHanded, mirroring the model into Unity's
    /// left-handed space; with two numbers the Vector2 widens to a Vector3 with z = 0.
    /// </summary>
    private Vector3 ParseVectorFromCMPS(string[] cmps)
    {
        float x = float.Parse(cmps[1], CultureInfo.InvariantCulture);
        float y = float.Parse(cmps[2], CultureInfo.InvariantCulture);
        if (cmps.Length >= 4)
        {
            float z = float.Parse(cmps[3], CultureInfo.InvariantCulture);
            Vector3 vector = new Vector3(x, y, z);
            if (convertLeftHanded) vector.z = -vector.z;
            return vector;
        }
        return new Vector2(x, y);
    }

    /// <summary>
    /// Needs three numbers after the keyword; each is multiplied by scalar, and alpha stays 1 as
    /// set by the three-argument Color constructor.
    /// </summary>
    private Color ParseColorFromCMPS(string[] cmps, float scalar = 1f)
    {
        float r = float.Parse(cmps[1], CultureInfo.InvariantCulture) * scalar;
        float g = float.Parse(cmps[2], CultureInfo.InvariantCulture) * scalar;
        float b = float.Parse(cmps[3], CultureInfo.InvariantCulture) * scalar;
        return new Color(r, g, b);
    }

    /// <summary>
    /// For each search entry it tries basePath + entry + path, then path as given, so the raw path
    /// is checked before later entries. For 'car.obj' referencing 'wheel.png' with the default
    /// entries the order is dir/wheel.png, wheel.png, dir/car_Textures/wheel.png; null when none
    /// exists.
    /// </summary>
    private string OBJGetFilePath(string path, string basePath, string fileName)
    {
        foreach (string searchPath in searchPaths)
        {
            string fn = searchPath.Replace("%FileName%", fileName);
            if (File.Exists(basePath + fn + path))
            {
                return basePath + fn + path;
            }
            else if (File.Exists(path))
            {
                return path;
            }
        }
        return null;
    }

    /// <summary>
    /// Each property line applies to the latest newmtl, so a newmtl must come before any property
    /// line since currentMaterial starts null. A material is added when the next newmtl starts, and
    /// the last one after the loop.
    /// </summary>
    public Material[] LoadMTLFile(string fn)
    {
        Material currentMaterial = null;
        List<Material> loadedMaterials = new List<Material>();
        FileInfo ffo = new FileInfo(fn);
        string basename = Path.GetFileNameWithoutExtension(fn);
        string basePath = ffo.Directory.FullName + Path.DirectorySeparatorChar;
        foreach (string l in File.ReadAllLines(fn))
        {
            // Trim and the space replacement let Split(' ') find the keyword and its numbers;
            // param keeps everything after the first space, so file names containing spaces
            // survive.
            string line = l.Trim().Replace("  ", " ");
            string[] parts = line.Split(' ');
            string param = line.Remove(0, line.IndexOf(' ') + 1);
            if (parts[0] == "newmtl")
            {
                if (currentMaterial != null)
                {
                    loadedMaterials.Add(currentMaterial);
                }
                currentMaterial = new Material(Shader.Find("Standard (Specular setup)"));
                currentMaterial.name = param;
            }
            else if (parts[0] == "Kd")
            {
                currentMaterial.SetColor("_Color", ParseColorFromCMPS(parts));
            }
            else if (parts[0] == "map_Kd")
            {
                // A texture that no search path finds is left unset.
                string found = OBJGetFilePath(param, basePath, basename);
                if (found != null)
                {
                    currentMaterial.SetTexture("_MainTex", MyTextureLoader.LoadTexture(found, false));
                }
            }
            else if (parts[0] == "map_Bump")
            {
                string found = OBJGetFilePath(param, basePath, basename);
                if (found != null)
                {
                    currentMaterial.SetTexture("_BumpMap", MyTextureLoader.LoadTexture(found, true));
                    currentMaterial.EnableKeyword("_NORMALMAP");
                }
            }
            else if (parts[0] == "Ks")
            {
                currentMaterial.SetColor("_SpecColor", ParseColorFromCMPS(parts));
            }
            else if (parts[0] == "Ka")
            {
                currentMaterial.SetColor("_EmissionColor", ParseColorFromCMPS(parts, 0.05f)); // Some MTLs are setting this to 1, but that is too bright to be pleasant.
                currentMaterial.EnableKeyword("_EMISSION");
            }
            else if (parts[0] == "d")
            {
                // A dissolve below 1 switches the material to the Standard shader's transparent
                // setup: alpha blending, no depth writes, queue 3000. Alpha goes into the current
                // _Color, so d must follow Kd, since a later Kd sets a color with alpha 1.
                float d = float.Parse(parts[1], CultureInfo.InvariantCulture);
                if (d < 1.0f)
                {
                    Color c = currentMaterial.color;
                    c.a = d;
                    currentMaterial.SetColor("_Color", c);

                    currentMaterial.SetFloat("_Mode", 3);
                    currentMaterial.SetInt("_SrcBlend", (int) UnityEngine.Rendering.BlendMode.SrcAlpha);
                    currentMaterial.SetInt("_DstBlend", (int) UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    currentMaterial.SetInt("_ZWrite", 0);
                    currentMaterial.DisableKeyword("_ALPHATEST_ON");
                    currentMaterial.EnableKeyword("_ALPHABLEND_ON");
                    currentMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    currentMaterial.renderQueue = 3000;
                }
            }
            else if (parts[0] == "Ns")
            {
                // Ns 250 gives _Glossiness 0.25; values above 1000 give more than 1.
                float spec = float.Parse(parts[1], CultureInfo.InvariantCulture);
                spec /= 1000;
                currentMaterial.SetFloat("_Glossiness", spec);
            }
        }
        if (currentMaterial != null)
        {
            loadedMaterials.Add(currentMaterial);
        }

        return loadedMaterials.ToArray();
    }

    /// <summary>
    /// Parses the OBJ in one pass, then builds the meshes. Each distinct position/normal/uv index
    /// triple used by a face becomes one entry in vertsFinal, normsFinal and uvmapFinal, and faces
    /// store indices into those lists with their material and target object name. Afterwards one
    /// child GameObject is built per object name, copying only the vertices its faces use, with one
    /// submesh per material.
    /// </summary>
    private GameObject LoadObjFile1(string fn)
    {
        string basename = Path.GetFileNameWithoutExtension(fn);
        bool hasNormals = false;
        List<Vector3> verts = new List<Vector3>();
        List<Vector3> norms = new List<Vector3>();
        List<Vector2> uvmap = new List<Vector2>();

        List<Vector3> vertsFinal = new List<Vector3>();
        List<Vector3> normsFinal = new List<Vector3>();
        List<Vector2> uvmapFinal = new List<Vector2>();

        List<string> materialNames = new List<string>();
        List<string> objectNames = new List<string>();

        // Keys are v|n|u with 0-based indices and -1 for an absent part: token '3/5/7' gives
        // '2|6|4', and '3//7' gives '2|6|-1'.
        Dictionary<string, int> triangleMap = new Dictionary<string, int>();
        List<OBJFace> faces = new List<OBJFace>();

        string cmaterial = string.Empty;
        string cobject = "default";
        Material[] mtllib = null;

        FileInfo ffo = new FileInfo(fn);
        string[] linesb = File.ReadAllLines(fn);
        foreach (string l in linesb)
        {
            // Only lines whose first character is '#' are skipped here; an indented '#' line
            // matches no keyword below and is ignored anyway.
            if (l.Length == 0) continue;
            if (l[0] == '#') continue;
            string line = l.Trim().Replace("  ", " ");
            string[] parts = line.Split(' ');
            string param = line.Remove(0, line.IndexOf(' ') + 1);
            if (parts[0] == "mtllib")
            {
                // A later mtllib line replaces the materials of an earlier one.
                string found = OBJGetFilePath(param, ffo.Directory.FullName + Path.DirectorySeparatorChar, basename);
                if (found != null)
                    mtllib = LoadMTLFile(found);
            }
            else if ((parts[0] == "g" || parts[0] == "o") && !splitByMaterial)
            {
                // Under splitByMaterial, g and o lines match none of the branches and are ignored.
                cobject = param;
                if (!objectNames.Contains(cobject))
                {
                    objectNames.Add(cobject);
                }
            }
            else if (parts[0] == "usemtl")
            {
                cmaterial = param;
                if (!materialNames.Contains(cmaterial))
                {
                    materialNames.Add(cmaterial);
                }

                // The material name doubles as the object name here, matched later through
                // meshName.
                if (splitByMaterial && !objectNames.Contains(cmaterial))
                    objectNames.Add(cmaterial);
            }
            else if (parts[0] == "v")
            {
                verts.Add(ParseVectorFromCMPS(parts));
            }
            else if (parts[0] == "vn")
            {
                norms.Add(ParseVectorFromCMPS(parts));
            }
            else if (parts[0] == "vt")
            {
                // Texture coordinates reuse the vector parser; uvmap.Add converts to Vector2,
                // dropping any third value.
                uvmap.Add(ParseVectorFromCMPS(parts));
            }
            else if (parts[0] == "f")
            {
                int[] p = new int[parts.Length - 1];
                for (int c = 1; c < parts.Length; c++)
                {
                    string ij = parts[c];
                    int v = -1;
                    int n = -1;
                    int u = -1;

                    // The '//' test must precede the slash count, because 'v//n' also has two
                    // slashes and its empty middle part would not parse.
                    if (ij.Contains("//"))
                    {
                        string[] ijcs = ij.Split('/');
                        v = int.Parse(ijcs[0]) - 1;
                        n = int.Parse(ijcs[2]) - 1;
                    }
                    else if (ij.Count(x => x == '/') == 2)
                    {
                        string[] ijcs = ij.Split('/');
                        v = int.Parse(ijcs[0]) - 1;
                        u = int.Parse(ijcs[1]) - 1;
                        n = int.Parse(ijcs[2]) - 1;
                    }
                    else if(!ij.Contains("/") )
                    {
                        v = int.Parse(ij) - 1;
                    }
                    else
                    {
                        string[] ijcs = ij.Split('/');
                        v = int.Parse(ijcs[0]) - 1;
                        u = int.Parse(ijcs[1]) - 1;
                    }
                    string key = v + "|" + n + "|" + u;
                    if (triangleMap.ContainsKey(key))
                    {
                        p[c - 1] = triangleMap[key];
                    }
                    else
                    {
                        // triangleMap.Count is read before the key is inserted, so new triples get
                        // 0, 1, 2 in turn, matching their positions in the lists appended below.
                        p[c - 1] = triangleMap.Count;
                        triangleMap[key] = triangleMap.Count;
                        vertsFinal.Add(verts[v]);
                        // A missing or out-of-range normal or uv falls back to zero; hasNormals
                        // becomes true once any vertex in the file has a real normal.
                        if (n < 0 || n > norms.Count - 1)
                        {
                            normsFinal.Add(Vector3.zero);
                        }
                        else
                        {
                            hasNormals = true;
                            normsFinal.Add(norms[n]);
                        }
                        if (u < 0 || u > uvmap.Count - 1)
                        {
                            uvmapFinal.Add(Vector2.zero);
                        }
                        else
                        {
                            uvmapFinal.Add(uvmap[u]);
                        }
                    }
                }

                // Only triangles and quads become faces; a longer polygon is logged and dropped,
                // and its triples added above reach no mesh, since meshes copy only vertices that
                // faces reference.
                if (p.Length > 4 || p.Length < 3)
                {
                    Debug.Log("Not enough or too many vertices (got: " + p.Length + ", expected: 3-4)");
                }
                else
                {
                    OBJFace f1 = new OBJFace();
                    f1.materialName = cmaterial;
                    // Negating z mirrors the model and flips every triangle's facing, so two
                    // indices are swapped. A quad p0..p3 becomes (p0,p1,p2) and (p2,p3,p0), or
                    // (p0,p2,p1) and (p2,p0,p3) when mirrored.
                    if (convertLeftHanded)
                        f1.indexes = new int[] { p[0], p[2], p[1] };
                    else
                        f1.indexes = new int[] { p[0], p[1], p[2] };
                    f1.meshName = (splitByMaterial ? cmaterial : cobject);
                    faces.Add(f1);
                    if (p.Length > 3)
                    {
                        OBJFace f2 = new OBJFace();
                        f2.materialName = cmaterial;
                        f2.meshName = (splitByMaterial ? cmaterial : cobject);
                        if (convertLeftHanded)
                            f2.indexes = new int[] { p[2], p[0], p[3] };
                        else
                            f2.indexes = new int[] { p[2], p[3], p[0] };
                        faces.Add(f2);
                    }
                }
            }
        }
        // A file without any object name lines still gets one 'default' child, matching cobject's
        // starting value.
        if (objectNames.Count == 0)
            objectNames.Add("default");

        GameObject obj = new GameObject(basename);
        foreach (string o in objectNames)
        {
            List<string> meshMaterialNames = new List<string>();
            // Every object, and inside it every material, filters the whole face list, so work
            // grows with objects times materials times faces.
            OBJFace[] ofaces = faces.Where(x => x.meshName == o).ToArray();

            GameObject subObj = new GameObject(o);
            subObj.transform.parent = obj.transform;
            subObj.transform.localScale = new Vector3(1, 1, 1);
            Mesh mesh = new Mesh();
            mesh.name = o;

            List<Vector3> finalVerts = new List<Vector3>();
            List<Vector3> finalNorms = new List<Vector3>();
            List<Vector2> finalUVs = new List<Vector2>();
            List<int[]> submeshTriangles = new List<int[]>();
            // Submesh optimizations to avoid duplicates
            Dictionary<int, int> submeshLookup = new Dictionary<int, int>();

            // Submesh order follows the order in which usemtl names first appeared; a face reaches
            // this mesh only through the entry for its own material name.
            foreach (string m in materialNames)
            {
                OBJFace[] mf = ofaces.Where(x => x.materialName == m).ToArray();
                if (mf.Length > 0)
                {
                    // Concatenates the index triples of all of this material's faces into one
                    // triangle list.
                    int[] t = new int[0];
                    foreach (OBJFace f in mf)
                    {
                        int s = t.Length;
                        Array.Resize(ref t, s + f.indexes.Length);
                        Array.Copy(f.indexes, 0, t, s, f.indexes.Length);
                    }
                    meshMaterialNames.Add(m);
                    if (mesh.subMeshCount != meshMaterialNames.Count)
                    {
                        mesh.subMeshCount = meshMaterialNames.Count;
                    }

                    for (int im = 0; im < t.Length; im++)
                    {
                        // The lookup is shared by all submeshes of this object, so a vertex used
                        // under two materials is stored once: global index 17 met first becomes
                        // local 0, and every later use of 17 is rewritten to 0.
                        int vi = t[im];
                        if (submeshLookup.ContainsKey(vi))
                        {
                            t[im] = submeshLookup[vi];
                        }
                        else
                        {
                            finalVerts.Add(vertsFinal[vi]);
                            finalNorms.Add(normsFinal[vi]);
                            finalUVs.Add(uvmapFinal[vi]);
                            submeshLookup[vi] = finalVerts.Count - 1;
                            t[im] = submeshLookup[vi];
                        }
                    }

                    submeshTriangles.Add(t);
                }
                else
                {
                    // Material has no faces.
                }
            }

            // 16-bit indices reach at most 65536 vertices, so larger meshes switch to 32-bit
            // indices before the data is assigned.
            if (finalVerts.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = finalVerts.ToArray();
            mesh.normals = finalNorms.ToArray();
            mesh.uv = finalUVs.ToArray();

            // Triangles are set after the vertices so their indices refer to existing vertices;
            // submesh j pairs with meshMaterialNames[j] and materials[j].
            for (int j = 0; j < submeshTriangles.Count; j++)
            {
                mesh.SetTriangles(submeshTriangles[j], j);
            }

            // Recalculated only when no face in the whole file had a valid normal.
            if (!hasNormals)
            {
                mesh.RecalculateNormals();
            }

            mesh.RecalculateBounds();
            MeshFilter filter = subObj.AddComponent<MeshFilter>();
            MeshRenderer renderer = subObj.AddComponent<MeshRenderer>();
            Material[] materials = new Material[meshMaterialNames.Count];

            for (int i = 0; i < meshMaterialNames.Count; i++)
            {
                if (mtllib == null)
                {
                    materials[i] = new Material(Shader.Find("Standard (Specular setup)"));
                }
                else
                {
                    // Library materials are matched by name; an unmatched name, or a file without
                    // mtllib, gets a plain new material.
                    Material mat = Array.Find(mtllib, x => x.name == meshMaterialNames[i]);
                    if (mat == null)
                    {
                        materials[i] = new Material(Shader.Find("Standard (Specular setup)"));
                    }
                    else
                    {
                        materials[i] = mat;
                    }
                }
                materials[i].name = meshMaterialNames[i];
            }

            renderer.materials = materials;
            filter.mesh = mesh;
        }
        return obj;
    }

    /// <summary>
    /// One triangle: three indices into the shared Final lists, the material name that selects its
    /// submesh and the mesh name that selects its child GameObject.
    /// </summary>
    private struct OBJFace
    {
        public string materialName;
        public string meshName;
        public int[] indexes;
    }
}
