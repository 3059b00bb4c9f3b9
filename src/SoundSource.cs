/*
 * Plays positional sounds parented to this object and returns finished sources to SoundPlayer.
 * Update walks the sources backwards so that removing one keeps the remaining indices valid. It
 * also resumes world-clock sounds on the first frame after a pause ends.
 */
using UnityEngine;
using System.Collections.Generic;

public class SoundSource : MonoBehaviour
{
	private List<AudioSource> m_aryAsrc = new List<AudioSource>();
	private bool m_fPaused;

	public void PlaySoundPositional(string strName, Vector2 pitchRange)
	{
		PlaySoundPositional(strName, 1f, 1f + pitchRange.Rand(), fPauseWithWorldClock: true);
	}

	public void PlaySoundPositional(string strName, float gVolume, float gPitch, bool fPauseWithWorldClock)
	{
		AudioSource asrc = SoundPlayer.instance.AsrcGetPositional(strName);

		if (asrc == null)
			return;

		m_aryAsrc.Add(asrc);

		// Move the asrc to us
		asrc.transform.SetParent(transform, worldPositionStays: false);
		asrc.loop = false;
		asrc.volume = gVolume;
		asrc.pitch = gPitch;
		// Update relies on this flag to tell which sources follow the world clock.
		asrc.ignoreListenerPause = !fPauseWithWorldClock;
		asrc.bypassReverbZones = !fPauseWithWorldClock;

		asrc.Play();
	}

	public void StopSounds()
	{
		for (int nAsrc = 0; nAsrc < m_aryAsrc.Count; ++nAsrc)
		{
			AudioSource asrc = m_aryAsrc[nAsrc];

			asrc.Stop();
		}
	}

	void Update()
	{
		bool fPaused = ClockState.IsPaused(ClockState.Clock.World);

		for (int nAsrc = m_aryAsrc.Count - 1; nAsrc >= 0; --nAsrc)
		{
			AudioSource asrc = m_aryAsrc[nAsrc];

			if (!asrc.ignoreListenerPause)
			{
				// A source that is paused reports that it is not playing, so skipping it keeps it
				// from being released during a pause.
				if (fPaused)
					continue;

				// On the first frame after a pause it only resumes; the release check waits until
				// the next frame.
				if (m_fPaused)
				{
					asrc.UnPause();
					continue;
				}
			}

			if (!asrc.isPlaying)
			{
				SoundPlayer.instance.ReleasePositional(asrc);

				m_aryAsrc.RemoveAt(nAsrc);
			}
		}

		m_fPaused = fPaused;
	}
}
