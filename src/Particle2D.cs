/*
 * A 2D particle emitter with a fixed pool of particle structs, rebuilt into a quad mesh every
 * frame. Trigger, TriggerTimed and Untrigger decide whether dead slots refill; Update ages, spawns
 * and moves particles in world space, then converts quads back to local space, so particles do not
 * follow the transform after spawning. With unspawnOnUntrigger the object destroys itself once it
 * was triggered, no longer is, and no particle is left.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class Particle2D : MonoBehaviour {
	public int maxParticles = 25;
	public float spawnRate = 5f;
	public float lifetime = 1f;
	public float fadeInTime = 0.25f;
	public float fadeOutTime = 0.25f;
	public Vector2 spawnBoxMin = Vector2.one * -0.5f;
	public Vector2 spawnBoxMax = Vector2.one * 0.5f;
	public Vector2 startAngleRange = Vector2.up;
	public Vector2 startSpeedRange = Vector2.one;
	public Vector2 orientationRange = Vector3.zero;
	public Vector2 acceleration = Vector2.zero;
	public bool orientationFromStartAngle;
	public float size = 0.1f;
	public Color color = Color.white;
	public float drag;
	public bool triggerOnSpawn;
	public float triggerOnSpawnTimeout = -1f;
	public bool unspawnOnUntrigger;
	public bool preloadOnTrigger;
	public float groundY;

	Mesh m_mesh;
	/// <summary>
	/// A slot is dead once t0 is earlier than now minus lifetime; None's t0 of negative infinity
	/// keeps empty slots dead.
	/// </summary>
	struct Part {
		public static Part None;
		public Vector3 pos;
		public Vector2 v;
		public float rad;
		public float t0;
		static Part() {
			None.pos = Vector3.zero;
			None.v = Vector3.zero;
			None.rad = 0f;
			None.t0 = float.NegativeInfinity;
		}
	}
	Part[] m_aPart;
	int m_cPart;
	float m_gSpawnAccum;
	bool m_fTriggered;
	float m_tUntrigger = -1f;
	Vector2 m_vInherit = Vector3.zero;
	bool m_fWasTriggered;
	Vector3[] m_aPos;
	Color[] m_aCol;
	Vector2[] m_aUv;
	int[] m_aiPos;

	public bool isRunning {
		get { return m_fTriggered || m_cPart > 0; }
	}

	public void Trigger() {
		if (!m_fTriggered && preloadOnTrigger) {
			// Preloading fills the spawn budget for a burst on the first update: spawnRate 5 and
			// lifetime 1 give 2.5, enough for two spawns.
			m_gSpawnAccum = spawnRate * lifetime * 0.5f;
		}
		m_fTriggered = true;
		m_fWasTriggered = true;
		m_tUntrigger = -1f;
		m_vInherit = Vector2.zero;
	}

	public void TriggerTimed(float dT) {
		TriggerTimed(dT, Vector2.zero);
	}

	public void TriggerTimed(float dT, Vector2 vInherit) {
		if (!m_fTriggered && preloadOnTrigger) {
			m_gSpawnAccum = spawnRate * dT;
		}
		m_fTriggered = true;
		m_fWasTriggered = true;
		// Timed triggers only extend an existing timeout; Trigger resets it to -1, meaning none.
		m_tUntrigger = Mathf.Max(m_tUntrigger, Time.time + dT);
		m_vInherit = vInherit;
	}

	public void Untrigger() {
		m_fTriggered = false;
		m_tUntrigger = -1f;
	}

	void Start() {
		m_mesh = new Mesh();
		GetComponent<MeshFilter>().mesh = m_mesh;
		if (triggerOnSpawn) {
			if (triggerOnSpawnTimeout >= 0f) {
				TriggerTimed(triggerOnSpawnTimeout);
			} else {
				Trigger();
			}
		}
	}

	void Update() {
		if (maxParticles <= 0) {
			m_aPart = null;
			return;
		}
		if (m_aPart == null || maxParticles != m_aPart.Length) {
			var cPartOld = m_aPart == null ? 0 : m_aPart.Length;
			var aPartNew = new Part[maxParticles];
			if (cPartOld > 0) {
				System.Array.Copy(m_aPart, aPartNew, Mathf.Min(maxParticles, cPartOld));
			}
			m_aPart = aPartNew;
			if (cPartOld < maxParticles) {
				var part = Part.None;
				for (int i = cPartOld; i < maxParticles; i++) {
					m_aPart[i] = part;
				}
			}
		}
		m_cPart = 0;
		var dT = Time.deltaTime;
		var t = Time.time;
		var t0Spawnable = t - lifetime;
		if (m_tUntrigger >= 0f && t >= m_tUntrigger) {
			m_fTriggered = false;
		}
		m_gSpawnAccum += spawnRate * dT;
		var dv = acceleration * dT;
		for (int i = 0; i < m_aPart.Length; i++) {
			var p = m_aPart[i];
			if (p.t0 >= t0Spawnable) {
				// Live particles below groundY are killed by moving t0 past the threshold, which
				// also frees the slot for a spawn this frame.
				if (p.pos.y < groundY) {
					p.t0 = t0Spawnable - 1f;
					m_aPart[i] = p;
				}
			}
			if (p.t0 < t0Spawnable) {
				// Each dead slot takes one unit of budget whenever it exceeds 1, even when
				// untriggered, so the budget drains instead of piling up.
				if (m_gSpawnAccum > 1f) {
					m_gSpawnAccum -= 1f;
					if (m_fTriggered) {
						m_cPart++;
						Vector3 posSpawn;
						posSpawn.x = Random.Range(spawnBoxMin.x, spawnBoxMax.x);
						posSpawn.y = Random.Range(spawnBoxMin.y, spawnBoxMax.y);
						posSpawn.z = 0f;
						p.pos = transform.TransformPoint(posSpawn);
						var angStart = Random.Range(startAngleRange.x, startAngleRange.y) * Mathf.Deg2Rad;
						var vSp = Random.Range(startSpeedRange.x, startSpeedRange.y);
						p.v.x = Mathf.Cos(angStart) * vSp;
						p.v.y = Mathf.Sin(angStart) * vSp;
						p.v += m_vInherit;
						if (orientationFromStartAngle) {
							p.rad = Mathf.PI * 0.5f - angStart;
						} else {
							p.rad = Random.Range(orientationRange.x, orientationRange.y) * Mathf.Deg2Rad;
						}
						p.t0 = t;
						m_aPart[i] = p;
					}
				}
			} else {
				var vOld = p.v.magnitude;
				// Drag removes drag times speed as a fraction per frame, not scaled by dT; a
				// fraction over 1 stops the particle before acceleration is added.
				var dpLoss = drag * vOld;
				if (dpLoss > 1f) {
					p.v = Vector2.zero;
				} else {
					p.v *= (1f - dpLoss);
				}
				p.v += dv;
				p.pos += (Vector3)p.v * dT;
				m_cPart++;
				m_aPart[i] = p;
			}
		}
		if (m_cPart == 0 && unspawnOnUntrigger && !m_fTriggered && m_fWasTriggered) {
			UnityEngine.Object.Destroy(gameObject);
			return;
		}
		Vector2 posCorner = Vector2.one * size * 0.5f;
		// Corners run (-,-), (-,+), (+,+), (+,-) around a square of side size, matched by UVs
		// (0,0), (0,1), (1,1), (1,0).
		Vector2[] aposCorner = new Vector2[] { -posCorner, posCorner, posCorner, posCorner };
		aposCorner[1].x = -aposCorner[1].x;
		aposCorner[3].y = -aposCorner[3].y;

		var aUv = new Vector2[] { Vector3.zero, Vector3.zero, Vector3.one, Vector3.zero };
		aUv[1].y = 1f;
		aUv[3].x = 1f;

		m_mesh.Clear();
		if (m_aPos == null || m_aPos.Length != maxParticles * 4) {
			m_aPos = new Vector3[maxParticles * 4];
			m_aCol = new Color[maxParticles * 4];
			m_aUv = new Vector2[maxParticles * 4];
		}
		// Vertex arrays cover the whole pool, but indices only live particles, so stale vertices
		// beyond them are not drawn.
		if (m_aiPos == null || m_aiPos.Length != m_cPart * 4) {
			m_aiPos = new int[m_cPart * 4];
		}
		var iResult = 0;
		for (int i = 0; i < m_aPart.Length; i++) {
			var part = m_aPart[i];
			if (part.t0 < t0Spawnable) {
				continue;
			}
			var clr = color;
			var dtN = t - part.t0;
			// Fade-out wins when both fades apply: with lifetime 1 and both fades 0.25, ages 0.1
			// and 0.9 each give alpha 0.4.
			if (dtN < fadeInTime) {
				clr.a = dtN / fadeInTime;
			}
			dtN = lifetime - dtN;
			if (dtN < fadeOutTime) {
				clr.a = dtN / fadeOutTime;
			}
			var onto = new Vector2(Mathf.Cos(part.rad), Mathf.Sin(part.rad));
			var outo = new Vector2(-onto.y, onto.x);
			for (int j = 0; j < 4; j++) {
				var dpos = aposCorner[j];
				// Rotates each corner by -rad; with orientationFromStartAngle that is the launch
				// angle minus 90°, so the quad's local up points along the launch direction.
				m_aPos[iResult] = part.pos + new Vector3(Vector2.Dot(dpos, onto), Vector2.Dot(dpos, outo), 0f);
				m_aUv[iResult] = aUv[j];
				m_aCol[iResult] = clr;
				m_aiPos[iResult] = iResult;
				iResult++;
			}
		}
		var xfrm = transform;
		iResult--;
		for (; iResult >= 0; iResult--) {
			// Only the vertices filled this frame are turned back from world into local space.
			m_aPos[iResult] = xfrm.InverseTransformPoint(m_aPos[iResult]);
		}
		m_mesh.vertices = m_aPos;
		m_mesh.uv = m_aUv;
		m_mesh.colors = m_aCol;
		m_mesh.SetIndices(m_aiPos, MeshTopology.Quads, 0);
	}

	void OnDestroy() {
		if (m_mesh != null) {
			Destroy(m_mesh);
		}
	}

	private void OnDrawGizmos() {
		Gizmos.color = Color.grey;
		DrawGizmo();
	}

	private void OnDrawGizmosSelected() {
		Gizmos.color = Color.yellow;
		DrawGizmo();
	}

	private void DrawGizmo() {
		// Draws the spawn box through the transform, using its half-extent and that half-extent
		// mirrored in x as corner offsets.
		var size = spawnBoxMax - spawnBoxMin;
		var cen = spawnBoxMin + size * 0.5f;
		var pos = transform.TransformPoint(cen);
		var extent = (Vector3)size * 0.5f;
		var extententX = extent;
		extententX.x = -extententX.x;
		extent = transform.TransformVector(extent);
		extententX = transform.TransformVector(extententX);
		Gizmos.DrawLine(pos + extent, pos + extententX);
		Gizmos.DrawLine(pos + extent, pos - extententX);
		Gizmos.DrawLine(pos - extent, pos - extententX);
		Gizmos.DrawLine(pos - extent, pos + extententX);
	}
}
