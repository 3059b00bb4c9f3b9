using UnityEngine;

/// <summary>
/// A walk found by Pathing: its points on the floor (y = 0), start first, and its length.
/// </summary>
public class WolPath {
	public Vector3[] points;
	public float length;
}
