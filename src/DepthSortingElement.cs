/*
 * Assigns render sorting layers and orders for groups of objects. Each element registers in a
 * static per-group list at Start and leaves it on destroy. When an update is requested, or on
 * every frame with alwaysUpdate, LateUpdate collects the child renderers and sets their layer by
 * group; with retainZ off it also sorts them by depth and flattens them onto the element's local z
 * plane. The static UpdateAll, driven by DepthSortingManager, sorts each group's elements by depth
 * and hands out increasing sortingOrder values, one per element with retainZ, else one per
 * renderer.
 */
using System.Collections.Generic;
using UnityEngine;


public class DepthSortingElement : MonoBehaviour
{
	public DepthGroup depthGroup = DepthGroup.Elements;
	public bool retainZ = true;
	public bool alwaysUpdate;

	List<Renderer> m_aryRend = new List<Renderer>();

	bool m_fNeedsUpdate;
	Vector3 m_nrmRef;

	void Start()
	{
		if(s_aaryDse == null)
		{
			// None is the last enum value, so it is excluded and groups 0 to 6 map directly to
			// list indexes.
			int cdg = System.Enum.GetValues(typeof(DepthGroup)).Length - 1;
			s_aaryDse = new List<DepthSortingElement>[cdg];
			for(int iDg = 0; iDg < cdg; iDg++)
				s_aaryDse[iDg] = new List<DepthSortingElement>();
		}

		// The group is read once here; changing depthGroup later does not move the element to
		// another list.
		if(depthGroup != DepthGroup.None)
			s_aaryDse[(int)depthGroup].Add(this);

		RequestUpdate();
	}

	public void RequestUpdate()
	{
		m_fNeedsUpdate = true;
	}

	void OnDestroy()
	{
		// Removing from every list covers any group the element was registered in.
		for(int iDg = 0; iDg < s_aaryDse.Length; iDg++)
		{
			s_aaryDse[iDg].Remove(this);
		}
	}

	void LateUpdate()
	{
		if(depthGroup == DepthGroup.None)
			return;

		// While the world clock is paused the request stays pending unless a forced pass is due.
		if(!DepthSortingManager.willUpdateOneTime && ClockState.IsPaused(ClockState.Clock.World))
			return;

		if(alwaysUpdate || m_fNeedsUpdate)
		{
			m_fNeedsUpdate = false;
			UpdateSelf();
		}
	}

	/// <summary>
	/// Sorts the half-open range [iMic, iMac) in descending order of position along m_nrmRef, using
	/// the middle element as pivot; anything greater than or equal to the pivot is swapped to the
	/// front.
	/// </summary>
	void QsortRenderers(int iMic, int iMac)
	{
		// No need to sort one element
		if(iMic >= iMac - 1)
			return;

		// quicksort it up.
		int iPivotMove = (iMic + iMac) / 2;
		Renderer rendPivot = m_aryRend[iPivotMove];
		float valPivot = Vector3.Dot(m_nrmRef, rendPivot.transform.position);

		// Move the pivot to the end of the array.
		m_aryRend[iPivotMove] = m_aryRend[iMac - 1];
		m_aryRend[iMac - 1] = rendPivot;

		int iPivotHome = iMic;
		for(int i = iMic; i < iMac - 1; ++i)
		{
			Renderer rendLoop = m_aryRend[i];

			int iCompare = Vector3.Dot(m_nrmRef, rendLoop.transform.position).CompareTo(valPivot);
			if(iCompare >= 0)
			{
				// swap it in, move pivot home pos up.
				Renderer aSwap = m_aryRend[iPivotHome];
				m_aryRend[iPivotHome] = rendLoop;
				m_aryRend[i] = aSwap;
				iPivotHome++;
			}
		}

		// Move pivot back home
		m_aryRend[iMac - 1] = m_aryRend[iPivotHome];
		m_aryRend[iPivotHome] = rendPivot;

		QsortRenderers(iMic, iPivotHome);
		QsortRenderers(iPivotHome + 1, iMac);
	}

	/// <summary>
	/// Indexed by (int)depthGroup, so it must follow the enum order; None has no entry, and
	/// UpdateSelf only runs after the None check.
	/// </summary>
	public static string[] s_mpDgroupLayerName = new string[7]
	{
		"Background",
		"Terrain",
		"Elements",
		"Foreground",
		"Letterbox",
		"FloorElements",
		"BackWallElements"
	};

