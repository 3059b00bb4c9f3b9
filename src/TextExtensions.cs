using UnityEngine;
using UnityEngine.UI;

public static class TextExtensions {
	//----------------------------------------------------------------------------------------
	// DxMax
	//
	// This method definition is here, in TextExtensions.cs, so that it can see
	// the parsing methods from WolText.cs.
	//
	// Callers to this method expect the rich text tags to be accounted for in
	// the measurement, so existing WolText parsing helper methods need to be
	// used.
	//
	public static float DxMax(
		this Text text,
		string[] aStr)
	{
		// Widest preferred width in layout units across all strings; an empty array returns 0.
		float dxMax = 0;
		var wt = text as WolText;
		var size = new Vector2(text.rectTransform.rect.size.x, 0f);

		foreach(var strIn in aStr) {
			string strOut;
			TextGenerationSettings tgs;
			// A WolText also applies a whole-text size tag; any other Text only has bold and link
			// tags stripped.
			if(wt != null) {
				tgs = wt.TgsGetAndAdjustString(size, strIn, out strOut);
			} else {
				strOut = WolText.StrNoBold(strIn);
				tgs = text.GetGenerationSettings(size);
			}
			float dx = text.cachedTextGeneratorForLayout.GetPreferredWidth(strOut, tgs) / text.pixelsPerUnit;
			if(dxMax < dx) {
				dxMax = dx;
			}
		}
		return dxMax;
	}
}
