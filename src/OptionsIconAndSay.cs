/*
 * Shows an icon beside formatted text. textInsert, SetAlternateInsert and SetAlternateInserts fill
 * textFormat or alternateTextFormat. Awake may first replace those formats with command text
 * looked up for command (variants -1 and 1), but only when the lookup returns non-empty text.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionsIconAndSay : MonoBehaviour
{
	public Text insertText;
	public string textFormat;
	public string alternateTextFormat;
	public Image iconImage;
	public string command;

	private void Awake()
	{
		if (!string.IsNullOrEmpty(command))
		{
			string str;
			str = MCommandText.StrTextForCommand(command, -1);
			if (!string.IsNullOrEmpty(str))
			{
				textFormat = str;
			}
			str = MCommandText.StrTextForCommand(command, 1);
			if (!string.IsNullOrEmpty(str))
			{
				alternateTextFormat = str;
			}
		}
	}

	public string textInsert
	{
		set
		{
			insertText.text = string.Format(textFormat, value);
		}
	}

	public void SetAlternateInsert(string str)
	{
		insertText.text = string.Format(alternateTextFormat, str);
	}

	public void SetAlternateInserts(params object[] aStr)
	{
		insertText.text = string.Format(alternateTextFormat, aStr);
	}

	public Sprite icon
	{
		set
		{
			// A null sprite hides the icon object instead of clearing its sprite.
			if (value == null)
			{
				iconImage.gameObject.SetActive(false);
				return;
			}
			iconImage.sprite = value;
			iconImage.gameObject.SetActive(true);
		}
	}

	public string tooltipText
	{
		set
		{
			// Sets the href on the first Link under this object, including inactive ones, adding a
			// literal: prefix.
			var link = GetComponentInChildren<Link>(true);
			if (link != null)
			{
				link.href = "literal:" + value;
			}
		}
	}
}