	void UpdateSelf()
	{
		// Fills the reused list with renderers on this object and its children, inactive ones
		// included unless alwaysUpdate is set.
		GetComponentsInChildren<Renderer>(!alwaysUpdate, m_aryRend);

		if(!retainZ)
		{
			// The 2.5D coordinate one unit towards the camera is (0,0,-1).
			m_nrmRef = transform.forward;
			// Flipped so the reference always points away from the camera, per the (0,0,-1)
			// convention, making the farthest renderer sort first.
			if(m_nrmRef.z < 0)
				m_nrmRef = -m_nrmRef;

			QsortRenderers(0, m_aryRend.Count);
		}

		Transform tSelf = transform;

		int c = m_aryRend.Count;
		for(int ir = 0; ir < c; ir++)
		{
			Renderer rend = m_aryRend[ir];
			rend.sortingLayerName = s_mpDgroupLayerName[(int)depthGroup];
			if(!retainZ)
			{
				Transform tRend = rend.transform;

				// After flattening, draw order comes only from sortingOrder, not from z.
				Vector3 pos = tSelf.InverseTransformPoint(tRend.position);
				pos.z = 0;
				tRend.position = tSelf.TransformPoint(pos);
			}
		}
	}

	public enum DepthGroup
	{
		Background = 0,
		Terrain = 1,
		Elements = 2,
		Foreground = 3,
		Letterbox = 4,
		FloorElements = 5,
		BackWallElements = 6,
		None = 7
	}

	void OnTransformChildrenChanged()
	{
		RequestUpdate();
	}

	// used static to perform faster quicksorting.
	static List<DepthSortingElement>[] s_aaryDse;
	/// <summary>
	/// Set only for the duration of a QsortDses call so the recursion need not pass the list
	/// around.
	/// </summary>
	static List<DepthSortingElement> s_aryDse;
	static Vector3 s_nrmRef;
	static void QsortDses(int iMic, int iMac)
	{
		// No need to sort one element
		if(iMic >= iMac - 1)
			return;

		// quicksort it up.
		int iPivotMove = (iMic + iMac) / 2;
		DepthSortingElement rendPivot = s_aryDse[iPivotMove];
		float valPivot = Vector3.Dot(s_nrmRef, rendPivot.transform.position);

		// Move the pivot to the end of the array.
		s_aryDse[iPivotMove] = s_aryDse[iMac - 1];
		s_aryDse[iMac - 1] = rendPivot;

		int iPivotHome = iMic;
		for(int i = iMic; i < iMac - 1; ++i)
		{
			DepthSortingElement rendLoop = s_aryDse[i];

			int iCompare = Vector3.Dot(s_nrmRef, rendLoop.transform.position).CompareTo(valPivot);
			if(iCompare >= 0)
			{
				// swap it in, move pivot home pos up.
				DepthSortingElement aSwap = s_aryDse[iPivotHome];
				s_aryDse[iPivotHome] = rendLoop;
				s_aryDse[i] = aSwap;
				iPivotHome++;
			}
		}

		// Move pivot back home
		s_aryDse[iMac - 1] = s_aryDse[iPivotHome];
		s_aryDse[iPivotHome] = rendPivot;

		QsortDses(iMic, iPivotHome);
		QsortDses(iPivotHome + 1, iMac);
	}

	public static void UpdateAll()
	{
		if(s_aaryDse == null)
			return;

		for(int iDg = 0; iDg < s_aaryDse.Length; iDg++)
		{
			var ary = s_aaryDse[iDg];
			if(ary.Count == 0)
				continue;

			var dg = (DepthGroup)iDg;

			// Only the Elements group sorts along the camera's forward, preferring the world
			// camera over the main one; other groups use world forward.
			if(dg == DepthGroup.Elements)
			{
				var cam = UpRender.worldCamera;
				if(cam == null)
					cam = UpRender.mainCamera;
				
				if(cam != null)
					s_nrmRef = cam.transform.forward;
				else
					s_nrmRef = Vector3.forward;
			}
			else
				s_nrmRef = Vector3.forward;

			s_aryDse = ary;
			QsortDses(0, ary.Count);
			s_aryDse = null;

			// Restarts at zero for each group; elements sorted first, the farthest, get the lowest
			// orders and so draw behind.
			int iRefDepthMinZ = 0;
			for(int iDse = 0; iDse < ary.Count; iDse++)
			{
				DepthSortingElement dse = ary[iDse];
				if(dse == null)
					continue;

				// Elements whose UpdateSelf has not run yet have no renderers and use up no order
				// values.
				if(dse.m_aryRend == null || dse.m_aryRend.Count == 0)
					continue;

				if(dse.retainZ)
				{
					for(int i = 0, c = dse.m_aryRend.Count; i < c; i++)
					{
						var ren = dse.m_aryRend[i];
						if(ren == null)
							continue;

						ren.sortingOrder = iRefDepthMinZ;
					}
					iRefDepthMinZ++;

				}
				else
				{
					// The depth group should be sorted based on children.
					for(int i = 0, c = dse.m_aryRend.Count; i < c; i++)
					{
						var ren = dse.m_aryRend[i];
						if(ren == null)
							continue;

						ren.sortingOrder = iRefDepthMinZ;
						iRefDepthMinZ++;
					}
				}
			}


		}
	}
}
