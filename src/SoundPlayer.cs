/*
 * Runs the game's audio from one shared player object, created on first use when none exists. It
 * keeps separate sets of AudioSources: a pool of one-shot effects that reserved handles can also
 * draw from, ambient loops, two music sources that crossfade, and positional sources. Every
 * LateUpdate it returns released sources to the pool, re-reads the command and UI sound tables
 * when the model load count changes, and advances queued sound sequences. The same pass fades out
 * the music source that is no longer current and sets the mixer snapshot, SFX and music levels and
 * pitch shift. SoundHandle finalizers queue their sources in a locked static list that LateUpdate
 * drains on the main thread.
 */
using UnityEngine;
using UnityEngine.Audio;
using System;
using System.Collections.Generic;

#pragma warning disable 0660, 0661

public class SoundPlayer : MonoBehaviour
{
	const string MIXER_GROUP_SFX = "SFX";
	const string MIXER_GROUP_MUSIC = "Music";
	/// <summary>
	/// Exposed mixer parameter names passed to SetFloat and GetFloat; they must match the mixer
	/// asset.
	/// </summary>
	const string MIXER_LEVEL_SFX = "SFX_level";
	const string MIXER_LEVEL_MUSIC = "music_level";
	const string MIXER_PITCH_SHIFT = "pitch_shift";
	const string DEFAULT_MIXER_SNAPSHOT = "default";

	/// <summary>
	/// Size of the one-shot pool. When every pooled source is playing, new one-shots are dropped,
	/// and each reserved handle shrinks the pool by one.
	/// </summary>
	const int MAX_SOUNDS = 16;
	/// <summary>
	/// Number of ambient slots; SetAmbientSound ignores indices outside 0 to 3.
	/// </summary>
	public const int MAX_AMBIENT_SOUNDS = 4;

	static SoundPlayer s_soundplayer;
	/// <summary>
	/// Creates a "sound_player" object with an AudioListener only when no player is registered, and
	/// flags it as auto-created so a scene-placed player can replace it in Awake.
	/// </summary>
	public static SoundPlayer instance { get {
			if(s_soundplayer == null)
			{
				GameObject go = new GameObject ("sound_player", typeof(SoundPlayer) ,typeof(AudioListener));
				s_soundplayer = go.GetComponent<SoundPlayer> ();
				s_soundplayer.m_fAutoInstance = true;
			}

			return s_soundplayer;
		}}
	bool m_fAutoInstance;

	public static void ButtonClick()
	{
		instance.PlayUISound(UISound.BUTTONCLICK);
	}

	public static void ButtonSelect()
	{
		instance.PlayUISound(UISound.BUTTONSELECT);
	}

	public static void ButtonDialog()
	{
		instance.PlayUISound(UISound.BUTTONDIALOG);
	}

	List<AudioSource> m_aryAsrc;
	List<AudioSource> m_aryAsrcRelease;
	List<AudioSource> m_aryAsrcReleaseForceStop;
	static readonly List<AudioSource> s_aryAsrcFinalized = new List<AudioSource>();

	static string[] s_aStrRicochet =
	{
		"rico01",
		"rico02",
		"rico03",
		"rico04",
		"rico05",
		"rico06",
		"rico07",
		"rico08",
	};

	public static void Ricochet()
	{
		instance.PlaySoundUI(s_aStrRicochet[UnityEngine.Random.Range(0, s_aStrRicochet.Length)]);
	}

	List<string> m_aryStrAmbient;
	List<AudioSource> m_aryAsrcAmbient;
	AudioSource[] m_aAsrcMusic;
	string[] m_aStrMusicName;
	int m_iAsrcMusicCur;

	float[] m_aDtFadeMusic;

	public float audioRate
	{
		get
		{
			if(m_cPushAudioRate > 0)
			{
				return m_gAudioRate;
			}

			return 1.0f;
		}
	}

	public bool sfxDisabled
	{
		get;
		private set;
	}


	private bool m_fFirstUpdate = true;

