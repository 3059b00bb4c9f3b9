/*
 * Copies a parent renderer's sorting layer, and its sorting order plus orderOffset, onto this
 * object's renderer. Every instance joins a static list, and UpdateAll walks that list once per
 * pass. OnUpdate first updates the parent's own sorter, so a whole chain settles in one pass. A
 * shared pass counter stops any sorter from running twice in the same pass.
 */
using System.Collections.Generic;
using UnityEngine;

public class SelfDepthSorter : MonoBehaviour {
	public Renderer	parent;
	public int orderOffset;

	Renderer m_rend;
	Renderer m_rendParentLast;
	SelfDepthSorter m_sdsParentLast;

	static List<SelfDepthSorter> s_arySds;
	static int s_nUpdate;
	int m_nUpdate = -1;

	void Start() {
		if( s_arySds == null) {
			s_arySds = new List<SelfDepthSorter>();
		}
		s_arySds.Add( this);
		m_rend = GetComponent<Renderer>();
	}

	void OnDestroy() {
		s_arySds.Remove( this);
	}

	static public void UpdateAll() {
		if( s_arySds == null) {
			return;
		}
		int nSds = s_arySds.Count;
		if( nSds == 0) {
			return;
		}
		// The counter wraps at 1000; m_nUpdate starts at -1, so it can never match the counter on
		// the first pass.
		s_nUpdate = ++s_nUpdate%1000;
		for( int i = nSds-1; i >= 0; --i) {
			SelfDepthSorter sds = s_arySds[i];
			if( sds == null) {
				s_arySds[i] = s_arySds[ (nSds--)-1];
			}
			sds.OnUpdate();
		}
		if( nSds < s_arySds.Count) {
			s_arySds.RemoveRange( nSds, s_arySds.Count - nSds);
		}
	}

	public void OnUpdate() {
		if( m_nUpdate == s_nUpdate) {
			return;
		}
		m_nUpdate = s_nUpdate;
		if( m_rend == null) {
			return;
		}
		if( parent == null) {
			m_rendParentLast = null;
			m_sdsParentLast = null;
			return;
		}
		// The parent's sorter is looked up again only when the parent reference changes.
		if( m_rendParentLast != parent) {
			m_rendParentLast = parent;
			m_sdsParentLast = m_rendParentLast.GetComponent<SelfDepthSorter>();
		}
		if( m_sdsParentLast != null) {
			// The parent is updated first, so its order is current before it is copied.
			m_sdsParentLast.OnUpdate();
		}
		m_rend.sortingLayerID = m_rendParentLast.sortingLayerID;
		m_rend.sortingOrder = m_rendParentLast.sortingOrder + orderOffset;
	}
}
