/*
 * Each Update counts a timer down on the world clock, spawns the next target at railStart whenever
 * it reaches zero, and slides every live rider along the straight line to railEnd by the distance
 * it has covered. Spawn ties every Shootable inside a new target to OnHit, which destroys the
 * target and raises onHitTarget with its id. TargetNext serves specialTargetSequence in order from
 * m_iSpecial until it runs out, then picks from targets at random.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A rail in the character-creator gallery: every spawnInterval seconds a target rides from
/// railStart to railEnd. A shot target drops off and reports its id through onHitTarget. Targets
/// are picked at random, except that a forced special sequence rides next, in order.
/// </summary>
public class ShootingGalleryTargetRail : MonoBehaviour {
	[Serializable]
	public class Target {
		public string id;
		public GameObject prefab;
	}

	public Target[] targets;
	public Transform railStart;
	public Transform railEnd;
	public float speed = 100f;
	public float spawnInterval = 2f;

	public event Action<string> onHitTarget;
	public Target[] specialTargetSequence { get; set; }

	class Rider {
		public GameObject gobj;
		public float s;
	}

	List<Rider> m_aryRider = new List<Rider>();
	float m_dTSpawn;
	/// <summary>
	/// -1 means no special sequence is running.
	/// </summary>
	int m_iSpecial = -1;

	public void ForceSpecialTargetNext() {
		m_iSpecial = 0;
	}

	void Update() {
		if (railStart == null || railEnd == null) {
			return;
		}
		float dT = ClockState.Dt(ClockState.Clock.World);
		m_dTSpawn -= dT;
		// m_dTSpawn starts at 0, so a target spawns on the first frame.
		if (m_dTSpawn <= 0) {
			m_dTSpawn = spawnInterval;
			Spawn(TargetNext());
		}
		Vector3 posStart = railStart.position;
		Vector3 posEnd = railEnd.position;
		float sRail = (posEnd - posStart).magnitude;
		// Walks backwards, so RemoveAt never skips a rider.
		for (int i = m_aryRider.Count - 1; i >= 0; i--) {
			Rider rider = m_aryRider[i];
			rider.s += speed * dT;
			// A rider's s is a distance, not a fraction: at speed 100 on a 500-unit rail it leaves
			// after 5 seconds, and on a zero-length rail, with a speed that is not negative, it
			// leaves at once.
			if (rider.gobj == null || rider.s >= sRail) {
				if (rider.gobj != null) {
					Destroy(rider.gobj);
				}
				m_aryRider.RemoveAt(i);
				continue;
			}
			rider.gobj.transform.position = Vector3.Lerp(posStart, posEnd, rider.s / sRail);
		}
	}

	Target TargetNext() {
		Target[] aTarget = specialTargetSequence;
		if (m_iSpecial >= 0 && aTarget != null && m_iSpecial < aTarget.Length) {
			return aTarget[m_iSpecial++];
		}
		m_iSpecial = -1;
		return targets != null && targets.Length > 0 ? targets[UnityEngine.Random.Range(0, targets.Length)] : null;
	}

	void Spawn(Target target) {
		if (target == null || target.prefab == null) {
			return;
		}
		GameObject gobj = Instantiate(target.prefab);
		gobj.transform.SetParent(transform, false);
		gobj.transform.position = railStart.position;
		foreach (Shootable shootable in gobj.GetComponentsInChildren<Shootable>()) {
			shootable.onShoot += (pos) => OnHit(target, gobj);
		}
		m_aryRider.Add(new Rider { gobj = gobj });
	}

	void OnHit(Target target, GameObject gobj) {
		if (gobj == null) {
			return;
		}
		Destroy(gobj);
		onHitTarget?.Invoke(target.id);
	}
}