	private void Awake()
	{
		// A second player goes on to initialise only when it is not auto-created and the
		// registered one is; in every other duplicate case it returns here with its pools unbuilt.
		if(s_soundplayer != null && s_soundplayer != this)
		{
			if(m_fAutoInstance)
			{
				return;
			}
			else if(!s_soundplayer.m_fAutoInstance)
			{
				return;
			}
		}

		AudioMixer mixer = WestOfLoathing.instance.audioMixer;
		// Takes the first group matching "SFX", so the mixer must contain at least one.
		AudioMixerGroup group = mixer.FindMatchingGroups(MIXER_GROUP_SFX)[0];

		m_aryAsrc = new List<AudioSource>();
		for(int i = 0; i < MAX_SOUNDS; ++i)
		{
			AudioSource asrc = gameObject.AddComponent<AudioSource>();
			asrc.playOnAwake = false;
			asrc.outputAudioMixerGroup = group;
			m_aryAsrc.Add(asrc);
		}

		m_aryAsrcRelease = new List<AudioSource>();
		m_aryAsrcReleaseForceStop = new List<AudioSource>();

		m_aryAsrcAmbient = new List<AudioSource>();
		m_aryStrAmbient = new List<string>();
		// Ambient slots loop and ignore listener pause, so they keep sounding while LateUpdate
		// pauses the AudioListener. m_aryStrAmbient holds each slot's current name, with null
		// meaning silent.
		for(int i = 0; i < MAX_AMBIENT_SOUNDS; ++i)
		{
			m_aryStrAmbient.Add(null);
			AudioSource asrc = gameObject.AddComponent<AudioSource>();
			asrc.loop = true;
			asrc.playOnAwake = false;
			asrc.outputAudioMixerGroup = group;
			asrc.ignoreListenerPause = true;
			m_aryAsrcAmbient.Add(asrc);
		}

		group = mixer.FindMatchingGroups(MIXER_GROUP_MUSIC)[0];

		// SetMusic alternates between these two sources and LateUpdate fades out the non-current
		// one. A stored fade time of -1 means the game-wide musicFadeTime is used.
		m_aAsrcMusic = new AudioSource[2];
		m_aStrMusicName = new String[2];
		m_aDtFadeMusic = new float[2];

		for(int i = 0; i < m_aAsrcMusic.Length; ++i)
		{
			AudioSource asrc = gameObject.AddComponent<AudioSource>();
			asrc.loop = true;
			asrc.playOnAwake = false;
			asrc.outputAudioMixerGroup = group;
			asrc.ignoreListenerPause = true;

			m_aAsrcMusic[i] = asrc;
	
			m_aStrMusicName[i] = null;
			asrc.bypassReverbZones = true;

			m_aDtFadeMusic[i] = -1;
		}


		// deactivate our sloppy predecessor, if applicable
		if(s_soundplayer != null && s_soundplayer != this)
		{
			// try to make a seamless transition
			for(int i = 0; i < MAX_AMBIENT_SOUNDS; ++i)
			{
				// Ambient clips still playing on the predecessor move slot by slot to this player
				// before the old object is deactivated.
				AudioSource asrcSrc = s_soundplayer.m_aryAsrcAmbient[i];
				if(asrcSrc.clip == null || !asrcSrc.isPlaying)
				{
					continue;
				}

				asrcSrc.Stop();
				AudioSource asrcDst = m_aryAsrcAmbient[i];
				asrcDst.clip = asrcSrc.clip;
				asrcDst.Play();
			}

			s_soundplayer.gameObject.SetActive(false);
		}

		// sfxDisabled is computed here and again whenever Waa loads, because the combat check
		// depends on loaded state.
		RefreshGlobalAudioSettings();

		Waa.onWaaLoaded += OnWaaLoaded;

		// Registered last so the predecessor is still reachable during the ambient hand-over
		// above.
		s_soundplayer = this;
	}

	private void OnDestroy()
	{
		Waa.onWaaLoaded -= OnWaaLoaded;
	}

	private void OnWaaLoaded(Waa waa)
	{
		RefreshGlobalAudioSettings();
	}

	/// <summary>
	/// SFX is off above rate 2.001 or in combat with combat audio turned off. A pushed rate of 3
	/// disables it, while 2 leaves it on. LateUpdate also calls this, so changes take effect within
	/// a frame.
	/// </summary>
	private void RefreshGlobalAudioSettings()
	{
		bool fCombatState = WestOfLoathing.instance.state_machine.HasState("combat");
		if(audioRate > 2.001f)
		{
			sfxDisabled = true;
		}
		else if(fCombatState && MPlayer.instance.combatAudioDisabled)
		{
			sfxDisabled = true;
		}
		else
		{
			sfxDisabled = false;
		}
	}

	/// <summary>
	/// The latest pushed rate wins while the counter is positive; playing sources keep their pitch
	/// until they are started again.
	/// </summary>
	public void PushAudioRate(float gRate)
	{	
		++m_cPushAudioRate;

		m_gAudioRate = gRate;
		RefreshGlobalAudioSettings();
	}

	/// <summary>
	/// Resets the counter to zero, so a single pop ends every earlier push.
	/// </summary>
	public void PopAudioRate()
	{
		m_cPushAudioRate = 0;
		m_gAudioRate = 1.0f;
		RefreshGlobalAudioSettings();
	}

	private float m_gAudioRate = 1.0f;

	/// <summary>
	/// One parsed table entry. nVariants is -1 when missing or unparsable, and a positive value
	/// adds a random two-digit suffix to the name.
	/// </summary>
	struct CommandSound
	{
		public string strSnd;
		public float gVol;
		public float gPitch;
		public int nVariants;
	}

	const string COMMAND_SOUNDS_BUCKET = "commandsounds";
	const string MIN_COMMAND_SOUND_INTERVAL = "mintimebetweensounds";

