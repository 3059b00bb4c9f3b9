/*
 * Reads a projectile's tuning values from the key/value data it was built with. Each getter passes
 * its own default: 400 for speed, 0 for arc height and tumble rate, and null for the sprite and
 * prefab names.
 */
using UnityEngine;
using System.Collections.Generic;

public class MProjectile : MData {
		public MProjectile(string id, Dictionary<string,string> dict) : base(MData.Category.PROJECTILE, id, dict) {}

	public int speed { get { return GetInt("speed", 400, false); } }
	public int arcHeight { get { return GetInt("archeight", 0, false); } }
	public int tumbleRate { get { return GetInt("tumble", 0, false); } }

	public string sprite { get { return GetString("sprite", null, false); } }
	public string flyPrefab { get { return GetString("flyprefab", null, false); } }
	public string hitPrefab { get { return GetString("hitprefab", null, false); } }
	
	public float alpha {
		get {
			string s = GetString("alpha", null, false);
			if (string.IsNullOrEmpty(s)) {
				return 1f;
			}
			float a;
			// Missing, empty or unparseable alpha text all give full opacity, 1.
			if (float.TryParse(s, out a)) {
				return a;
			}
			return 1f;
		}
	}

}
