/*
 * Lays a trail of hoofprints toward end and reveals it over time. PathTo trims the existing points
 * back to the current stop point and marks the path dirty. The next Update calls Populate, which
 * takes a pathfinding route or a generated straight or arced line (the line is smoothed),
 * resamples it to one point per scaled step with a heading in z, and appends the result to
 * m_aryPos. Update then grows m_dTAccum by dialog time times a speed factor, capped at the stop
 * point, keeps the spawned print count at floor(m_dTAccum * stepRate), and loops a move sound
 * while printing.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class PathMaker : MonoBehaviour
{
	const float MIN_HORSE_SPEED = 0.1f;
	const float MAX_HORSE_SPEED = 5f;
	/// <summary>
	/// Interpolates the short way round: rad0=3 and rad1=-3 give dRad=-6, which wraps to about
	/// 0.28, so u=0.5 returns about 3.14 rather than 0.
	/// </summary>
	static float RadLerp(float rad0, float rad1, float u)
	{
		float dRad = rad1 - rad0;
		if (dRad < -Mathf.PI)
		{
			dRad += Mathf.PI * 2;
		}
		else if (dRad > Mathf.PI)
		{
			dRad -= Mathf.PI * 2;
		}
		return rad0 + dRad * u;
	}

	[Range(0, 100)]
	public float sideOffset = 1f;
	public float stepSize = 10f;
	[Range(0, 1)]
	public float wanderPerStep = 0;
	[Range(1, 50)]
	public float stepRate = 2;
	[Range(0, 10)]
	public int smoothIterations = 0;
	public Vector2 start;
    public Vector2 end;
	[Range(0, 1)]
    public float stopPoint = 1;
    public Transform stepPrefab;
    public float scale {get;set;}
    float scaledStepSize { get { return stepSize * scale;}}
    float scaledSideOffset {get{return sideOffset * scale;}}
    /// <summary>
    /// Path points in local space: x,y are positions and z, once PlaceHoofPoints runs, is the
    /// heading in radians. Entry i matches hoofprint m_aryXfm[i].
    /// </summary>
    List<Vector3> m_aryPos = new List<Vector3>();
    List<Transform> m_aryXfm = new List<Transform>();
	bool m_fDirty = true;
	Rando m_rando;
	/// <summary>
	/// Seconds travelled along the path, already scaled by speed; times stepRate it gives the point
	/// index reached.
	/// </summary>
	float m_dTAccum;
	/// <summary>
	/// Index where the current leg begins; stopPoint is a fraction of only the points from here on.
	/// </summary>
	int m_iPosMeasureStart;
    public string moveSound;
    SoundPlayer.SoundHandle m_sndhMove;

	public enum Arc
	{
		None,
		Out,
		In
	}
	Arc m_arc;

    public Vector2 posCur
    {
        get
        {
			if (m_aryPos != null && m_aryPos.Count > 0)
			{
				// With stepRate 2 and 1.25 s travelled, stepCur is 2.5, so the position lies
				// halfway between points 1 and 2; returning a Vector2 drops the z heading.
				float stepCur = Mathf.Min(m_dTAccum, dTToStopPoint) * stepRate;
				int iStepBefore = Mathf.FloorToInt(stepCur);
				if (iStepBefore >= m_aryPos.Count)
				{
					return m_aryPos[m_aryPos.Count - 1];
				}
				else if (iStepBefore <= 0)
				{
					return m_aryPos[0];
				}
				else
				{
					return Vector3.Lerp(m_aryPos[iStepBefore - 1], m_aryPos[iStepBefore], (stepCur - iStepBefore));
				}
			}
			return start;
        }
    }

	public void Clear()
    {
        m_aryPos.Clear();
        m_aryXfm.Clear();
		m_iPosMeasureStart = 0;

        // Walks backwards because detaching a child shifts later indices; only children whose
        // hideFlags are exactly DontSave are removed.
        for (int iChild = transform.childCount - 1; iChild >= 0; iChild--)
        {
            Transform xfmKid = transform.GetChild(iChild);
            if (xfmKid.hideFlags == HideFlags.DontSave)
            {
                xfmKid.SetParent(null);
                Destroy(xfmKid.gameObject);
            }
        }
    }
	
	public void FadeCurrentHoofprints()
	{
		// Leaves m_aryXfm untouched, so the prints stay listed while they fade.
		for (int iChild = transform.childCount - 1; iChild >= 0; iChild--)
        {
            Transform xfmKid = transform.GetChild(iChild);
            if (xfmKid.hideFlags == HideFlags.DontSave)
            {
				Hoofprint hoof = xfmKid.GetComponent<Hoofprint>();
                if(hoof != null)
				{
					hoof.FadeAway(-1f);
				}
            }
        }
	}

    void Start()
    {
        m_dTAccum = 0;
    }

    public void GoTo(Vector2 pos)
    {
		// With start equal to end and no pending route, Populate returns before adding any points.
		start = pos;
        end = pos;
        m_fDirty = true;
    }

	void CapCurrentPath()
	{
		// if we have a current path
		if (m_aryPos.Count > 0)
		{
			// Keeps points up to the current leg's stop point. With 20 points, leg start 4 and
			// stopPoint 0.5: 4 + floor(16 * 0.5) = 12, so points 12 to 19 go, start becomes the
			// old point 12, and the next leg measures from 12.
			int iStepKeep = m_iPosMeasureStart + Mathf.FloorToInt((m_aryPos.Count - m_iPosMeasureStart) * stopPoint);
			
			int iStepClamped = Mathf.Min(m_aryPos.Count, iStepKeep);
			if (iStepClamped < m_aryPos.Count)
			{
				start = m_aryPos[iStepClamped];
				m_aryPos.RemoveRange(iStepClamped, m_aryPos.Count - iStepClamped);
			}
			else
			{
				start = m_aryPos[m_aryPos.Count - 1];
			}

			m_iPosMeasureStart = iStepClamped;
		}
		else
		{
			m_iPosMeasureStart = 0;
		}
	}

	List<Vector2> m_aryPosExtend;

	public Vector2 posMin
	{
		get;
		private set;
	}

	public Vector2 posMax
	{
		get;
		private set;
	}

    public void PathTo(Vector2 pos, float uStop, Arc arc = Arc.None)
	{
		CapCurrentPath();
        
        end = pos;
		if (arc == Arc.None)
		{
			// The route starts from the horse's current position, which can lie short of the
			// trimmed end if the horse has not caught up.
			m_aryPosExtend = PathFindMap.AryposFindPath(posCur, end);
		}
		else
		{
			// Arced legs skip pathfinding, so Populate generates the arc itself.
			m_aryPosExtend = null;
		}
        stopPoint = uStop;
        m_fDirty = true;

		m_arc = arc;

		// The bounds cover start, end, every kept point and the new route.
		posMin = Vector2.Min(start, end);
		posMax = Vector2.Max(start, end);

		if (m_aryPos != null)
		{
			for (int iAppend = 0; iAppend < m_aryPos.Count; iAppend++)
			{
				Vector2 pos2 = m_aryPos[iAppend];
				posMin = Vector2.Min(posMin, pos2);
				posMax = Vector2.Max(posMax, pos2);
			}
		}
		
		if (m_aryPosExtend != null)
		{
			for (int iAppend = 0; iAppend < m_aryPosExtend.Count; iAppend++)
			{
				Vector2 pos2 = m_aryPosExtend[iAppend];
				posMin = Vector2.Min(posMin, pos2);
				posMax = Vector2.Max(posMax, pos2);
			}
		}
    }

    public void ContinuePath(float uStop)
    {
        // Only ever raises the stop point, so an earlier, further target is not undone.
        stopPoint = Mathf.Max(uStop, stopPoint);
    }

    public void CompletePath()
    {
        stopPoint = 1f;
    }

    public float rdT { get; private set; }

    void OnDestroy() 
    {
        if (m_sndhMove != null)
        {
            m_sndhMove.Stop();
            m_sndhMove = null;
        }
    }

    void Update()
    {
        if (m_fDirty)
        {
            m_fDirty = false;
            Populate();
        }

		// Holding Shift gives ten times speed; otherwise the speed is the player's horse speed
		// clamped to 0.1..5.
		rdT = 1;
        bool fSpeedKey = Controls.dev.GetKeycode(KeyCode.LeftShift) || Controls.dev.GetKeycode(KeyCode.RightShift);
        if (fSpeedKey)
        {
            rdT *= 10f;
        }
        else
        {
            rdT = Mathf.Clamp(MPlayer.instance.horseSpeed, MIN_HORSE_SPEED, MAX_HORSE_SPEED);
        }

		float dTToStop = dTToStopPoint;
        float dTFrame = ClockState.Dt(ClockState.Clock.Dialog) * rdT;
		// If a lower stop point makes dTToStop smaller than the time already travelled, this pulls
		// m_dTAccum back and the loop below removes the surplus prints from the end.
		m_dTAccum = Mathf.Min(m_dTAccum + dTFrame, dTToStop);

        int prints = (int)(m_dTAccum * stepRate);
        while (m_aryXfm.Count > prints)
        {
            Transform xfmKid = m_aryXfm[m_aryXfm.Count - 1];
            if (xfmKid != null)
            {
                Destroy(xfmKid.gameObject);
                m_aryXfm.RemoveAt(m_aryXfm.Count - 1);
            }
        }

        // The sound loops while prints are still being added or the stop point is not reached, and
        // is released once both have caught up.
        if (m_aryXfm.Count < prints || m_dTAccum < dTToStop)
        {
            if (m_sndhMove == null && !string.IsNullOrEmpty(moveSound))
            {
                m_sndhMove = SoundPlayer.instance.SndhCreate(moveSound);
                m_sndhMove.isUI = true;
                m_sndhMove.PlayLooped();
            }
        }
        else
        {
            if (m_sndhMove != null)
            {
                m_sndhMove.Release();
                m_sndhMove = null;
            }
        }

        for (int i = m_aryXfm.Count; i < prints; i++)
        {
            SpawnHoofprint(i);
        }
    }
	
	public bool isIdle
	{
		get
		{
			if (m_fDirty)
				return false;

			float dTToStop = dTToStopPoint;
			if (m_dTAccum >= dTToStop)
			{
				return true;
			}
			return false;
		}
	}

	public float dTLeft
	{
		get
		{
			if (m_fDirty)
			{
				// Returns MaxValue while dirty, because the new leg's points are not added until
				// Populate runs.
				return float.MaxValue;
			}
			float dTToStop = dTToStopPoint;
			return Mathf.Max(0, dTToStop - m_dTAccum);
		}
	}


	float dTToStopPoint
	{
		get
		{
			// With 30 points, leg start 10, stopPoint 0.5 and stepRate 2: stepsMax = 10, so the
			// stop time is (10 + 10) / 2 = 10 seconds. The floor on the divisor avoids dividing by
			// zero.
			int stepsMax = Mathf.FloorToInt((m_aryPos.Count - m_iPosMeasureStart) * stopPoint);
			return ((float)(m_iPosMeasureStart + stepsMax))/Mathf.Max(stepRate, 0.000001f);
		}
	}
	
    void Populate()
    {
        stepSize = Mathf.Max(stepSize, 1);

		if (m_rando == null)
		{
			m_rando = new Rando();
		}
		m_rando.Seed((uint)gameObject.GetInstanceID());

		List<Vector3> newPos = new List<Vector3>();

		if (m_aryPosExtend != null)
		{
			GeneratePointsOnPath(m_aryPosExtend, newPos);
			m_aryPosExtend = null;
		}
		else
		{
			Vector2 axis = end - start;
			// Lines whose squared length is under 0.1 (about 0.32 units) produce no points.
			if (axis.sqrMagnitude < MIN_HORSE_SPEED)
				return;

			GeneratePointsLinear(newPos);
			PathFindMap.GAdjustPath(newPos);
			// If the adjusted line has collapsed or ends more than 1 unit from end, a route from
			// its last point is appended, starting at the route's second entry.
			if (newPos.Count < 2 || ((Vector2)newPos[newPos.Count - 1] - end).sqrMagnitude > 1f)
			{
			List<Vector2> aryPosExtend = PathFindMap.AryposFindPath(newPos[newPos.Count - 1], end);
				if(aryPosExtend != null)
				{
					for(int iAppend = 1; iAppend < aryPosExtend.Count; iAppend++)
					{
						newPos.Add(aryPosExtend[iAppend]);
					}
				}
			}

			// Only generated lines are smoothed; pathfinding routes go straight to resampling.
			SmoothPath(newPos);
		}

        PlaceHoofPoints(newPos);

		// Points are appended, so indices already printed keep their hoofprints.
		m_aryPos.AddRange(newPos);
    }

    void SpawnHoofprint(int iPos)
    {
        // offset the hoof to always step along one direction versus the other
        float rad = m_aryPos[iPos].z;
        // Turning the heading by -90 degrees gives the sideways direction. Even indices flip it so
        // prints alternate sides, and each print is rotated to that sideways angle and scaled by
        // scale.
        rad -= Mathf.PI / 2;
        Vector2 step;
        step.x = Mathf.Cos(rad) * scaledSideOffset;
        step.y = Mathf.Sin(rad) * scaledSideOffset;
        if (iPos % 2 == 0)
        {
            step = -step;            
        }
        
        Transform xfmPrint = Instantiate(stepPrefab);
        m_aryXfm.Add(xfmPrint);
        xfmPrint.SetParent(transform, false);
        xfmPrint.gameObject.hideFlags |= HideFlags.DontSave;
        Vector2 pos = m_aryPos[iPos];
        pos += step;
        xfmPrint.localPosition = pos;
        xfmPrint.localRotation = Quaternion.AngleAxis(rad * Mathf.Rad2Deg, Vector3.forward);
        xfmPrint.localScale = xfmPrint.localScale * scale;
    }
	
	void GeneratePointsLinear(List<Vector3> aryPosOut)
	{
        Vector2 axis = end - start;
        float dist = axis.magnitude;
        axis /= dist;
        Vector2 normal;
        normal.x = -axis.y;
        normal.y = axis.x;
        float normAccum = 0f;
        float wanderMax = wanderPerStep * dist;
        float s = 0;
        // Points are placed every scaled step until within half a step of dist, then end is added:
        // dist 100 and step 10 give s = 0..90 plus end, 11 points.
        while (s < dist - scaledStepSize * 0.5f)
        {
            float offset;
            // simple arcs
			switch (m_arc)
			{
				case Arc.None:
				default:
					offset = 0;
					break;
				case Arc.Out:
				case Arc.In:
					{
						// The arc offset is sin(theta) * sin^2(theta/2) * dist/2 with theta =
						// acos(2t-1). It is zero at both ends and dist/4 at t=0.5 (1 * 0.5 *
						// dist/2). Arc.Out mirrors t, so the shape is reversed along the line.
						float t = s / dist;

                        if (m_arc == Arc.Out)
                        {
                            t = 1 - t;
                        }

                        // acos from 1 to -1
						float theta = Mathf.Acos(2 * t - 1 );
						// sin from 0 to 1, then arch back to 0
						offset = Mathf.Sin(theta * 0.5f);
                        // add more curviness
						offset = Mathf.Sin(theta) * offset * offset;
						// scale to dist
						offset *= dist * 0.5f;
					}
					break;
			}

            aryPosOut.Add(start + axis * s + normal * (offset + normAccum));

            s += scaledStepSize;
			
            // jitter for next step
            float uWander = m_rando.NRand(1000) * 0.001f;

            // As uWander goes from 0 to 1, wander runs from -wanderMax to wanderMax, where
            // wanderMax = wanderPerStep * dist.
            float wander = Mathf.Lerp(-wanderMax, wanderMax, uWander);

			// calculate force-free zones. normal is scaled to arc length, and start/end of t are free to step out freely.
			// midpoint of arc at t = 0, start and end of arc at t=1
			float tNoForce = dist * 0.5f - Mathf.Min(s, dist - s);
			// normParabola is a half-circle envelope of radius dist/2: dist/2 at mid-line and 0 at
			// the ends. When |normAccum| plus wanderMax would pass it, the excess is pushed back
			// toward the line.
			float normParabola = Mathf.Sqrt(dist * dist * 0.25f - tNoForce * tNoForce);
			float normDiff = wanderMax - (normParabola - Mathf.Abs(normAccum));
			if (normDiff > 0)
			{
				// too far out of line, don't take it this time, instead enforce return to line
                if (normAccum < 0)
                {
                    wander += normDiff;
                }
                else
                {
                    wander -= normDiff;
                }
			}

            normAccum += wander;
        }
		
        aryPosOut.Add(end);
	}
	
	void GeneratePointsOnPath(List<Vector2> aryPosIn, List<Vector3> aryPosOut)
	{
		// Copies route points as they are; z stays 0 until PlaceHoofPoints sets headings.
		for (int iPos = 0; iPos < aryPosIn.Count; iPos++)
		{
			aryPosOut.Add(aryPosIn[iPos]);
		}
	}
	
	void SmoothPath(List<Vector3> aryPosInOut)
	{
		List<Vector3> aryPosIn = aryPosInOut;
		List<Vector3> aryPosOut = new List<Vector3>(aryPosIn);
		
        // Each pass goes backwards and pulls neighbouring pairs toward one scaled step apart. The
        // first and last points get zero weight and stay pinned. An interior pair shares the
        // correction: a 14-unit gap with step 10 gives 4 units, 2 per side.
        for (int cIter = smoothIterations; cIter > 0; cIter--)
        {
            for (int iPos = aryPosIn.Count - 2; iPos >= 0; iPos--)
            {
                Vector3 pos0 = aryPosIn[iPos];
                Vector3 pos1 = aryPosIn[iPos + 1];
                
                Vector2 dir = pos1 - pos0;
                float dist = dir.magnitude;
                dir *= (dist - scaledStepSize) / dist;

                float mass0 = (iPos != 0) ? 0.5f : 0f;
                float mass1 = (iPos != aryPosIn.Count - 2) ? 0.5f : 0f;
                if (mass0 + mass1 <= 0f)
                {
                    continue;
                }

                pos0 += (Vector3)dir * mass0 / (mass0 + mass1);
                pos1 -= (Vector3)dir * mass1 / (mass0 + mass1);
                
                aryPosOut[iPos] = pos0;
                aryPosOut[iPos + 1] = pos1;
            }

			// swap ary pointers
			List<Vector3> tmp = aryPosIn;
			aryPosIn = aryPosOut;
			aryPosOut = tmp;
        }
		
		// if we ended with a differing output array, do a deep copy to aryPosInOut
		if ((object)aryPosIn != (object)aryPosInOut)
		{
			aryPosInOut.Clear();
			aryPosInOut.AddRange(aryPosIn);
		}
	}
	
    void PlaceHoofPoints(List<Vector3> aryPosInOut)
    {
		List<Vector3> aryPosIn = aryPosInOut;
		List<Vector3> aryPosOut = new List<Vector3>(aryPosIn);
		
        // measure step lengths
        float distTotal = 0f;
        Vector3 posOld = aryPosIn[0];
        for (int iPos = 1; iPos < aryPosIn.Count; iPos++)
        {
            Vector3 posNew = aryPosIn[iPos];            
            distTotal += (posNew - posOld).magnitude;
            posOld = posNew;
        }

        aryPosOut.Clear();
		// The leftover length is split between both ends: a total of 95 with step 10 leaves 5, so
		// points fall at 2.5, 12.5, ..., 92.5, ten in all, with distAccum carrying across segment
		// joins.
		float distAccum = (distTotal - Mathf.Floor(distTotal/scaledStepSize) * scaledStepSize) * 0.5f;
        posOld = aryPosIn[0];
        for (int iPos = 1; iPos < aryPosIn.Count; iPos++)
        {
            Vector3 posNew = aryPosIn[iPos];
            float dist = (posNew - posOld).magnitude;
            for (; distAccum < dist; distAccum += scaledStepSize)
            {
                aryPosOut.Add(Vector3.Lerp(posOld, posNew, distAccum / dist));
            }
			distAccum -= dist;
            posOld = posNew;
        }

		// Falls back to the midpoint of the first and last input points when no sample landed, so
		// later steps always have a point.
		if (aryPosOut.Count == 0)
		{
			aryPosOut.Add((aryPosIn[0] + aryPosIn[aryPosIn.Count - 1]) * 0.5f);
		}
        
		// swap in/out point array pointers
		List<Vector3> tmp = aryPosIn;
		aryPosIn = aryPosOut;
		aryPosOut = tmp;

        // Each point's z becomes the heading to the next point, and the last copies the one before
        // it. Interior headings are then averaged with the incoming heading through RadLerp, so a
        // turn is split across the corner.
        posOld = aryPosIn[0];
        for (int iPos = 1; iPos < aryPosIn.Count; iPos++)
        {
            Vector3 posNew = aryPosIn[iPos];
            float rad = Mathf.Atan2(posNew.y - posOld.y, posNew.x - posOld.x);
            posOld.z = rad;
            aryPosIn[iPos - 1] = posOld;
            posOld = posNew;
        }

        Vector3 posFinal = aryPosIn[aryPosIn.Count - 1];
        posFinal.z = aryPosIn[Mathf.Max(0, aryPosIn.Count - 2)].z;
        aryPosIn[aryPosIn.Count - 1] = posFinal;

        float radOld = aryPosIn[0].z;
        for (int iPos = 1; iPos < aryPosIn.Count - 1; iPos++)
        {
            Vector3 posNew = aryPosIn[iPos];            
            float radNew = posNew.z;
            posNew.z = RadLerp(radOld, radNew, 0.5f);
            aryPosIn[iPos] = posNew;
            radOld = radNew;
        }

		// if we ended with a differing output array, do a deep copy to aryPosInOut
		if ((object)aryPosIn != (object)aryPosInOut)
		{
			aryPosInOut.Clear();
			aryPosInOut.AddRange(aryPosIn);
		}
    }

    void OnDrawGizmos()
    {
        // Draws the points as a blue polyline in world space, with start in black and end in red,
        // once any points exist.
        if (m_aryPos != null && m_aryPos.Count > 0)
        {
            Gizmos.color = Color.blue;
            Vector3 posOld = transform.TransformPoint(m_aryPos[0]);
            for (int iPos = 1; iPos < m_aryPos.Count; iPos++)
            {
                Vector3 posNew = transform.TransformPoint(m_aryPos[iPos]);
                Gizmos.DrawLine(posOld, posNew);
                posOld = posNew;
            }
            
            Gizmos.color = Color.black;
            Gizmos.DrawWireSphere(transform.TransformPoint(start), 10);

            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(transform.TransformPoint(end), 10);
        }
    }
}