	const string UI_SOUNDS_BUCKET = "uisounds";

	Dictionary<MCommand.Op, CommandSound> m_mpOpCmdsnd = new Dictionary<MCommand.Op, CommandSound>();
	Dictionary<MCommand.Op, CommandSound> m_mpOpCmdsndPopup = new Dictionary<MCommand.Op, CommandSound>();
	Dictionary<UISound, CommandSound> m_mpUisndCmdsnd = new Dictionary<UISound, CommandSound>();

	/// <summary>
	/// Unknown or empty names make Enum.Parse throw ArgumentException, which maps to NIL; callers
	/// skip NIL entries.
	/// </summary>
	private static UISound StringToUisnd(string s)
	{
		UISound uisnd = UISound.NIL;

		try
		{
			uisnd = (UISound)System.Enum.Parse(typeof(UISound), MData.TrimMore(s).ToUpper());
		}
		catch (System.ArgumentException)
		{
			uisnd = UISound.NIL;
		}

		return uisnd;
	}


	/// <summary>
	/// Minimum realtime seconds between command sounds. A failed TryParse writes 0, removing the
	/// throttle.
	/// </summary>
	float m_dTCommandSoundMin;
	double m_tNextCommandSound;

	/// <summary>
	/// Starts at 0, so the tables are first parsed only once the model load count differs from 0.
	/// </summary>
	int m_nLastLoadCount;

	int m_cPushAudioRate;

