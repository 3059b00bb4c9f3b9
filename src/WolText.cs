using System;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

// This is a wrapper to the UGUI's Text component to add custom support
// for bold font, link, and resizeble text through tags.
[AddComponentMenu("UI/WolText", 10)]
public class WolText : Text {
	// For hit test, expands out the AABB that the link represents,
	// so that click-buttons attached to links are easier to activate.
	// For example, if this is ".15", the AABB will be inflated on all
	// sides by 15% of the size of the corresponding dimension.
	private const float LINK_INFLATE_RATIO = .15f;

	[Tooltip("Boldness = offset pixels / font size")]
	[SerializeField, Range(0,1)] float m_Boldness = 1f / 24f;

	public const string DEFAULT_TEXT = "WoL Text";

	/// <summary>
	/// Captured in Awake so that SetFont offsets stay relative to the authored size and never
	/// accumulate across repeated calls.
	/// </summary>
	private int m_sizeBase;  //size without user-specified offset

	//
	// Helper struct.
	//
	private struct LinkRecord {
		public List<Rect> rects;
		public List<Link> links;
		public string href;
	}

	List<LinkRecord> m_aryLinkrec;
	List<Link> m_aryLink;

	private readonly UIVertex[] m_TempVerts = new UIVertex[4];

	protected override void Awake() {
		base.Awake();
		this.m_sizeBase = base.fontSize;
		// Registered for font switching here and removed in OnDestroy, so each live instance is
		// tracked exactly once.
		FontSwitcher.AddText(this);
	}

	protected override void OnDestroy() {
		base.OnDestroy();
		FontSwitcher.RemoveText(this);
	}

	public void SetFont(Font font, int sizeOffset) {
		this.font = font;
		this.fontSize = this.m_sizeBase + sizeOffset;
	}

	private void StartLink(string strRef) {
		var lr = new LinkRecord();
		lr.rects = new List<Rect>();
		lr.href  = strRef;
		lr.links = new List<Link>();

		if(this.m_aryLinkrec == null) {
			this.m_aryLinkrec = new List<LinkRecord>();
		}
		this.m_aryLinkrec.Add(lr);
	}

	//
	// For RichText, assumes the UI text parser will delimit the text associated
	// with each <link> tag into quads (2 triangles each). OnPopulateMesh() is
	// called on each body of text associated with a link tag.
	//
	private void AppendLinkRect(UIVertex[] verts) {
		// Corners 0 and 2 are opposite, so min/max gives the quad's bounds whatever the vertex
		// winding.
		var p0 = Vector2.Min(verts[0].position, verts[2].position);
		var p1 = Vector2.Max(verts[0].position, verts[2].position);
		if(p0.y == p1.y || p0.x == p1.x) {
			return;  //avoid zero-size rect
		}
		// A 100x20 quad gives d = (15, 3), so the hit area becomes 130x26.
		var d = (p1 - p0) * LINK_INFLATE_RATIO;
		p0 -= d;
		p1 += d;
		var rect = new Rect(p0, p1 - p0);
		// Always appends to the newest record, so StartLink must have run for this link before any
		// quad arrives.
		var li = this.m_aryLinkrec.Count - 1;
		var aryRect = this.m_aryLinkrec[li].rects; 
		var aryLink = this.m_aryLinkrec[li].links;
		// Merges only when the new quad reaches further right than the previous rect and overlaps
		// it vertically; a quad on a new line starts a new rect and Link.
		if(aryRect.Count > 0) {
			var recent = aryRect[aryRect.Count - 1];
			// if lines run together, combine 'em, e.g. linking
			// multiple words on the same line.
			if(rect.xMin > recent.xMin &&
			   rect.xMax > recent.xMax &&
			   rect.yMin < recent.yMax &&
			   rect.yMax > recent.yMin)
			{
				recent.min = Vector2.Min(recent.min, rect.min);
				recent.max = Vector2.Max(recent.max, rect.max);
				aryRect[aryRect.Count-1] = recent;
				// Keeps the clickable Link object matching the merged rect.
				aryLink[aryLink.Count-1].UpdateRect(recent);
				return;
			}
		}
		// add a new rectangle
		aryRect.Add(rect);

		Link link;
		// Links pooled by ClearLinks are reused before new GameObjects are created.
		if(this.m_aryLink != null && this.m_aryLink.Count > 0) {  //elt available for reuse?
			link = this.m_aryLink[this.m_aryLink.Count - 1];
			this.m_aryLink.RemoveAt(this.m_aryLink.Count - 1);
			link.gameObject.SetActive(true);
		} else {
			var go = new GameObject("link_" + this.m_aryLinkrec.Count, typeof(Link));
			link = go.GetComponent<Link>();
			link.transform.SetParent(this.transform, false);
		}
		link.href = this.m_aryLinkrec[this.m_aryLinkrec.Count - 1].href;
		link.UpdateRect(rect);
		aryLink.Add(link);
	}

