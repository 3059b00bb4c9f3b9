/*
 * Loads ripple definitions by bucket name into lists of Ring values and caches them per name. The
 * cache is emptied whenever ModelManager's load count differs from the one last seen. A definition
 * is a series of key:value lines: each delay line starts a new ring, and the speed, width and
 * lifetime lines adjust the most recent ring.
 */
using UnityEngine;
using System.Collections.Generic;

public class MRipple {
	public struct Ring {
		public float delay;
		public float speed;
		public float width;
		public float lifetime;
	}

	private static Dictionary<string, MRipple> s_mpStrRipple = new Dictionary<string, MRipple>();
	private static int s_loadcount;

	public static MRipple RippleFind(string strName) {
		if (s_loadcount != ModelManager.Instance.loadCount) {
			s_loadcount = ModelManager.Instance.loadCount;
			s_mpStrRipple.Clear();
		}

		MRipple mRipple;

		if (s_mpStrRipple.TryGetValue(strName, out mRipple)) {
			return mRipple;
		}

		MBucket mBucket = ModelManager.GetBucket(strName);

		// A missing bucket or missing lines return null without caching anything, so later calls
		// look the bucket up again.
		if (mBucket == null) {
			return null;
		}

		List<string> aryLine = mBucket.lines;
		if (aryLine == null) {
			return null;
		}

		mRipple = new MRipple();

		s_mpStrRipple[strName] = mRipple;

		foreach (string strLine in aryLine) {
			string[] aryStrKeyValue = strLine.Split(new char[] { ':' });
			// Lines that do not split into exactly two parts on ':' are ignored.
			if (aryStrKeyValue.Length == 2) {
				string strKey = aryStrKeyValue[0].Trim().ToLower();

				switch (strKey) {
					case "delay": {
							float dT;
							mRipple.AddRing();
							// A delay that fails to parse still starts a ring, with delay 0
							// written by TryParse.
							float.TryParse(aryStrKeyValue[1], out dT);
							mRipple.SetDelay(dT);
							break;
						}
					case "speed": {
							float sv;
							if (!float.TryParse(aryStrKeyValue[1], out sv)) {
								break;
							}
							mRipple.SetSpeed(sv);
							break;
						}
					case "width": {
							float width;
							if (!float.TryParse(aryStrKeyValue[1], out width)) {
								break;
							}
							mRipple.SetWidth(width);
							break;
						}
					case "lifetime": {
							float dT;
							if (!float.TryParse(aryStrKeyValue[1], out dT)) {
								break;
							}
							mRipple.SetLifetime(dT);
							break;
						}
					default: break;
				}
			}
		}

		return mRipple;
	}

	public List<Ring> rings = new List<Ring>();

	private MRipple() {
	}

	/// <summary>
	/// Example: the lines "speed:50", "delay:0.5" and "width:10" yield ring {delay 0, speed 50,
	/// width 20, lifetime 1} and ring {0.5, 100, 10, 1}.
	/// </summary>
	private void AddRing() {
		Ring mRing;
		mRing.delay = 0f;
		mRing.speed = 100f;
		mRing.width = 20f;
		mRing.lifetime = 1f;

		rings.Add(mRing);
	}

	private void SetDelay(float dT) {
		if (rings.Count == 0) {
			AddRing();
		}
		// Ring is a struct, so the last ring is copied, changed and stored back.
		Ring mRing = rings[rings.Count - 1];
		mRing.delay = dT;
		rings[rings.Count - 1] = mRing;
	}

	private void SetSpeed(float sv) {
		if (rings.Count == 0) {
			AddRing();
		}
		Ring mRing = rings[rings.Count - 1];
		mRing.speed = sv;
		rings[rings.Count - 1] = mRing;
	}

	private void SetWidth(float s) {
		if (rings.Count == 0) {
			AddRing();
		}
		Ring mRing = rings[rings.Count - 1];
		mRing.width = s;
		rings[rings.Count - 1] = mRing;
	}

	private void SetLifetime(float dT) {
		if (rings.Count == 0) {
			AddRing();
		}
		Ring mRing = rings[rings.Count - 1];
		mRing.lifetime = dT;
		rings[rings.Count - 1] = mRing;
	}
}