	private void LateUpdate()
	{
		PlayerController plyc = PlayerController.instance;

		if(plyc != null)
		{
			// Keeps this object, and the listener and reverb zone it may carry, at the player's
			// position.
			transform.position = plyc.transform.position;
		}

		bool fFootstepReverb = false;
		if (Waa.instance != null && Waa.instance.waa != null)
		{
			fFootstepReverb = Waa.instance.waa.GetBool("footstepreverb");
		}

		// The reverb zone is added on first need and then only toggled.
		AudioReverbZone reverb = gameObject.GetComponent<AudioReverbZone>();
		if (fFootstepReverb)
		{
			if (!reverb)
			{
				reverb = gameObject.AddComponent<AudioReverbZone>();
			}

			reverb.enabled = true;
		}
		else if(reverb)
		{
			reverb.enabled = false;
		}

		// Finalized sources go into the force-stop list, which the loop just below drains in this
		// same frame.
		lock(s_aryAsrcFinalized)
		{
			for(int i = 0; i < s_aryAsrcFinalized.Count; ++i)
			{
				ReleaseAsrc(s_aryAsrcFinalized[i]);
			}

			s_aryAsrcFinalized.Clear();
		}

		// Force-stopped sources are halted before rejoining the pool. The others finish their clip
		// with looping off, and AsrcFindFree skips them until they stop.
		for (int i = m_aryAsrcReleaseForceStop.Count - 1; i >= 0; --i)
		{
			AudioSource asrc = m_aryAsrcReleaseForceStop[i];
			asrc.Stop();
			asrc.loop = false;
			m_aryAsrc.Add(asrc);
		}

		m_aryAsrcReleaseForceStop.Clear();

		for(int i = m_aryAsrcRelease.Count - 1; i >= 0; --i)
		{
			AudioSource asrc = m_aryAsrcRelease[i];
			asrc.loop = false;
			m_aryAsrc.Add(asrc);
		}

		m_aryAsrcRelease.Clear();

		if(m_nLastLoadCount != ModelManager.Instance.loadCount)
		{
			m_nLastLoadCount = ModelManager.Instance.loadCount;

			m_mpOpCmdsnd.Clear();
			m_mpOpCmdsndPopup.Clear();

			m_mpUisndCmdsnd.Clear();

			MBucket bkt = ModelManager.GetBucket(COMMAND_SOUNDS_BUCKET);
			if(bkt != null)
			{
				foreach(string strLine in bkt.lines)
				{
					// Fields are split on both ':' and ','. Example: "op:popup,swing,0.8,1.1,3"
					// gives the popup entry "swing" at volume 0.8, pitch 1.1 with 3 variants.
					// float.TryParse accepts the leading spaces.
					string[] aStr = strLine.Split(new char[] {':', ','});

					if(aStr.Length > 1)
					{
						if(aStr[0] == MIN_COMMAND_SOUND_INTERVAL)
						{
							if(!float.TryParse(aStr[1], out m_dTCommandSoundMin))
							{
							}
						}
						else
						{
							MCommand.Op op = MCommand.StringToOp(aStr[0]);

							if(op != MCommand.Op.INVALID)
							{
								bool fPopup = false;
								int iStr = 1;

								if(aStr[iStr].Trim() == "popup")
								{
									fPopup = true;
									++iStr;
								}

								if(iStr < aStr.Length)
								{
									CommandSound sndcmd;
									sndcmd.strSnd = aStr[iStr++].Trim();

									// iStr advances even when parsing fails, so a bad volume still
									// leaves pitch and variants in their own positions. Each
									// missing field falls back to 1, 1 or -1, and a later line for
									// the same op overwrites an earlier one.
									if (aStr.Length > iStr && float.TryParse(aStr[iStr++], out sndcmd.gVol))
									{
									}
									else
									{
										sndcmd.gVol = 1.0f;
									}

									if (aStr.Length > iStr && float.TryParse(aStr[iStr++], out sndcmd.gPitch))
									{
									}
									else
									{
										sndcmd.gPitch = 1.0f;
									}

									if (aStr.Length > iStr && int.TryParse(aStr[iStr++], out sndcmd.nVariants))
									{
									}
									else
									{
										sndcmd.nVariants = -1;
									}

									if (fPopup)
									{
										m_mpOpCmdsndPopup[op] = sndcmd;
									}
									else
									{
										m_mpOpCmdsnd[op] = sndcmd;
									}
								}
							}
						}
					}
				}
			}

			bkt = ModelManager.GetBucket(UI_SOUNDS_BUCKET);
			if(bkt != null)
			{
				foreach(string strLine in bkt.lines)
				{
					string[] aStr = strLine.Split(new char[] {':', ','});

					if(aStr.Length > 1)
					{
						// Same layout as command lines but without a popup flag.
						UISound uisnd = StringToUisnd(aStr[0]);

						if(uisnd != UISound.NIL)
						{
							int iStr = 1;

							if(iStr < aStr.Length)
							{
								CommandSound sndcmd;
								sndcmd.strSnd = aStr[iStr++].Trim();

								if (aStr.Length > iStr && float.TryParse(aStr[iStr++], out sndcmd.gVol))
								{
								}
								else
								{
									sndcmd.gVol = 1.0f;
								}

								if (aStr.Length > iStr && float.TryParse(aStr[iStr++], out sndcmd.gPitch))
								{
								}
								else
								{
									sndcmd.gPitch = 1.0f;
								}

								if (aStr.Length > iStr && int.TryParse(aStr[iStr++], out sndcmd.nVariants))
								{
								}
								else
								{
									sndcmd.nVariants = -1;
								}

								m_mpUisndCmdsnd[uisnd] = sndcmd;
							}
						}
					}
				}
			}
		}

		RefreshGlobalAudioSettings();


		// Walks backwards so RemoveAt doesn't skip entries. World-clock sequences freeze while the
		// world is paused, and names whose clip fails to load are skipped within the same frame.
		for(int i = m_arySndseq.Count - 1; i >= 0; --i)
		{
			SoundSequence sndseq = m_arySndseq[i];

			if(sndseq.fWorldClock && ClockState.IsPaused(ClockState.Clock.World))
			{
				continue;
			}

			if((sndseq.fWorldClock ? ClockState.T(ClockState.Clock.World) : ClockState.T(ClockState.Clock.Realtime)) < sndseq.tNext)
			{
				continue;
			}

			while(sndseq.iStrNext < sndseq.aryStrSound.Count)
			{
				string strSnd = sndseq.aryStrSound[sndseq.iStrNext];

				++sndseq.iStrNext;

				AudioClip clip = SoundLoader.instance.SndForName(strSnd);

				if(clip != null)
				{
					PlaySoundInternal(strSnd, clip, 1.0f, 1.0f, sndseq.fWorldClock);

					// Example: a 2.0 s clip with offset 0.25 schedules the next sound 1.75 s
					// later, overlapping the two. If the schedule falls behind, only one sound
					// plays per frame.
					sndseq.tNext += Mathf.Max(clip.length - sndseq.dTOffset, 0);

					break;
				}
			}

			if(sndseq.iStrNext >= sndseq.aryStrSound.Count)
			{
				sndseq.aryStrSound = null;
				m_arySndseq.RemoveAt(i);
			}
			else
			{
				// SoundSequence is a struct, so the advanced copy must be written back.
				m_arySndseq[i] = sndseq;
			}
		}




		for(int i = 0; i < m_aAsrcMusic.Length; ++i)
		{
			if(i == m_iAsrcMusicCur)
			{
				continue;
			}

			AudioSource asrc = m_aAsrcMusic[i];

			if(!asrc.isPlaying)
			{
				continue;
			}

			float dTFade = m_aDtFadeMusic[i];
			// The stored per-track fade time applies when that track fades out; -1 falls back to
			// musicFadeTime.
			if(dTFade < 0)
			{
				dTFade = WestOfLoathing.instance.musicFadeTime;
			}

			float uVolume;
			if(dTFade < 0.015f)
			{
				uVolume = 0;
			}
			else
			{
				// FadeTo takes frame time divided by fade time as its step; for example, a 0.016 s
				// frame with a 2 s fade gives 0.008. Fades shorter than 0.015 s cut to silence at
				// once.
				float nScalar = ClockState.Dt(ClockState.Clock.Realtime) / dTFade;
				uVolume = asrc.volume.FadeTo(0, nScalar);
			}

			// A faded-out source is stopped and its clip cleared, which SetMusic checks when given
			// an empty name.
			if(uVolume < 1.0e-06f)
			{
				asrc.Stop();
				asrc.clip = null;
			}
			else
			{
				asrc.volume = uVolume;
			}
		}

		bool fWorldClockPaused = ClockState.IsPaused(ClockState.Clock.World);
		// Pausing the listener silences sources that don't ignore listener pause; UI sounds,
		// ambient and music play on.
		AudioListener.pause = fWorldClockPaused;

		// set mixer levels appropriately
		AudioMixer mixer = WestOfLoathing.instance.audioMixer;
		if(mixer != null)
		{
			string strActiveSnapshot = Waa.mixerSnapshot;
			AudioMixerSnapshot snapshot = null;

			if(strActiveSnapshot != null)
			{
				snapshot = mixer.FindSnapshot(strActiveSnapshot);
			}

			// An unknown or unset snapshot name falls back to "default"; the chosen snapshot is
			// transitioned to every frame.
			if(snapshot == null && strActiveSnapshot != DEFAULT_MIXER_SNAPSHOT)
			{
				snapshot = mixer.FindSnapshot(DEFAULT_MIXER_SNAPSHOT);
			}

			if(snapshot != null)
			{
				snapshot.TransitionTo(WestOfLoathing.DEFAULT_MIXER_FADE_TIME);
			}


			// Converts the percent level to decibels, 20·log10(level/100): 100 gives 0, 50 gives
			// about -6.02, and 0 gives negative infinity, which clamps to zeroVolume.
			float dbSfx = Mathf.Clamp(Mathf.Log10(MPlayer.instance.sfxLevel * 0.01f) * 20.0f,
                WestOfLoathing.instance.zeroVolume, 0);

			mixer.SetFloat(MIXER_LEVEL_SFX, dbSfx);

			float dbMusicCurrent;
			if(mixer.GetFloat(MIXER_LEVEL_MUSIC, out dbMusicCurrent))
			{
				bool fOptionsState = WestOfLoathing.instance.state_machine.HasState("options");

				float dbMusicTarget;
				// While the world is paused outside the options screen, uiMusicVolume caps the
				// music level; otherwise the cap is 0 dB.
				if(fWorldClockPaused && !fOptionsState)
				{
					dbMusicTarget = WestOfLoathing.instance.uiMusicVolume;
				}
				else
				{
					dbMusicTarget = 0;
				}

				dbMusicTarget
                    = Mathf.Clamp(Mathf.Log10(MPlayer.instance.musicLevel * 0.01f) * 20.0f,
                        WestOfLoathing.instance.zeroVolume, dbMusicTarget);

				float dbMusic;

				// On the first frame and in options the level jumps straight to target, so slider
				// changes are heard at once. Otherwise it moves by volumeFadeRate times frame
				// time.
				if(m_fFirstUpdate || fOptionsState)
				{
					dbMusic = dbMusicTarget;
				}
				else
				{
					float volFadeTime = WestOfLoathing.instance.volumeFadeRate
						* ClockState.Dt(ClockState.Clock.Realtime);

					dbMusic = dbMusicCurrent.FadeTo(dbMusicTarget, volFadeTime);
				}

				mixer.SetFloat(MIXER_LEVEL_MUSIC, dbMusic);
			}

			// Inverse of the rate with the rate floored at 0.5: a rate of 2 gives 0.5, 1 gives 1,
			// and 0.25 gives 2.
			float gPitch = 1.0f / Mathf.Max(0.5f, audioRate);
            mixer.SetFloat(MIXER_PITCH_SHIFT, gPitch);
		}

		m_fFirstUpdate = false;
	}

