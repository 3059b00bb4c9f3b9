/*
 * Keeps a Canvas drawn in step with a Renderer by copying its sorting layer and sorting order plus
 * an offset. Instances register in a static list on Start and remove themselves on destroy. The
 * static UpdateAll walks that list and applies each one.
 */
using System.Collections.Generic;
using UnityEngine;

public class CanvasSelfDepthSorter : MonoBehaviour
{
    public Renderer parent;
    public int orderOffset = 0;

    Canvas m_canvas;

	static List<CanvasSelfDepthSorter> s_aryCsds;

    void Start()
    {
        if (s_aryCsds == null)
            s_aryCsds = new List<CanvasSelfDepthSorter>();
        s_aryCsds.Add(this);
        m_canvas = GetComponent<Canvas>();
    }

    void OnDestroy()
    {
        if (s_aryCsds != null)
            s_aryCsds.Remove(this);
    }
	
    public static void UpdateAll()
    {
        if (s_aryCsds == null)
            return;
        int cCsd = s_aryCsds.Count;
        if (cCsd == 0)
            return;
        // Walks backward so slots can be filled from the tail and the list trimmed once after the
        // loop.
        for (int iCsd = cCsd-1; iCsd >= 0; iCsd--)
        {
            var csd = s_aryCsds [iCsd];
            if(csd == null)
            {
                s_aryCsds[iCsd] = s_aryCsds[cCsd-1];
                cCsd--;
            }
            csd.OnUpdate();
        }
        if(cCsd < s_aryCsds.Count)
            s_aryCsds.RemoveRange(cCsd, s_aryCsds.Count - cCsd);
    }

    public void OnUpdate()
    {
		if(m_canvas != null && parent != null)
        {
			// For example, a parent order of 5 with orderOffset 1 draws the canvas at 6 on the
			// same layer.
			m_canvas.sortingOrder = parent.sortingOrder + orderOffset;
			m_canvas.sortingLayerID = parent.sortingLayerID;
		}
    }
}
