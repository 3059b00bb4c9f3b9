using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds an element's shadow casters and the height their shadows fall on when shadows are cast
/// from the bottom (WestOfLoathing.SHADOW_CAST_FROM_BOTTOM): the group's lowest point, which
/// rises at once but sinks no faster than SHADOW_GROUP_Y_MAX_SINK_RATE units a second, so moving
/// parts don't make the shadows jump.
/// </summary>
public class ShadowGroup : MonoBehaviour {
	List<ShadowCaster> m_aryCaster = new List<ShadowCaster>();
	bool m_fHasFloor;

	public float yFloor { get; private set; }

	public void AddShadow(ShadowCaster caster) {
		m_aryCaster.Add(caster);
		caster.group = this;
	}

	void LateUpdate() {
		float yMin = float.MaxValue;
		foreach (ShadowCaster caster in m_aryCaster) {
			if (caster != null && caster.hasShadow) {
				yMin = Mathf.Min(yMin, caster.yBottom);
			}
		}
		if (yMin == float.MaxValue) {
			return;
		}
		float yFloorSunk = yFloor - WestOfLoathing.SHADOW_GROUP_Y_MAX_SINK_RATE * ClockState.Dt(ClockState.Clock.World);
		yFloor = !m_fHasFloor || yMin > yFloor ? yMin : Mathf.Max(yMin, yFloorSunk);
		m_fHasFloor = true;
	}
}