	private void LogSounds()
	{
		for(int i = 0; i < m_aryAsrc.Count; ++i)
		{
			AudioSource asrc = m_aryAsrc[i];
			if(asrc.isPlaying)
			{
			}
		}
	}

	/// <summary>
	/// Returns the first idle pooled source without removing it, so a one-shot holds it only while
	/// playing; null when all are busy.
	/// </summary>
	private AudioSource AsrcFindFree()
	{
		foreach(AudioSource asrc in m_aryAsrc)
		{
			if(!asrc.isPlaying)
			{
				return asrc;
			}
		}

		LogSounds();
				
		return null;
	}

	/// <summary>
	/// Count of sources taken out of the pool by handles; ReleaseAsrc decrements it.
	/// </summary>
	int m_cAsrcReserved;

	/// <summary>
	/// Removes the source from the pool so a handle keeps it even while idle; it returns only
	/// through ReleaseAsrc and the next LateUpdate.
	/// </summary>
	private AudioSource AsrcReserveFree()
	{
		for(int i = 0; i < m_aryAsrc.Count; ++i)
		{
			AudioSource asrc = m_aryAsrc[i];
			if(!asrc.isPlaying)
			{
				m_aryAsrc.RemoveAt(i);
				++m_cAsrcReserved;
				return asrc;
			}
		}

		LogSounds();

		return null;
	}