	//
	// Clears cached values from prior render.
	//
	private void ClearLinks() {
		if(this.m_aryLinkrec != null) {
			if(this.m_aryLink == null) {
				this.m_aryLink = new List<Link>();
			}
			// cache all existing Link objects to avoid GC
			for(int iLR = 0; iLR < this.m_aryLinkrec.Count; iLR++) {
				var lr = this.m_aryLinkrec[iLR];
				var aryLink = lr.links;
				for(int iLink = 0; iLink < aryLink.Count; iLink++) {
					var link = aryLink[iLink];
					this.m_aryLink.Add(link);
				}
			}
			this.m_aryLinkrec.Clear();
			// layout group ping-pong issues; must defer deactivate
			if(CanvasUpdateRegistry.IsRebuildingLayout()) {
				StartCoroutine(IenDeactivateExtraLinkRects());
			} else {
				DeactivateExtraLinkRects();
			}
		}
	}

	IEnumerator IenDeactivateExtraLinkRects() {
		yield return new WaitForEndOfFrame();
		DeactivateExtraLinkRects();
		yield break;
	}

	private void DeactivateExtraLinkRects() {
		for(int iLink = 0; iLink < this.m_aryLink.Count; iLink++) {
			var link = this.m_aryLink[iLink];
			link.gameObject.SetActive(false);
		}
	}

	// Mark the Text as having changed, so that the canvas will redraw it next time.
	public override void SetVerticesDirty() {
		// Links are cleared before the base marks vertices dirty, so the next OnPopulateMesh
		// rebuilds every link rect from scratch.
		ClearLinks();
		base.SetVerticesDirty();
	}

