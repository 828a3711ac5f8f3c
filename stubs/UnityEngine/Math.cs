// A stand-in for the Unity engine: vectors, quaternions, matrices, colours and rects, with Unity's
// conventions (column vectors, Euler angles in degrees applied Z, X, then Y). System.Numerics does
// the math; its matrices are the transpose of these.
using System;
using System.Globalization;
using N = System.Numerics;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 zero
		{
			get { return new Vector2(0, 0); }
		}

		public static implicit operator Vector3(Vector2 v)
		{
			return new Vector3(v.x, v.y, 0);
		}

		public static implicit operator Vector2(Vector3 v)
		{
			return new Vector2(v.x, v.y);
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
		}
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero
		{
			get { return new Vector3(0, 0, 0); }
		}

		public float magnitude
		{
			get { return new N.Vector3(x, y, z).Length(); }
		}

		/// <summary>
		/// Scales to length 1; a vector too short to have a direction becomes zero, as in Unity.
		/// </summary>
		public void Normalize()
		{
			float m = magnitude;
			this = m > 1e-5f ? new Vector3(x / m, y / m, z / m) : zero;
		}

		public static Vector3 operator -(Vector3 a, Vector3 b)
		{
			return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		}

		public override bool Equals(object other)
		{
			return other is Vector3 && ((Vector3)other).x == x && ((Vector3)other).y == y && ((Vector3)other).z == z;
		}

		public override int GetHashCode()
		{
			return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
		}
	}

	public struct Vector4
	{
		public float x, y, z, w;

		public Vector4(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		public static implicit operator Vector3(Vector4 v)
		{
			return new Vector3(v.x, v.y, v.z);
		}
	}

	public struct Quaternion
	{
		public float x, y, z, w;

		public Quaternion(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		public static Quaternion identity
		{
			get { return new Quaternion(0, 0, 0, 1); }
		}

		/// <summary>
		/// Degrees; rotates about Z, then X, then Y.
		/// </summary>
		public static Quaternion Euler(float x, float y, float z)
		{
			float r = (float)Math.PI / 180;
			N.Quaternion q = N.Quaternion.CreateFromYawPitchRoll(y * r, x * r, z * r);
			return new Quaternion(q.X, q.Y, q.Z, q.W);
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
		}
	}

	public struct Matrix4x4
	{
		public float m00, m01, m02, m03;
		public float m10, m11, m12, m13;
		public float m20, m21, m22, m23;
		public float m30, m31, m32, m33;

		/// <summary>
		/// Get only here, and any row other than 0 to 2 reads row 3 without a check, where Unity's
		/// indexer also sets and maps the cell as row + column * 4.
		/// </summary>
		public float this[int row, int column]
		{
			get
			{
				Vector4 c = GetColumn(column);
				return row == 0 ? c.x : row == 1 ? c.y : row == 2 ? c.z : c.w;
			}
		}

		public Vector4 GetColumn(int index)
		{
			switch (index)
			{
				case 0: return new Vector4(m00, m10, m20, m30);
				case 1: return new Vector4(m01, m11, m21, m31);
				case 2: return new Vector4(m02, m12, m22, m32);
				case 3: return new Vector4(m03, m13, m23, m33);
				default: throw new IndexOutOfRangeException("Invalid column index!");
			}
		}

		public Matrix4x4 inverse
		{
			get
			{
				N.Matrix4x4 r;
				N.Matrix4x4.Invert(ToNumerics(), out r);
				return FromNumerics(r);
			}
		}

		public Vector3 MultiplyPoint(Vector3 point)
		{
			N.Vector4 p = N.Vector4.Transform(new N.Vector4(point.x, point.y, point.z, 1), ToNumerics());
			return new Vector3(p.X / p.W, p.Y / p.W, p.Z / p.W);
		}

		public Vector3 MultiplyVector(Vector3 vector)
		{
			N.Vector3 v = N.Vector3.TransformNormal(new N.Vector3(vector.x, vector.y, vector.z), ToNumerics());
			return new Vector3(v.X, v.Y, v.Z);
		}

		public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
		{
			return FromNumerics(b.ToNumerics() * a.ToNumerics());
		}

		internal static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
		{
			return FromNumerics(N.Matrix4x4.CreateScale(s.x, s.y, s.z)
				* N.Matrix4x4.CreateFromQuaternion(new N.Quaternion(q.x, q.y, q.z, q.w))
				* N.Matrix4x4.CreateTranslation(pos.x, pos.y, pos.z));
		}

		internal N.Matrix4x4 ToNumerics()
		{
			return new N.Matrix4x4(m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33);
		}

		internal static Matrix4x4 FromNumerics(N.Matrix4x4 n)
		{
			Matrix4x4 m = new Matrix4x4();
			m.m00 = n.M11; m.m01 = n.M21; m.m02 = n.M31; m.m03 = n.M41;
			m.m10 = n.M12; m.m11 = n.M22; m.m12 = n.M32; m.m13 = n.M42;
			m.m20 = n.M13; m.m21 = n.M23; m.m22 = n.M33; m.m23 = n.M43;
			m.m30 = n.M14; m.m31 = n.M24; m.m32 = n.M34; m.m33 = n.M44;
			return m;
		}
	}

	public static class Mathf
	{
		public static float Sqrt(float f)
		{
			return (float)Math.Sqrt(f);
		}

		public static float Max(float a, float b)
		{
			return Math.Max(a, b);
		}

		/// <summary>
		/// 1 for zero and above, -1 below, as in Unity.
		/// </summary>
		public static float Sign(float f)
		{
			return f >= 0 ? 1 : -1;
		}
	}

	public struct Color
	{
		public float r, g, b, a;

		public Color(float r, float g, float b) : this(r, g, b, 1)
		{
		}

		public Color(float r, float g, float b, float a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}
	}

	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}

		/// <summary>
		/// Five decimals here, where Unity's Rect prints two.
		/// </summary>
		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "(x:{0:F5}, y:{1:F5}, width:{2:F5}, height:{3:F5})", x, y, width, height);
		}
	}
}
