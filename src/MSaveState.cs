/*
 * Keeps save text with its escaped quotes and backslashes unescaped. It stores a "name" built from
 * the firstname and lastname string values, falling back to "Firstname" and "Lastname".
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine.SceneManagement;

public class MSaveState : MData {
	public string		savedata { get; private set; }

	/// <summary>
	/// The leading greedy .* makes the match take the last occurrence of the key in the text.
	/// </summary>
	private static Regex RE_FIRSTNAME = new Regex(".*\"firstname\"\\s*:\\s*\"([^\"]*)\"");
	private static Regex RE_LASTNAME = new Regex(".*\"lastname\"\\s*:\\s*\"([^\"]*)\"");

	public MSaveState(string strId, string strText) : base(Category.SAVESTATE, strId) {
		strText = strText.Replace("\\\"", "\"");
		strText = strText.Replace("\\\\", "\\");
		savedata = strText;
		Match m;
		m = RE_FIRSTNAME.Match(strText);
		string strFirst = m.Success ? m.Groups[1].Value : "Firstname";
		m = RE_LASTNAME.Match(strText);
		string strLast = m.Success ? m.Groups[1].Value : "Lastname";
		SetString("name", strFirst + " " + strLast);
	}
}
