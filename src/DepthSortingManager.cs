/*
 * Each LateUpdate runs the four sorting passes in a fixed order, but skips while the world clock
 * is paused unless ForceUpdateOneTime was called, in which case that one pass runs and clears the
 * flag.
 */
using UnityEngine;

public class DepthSortingManager : MonoBehaviour
{
	static bool s_fForceUpdate;

	public static void ForceUpdateOneTime()
	{
		s_fForceUpdate = true;
	}

	public static bool willUpdateOneTime
	{
		get { return s_fForceUpdate; }
	}

	void LateUpdate()
	{
		if(s_fForceUpdate)
		{
			s_fForceUpdate = false;
		}
		else if(ClockState.IsPaused(ClockState.Clock.World))
			return;

		DepthSortingElement.UpdateAll();
		SelfDepthSorter.UpdateAll();
		CanvasSelfDepthSorter.UpdateAll();

		ManualDepthSorter.UpdateAll();
	}
}
