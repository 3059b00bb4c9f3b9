using UnityEngine;

/// <summary>
/// What a GPU shadow pass needs to draw a caster's whole mesh: the mesh, its material and its
/// local-to-world matrix.
/// </summary>
public struct GPUShadowableObjectInfo {
	public Matrix4x4 matrix;
	public Material mat;
	public Mesh mesh;
}
