/*
 * Produces count rotating beams spaced evenly around the circle, turning at rotateSpeed per second
 * of world time since Awake. Each beam cycles through fade-in, on, fade-out and off spans, offset
 * in time by phaseMultiplier per beam index.
 */
using UnityEngine;

public class DiscoLight : LightSource
{
	public int count = 1;
	public Texture texture;
	public Vector2 pivot;
	public float beamWidth = 10;
	public int rotateSpeed;
	public float phaseMultiplier = 1;
	public float fadeInTime = .5f;
	public float onTime;
	public float fadeOutTime = .5f;
	public float offTime;

	double m_tStart;

	public void Awake()
	{
		m_tStart = ClockState.T(ClockState.Clock.World);
	}

	public override int LightCount()
	{
		return count;
	}

	public override LightInfo Light(int iLight)
	{
		float t = (float)(ClockState.T(ClockState.Clock.World) - m_tStart);
		float tCycle = fadeInTime + onTime + fadeOutTime + offTime;

		LightInfo li;

		li.kind = LightKind.Disco;
		li.texture = texture;
		li.textureRect = new Rect(0, 0, 1, 1);
		li.pivot = pivot;
		// With count 4, beam 1 starts 90 degrees ahead of beam 0.
		li.direction = t * rotateSpeed + 360f * iLight / count;

		float tPhase = t + iLight * phaseMultiplier;
		tPhase /= tCycle;
		// Wraps time into one cycle: with spans 0.5, 0, 0.5, 0 the cycle is 1, so t = 2.3 gives
		// phase 0.3.
		tPhase -= Mathf.Floor(tPhase);
		tPhase *= tCycle;

		// For phase 0.3 this gives min(1, 0.6, 1.4) = 0.6, still fading in; the second term
		// reaches zero at the end of fade-out.
		li.alpha = Mathf.Min(1, Mathf.Min(
		                         tPhase / fadeInTime,
		                         (tCycle - offTime - tPhase) / fadeOutTime));

		li.width = beamWidth;
		li.length = 0;

		return li;
	}
}
