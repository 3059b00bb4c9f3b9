using System;
using UnityEngine;

using Random = UnityEngine.Random;

// Coordinates sound with animations. Moved out of EncounterState because can also be used on
// Graal characters (we will call directly instead of sending messages.)
//
public class Foley : StateMachineBehaviour
{
	/// <summary>
	/// time is in seconds within one loop of the state. With variants above 1, a two-digit 1-based
	/// suffix is added: clip "step" with 3 variants plays "step01" to "step03".
	/// </summary>
	[Serializable]
	public struct Sound
	{
		public string clip;
		public int variants;
		public float time;
		public float volumeShift;
		public float pitchShift;
	}

	public bool switchOnInterior;
	public Sound[] sounds;
	public Sound[] interiorSounds;
	public bool forceStopOnExit;

	bool m_fInterior;
	Sound[] m_aSound;
	int m_iSoundNext = 0;
	SoundSource m_sndsrc;
	SoundPlayer.SoundHandle[] m_aSndh;
	bool m_fPositional;
	float m_uLast;

	int m_refcount;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		PushRef();

		// If we're already playing something we should end it now.
		EndSounds(false);

		// Sounds are positional only outside combat and when there is no BodyBuilderPlayer above
		// the animator. Otherwise they go through SoundPlayer.
		m_fPositional = !CombatState.isActive && animator.GetComponentInParent<BodyBuilderPlayer>() == null;

		Sound[] aSoundChoice = null;
		if (switchOnInterior && animator.GetBoolSafe("interior", false))
		{
			aSoundChoice = interiorSounds;
		}
		else
		{
			aSoundChoice = sounds;
		}

		if (aSoundChoice != null)
		{
			m_aSound = new Sound[aSoundChoice.Length];
			Array.Copy(aSoundChoice, m_aSound, aSoundChoice.Length);

			// A sorted copy lets the update step through sounds in time order with one index, and
			// leaves the inspector array unchanged.
			Array.Sort(m_aSound, (snd0, snd1) => { return snd0.time.CompareTo(snd1.time); });

			if (!m_fPositional && forceStopOnExit)
			{
				// Handles are kept across entries only while the count matches. Otherwise they are
				// released and reallocated.
				if (m_aSndh != null && m_aSndh.Length != m_aSound.Length)
				{
					EndSounds(true);
				}

				if (m_aSndh == null)
				{
					m_aSndh = new SoundPlayer.SoundHandle[m_aSound.Length];
				}
			}
		}

		m_iSoundNext = 0;

		m_uLast = 0;
	}

	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Check if we are out of sounds
		if (m_aSound == null) return;

		// Keeps only the fraction of a looping state's time: normalizedTime 2.3 gives u = 0.3.
		float u = stateInfo.normalizedTime - Mathf.Floor(stateInfo.normalizedTime);

		// When u drops, the loop has wrapped, so sounds start again from the first.
		if (u < m_uLast) m_iSoundNext = 0;

		m_uLast = u;
		float t = u * stateInfo.length;

		// A while loop, so that several sounds crossing their time in one frame all play.
		while (m_iSoundNext < m_aSound.Length && t >= m_aSound[m_iSoundNext].time)
		{
			// Select clip with variant
			string str = m_aSound[m_iSoundNext].clip;
			int variants = m_aSound[m_iSoundNext].variants;

			if (variants > 1)
			{
				// Resulting clip names are one-based
				str += string.Format("{0:00}", Random.Range(0, variants) + 1);
			}

			float gVolume = 1.0f + m_aSound[m_iSoundNext].volumeShift;
			float gPitch = 1.0f + m_aSound[m_iSoundNext].pitchShift;

			if (m_fPositional)
			{
				// Find sound source
				m_sndsrc = animator.GetComponentInParent<SoundSource>();
				// Add one if missing
				if (m_sndsrc == null)
				{
					m_sndsrc = animator.gameObject.AddComponent<SoundSource>();
				}

				m_sndsrc.PlaySoundPositional(str, gVolume, gPitch, true);
			}
			else if (forceStopOnExit)
			{
				// There is one handle per sound slot. Replaying a slot first stops its previous
				// playback.
				if (m_aSndh[m_iSoundNext] == null)
				{
					m_aSndh[m_iSoundNext] = SoundPlayer.instance.SndhCreate(str);
				}
				else
				{
					m_aSndh[m_iSoundNext].Stop();
				}
				m_aSndh[m_iSoundNext].volume = gVolume;
				m_aSndh[m_iSoundNext].PlayShifted(gPitch);
			}
			else
			{
				SoundPlayer.instance.PlaySound(str, gVolume, gPitch, true);
			}

			m_iSoundNext++;
		}
	}

	public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		PopRef();

		if (m_refcount == 0)
		{
			EndSounds(true);
		}
	}

	// When two Foleys are active at once, only the last exit ends the sounds.

	void PushRef()
	{
		m_refcount++;
	}

	void PopRef()
	{
		m_refcount--;
		if (m_refcount < 0)
		{
			m_refcount = 0;
		}
	}

	/// <summary>
	/// Does nothing unless forceStopOnExit. With fFree false, sounds are stopped but handles are
	/// kept for reuse.
	/// </summary>
	void EndSounds(bool fFree)
	{
		if (forceStopOnExit)
		{
			if (m_aSndh != null)
			{
				for (int i = 0; i < m_aSndh.Length; i++)
				{
					if (m_aSndh[i] == null) continue;

					m_aSndh[i].Stop();
					if (fFree)
					{
						// Note that depending on the order these run in, another instance of
						// Foley might have started playing a sound between Stop() and
						// Release(). Engine's pretty chill about that, though.
						m_aSndh[i].Release(true);
					}
				}

				if (fFree)
				{
					m_aSndh = null;
				}
			}

			if (m_sndsrc != null)
			{
				m_sndsrc.StopSounds();
			}
		}
	}

	void OnDisable()
	{
		EndSounds(true);
		m_refcount = 0; // no more sneaking
	}
}
