/*
 * Once at Start, places random prefabs from stuff along each child RowOfStuff at random spacings
 * drawn from distanceStep. The leftover distance past one row's end carries into the next row.
 */
using UnityEngine;

public class StuffSpawner : MonoBehaviour {

	public GameObject[] stuff = null;
	public Vector2 distanceStep = Vector2.up;

	void Start ()
	{
		if (stuff == null || stuff.Length == 0)
			return;
		RowOfStuff[] aRowOfStuff = GetComponentsInChildren<RowOfStuff>();
		// The first item sits half a step in.
		float u = Random.Range(distanceStep.x, distanceStep.y) *0.5f;
		foreach (RowOfStuff rowOfStuff in aRowOfStuff)
		{
			float length = rowOfStuff.length;
			while (u < length)
			{
				Vector3 vPos, vUDir;
				// Distance is normalised to 0..1 by the row length.
				rowOfStuff.PosAndTangentFromU(u/length, out vPos, out vUDir);
				u += Random.Range(distanceStep.x, distanceStep.y);
				GameObject goStuff = Instantiate(stuff[Random.Range(0, stuff.Length)]) as GameObject;
				goStuff.transform.SetParent(transform, true);
				goStuff.transform.position = vPos;
				Quaternion quat = Quaternion.AngleAxis(Mathf.Atan2(vUDir.y, vUDir.x)*Mathf.Rad2Deg, Vector3.forward);
				goStuff.transform.rotation = quat;
				goStuff.transform.localRotation = quat;
			}
			// A very small amount of sub-u is preserved per RowOfStuff they should flow together seamlessly
			u -= length;
		}
	}
}
