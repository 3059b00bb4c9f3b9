/*
 * Adds an optional level-up line to the icon-and-text row, hidden whenever the message is null or
 * empty.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionsLevelSkill : OptionsIconAndSay
{
	#region Fields
	[SerializeField]
	private Text levelUpText;
	#endregion

	public string levelUpMessage
	{
		set
		{
			if (string.IsNullOrEmpty(value))
			{
				levelUpText.gameObject.SetActive(false);
				return;
			}
			levelUpText.gameObject.SetActive(true);
			levelUpText.text = value;
		}
	}
}