	/// <summary>
	/// Defers the return to the pool until LateUpdate. A null source, as held by handles made while
	/// the pool was empty, is ignored.
	/// </summary>
	private void ReleaseAsrc(AudioSource asrc, bool fForceStop = true)
	{
		if(asrc != null)
		{
			--m_cAsrcReserved;

			if(fForceStop)
			{
				m_aryAsrcReleaseForceStop.Add(asrc);
			}
			else
			{
				m_aryAsrcRelease.Add(asrc);
			}
		}
	}

	public void PlaySound(string strName)
	{
		PlaySound(strName, 1, 1, true);
	}

	public void PlaySoundShifted(string strName, float gPitch)
	{
		PlaySound(strName, 1, gPitch, true);
	}

	public void PlaySoundUI(string strName)
	{
		PlaySound(strName, 1, 1, false);
	}

	/// <summary>
	/// Empty names are ignored. Passing false for fPauseWithWorldClock treats the sound as UI.
	/// </summary>
	public void PlaySound(string strName, float gVolume, float gPitch, bool fPauseWithWorldClock)
	{
		if(String.IsNullOrEmpty(strName))
		{
			return;
		}

		AudioClip clip = SoundLoader.instance.SndForName(strName);

		PlaySoundInternal(strName, clip, gVolume, gPitch, fPauseWithWorldClock);
	}

	/// <summary>
	/// Rumble fires before a free source is found, so it still happens when the sound itself is
	/// dropped. Pitch scales with the rate: 1.1 at rate 2 plays at 2.2.
	/// </summary>
	private void PlaySoundInternal(string strName, AudioClip snd, float gVolume, float gPitch, bool fPauseWithWorldClock)
	{
		if(snd == null || sfxDisabled)
		{
			return;
		}

		// Rumble the controller if it's one we know about.
		Rumble.Play(strName, fPauseWithWorldClock);
		
		AudioSource asrc = AsrcFindFree();
		if(asrc == null)
		{
			return;
		}

		asrc.clip = snd;
		asrc.loop = false;
		asrc.volume = gVolume;
		asrc.pitch = gPitch * audioRate;

		// A sound that doesn't pause with the world clock also skips reverb zones.
		asrc.ignoreListenerPause = !fPauseWithWorldClock; // so we can hear UI

		// If the sound does not pause with the world clock, bypass the reverb zones
		asrc.bypassReverbZones = !fPauseWithWorldClock; // so we can hear UI

		asrc.Play();
	}

	/// <summary>
	/// dTOffset is how much each clip overlaps the next; tNext is measured on the world clock or
	/// realtime, chosen by fWorldClock.
	/// </summary>
	struct SoundSequence
	{
		public List<string> aryStrSound;
		public float dTOffset;

		public double tNext;
		public int iStrNext;

		public bool fWorldClock;
	}

	List<SoundSequence> m_arySndseq = new List<SoundSequence>();

	public void PlaySoundSequence(List<string> aryStrSound, float dTOffset, bool fPauseWithWorldClock)
	{
		SoundSequence sndseq;

		// The list is kept by reference, so changes made to it after this call alter what plays.
		sndseq.aryStrSound = aryStrSound;
		sndseq.dTOffset = dTOffset;
		sndseq.fWorldClock = fPauseWithWorldClock;
		sndseq.tNext = fPauseWithWorldClock
			? ClockState.T(ClockState.Clock.World)
				: ClockState.T(ClockState.Clock.Realtime);
		sndseq.iStrNext = 0;


		m_arySndseq.Add(sndseq);
	}

	/// <summary>
	/// The throttle is checked before lookup, but the timer restarts only when an entry exists.
	/// Popup requests prefer the popup table and fall back to the normal one.
	/// </summary>
	public void PlayCommandSound(MCommand.Op op, bool isPopup)
	{
		double tNow = ClockState.T(ClockState.Clock.Realtime);
		if(tNow < m_tNextCommandSound)
		{
			return;
		}

		CommandSound cmdsnd;
		if(!isPopup || !m_mpOpCmdsndPopup.TryGetValue(op, out cmdsnd))
		{
			if(!m_mpOpCmdsnd.TryGetValue(op, out cmdsnd))
			{
				return;
			}
		}

		string strSnd = cmdsnd.strSnd;

		if(cmdsnd.nVariants > 0)
		{
			// Random.Range excludes its upper bound, so 3 variants give "swing01" to "swing03".
			strSnd = string.Format("{0}{1:00}", strSnd, UnityEngine.Random.Range(0, cmdsnd.nVariants) + 1);
		}

		m_tNextCommandSound = tNow + m_dTCommandSoundMin;


		// Popup command sounds pause with the world clock; the others play as UI sounds.
		PlaySound(strSnd, cmdsnd.gVol, cmdsnd.gPitch, isPopup);
	}

