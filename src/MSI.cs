/*
 * Builds a table of status effect descriptions from the "statuseffects" bucket, one four-field
 * line per effect, and serves lookups from it. The table is cached and rebuilt whenever
 * ModelManager's load count changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class StatusEffectInfo {
	public string	id;
	public string	scriptName;
	public string	spriteName;
	public float	greylevel;
}

public class StatusEffects {
	private const string KEY_BUCKET_NAME = "statuseffects";

	public static StatusEffectInfo	GetInfo(string strEffect) {
		EnsureLoaded();

		StatusEffectInfo	sei;
		if (s_mpStrSei.TryGetValue(strEffect, out sei)) {
			return sei;
		}

		return null;
	}

	public static Dictionary<string,StatusEffectInfo>.ValueCollection	effects {
		get {
			EnsureLoaded();

			return s_mpStrSei.Values;
		}
	}

	private static void	EnsureLoaded() {
		// The cache stays valid only while the load count matches the one recorded when it was
		// built.
		if (s_nLoadCount == ModelManager.Instance.loadCount && s_mpStrSei != null) {
			return;
		}

		s_nLoadCount = ModelManager.Instance.loadCount;

		// The table is replaced before the bucket is checked, so a missing bucket leaves an empty
		// table.
		s_mpStrSei = new Dictionary<string, StatusEffectInfo>();

		MBucket mb = ModelManager.GetBucket(KEY_BUCKET_NAME);
		if (mb == null) {
			return;
		}

		foreach (string str in mb.lines) {
			if (str != null) {
				string[] astr = str.Split(MData.COMMA_DELIMITER);
				// Lines without exactly four fields are skipped, and a repeated id overwrites the
				// earlier entry.
				if (astr.Length == 4) {
					StatusEffectInfo sei = new StatusEffectInfo();
					sei.id = astr[0];
					sei.scriptName = astr[1];
					sei.spriteName = astr[2];
					// An unparseable grey level leaves the value at 0.
					Single.TryParse(astr[3], out sei.greylevel);

					s_mpStrSei[sei.id] = sei;
				}
			}
		}
	}

	private static Dictionary<string,StatusEffectInfo>	s_mpStrSei = null;
	private static int	s_nLoadCount = -1;
};
