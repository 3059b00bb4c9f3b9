/*
 * Maps item slot ids to descriptions read from the "itemtypes" bucket. Refresh rebuilds the map
 * whenever ModelManager's load count differs from s_cLoad.
 */
using System;
using System.Collections.Generic;

public class MSlotDescription {
	private static Dictionary<string, string> s_mpSlotDesc;

	public static string StrDescribeSlot(string strSlot) {
		Refresh();

		if (s_mpSlotDesc == null) {
			return null;
		}

		string s;
		if (s_mpSlotDesc.TryGetValue(strSlot, out s)) {
			return s;
		}
		return null;
	}

	private static void Refresh() {
		if (ModelManager.Instance.loadCount == s_cLoad) {
			return;
		}

		s_mpSlotDesc = new Dictionary<string, string>();

		MBucket aStrList = ModelManager.GetBucket("itemtypes");

		if (aStrList == null) {
			return;
		}

		if ((aStrList.lines == null) || (aStrList.lines.Count == 0)) {
			return;
		}

		foreach (string s in aStrList.lines) {
			int ich = s.IndexOf(',');

			// Splits at the first comma, so "a,b,c" maps a to "b,c". Lines without a comma, or
			// ending in one, are skipped.
			if ((ich >= 0) && (ich < s.Length - 1)) {
				s_mpSlotDesc[s.Substring(0, ich)] = s.Substring(ich + 1);
			}
		}
	}

	private static int s_cLoad = -1;
}
