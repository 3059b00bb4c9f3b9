/*
 * Parses the "options" bucket into a list of option descriptions, rebuilding it only when the
 * model's loadCount changes.
 */
using System.Collections.Generic;
using UnityEngine;


public class MOptions {
	static int s_loadcountLast = -1;
	static List<OptionInfo> s_aryOptinfo = new List<OptionInfo>();

	/// <summary>
	/// Returns the same list object every time; a reload clears and refills it in place, so a
	/// caller holding it sees the new contents.
	/// </summary>
	public static List<OptionInfo> optionInfo {
		get {
			Refresh ();
			return s_aryOptinfo;
		}
	}

	static void Refresh() {
		// Without a ModelManager the previous list is returned unchanged.
		if (ModelManager.Instance == null || s_loadcountLast == ModelManager.Instance.loadCount) {
			return;
		}
		s_loadcountLast = ModelManager.Instance.loadCount;
		s_aryOptinfo.Clear ();
		var bucket = ModelManager.GetBucket ("options");
		if (bucket != null && bucket.lines != null) {
			foreach (var strLine in bucket.lines) {
				string[] strArgs = MCommand.SplitArgs (strLine);
				if (strArgs.Length >= 2) {
					int iArg = 0 ;
					var strFlag = strArgs [iArg++];
					bool fInvert = false;
					bool fAlways = false;
                    bool fTitle = false;
                    bool fCombat = false;
					// After the flag, any mix of invert, always, title and combat may come in any
					// order; the first other word ends the modifiers and becomes the display name.
					for (int i1 = 0; i1 < strArgs.Length && iArg < strArgs.Length; i1++) {
						if (strArgs [iArg] == "invert") {
							iArg++;
							fInvert = true;
						} else if (strArgs [iArg] == "always") {
							iArg++;
							fAlways = true;
						} else if (strArgs[iArg]  == "title") {
							iArg++;
							fTitle = true;
                        } else if (strArgs[iArg] == "combat") {
                            iArg++;
                            fCombat = true;
                        }
                        else {
							break;
						}
					}
					// Lines whose modifiers use up every argument have no name and are skipped, as
					// are lines with fewer than two arguments.
					if (iArg < strArgs.Length) {
						var strName = strArgs [iArg++];
						
						var strChecked = iArg < strArgs.Length ? strArgs [iArg++] : null;
						if (strChecked != null && strChecked.StartsWith ('(') && strChecked.EndsWith(')')) {
							strChecked = strChecked.Substring (1, strChecked.Length - 2);
						}
						
						// A missing unchecked tooltip reuses the checked one; surrounding
						// parentheses are stripped from both, so "(On)" becomes "On".
						var strUnchecked = iArg < strArgs.Length ? strArgs [iArg++] : strChecked;
						if (strUnchecked != null && strUnchecked.StartsWith ('(') && strUnchecked.EndsWith (')')) {
							strUnchecked = strUnchecked.Substring (1, strUnchecked.Length - 2);
						}
						
						OptionInfo optinfo;
						optinfo.flag = strFlag;
						optinfo.displayName = strName;
						optinfo.tooltipChecked = strChecked;
						optinfo.tooltipUnchecked = strUnchecked;
						optinfo.always = fAlways;
						optinfo.invert = fInvert;
                        optinfo.title = fTitle;
                        optinfo.combat = fCombat;
						
						s_aryOptinfo.Add(optinfo);
					}
				}
			}
		}
	}
}