	// Pop the text styled with the current parameters into the OutputBuffer.
	// The base class builds up the vertexes, calls back on OnPopulateMesh().
	protected override void OnPopulateMesh(VertexHelper toFill) {
		if(this.font == null) {
			return;
		}
		// Held true only while generating; the early return for a null font leaves it as it was.
		this.m_DisableFontTextureRebuiltCallback = true;
		var sizeParent = this.rectTransform.rect.size;

		string strOut;  //has rich text parsing tokens chopped out of it
		var tgsIn = this.TgsGetAndAdjustString(sizeParent, this.text, out strOut);

		bool bIsBold = false;
		switch(tgsIn.fontStyle) {
		case FontStyle.Bold:
			bIsBold = true;
			// The generator is told to draw regular weight; boldness is faked below by overlaying
			// shifted quads.
			tgsIn.fontStyle = FontStyle.Normal;
			break;
		case FontStyle.BoldAndItalic:
			bIsBold = true;
			tgsIn.fontStyle = FontStyle.Italic;
			break;
		}

		this.cachedTextGenerator.PopulateWithErrors(strOut, tgsIn, this.gameObject);

		Rect rect = this.rectTransform.rect;
		Vector2 pivot = GetTextAnchorPivot(this.alignment);

		Vector2 v0 = Vector2.zero ;
		v0.x = (pivot.x == 1f ? rect.xMax : rect.xMin);
		v0.y = (pivot.y == 0f ? rect.yMin : rect.yMax);
		Vector2 topLeftAdjust = base.PixelAdjustPoint(v0) - v0;

		IList<UIVertex> verts = this.cachedTextGenerator.verts;
		float scaleFactor = 1f / this.pixelsPerUnit;

		int vertCt = verts.Count;
		// Walks the raw text, tags included, and skips tags by hand. Each remaining visible
		// character is assumed to own the next four generated vertices in order.
		var chars = text.ToCharArray();

		// With the default 1/24 at size 30: dBold = 1.25, so one full-pixel copy plus one copy
		// shifted a further 0.25.
		float dBold = this.m_Boldness * this.fontSize;
		int nBold = (int)dBold;  // Number of full width pixel we need to bolden the font
		float leftoverBold = dBold - nBold;  //leftover boldness

		toFill.Clear();
		int nBState = 0;
		int nLinkState = 0;
		int iVert = 0;
		for(int i = 0; i < chars.Length; i++) {
			char character = chars[i];

			switch(character) {
			case '\t':
				continue;  //synthesized characters
			case '\n':
				continue;  //synthesized characters
			case ' ':
				continue;  //skipped without consuming vertexes
			case '<':
				if(FIsNext(chars, i, "<b>")) {
					nBState += 1;
					// Together with the loop's own increment this skips all three characters of
					// the tag.
					i+=2;
					continue;
				} else if(FIsNext(chars, i, "</b>")) {
					nBState -= 1;
					i+=3;
					continue;
				} else if(FIsNext(chars, i, "<link=")) {
					i += 6;
					int iName = i;
					while(i < chars.Length && chars[i] != '>') {
						i+=1;
					}
					// An empty link name starts no record and leaves the link depth unchanged.
					if(i > iName) {
						nLinkState += 1;
						this.StartLink(new string(chars, iName, i - iName));
					}
					continue;
				} else if(FIsNext(chars, i, "</link>")) {
					nLinkState -= 1;
					i+=6;
					continue;
				} else if(FIsNext(chars, i, "<size=")) {
					i+=6;
					while(i < chars.Length && chars[i] != '>') {
						i+=1;
					}
					continue;
				} else if(FIsNext(chars, i, "</size>")) {
					i+=6;
					continue;
				} else if(FIsNext(chars, i, "<color=")) {
					i+=7;
					while(i < chars.Length && chars[i] != '>') {
						i+=1;
					}
					continue;
				} else if(FIsNext(chars, i, "</color>")) {
					i+=7;
					continue;
				} else if(FIsNext(chars, i, "<i>")) {
					i += 2;
					continue;
				} else if(FIsNext(chars, i, "</i>")) {
					i += 3;
					continue;
				}
				break;
			}

			// iVert is the number of vertexes handled so far,
			if(iVert > vertCt - 4) {
				break;
			}

			// each character is a Unity quad, we the vertexes belong
			// to the parent - get them and shift to layout coords
			// and 'dump' the quad into our (child) buffer
			for(int iVertQuad = 0; iVertQuad < 4; iVertQuad++) {
				this.m_TempVerts[iVertQuad] = verts[iVert];
				// Scaled to layout units first, then shifted by the pixel-snap offset of the
				// anchored corner.
				this.m_TempVerts[iVertQuad].position *= scaleFactor;
				this.m_TempVerts[iVertQuad].position.x += topLeftAdjust.x;
				this.m_TempVerts[iVertQuad].position.y += topLeftAdjust.y;
				iVert += 1;
			}

			toFill.AddUIVertexQuad(this.m_TempVerts);

			if(nLinkState > 0) {  //Link tags are pushing and popping
				// Recorded before the bold copies shift m_TempVerts, so the link rect covers the
				// unshifted glyph.
				this.AppendLinkRect(this.m_TempVerts);
			}

			// overlay shifted copies of the quad to fake boldness.
			if(bIsBold || nBState > 0) {
				for(int iBold = 0 ; iBold < nBold ; iBold++) {
					for(int iVertQuad = 0; iVertQuad < 4; iVertQuad++) {
						// Shifts add up: copy k sits k units right of the original.
						this.m_TempVerts[iVertQuad].position.x += 1f;
					}
					toFill.AddUIVertexQuad(this.m_TempVerts);
				}
				if(leftoverBold > 0.0001f) {
					for(int iVertQuad = 0; iVertQuad < 4; iVertQuad++) {
						this.m_TempVerts[iVertQuad].position.x += leftoverBold;
					}
					toFill.AddUIVertexQuad(this.m_TempVerts);
				}
			}
		}
		this.m_DisableFontTextureRebuiltCallback = false;
	}