	/// <summary>
	/// Unlike command sounds, UI sounds are never throttled.
	/// </summary>
	public void PlayUISound(UISound uisnd)
	{
		CommandSound cmdsnd;
		if(!m_mpUisndCmdsnd.TryGetValue(uisnd, out cmdsnd))
		{
			return;
		}

		string strSnd = cmdsnd.strSnd;

		if(cmdsnd.nVariants > 0)
		{
			strSnd = string.Format("{0}{1:00}", strSnd, UnityEngine.Random.Range(0, cmdsnd.nVariants) + 1);
		}

		PlaySound(strSnd, cmdsnd.gVol, cmdsnd.gPitch, false);
	}

	/// <summary>
	/// Volume updates even when the name is unchanged, and the same name doesn't restart the clip.
	/// With SFX disabled every request becomes null, stopping the slot.
	/// </summary>
	public void SetAmbientSound(int iAsrc, string strName, float uVolume)
	{
		if(iAsrc < 0 || iAsrc >= m_aryStrAmbient.Count)
		{
			return;
		}

		if(sfxDisabled)
		{
			strName = null;
		}

		AudioSource asrc = m_aryAsrcAmbient[iAsrc];
		asrc.volume = uVolume;

		if(m_aryStrAmbient[iAsrc] == strName)
		{
			return;
		}

		asrc.Stop();


		// The name is recorded before the clip lookup, so repeating an unloadable name doesn't
		// retry it.
		m_aryStrAmbient[iAsrc] = strName;

		if(String.IsNullOrEmpty(strName))
		{
			return;
		}


		AudioClip clip = SoundLoader.instance.SndForName(strName);

		if(clip == null)
		{
			return;
		}

		asrc.clip = clip;
		asrc.pitch = audioRate;
		asrc.Play();
	}

	/// <summary>
	/// The same name only updates volume and fade time. An empty name when the current source has
	/// no clip does nothing.
	/// </summary>
	public void SetMusic(string strMusic, float uVolume, float dTFade)
	{
		if(String.IsNullOrEmpty(strMusic))
		{
			if (m_aAsrcMusic[m_iAsrcMusicCur].clip == null)
			{
				return;
			}
		}
		else if (m_aStrMusicName[m_iAsrcMusicCur] == strMusic)
		{
			m_aAsrcMusic[m_iAsrcMusicCur].volume = uVolume;
			m_aDtFadeMusic[m_iAsrcMusicCur] = dTFade;
			return;
		}

		// Switches to the other source, so the old track fades out in LateUpdate. If that source
		// was still fading, it is cut off. Example: A plays on 0, and SetMusic("B") starts B on 1
		// while 0 fades out using A's stored fade time.
		m_iAsrcMusicCur = (m_iAsrcMusicCur + 1) % m_aAsrcMusic.Length;

		m_aStrMusicName[m_iAsrcMusicCur] = strMusic;
		m_aDtFadeMusic[m_iAsrcMusicCur] = dTFade;

		AudioSource asrc = m_aAsrcMusic[m_iAsrcMusicCur];
		asrc.Stop();

		if (String.IsNullOrEmpty(strMusic))
		{
			return;
		}


		AudioClip clip = SoundLoader.instance.SndForName(strMusic);

		if (clip == null)
		{
			return;
		}

		asrc.clip = clip;
		asrc.volume = uVolume;
		// Music pitch ignores the audio rate.
		asrc.pitch = 1.0f;
		asrc.Play();
	}

	/// <summary>
	/// Wraps a reserved pool source. Every member does nothing once released, or when no source was
	/// free at creation.
	/// </summary>
	public class SoundHandle
	{
		private AudioSource m_asrc;

		public SoundHandle(AudioSource asrc)
		{
			m_asrc = asrc;
		}

		/// <summary>
		/// The finalizer runs on the garbage collector's thread; it only queues the source, and
		/// the player releases it on the main thread in LateUpdate.
		/// </summary>
		~SoundHandle()
		{
			// A plain reference check avoids Unity's overloaded == for UnityEngine.Object on the
			// finalizer thread.
			if(!object.ReferenceEquals(m_asrc, null))
			{
				lock(s_aryAsrcFinalized)
				{
					s_aryAsrcFinalized.Add(m_asrc);
				}
				m_asrc = null;
			}
		}

		/// <summary>
		/// isUI maps to ignoreListenerPause: true keeps the sound playing while the listener is
		/// paused.
		/// </summary>
		public bool isUI
		{
			get
			{
				return m_asrc != null && m_asrc.ignoreListenerPause;
			}

			set
			{
				if(m_asrc != null)
				{
					m_asrc.ignoreListenerPause = value;
				}
			}
		}

