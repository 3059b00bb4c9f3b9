/*
 * Applies a fixed sorting layer, chosen by depth group, and sorting order to its renderer;
 * instances register in a static list on Start and leave it on destroy, and nothing applies until
 * UpdateAll runs.
 */
using System;
using UnityEngine;

public class ManualDepthSorter : MonoBehaviour {
	public DepthSortingElement.DepthGroup depthGroup;
	public int orderInGroup;

	Renderer m_rend;
	static System.Collections.Generic.List<ManualDepthSorter> s_aryMds;

	void Start() {
		if (s_aryMds == null) {
			s_aryMds = new System.Collections.Generic.List<ManualDepthSorter>();
		}
		s_aryMds.Add(this);

		m_rend = GetComponent<Renderer>();
	}

	void OnDestroy() {
		if (s_aryMds != null) {
			s_aryMds.Remove(this);
		}
	}

	public static void UpdateAll() {
		if (s_aryMds == null) {
			return;
		}
		var cmds = s_aryMds.Count;
		if (cmds == 0) {
			return;
		}

		// Walks backward; a destroyed entry is overwritten by the entry at the end of the live
		// count, the count shrinks, and trailing slots are trimmed after the loop.
		for (var imds = cmds - 1; imds >= 0; imds--) {
			var mds = s_aryMds[imds];
			if (mds == null) {
				// don't bother filling in empty slots, just move the last mds
				s_aryMds[imds] = s_aryMds[cmds - 1];
				cmds--;
			}
			mds.OnUpdate();
		}

		// remove unfilled empty slots
		if (cmds < s_aryMds.Count) {
			s_aryMds.RemoveRange(cmds, s_aryMds.Count - cmds);
		}
	}

	public void OnUpdate() {
		if (m_rend != null) {
			m_rend.sortingOrder = orderInGroup;
			m_rend.sortingLayerName = DepthSortingElement.s_mpDgroupLayerName[(int)depthGroup];
		}
	}
}
