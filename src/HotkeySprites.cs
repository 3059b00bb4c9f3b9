using UnityEngine;

/// <summary>
/// More sausage code: this is used to get the sprite graphic to display in the dialog text boxes. It is here instead of in TextBox
/// scripts since it imposes a centralized format on which index belongs to which button. We also keep dialog sprites separate from
/// popup sprites since the latter are typically not situation sensitive (we want to show the keyboard command in a situation where
/// context is irrelevant.
/// </summary>
public class HotkeySprites : MonoBehaviour
{
	public Sprite[]	dialogSprites;
	public Sprite dialogDefaultSprite;

	public Sprite[]	popupSprites;
	public Sprite popupDefaultSprite;

	static HotkeySprites s_hks;

	/// <summary>
	/// Returns null only when no HotkeySprites exists. A null array or an out-of-range index,
	/// negative included, gives that mode's default sprite.
	/// </summary>
	public static Sprite	SpriteForIndex(int iSpr, bool fPopup)
	{
		if (s_hks == null) return null;

		if (fPopup)
		{
			if (s_hks.popupSprites == null || iSpr < 0 || iSpr >= s_hks.popupSprites.Length)
			{
				return s_hks.popupDefaultSprite;
			}
			else
			{
				return s_hks.popupSprites[iSpr];
			}
		}
		else
		{
			if (s_hks.dialogSprites == null || iSpr < 0 || iSpr >= s_hks.dialogSprites.Length)
			{
				return s_hks.dialogDefaultSprite;
			}
			else
			{
				return s_hks.dialogSprites[iSpr];
			}
		}
	}

	private void Awake()
	{
		if (s_hks != null)
		{
			Debug.LogError("More than one HotkeySprites object exists. " + gameObject.name +
				" is replacing " + s_hks.gameObject.name);
		}
		// The last Awake wins. This is never cleared, but once the object is destroyed Unity's ==
		// null reports true, so SpriteForIndex returns null.
		s_hks = this;
	}
}