	private static bool FIsNext(char[] aCh, int iCh, string str) {
		var charsFind = str.ToCharArray();
		int cchFind = charsFind.Length;
		if(iCh + cchFind >= aCh.Length) {
			return false;
		}

		for(int i = 0; i < cchFind; i++) {
			if(charsFind[i] != aCh[iCh + i]) {
				return false;
			}
		}
		return true;
	}

	//
	// Strip the bold tags.
	// Used when measuring strings that, if bolded, would take more room than we
	// want to allocate for presenting/rendering them in the intended layout.
	//
	static Regex RE_REMOVEBOLD = new Regex(@"<\/?b>");
	/// <summary>
	/// Matches both the opening tag, with any attributes, and the closing tag.
	/// </summary>
	static Regex RE_REMOVELINK = new Regex(@"<\/?link[^>]*>");
	public static string StrNoBold(string strIn) {
		return StripRegex(StripRegex(strIn, RE_REMOVEBOLD), RE_REMOVELINK);
	}

	public static string StrStripLinks(string strIn) {
		return StripRegex(strIn, RE_REMOVELINK);
	}

	private static string StripRegex(
		string strIn,
		Regex regex)
	{
		string strOut;
		// Returns the input unchanged when nothing matches; otherwise keeps only the text between
		// matches.
		var mc = regex.Matches(strIn);
		if(mc.Count == 0) {
			strOut = strIn;
		} else {
			strOut = "";
			var ichLim = 0;
			for(int i = 0; i < mc.Count; i++) {
				var match = mc[i];
				if(match.Index > ichLim) {
					strOut += strIn.Substring(ichLim, match.Index - ichLim);
				}
				ichLim = match.Index + match.Length;
			}
			if(ichLim < strIn.Length) {
				strOut += strIn.Substring(ichLim, strIn.Length - ichLim);
			}
		}
		return strOut;
	}

