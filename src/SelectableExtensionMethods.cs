/*
 * Finds the interactable Selectable to move to from a reference Selectable in a given direction,
 * comparing rect centres and extents. SelFind does the search, and the SelInDirection,
 * SelInDirectionWrap and SelInDirectionNext variants set how strict it is about cross-axis overlap
 * and whether it wraps. The SelNav extension methods bind those variants to up, left, down and
 * right. The overloads taking only the Selectable instead use Unity's own FindSelectable.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class SelectableExtensionMethods
{
	/// <summary>
	/// Scans every Selectable, keeping those that are interactable, not in aXfmIgnore and, when
	/// xfmRoot is set, for which xfmRoot.HasChild is true. A candidate qualifies when its centre
	/// lies at least half the reference's extent ahead. Candidates whose cross span overlaps the
	/// reference's are in line, and any in-line candidate beats any out-of-line one.
	/// </summary>
	private static Selectable SelFind(this Selectable selRef, Vector2 vecDir, Transform xfmRoot, Transform[] aXfmIgnore, bool fAllowSideways = true, bool fIgnoreCross = false)
	{
		Selectable[] allSelectablesArray = Selectable.allSelectablesArray;
		RectTransform rectTransform = selRef.transform as RectTransform;
		Rect rect = rectTransform.rect;
		Vector2 center = rectTransform.TransformPoint(rect.center);
		// For Vector3.up this is half the height and halfWidth is half the width. The tiny epsilon
		// lets a neighbour exactly edge-to-edge pass. The reference itself has a zero delta, so it
		// fails whenever its extent along vecDir is positive.
		float minDistance = Mathf.Abs(Vector2.Dot(rect.size, vecDir)) * 0.5f - 0.000001f;
		float halfWidth = Mathf.Abs(rect.size.x * vecDir.y - rect.size.y * vecDir.x) * 0.5f;
		float negHalfWidth = -halfWidth;
		// Starting at float.MaxValue makes the first qualifying candidate win every comparison
		// below.
		float bestDistance = 3.40282347E+38f;
		float bestOffset = 3.40282347E+38f;
		bool bestInLine = false;
		Selectable result = null;
		foreach (Selectable selectable in allSelectablesArray)
		{
			if (selectable.interactable)
			{
				Transform tx = selectable.transform;
				if (aXfmIgnore == null || Array.IndexOf<Transform>(aXfmIgnore, tx) < 0)
				{
					if (!(xfmRoot != null) || xfmRoot.HasChild(tx))
					{
						RectTransform otherRectTransform = tx as RectTransform;
						Rect rect2 = otherRectTransform.rect;
						Vector2 delta = (Vector2)otherRectTransform.TransformPoint(rect2.center) - center;
						float distance = Vector3.Dot(delta, vecDir);
						if (distance >= minDistance)
						{
							Vector2 side = delta - distance * vecDir;
							// For an axis-aligned direction only one component of side is nonzero,
							// so this is the signed cross-axis offset. For up or down, negative
							// means to the left.
							float offset = side.x + side.y;
							float otherHalfWidth = Mathf.Abs(rect2.size.x * vecDir.y - rect2.size.y * vecDir.x) * 0.5f;
							float low = offset - otherHalfWidth;
							float high = offset + otherHalfWidth;
							bool inLine = true;
							if (fIgnoreCross)
							{
								// With fIgnoreCross, overlap is ignored. A candidate must be
								// nearer by at least 1, or within 1 of the best distance with a
								// smaller signed offset.
								if (distance >= bestDistance - 1f && (distance >= bestDistance + 1f || offset >= bestOffset))
								{
									continue;
								}
							}
							else
							{
								// The candidate's cross span [low, high] misses the reference's
								// [-halfWidth, halfWidth], so it is out of line.
								if (low > halfWidth || high < negHalfWidth)
								{
									if (!fAllowSideways || bestInLine)
									{
										continue;
									}
									inLine = false;
								}
								if (!inLine)
								{
									// Out-of-line candidates are ranked by distance plus absolute
									// offset, and are only considered while no in-line candidate
									// has been found.
									if (distance + Mathf.Abs(offset) >= bestDistance + Mathf.Abs(bestOffset))
									{
										continue;
									}
								}
								else if (bestInLine && distance >= bestDistance - 1f && (distance >= bestDistance + 1f || offset >= bestOffset))
								{
									continue;
								}
							}
							bestDistance = distance;
							bestOffset = offset;
							bestInLine = inLine;
							result = selectable;
						}
					}
				}
			}
		}
		return result;
	}

	public static Selectable SelInDirection(Selectable sel, Vector3 vecDir, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		return sel.SelFind(vecDir, xfmRoot, aXfmIgnore, true, false);
	}

	public static Selectable SelInDirectionWrap(Selectable sel, Vector3 vecDir, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		// Sideways candidates are off here, so only in-line neighbours count, both ahead and when
		// walking back.
		Selectable selectable = sel.SelFind(vecDir, xfmRoot, aXfmIgnore, false, false);
		if (selectable != null)
		{
			return selectable;
		}
		selectable = sel;
		Selectable selectable2 = sel;
		// With nothing ahead, steps repeatedly the opposite way, up to 100 times, and returns the
		// last one found, which is the far end of the row or column. If nothing lies behind
		// either, sel itself is returned.
		for (int i = 0; i < 100; i++)
		{
			selectable2 = selectable2.SelFind(-vecDir, xfmRoot, aXfmIgnore, false, false);
			if (selectable2 == null)
			{
				break;
			}
			selectable = selectable2;
		}
		return selectable;
	}

	public static Selectable SelInDirectionNext(Selectable sel, Vector3 vecDir, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		// Takes the nearest candidate ahead even if it does not overlap on the cross axis.
		return sel.SelFind(vecDir, xfmRoot, aXfmIgnore, true, true);
	}

	public static Selectable SelNavUp(this Selectable sel)
	{
		Vector3 up = Vector3.up;
		return sel.FindSelectable(up);
	}

	public static Selectable SelNavUp(this Selectable sel, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		// The overloads with a root and ignore list route each direction to one of the three
		// variants above.
		return SelectableExtensionMethods.SelInDirection(sel, Vector3.up, xfmRoot, aXfmIgnore);
	}

	public static Selectable SelNavUpWrap(this Selectable sel, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		return SelectableExtensionMethods.SelInDirectionWrap(sel, Vector3.up, xfmRoot, aXfmIgnore);
	}

	public static Selectable SelNavNextUp(this Selectable sel, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		return SelectableExtensionMethods.SelInDirectionNext(sel, Vector3.up, xfmRoot, aXfmIgnore);
	}

	public static Selectable SelNavLeft(this Selectable sel)
	{
		Vector3 left = Vector3.left;
		return sel.FindSelectable(left);
	}

	public static Selectable SelNavLeft(this Selectable sel, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		return SelectableExtensionMethods.SelInDirection(sel, Vector3.left, xfmRoot, aXfmIgnore);
	}

	public static Selectable SelNavLeftWrap(this Selectable sel, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		return SelectableExtensionMethods.SelInDirectionWrap(sel, Vector3.left, xfmRoot, aXfmIgnore);
	}

	public static Selectable SelNavNextLeft(this Selectable sel, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		return SelectableExtensionMethods.SelInDirectionNext(sel, Vector3.left, xfmRoot, aXfmIgnore);
	}

	public static Selectable SelNavDown(this Selectable sel)
	{
		Vector3 down = Vector3.down;
		return sel.FindSelectable(down);
	}

	public static Selectable SelNavDown(this Selectable sel, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		return SelectableExtensionMethods.SelInDirection(sel, Vector3.down, xfmRoot, aXfmIgnore);
	}

	public static Selectable SelNavDownWrap(this Selectable sel, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		return SelectableExtensionMethods.SelInDirectionWrap(sel, Vector3.down, xfmRoot, aXfmIgnore);
	}

	public static Selectable SelNavNextDown(this Selectable sel, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		return SelectableExtensionMethods.SelInDirectionNext(sel, Vector3.down, xfmRoot, aXfmIgnore);
	}

	public static Selectable SelNavRight(this Selectable sel)
	{
		Vector3 right = Vector3.right;
		return sel.FindSelectable(right);
	}

	public static Selectable SelNavRight(this Selectable sel, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		return SelectableExtensionMethods.SelInDirection(sel, Vector3.right, xfmRoot, aXfmIgnore);
	}

	public static Selectable SelNavRightWrap(this Selectable sel, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		return SelectableExtensionMethods.SelInDirectionWrap(sel, Vector3.right, xfmRoot, aXfmIgnore);
	}

	public static Selectable SelNavNextRight(this Selectable sel, Transform xfmRoot, params Transform[] aXfmIgnore)
	{
		return SelectableExtensionMethods.SelInDirectionNext(sel, Vector3.right, xfmRoot, aXfmIgnore);
	}
}