		/// <summary>
		/// Nulling the field stops the finalizer from queuing the source a second time. Passing
		/// false lets the current clip finish before reuse.
		/// </summary>
		public void Release(bool fForceStop = true) 
		{
			if(m_asrc != null)
			{
				SoundPlayer.instance.ReleaseAsrc(m_asrc, fForceStop);
				m_asrc = null;
			}
		}

		/// <summary>
		/// Play and PlayLooped keep the pitch set at creation, while PlayShifted recomputes it from
		/// the current rate. All three check sfxDisabled at call time.
		/// </summary>
		public void Play()
		{
			if(SoundPlayer.instance.sfxDisabled)
			{
				return;
			}

			if(m_asrc != null)
			{
				m_asrc.loop = false;
				m_asrc.Play();
			}
		}

		public void PlayLooped()
		{
			if(SoundPlayer.instance.sfxDisabled)
			{
				return;
			}

			if(m_asrc != null)
			{
				m_asrc.loop = true;
				m_asrc.Play();
			}
		}

		public void PlayShifted(float gShift)
		{
			if(SoundPlayer.instance.sfxDisabled)
			{
				return;
			}

			if(m_asrc != null)
			{
				m_asrc.pitch = gShift * SoundPlayer.instance.audioRate;
				m_asrc.loop = false;
				m_asrc.Play();
			}
		}

		public float volume
		{
			get
			{
				if(m_asrc == null)
				{
					return 1.0f;
				}
				return m_asrc.volume;
			}
			set
			{
				if(m_asrc == null)
				{
					return;
				}
				m_asrc.volume = value;
			}
		}

		public void Stop()
		{
			if(m_asrc != null)
			{
				m_asrc.Stop();
			}
		}
	}

	/// <summary>
	/// A handle is returned even when the clip is null or no pooled source is free. Its sound
	/// pauses with the listener and uses reverb zones.
	/// </summary>
	public SoundHandle SndhCreate(string strName)
	{
		AudioClip clip = SoundLoader.instance.SndForName(strName);

		AudioSource asrc = AsrcReserveFree();
		if(asrc != null)
		{
			asrc.clip = clip;
			asrc.pitch = audioRate;
			asrc.ignoreListenerPause = false; // so it pauses during tutorial dialogs as well
			asrc.bypassReverbZones = false;
			asrc.volume = 1.0f;
		}

		return new SoundHandle(asrc);
	}

	List<AudioSource> m_aryAsrcPositionalFree = new List<AudioSource>();
	/// <summary>
	/// Freed positional sources above this count are destroyed instead of kept.
	/// </summary>
	int MAX_FREE_POSITIONAL_SOUNDS = 32;

	const float POSITIONAL_SOUND_FALLOFF_MULTIPLIER = 5.0f;

	/// <summary>
	/// Reuses the most recently freed source, else instantiates the prefab. Range 4 gives
	/// maxDistance 20, and a negative range keeps whatever maxDistance the source already has. The
	/// caller plays it and hands it back through ReleasePositional.
	/// </summary>
	public AudioSource AsrcGetPositional(string strName, float sRange = -1)
	{
		if(sfxDisabled)
		{
			return null;
		}

		AudioClip clip = SoundLoader.instance.SndForName(strName);
		if(clip == null)
		{
			return null;
		}

		AudioSource asrc;

		if(m_aryAsrcPositionalFree.Count > 0)
		{
			asrc = m_aryAsrcPositionalFree[m_aryAsrcPositionalFree.Count - 1];
			m_aryAsrcPositionalFree.RemoveAt(m_aryAsrcPositionalFree.Count - 1);
		}
		else
		{
			asrc = Instantiate<AudioSource>(WestOfLoathing.instance.positionalAudioPrefab);
		}

		asrc.clip = clip;

		if(sRange >= 0)
		{
			asrc.maxDistance = sRange * POSITIONAL_SOUND_FALLOFF_MULTIPLIER;
		}

		var mixer = WestOfLoathing.instance.audioMixer;
		AudioMixerGroup group = mixer.FindMatchingGroups(MIXER_GROUP_SFX)[0];
		asrc.outputAudioMixerGroup = group;

		asrc.pitch = audioRate;

		asrc.bypassReverbZones = false; // if this is set, all dialog positionals will play with no reverb

		return asrc;
	}

	public void ReleasePositional(AudioSource asrc)
	{
		if(asrc == null)
		{
			return;
		}

		if(m_aryAsrcPositionalFree.Count >= MAX_FREE_POSITIONAL_SOUNDS)
		{
			Destroy(asrc.gameObject);
			return;
		}

		asrc.Stop();
		asrc.clip = null;
		// Reparents the source to this player so it outlives its former parent.
		asrc.transform.SetParent(transform, false);

		m_aryAsrcPositionalFree.Add(asrc);
	}
}
