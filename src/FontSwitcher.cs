/*
 * Keeps every registered WolText and WolTextMesh on one of three fonts, each with its own size
 * adjustment. Texts register in static lists, so they can be added before the FontSwitcher exists
 * and still receive the font when its Awake first runs Update. Each frame, Update requests the
 * font chosen by the player's best-font preference and defaultFont, and SetFont pushes it to all
 * texts only when the choice changes; newly added texts get the current font at once.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using UnityEngine;

/// <summary>
/// We currently have 3 distinct font assets, and all registered text is switched between them
/// together. We also have a preference option that lets the user override this and select the
/// best-coverage font.
/// </summary>
public class FontSwitcher : MonoBehaviour
{
	public Font mainFont;
	public int mainSizeAdjustment = 0;

	public Font alternateFont;
	public int alternateSizeAdjustment = 0;

	public Font arial;
	public int arialSizeAdjustment = 0;

	public WolFont defaultFont = WolFont.Alternate;

	/// <summary>
	/// This is the final font selection, including Best Font mode.
	/// </summary>
	private WolFont fontRequested
	{
		// Best-font mode forces Arial; otherwise a defaultFont of Alternate yields Alternate, and
		// any other value, Arial included, yields Main.
		get { return MPlayer.instance.bestFontMode ? WolFont.Arial : defaultFont == WolFont.Alternate ? WolFont.Alternate : WolFont.Main; }
	}

	public bool allowAlternateFont = false;

	static FontSwitcher instance;
	/// <summary>
	/// Starts as Nil, so the first SetFont call always differs and applies a font.
	/// </summary>
	WolFont m_wolfont = WolFont.Nil;

	void Awake()
	{
		instance = this;
		Update();
	}

	void Update()
	{
		SetFont(fontRequested);
	}

	void OnDestroy()
	{
		instance = null;
	}

	static List<WolText> s_aryText = new List<WolText>();
	static List<WolTextMesh> s_aryTextMesh = new List<WolTextMesh>();

	public static void AddText(WolText text)
	{
		s_aryText.Add(text);

		if (instance != null)
		{
			instance.ApplyFont(text);
		}
	}

	public static void RemoveText(WolText text)
	{
		s_aryText.Remove(text);
	}

	public static void AddTextMesh(WolTextMesh text)
	{
		s_aryTextMesh.Add(text);

		if (instance != null)
		{
			instance.ApplyFont(text);
		}
	}

	public static void RemoveTextMesh(WolTextMesh text)
	{
		s_aryTextMesh.Remove(text);
	}

	public static void SetFont(WolFont wolfont)
	{
		if (instance == null)
		{
			return;
		}

		// Skipping unchanged choices keeps the per-frame Update call from re-applying the font to
		// every text on every frame.
		if (instance.m_wolfont == wolfont)
		{
			return;
		}

		instance.m_wolfont = wolfont;

		switch (wolfont)
		{
			case WolFont.Main:
			{
				ApplyFont(instance.mainFont, instance.mainSizeAdjustment);
				break;
			}
			case WolFont.Alternate:
			{
				ApplyFont(instance.alternateFont, instance.alternateSizeAdjustment);
				break;
			}
			case WolFont.Arial:
			{
				ApplyFont(instance.arial, instance.arialSizeAdjustment);
				break;
			}
		}
	}

	/// <summary>
	/// Reports the asset name of the font last applied, or a placeholder when there is no instance
	/// or no font has been applied yet.
	/// </summary>
	public static string StrFont()
	{
		if (instance == null) return "<UNKNOWN>";

		switch (instance.m_wolfont)
		{
			case WolFont.Main:
			{
				return instance.mainFont.name;
			}
			case WolFont.Alternate:
			{
				return instance.alternateFont.name;
			}
			case WolFont.Arial:
			{
				return instance.arial.name;
			}
		}

		return "<UNKNOWN>";
	}

	/// <summary>
	/// Cycles Main to Alternate, or to Arial when allowAlternateFont is false; Alternate to Arial;
	/// and Arial back to Main when allowAlternateFont is set or defaultFont is Main, otherwise to
	/// Alternate. A Nil current font is left unchanged.
	/// </summary>
	public static void AdvanceToNext()
	{
		if (instance == null)
		{
			return;
		}

		switch (instance.m_wolfont)
		{
			case WolFont.Main:
			{
				if (instance.allowAlternateFont)
				{
					SetFont(WolFont.Alternate);
				}
				else
				{
					SetFont(WolFont.Arial);
				}
				break;
			}
			case WolFont.Alternate:
			{
				SetFont(WolFont.Arial);
				break;
			}
			case WolFont.Arial:
			{
				if (instance.allowAlternateFont || instance.defaultFont == WolFont.Main)
				{
					SetFont(WolFont.Main);
				}
				else
				{
					SetFont(WolFont.Alternate);
				}
				break;
			}
		}
	}

	/// <summary>
	/// Static pass over both registries; the instance overloads below handle a single text at the
	/// moment it registers.
	/// </summary>
	static void ApplyFont(Font font, int sizeOffset)
	{
		for (int i = 0; i < s_aryText.Count; ++i)
		{
			s_aryText[i].SetFont(font, sizeOffset);
		}

		for (int i = 0; i < s_aryTextMesh.Count; ++i)
		{
			s_aryTextMesh[i].SetFont(font, sizeOffset);
		}
	}

	void ApplyFont(WolText text)
	{
		switch (m_wolfont)
		{
			case WolFont.Main:
			{
				text.SetFont(mainFont, mainSizeAdjustment);
				break;
			}
			case WolFont.Alternate:
			{
				text.SetFont(alternateFont, alternateSizeAdjustment);
				break;
			}
			case WolFont.Arial:
			{
				text.SetFont(arial, arialSizeAdjustment);
				break;
			}
		}
	}

	void ApplyFont(WolTextMesh text)
	{
		switch (m_wolfont)
		{
			case WolFont.Main:
			{
				text.SetFont(mainFont, mainSizeAdjustment);
				break;
			}
			case WolFont.Alternate:
			{
				text.SetFont(alternateFont, alternateSizeAdjustment);
				break;
			}
			case WolFont.Arial:
			{
				text.SetFont(arial, arialSizeAdjustment);
				break;
			}
		}
	}
}
