/*
 * Builds a lookup from sound name to rumble name and scale, once, when the singleton is first
 * reached. The "rumbles" bucket defines named rumbles; each may alias another rumble name and
 * carry a scale. The "rumblesbysound" bucket then points sounds at those names and may override
 * the scale. If either bucket is missing, the lookup stays empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MRumble {
	public struct RumbleMapping {
		public string rumble;
		public float scale;
		public static RumbleMapping None;

		static RumbleMapping() {
			None.rumble = null;
			None.scale = 1f;
		}
	}

	public const string RUMBLE_BUCKET = "rumbles";
	public const string RUMBLE_MAPPING_BUCKET = "rumblesbysound";

	private static MRumble s_rumble;
	public static MRumble instance {
		get {
			if (s_rumble == null) {
				s_rumble = new MRumble();
			}
			return s_rumble;
		}
	}

	public static Dictionary<string, RumbleMapping> map {
		get { return instance.m_mpStrSoundRumble; }
	}

	/// <summary>
	/// Unknown sounds give None, which has a null rumble and a scale of 1.
	/// </summary>
	public static RumbleMapping RumbleForSound(string strSound) {
		RumbleMapping mapping;
		if (instance.m_mpStrSoundRumble.TryGetValue(strSound, out mapping)) {
			return mapping;
		}
		return RumbleMapping.None;
	}

	private Dictionary<string, RumbleMapping> m_mpStrSoundRumble = new Dictionary<string, RumbleMapping>();

	private MRumble() {
		Init();
	}

	private void Init() {
		MBucket bucket = ModelManager.GetBucket(RUMBLE_BUCKET);
		if (bucket == null) {
			return;
		}

		MBucket mapBucket = ModelManager.GetBucket(RUMBLE_MAPPING_BUCKET);
		if (mapBucket == null) {
			return;
		}

		Dictionary<string, RumbleMapping> mpStrRumbleInternal = new Dictionary<string, RumbleMapping>();

		foreach (string line in bucket.lines) {
			string[] ary = line.Split(new char[]{','});
			if (ary == null) {
				continue;
			}

			string rumble = ary[0].Trim();
			if (string.IsNullOrEmpty(rumble)) {
				continue;
			}

			RumbleMapping mapping;

			// A line "hit" maps hit to itself at scale 1, while "hit, heavy, 0.5" maps hit to
			// heavy at 0.5.
			mapping.rumble = ary.Length < 2 ? rumble : ary[1].Trim();
			if (string.IsNullOrEmpty(mapping.rumble)) {
				continue;
			}

			mapping.scale = 1f;
			if (ary.Length >= 3) {
				float.TryParse(ary[2].Trim(), out mapping.scale);
			}

			mpStrRumbleInternal[rumble] = mapping;
		}

		foreach (string line in mapBucket.lines) {
			string[] ary = line.Split(new char[]{','});
			if (ary == null) {
				continue;
			}

			string sound = ary[0].Trim();
			if (string.IsNullOrEmpty(sound)) {
				continue;
			}

			string rumble = ary.Length > 1 ? ary[1].Trim() : sound;
			if (string.IsNullOrEmpty(rumble)) {
				continue;
			}

			RumbleMapping mapping;

			// A name not defined in "rumbles" passes through as the rumble itself at scale 1.
			if (!mpStrRumbleInternal.TryGetValue(rumble, out mapping)) {
				mapping.rumble = rumble;
				mapping.scale = 1f;
			}

			float scale = 1f;
			// Example: given "hit, heavy, 0.5", the line "punch, hit, 2" gives heavy at scale 2
			// and "kick, hit" gives heavy at 0.5.
			if ((ary.Length > 2) && (float.TryParse(ary[2].Trim(), out scale))) {
				mapping.scale = scale;
			}

			m_mpStrSoundRumble[sound] = mapping;
		}
	}

}
