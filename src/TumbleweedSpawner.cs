/*
 * Keeps at most maxAtOneTime tumbleweeds crossing an x range. It destroys each one that reports
 * isDone. It spawns at most one per frame once frequency seconds of world time have passed since
 * the last spawn or removal. The range is the fixed one, the Waa geometry widened by a diameter
 * each side, or 0..1024.
 */
using System.Collections.Generic;
using UnityEngine;

public class TumbleweedSpawner : MonoBehaviour
{
	public float frequency = 1.0f;
	public int maxAtOneTime = 1;
    public bool useFixedXRange = false;
	public Vector2 fixedXRange = Vector2.up;
	public Vector2 zRange = Vector2.zero;
    public Tumbleweed weedPrefab = null;
    
    private double m_tNextSpawn;
    private List<Tumbleweed> m_aryWeed = new List<Tumbleweed>();
	private Vector2 m_xRange;

	private void Start()
	{
		if (weedPrefab == null)
		{
			gameObject.SetActive(false);
			return;
		}
		PushNextSpawn();
        if (useFixedXRange)
        {
            m_xRange.x = fixedXRange.x;
            m_xRange.y = fixedXRange.y;
        }
        else if (Waa.instance != null)
        {
            // Widened by a full diameter each side of the scene geometry.
            m_xRange.x = Waa.instance.leftGeom - weedPrefab.radius * 2.0f;
            m_xRange.y = Waa.instance.rightGeom + weedPrefab.radius * 2.0f;
        }
        else
        {
            m_xRange.x = 0.0f;
            m_xRange.y = 1024.0f;
        }
	}

    private void PushNextSpawn()
    {
        m_tNextSpawn = ClockState.T(ClockState.Clock.World) + frequency;
    }
	
	private void Update ()
	{
		#region Skip if singleton service is paused

		float dt = ClockState.Dt(ClockState.Clock.World);
		// A stopped world clock pauses both cleanup and spawning.
		if (dt <= 0.0f)
			return;

		#endregion // Skip if singleton service is paused

		// Destroy any that are done
		for (int i = m_aryWeed.Count-1; i >= 0; i--)
		{
			// Walking backwards keeps unvisited indices valid after RemoveAt.
			Tumbleweed weed = m_aryWeed[i];
			if (weed.isDone)
			{
				m_aryWeed.RemoveAt(i);
				Destroy(weed.gameObject);
            
                // Each removal restarts the spawn delay.
                PushNextSpawn();
            }
		}

        // Create new tumbleweeds
        if (m_aryWeed.Count < maxAtOneTime)
        {
            if (ClockState.T(ClockState.Clock.World) >= m_tNextSpawn)
            {
                Tumbleweed weed = Object.Instantiate(weedPrefab);
				weed.transform.SetParent(transform, false);
				// Starts at the left edge, with depth varied within zRange.
				weed.transform.position = new Vector3(m_xRange.x, transform.position.y, transform.position.z
					+ UnityEngine.Random.Range(zRange.x, zRange.y));
				// Overrides the prefab's range so the weed stops at this spawner's right edge.
				weed.xRange = m_xRange;
                m_aryWeed.Add(weed);
                PushNextSpawn();
            }
        }
	}

	void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.green;
        // In edit mode m_xRange is unset, so the default range is shown.
        Vector2 v = Application.isPlaying ? m_xRange : new Vector2(0.0f, 1024.0f);
		Vector3 dvMin = new Vector3(v.x, 0.0f, transform.position.z + zRange.x);
		Vector3 dvMax = new Vector3(v.y, 0.0f, transform.position.z + zRange.y);
		Gizmos.DrawWireCube((dvMin + dvMax)*0.5f, dvMax-dvMin);
	}
}
