using System.Collections.Generic;
using Galaxy.Api;
using UnityEngine;

/// <summary>
/// Which add-on packs (DlcIds) the player owns. Owning one is a purchase the store platform reports
/// by the pack's GOG product id; a pack with no numeric id there can't be owned. The answer is kept
/// from the last Refresh, so content changes only when the game reloads it; FIsDlcChanged tells when
/// the platform has moved on. A pack whose data failed to load counts as not had until the next load.
/// </summary>
public static class DLC {
	static HashSet<string> s_setOwned;
	static readonly HashSet<string> s_setMissing = new HashSet<string>();

	public static bool FHasDlc(string name) {
		if (s_setOwned == null) {
			Refresh();
		}
		return s_setOwned.Contains(name) && !s_setMissing.Contains(name);
	}

	public static bool FIsDlcChanged() {
		return s_setOwned != null && !s_setOwned.SetEquals(SetOwnedNow());
	}

	public static void Refresh() {
		s_setOwned = SetOwnedNow();
	}

	public static void ReportAllDLC() {
		foreach (DlcIds.Dlc dlc in DlcIds.dlc) {
			Debug.Log("DLC [" + dlc.name + "]: " + (FHasDlc(dlc.name) ? "owned" : s_setMissing.Contains(dlc.name) ? "owned, data missing" : "not owned"));
		}
	}

	public static void ClearMissingData() {
		s_setMissing.Clear();
	}

	public static void ReportMissingData(string dlcName) {
		if (s_setMissing.Add(dlcName)) {
			Debug.LogWarning("DLC [" + dlcName + "] is owned, but its data is missing");
		}
	}

	static HashSet<string> SetOwnedNow() {
		HashSet<string> set = new HashSet<string>();
		foreach (DlcIds.Dlc dlc in DlcIds.dlc) {
			ulong idGog;
			if (Platform.isGalaxyAvailable && ulong.TryParse(dlc.gog, out idGog) && GalaxyInstance.Apps().IsDlcInstalled(idGog)) {
				set.Add(dlc.name);
			}
		}
		return set;
	}
}
