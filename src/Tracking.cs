using UnityEngine;

/// <summary>
/// Analytics: counts how many players do a thing (script op "tracking"). No analytics service is
/// connected, so the count goes to the log.
/// </summary>
public static class Tracking {
	public static void Log(string strEvent, int cEvents) {
		Debug.Log("Tracking: " + strEvent + " +" + cEvents);
	}
}
