/*
 * Builds one content row with a picture or portrait in a left or right gutter. Each set-picture or
 * set-portrait call instantiates a prefab under the matching gutter and records that side in side.
 * It then sizes the gutter's LayoutElement height from its width: by sprite aspect ratio for
 * pictures, square for portraits. ScaleGutters multiplies both gutter widths, and alpha reads a
 * CanvasGroup that is fetched on first use and cached.
 */
using UnityEngine;
using UnityEngine.UI;

// Some context around this file:
// For the purposes of this screen 'options', an OptionsContentBlock is something that shows two things in a row: an image of some kind on a side and a bunch of colored text and tooltips on the other.
public class OptionsContentBlock : MonoBehaviour
{
	public RectTransform	leftPictureParent;
	public RectTransform	rightPictureParent;
	public RectTransform	contentParent;

	public Image			picturePrefab;
	public PortraitBuilder	portraitPrefab;

	private CanvasGroup m_cgroup;

	public Side side { get; private set; }
	/// <summary>
	/// Reports fully opaque when the object has no CanvasGroup.
	/// </summary>
	public float alpha { get { return canvasGroup != null ? canvasGroup.alpha : 1f; } }
	public CanvasGroup canvasGroup
	{
		get
		{
			if (m_cgroup == null)
			{
				m_cgroup = GetComponent<CanvasGroup>();
			}
			return m_cgroup;
		}
	}

	public void SetLeftPicture(Sprite spr)
	{
		if (picturePrefab == null)
		{
			return;
		}

		var img = (Image)Instantiate(picturePrefab);
		img.sprite = spr;
		img.transform.SetParent(leftPictureParent, false);

		side = Side.Left;

		SizeLayoutElement(leftPictureParent.GetComponent<LayoutElement>(), spr);
	}

	public void SetRightPicture(Sprite spr)
	{
		if (picturePrefab == null)
		{
			return;
		}

		var img = (Image)Instantiate(picturePrefab);
		img.sprite = spr;
		img.transform.SetParent(rightPictureParent, false);

		side = Side.Right;

		SizeLayoutElement(rightPictureParent.GetComponent<LayoutElement>(), spr);
	}

	/// <summary>
	/// "player" configures the player portrait. Any other id is looked up in the loaded WAA. When
	/// none is loaded or the id is missing, an error is logged and ConfigureFromData still receives
	/// null.
	/// </summary>
	private PortraitBuilder PortFromElement(string strElement)
	{
		PortraitBuilder builder = null;
		builder = (PortraitBuilder)Instantiate(portraitPrefab);

		if (strElement == "player")
		{
			builder.ConfigureForPlayer();
		}
		else
		{
			MWaa.MElement elem = null;
			if (Waa.instance == null || Waa.instance.waa == null)
			{
				MEvalContext.LogErrorStatic("No loaded WAA, I can't find the target element [" + strElement + "]");
			}
			else
			{
				elem = Waa.instance.waa.ElementForId(strElement);
				if (elem == null)
				{
					MEvalContext.LogErrorStatic("Element [" + strElement + "] wasn't found in WAA [" + Waa.instance.waa.id + "]");
				}
			}

			builder.ConfigureFromData(elem);
		}

		return builder;
	}

	public void SetLeftPortrait(string strElement)
	{
		if (portraitPrefab == null)
		{
			return;
		}

		var builder = PortFromElement(strElement);
		// A left portrait faces right and a right portrait faces left.
		builder.faceLeft = false;
		builder.transform.SetParent(leftPictureParent, false);

		side = Side.Left;

		SizeLayoutElement(leftPictureParent.GetComponent<LayoutElement>(), builder);
	}

	public void SetRightPortrait(string strElement)
	{
		if (portraitPrefab == null)
		{
			return;
		}

		var builder = PortFromElement(strElement);
		builder.faceLeft = true;
		builder.transform.SetParent(rightPictureParent, false);

		side = Side.Right;

		SizeLayoutElement(rightPictureParent.GetComponent<LayoutElement>(), builder);
	}

	public void SetSide(Side side)
	{
		this.side = side;
	}

	/// <summary>
	/// Scales both the preferred and minimum widths. Calls compound, so calling with 2 twice
	/// quadruples them.
	/// </summary>
	public void ScaleGutters(float g)
	{
		if (leftPictureParent != null)
		{
			var le = leftPictureParent.GetComponent<LayoutElement>();
			if (le != null)
			{
				le.preferredWidth *= g;
				le.minWidth *= g;
			}
		}

		if (rightPictureParent != null)
		{
			var le = rightPictureParent.GetComponent<LayoutElement>();
			if (le != null)
			{
				le.preferredWidth *= g;
				le.minWidth *= g;
			}
		}
	}

	private void SizeLayoutElement(LayoutElement le, Sprite spr)
	{
		if (le == null || spr == null)
		{
			return;
		}

		var rsSprite = spr.rect.size;
		// Example: a sprite 200 wide and 100 tall gives a ratio of 0.5, so a gutter 120 wide gets
		// a height of 60.
		float gRatio = rsSprite.y / rsSprite.x;
		le.preferredHeight = le.preferredWidth * gRatio;
	}

	private void SizeLayoutElement(LayoutElement le, PortraitBuilder port)
	{
		if (le == null || port == null)
		{
			return;
		}

		le.preferredHeight = le.preferredWidth;
	}

	public enum Side
	{
		None,
		Left,
		Right
	}
}
