/*
 * While its animator state is active, plays one sound per interval on the world clock, choosing
 * between sounds and interiorSounds by the animator's interior flag and never repeating the
 * previous pick. Outside combat, objects without a BodyBuilderPlayer parent play through a
 * positional SoundSource; otherwise a kept SoundPlayer handle is used when forceStopOnExit is set,
 * and a one-shot sound when it is not. State exit and disable both stop forced sounds.
 */
using System;
using UnityEngine;

using Random = UnityEngine.Random;

/// <summary>
/// Plays a rotating set of sounds on an interval while it's active.
/// </summary>
public class FoleyLoop : StateMachineBehaviour
{
	public bool switchOnInterior;
	public string[] sounds;
	public string[] interiorSounds;
	public Vector2 pitchRange;
	public float interval = 0.0f;
	public float initialDelay = 0.0f;
	public bool forceStopOnExit = false;
	double m_tNext;
	int m_iStrPrev=0;
	bool m_fPositional = false;

	SoundPlayer.SoundHandle m_sndhForceStop = null;
	SoundSource m_sndsrc;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		m_fPositional = !CombatState.isActive && animator.GetComponentInParent<BodyBuilderPlayer>() == null;

		double tNext = ClockState.T(ClockState.Clock.World) + initialDelay;

		// Without forceStopOnExit, a re-entry never moves the schedule earlier, so quick
		// back-and-forth transitions cannot cut short a wait that is already scheduled.
		if (forceStopOnExit || tNext >= m_tNext)
		{
			// don't overwrite state change queue
			m_tNext = tNext;
		}
	}

	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if (sounds == null || sounds.Length == 0) return;

		if (ClockState.T(ClockState.Clock.World) >= m_tNext)
		{
			// Advancing from the scheduled time rather than from now keeps the cadence fixed;
			// after a long stall, one sound plays per update until m_tNext catches up.
			m_tNext += interval;
			string[] aStr = (switchOnInterior && animator.GetBool("interior")) ? interiorSounds : sounds;
			if (aStr == null || aStr.Length == 0) return;

			// choose a new sound that isn't the same as last time
			int n = aStr.Length;
			// Adding 1 to n-1 to the previous index always skips it: with n=4 and a previous index
			// of 2, the pick is 3, 0 or 1.
			int iStr = (m_iStrPrev + Random.Range(1, n)) % n;
			m_iStrPrev = iStr;

			if (m_fPositional)
			{
				// Find sound source
				m_sndsrc = animator.GetComponentInParent<SoundSource>();
				// Add one if missing
				if (m_sndsrc == null)
				{
					m_sndsrc = animator.gameObject.AddComponent<SoundSource>();
				}

				m_sndsrc.PlaySoundPositional(aStr[iStr], pitchRange);
			}
			else if (forceStopOnExit)
			{
				if (m_sndhForceStop != null)
				{
					// The previous handle is released before a new one replaces it, so only the
					// latest sound stays tracked for stopping.
					m_sndhForceStop.Release(false);
				}

				m_sndhForceStop = SoundPlayer.instance.SndhCreate(aStr[iStr]);
				m_sndhForceStop.PlayShifted(1.0f + Random.Range(pitchRange.x, pitchRange.y));
			}
			else
			{
				SoundPlayer.instance.PlaySoundShifted(aStr[iStr], 1.0f + Random.Range(pitchRange.x, pitchRange.y));
			}
		}
	}

	public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		EndSounds();
	}

	void EndSounds()
	{
		if (m_sndhForceStop != null)
		{
			m_sndhForceStop.Stop();
			m_sndhForceStop.Release(true);
			m_sndhForceStop = null;
		}

		if (forceStopOnExit && m_sndsrc != null)
		{
			m_sndsrc.StopSounds();
		}
	}

	void OnDisable()
	{
		EndSounds();
	}
}
