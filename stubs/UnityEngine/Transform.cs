// A stand-in for the Unity engine: the transform hierarchy. Setting parent keeps the world pose,
// as in Unity.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component
	{
		private Transform parentTransform;
		private readonly List<Transform> children = new List<Transform>();

		public Vector3 localPosition = Vector3.zero;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = new Vector3(1, 1, 1);

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
				return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
			}
		}

		public Transform parent
		{
			get { return parentTransform; }
			set
			{
				Matrix4x4 world = localToWorldMatrix;
				if (parentTransform != null) parentTransform.children.Remove(this);
				parentTransform = value;
				if (value != null)
				{
					value.children.Add(this);
					world = value.localToWorldMatrix.inverse * world;
				}
				System.Numerics.Vector3 scale, position;
				System.Numerics.Quaternion rotation;
				System.Numerics.Matrix4x4.Decompose(world.ToNumerics(), out scale, out rotation, out position);
				localPosition = new Vector3(position.X, position.Y, position.Z);
				localRotation = new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W);
				localScale = new Vector3(scale.X, scale.Y, scale.Z);
			}
		}

		public int childCount
		{
			get { return children.Count; }
		}

		public Transform GetChild(int index)
		{
			return children[index];
		}

		/// <summary>
		/// Follows a path of child names such as "a/b/c"; null when a step is missing.
		/// </summary>
		public Transform Find(string path)
		{
			Transform t = this;
			foreach (string step in path.Split('/'))
			{
				t = t.children.Find(c => c.name == step);
				if (t == null) return null;
			}
			return t;
		}
	}
}