	//
	// We need this info for preferred size calculations and handling tooltips
	// for elements with potentially complex structure, that consists of
	// non-trivial markup.
	//
	public TextGenerationSettings TgsGetAndAdjustString(Vector2 extents, string strIn, out string strOut) {

		string strAdjusted = strIn;
		var ichStart = 0;
		var ichLim = strAdjusted.Length;
		int newSize = this.fontSize;

		// size tags look substantively different and require special
		// treatment, so we first handle adjustment of just that special
		// element by itself.
		//
		// make sure this is the only <size> block
		// make sure string starts with <size>, ends with </size>
		// ignoring those two elements, there should no longer be balance
		/// if all these conditions are true, we can set the font size explicitly
		if(strAdjusted.StartsWith("<size=") && strAdjusted.EndsWith("</size>")) {
			var fNoOverbalance = true;
			var cSizeOverbalance = 0;
			// The trailing "</size>" is excluded. A close tag that brings the depth to zero before
			// the end means the outer size tag closed early, so the string does not qualify.
			for(int i = 0; i < strAdjusted.Length - 7; i++) {
				var ch = strAdjusted[i];
				if(ch == '<') {
					i++;
					if(strAdjusted[i] == '/') {	/* a close tag */
						cSizeOverbalance--;
						if(cSizeOverbalance > 0) {	/* permitted to exceed zero internally*/
							continue;
						}
						/* detected early exit - disqualified */
						fNoOverbalance = false;
						break;
					} else {	/* an unbalanced open */
						cSizeOverbalance++;
					}
				}
			}
			if(fNoOverbalance) {	/* string<=>size tag bookends */
				int fontSizeNew = 0;
				for(ichStart = 6; ichStart < strAdjusted.Length; ichStart++) {
					var ch = strAdjusted[ichStart];
	
					if(ch == '>') {	/*found terminal */
						ichStart += 1;
						break;
					}
					//size tag	
					if(Char.IsDigit(ch)) {
						// Non-digit characters are ignored, so "<size=2x4>" reads as 24.
						fontSizeNew = fontSizeNew * 10 + ch - 48;
					}
				}
				// A size of zero, or no digits, keeps the component's font size and the untrimmed
				// string.
				if(fontSizeNew > 0) {
					newSize = fontSizeNew;
					// Drops the 7-character "</size>"; ichStart already points past the opening
					// tag.
					ichLim = strAdjusted.Length - 7;	/* trim off the rich text tags */
				} else {	/* for some reason, didn't find a terminal or a size */
					ichStart = 0; //reset, failure
				}
			}
		}
		if(ichStart > 0 || ichLim < strAdjusted.Length) {
			strAdjusted = strAdjusted.Substring(ichStart, ichLim - ichStart);
		}

		// ok, at this point we have eliminated size element - chop out the remaining tags
		strOut = StrNoBold(strAdjusted);

		var tgs = GetGenerationSettings(extents);
		// The parsed whole-text size overrides the component's font size for this measurement
		// only.
		tgs.fontSize = newSize;
		return tgs;
	}

	// Suggest width / height from the adjusted string.
	//
	// Rounded up to an even pixel count.
	public override float preferredWidth {
		get {
			string strDummy;
			// Zero extents measure the unwrapped width; preferredHeight keeps the current width so
			// wrapping applies.
			var tgs = this.TgsGetAndAdjustString(Vector2.zero, this.text, out strDummy);
			int px = Mathf.CeilToInt(
				this.cachedTextGeneratorForLayout.GetPreferredWidth(strDummy, tgs)
				/ this.pixelsPerUnit);
			// Rounds up to an even count: 13.2 gives 14, and 15 gives 16.
			if(px % 2 != 0) {
				px += 1;
			}
			return px;
		}
	}

	public override float preferredHeight {
		get {
			string strDummy;
			var tgs = this.TgsGetAndAdjustString(
				new Vector2(this.rectTransform.rect.size.x, 0f),
				this.text, out strDummy);
			int px = Mathf.CeilToInt(
				this.cachedTextGeneratorForLayout.GetPreferredHeight(strDummy, tgs)
				/ this.pixelsPerUnit);
			if(px % 2 != 0) {
				px += 1;
			}
			return px;
		}
	}

	// Debug gizmos for links
	void OnDrawGizmos() {
		if(this.m_aryLinkrec == null) {
			return;
		}
		Gizmos.color = Color.blue;

		for(int iLR = 0 ; iLR < this.m_aryLinkrec.Count; iLR++) {
			var lr = this.m_aryLinkrec[iLR];
			for(int iRect = 0; iRect < lr.rects.Count; iRect++) {
				var rect = lr.rects[iRect];
				var center = transform.TransformPoint(rect.center);
				var size = transform.TransformVector(rect.size);
				Gizmos.DrawWireCube(center, size);
			}
		}
	}
}
