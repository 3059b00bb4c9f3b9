/*
 * Static extension helpers shared across the game: transform hierarchy searches, animator
 * parameter access that checks a parameter's name and type before touching it, RectTransform
 * corner math, small Vector2, Vector3, Rect and Color helpers, copying and JSON serialization of
 * string-to-string dictionaries, string splitting and hashing, and a stepwise fade value. None of
 * the methods keep state, so they can be called in any order; SetAlpha builds on WithAlpha, and
 * each animator wrapper repeats the same name-then-type lookup.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using Random=UnityEngine.Random;

public static class ExtensionMethods
{
	/// <summary>
	/// Search order is the root itself, then its direct children through Transform.Find, then a
	/// depth-first walk in child index order; the same order repeats at every level, so a node's
	/// direct child is found before any of its grandchildren. A null or empty name returns the
	/// root, and no match anywhere returns null.
	/// </summary>
	public static Transform	FindDescendant(this Transform xfmRoot, string strName)
	{
		if (string.IsNullOrEmpty(strName) || xfmRoot.name == strName)
		{
			return xfmRoot;
		}

		Transform xfmChild = xfmRoot.Find(strName);
		if (xfmChild != null)
		{
			return xfmChild;
		}

		int	cxfmChild = xfmRoot.childCount;
		for (int ixfmChild = 0; ixfmChild < cxfmChild; ixfmChild++)
		{
			Transform xfm = FindDescendant(xfmRoot.GetChild(ixfmChild), strName);
			if (xfm != null)
			{
				return xfm;
			}
		}

		return null;
	}

	/// <summary>
	/// Walks up the parent chain from xfmChild, so the result is true when xfmSelf is any ancestor
	/// of xfmChild or is xfmChild itself; a null on either side gives false.
	/// </summary>
	public static bool		HasChild(this Transform xfmSelf, Transform xfmChild)
	{
		if (xfmSelf == null)
		{
			return false;
		}

		while (xfmChild != null)
		{
			if (xfmChild == xfmSelf) return true;
			xfmChild = xfmChild.parent;
		}

		return false;
	}

	static void	LogMissingParameter(Animator ator, string strName, AnimatorControllerParameterType type)
	{
	}

	static void	LogMistypedParameter(Animator ator, string strName, AnimatorControllerParameterType typeIn, AnimatorControllerParameterType typeActual)
	{
	}

	// --------------------------------------------------------------------------------

	public static void	SetBoolSafe(this Animator animator, string strName, bool f, AnimatorControllerParameter[] aAp=null)
	{
		// Callers that touch several parameters in a row can fetch animator.parameters once and
		// pass it as aAp; otherwise the array is fetched on every call. The first parameter with a
		// matching name decides the outcome, and the method returns after it whatever its type.
		if (aAp == null)
		{
			aAp = animator.parameters;
		}

		foreach (AnimatorControllerParameter ap in aAp)
		{
			if (ap.name == strName)
			{
				if (ap.type == AnimatorControllerParameterType.Bool)
				{
					animator.SetBool(ap.name, f);
				}
				else
				{
					LogMistypedParameter(animator, strName, AnimatorControllerParameterType.Bool, ap.type);
				}
				return;
			}
		}

		LogMissingParameter(animator, strName, AnimatorControllerParameterType.Bool);
	}

	/// <summary>
	/// Returns the animator's value when a Bool parameter with this name exists and fDefault when
	/// none is found; a same-named parameter of another type does not end the scan.
	/// </summary>
	public static bool	GetBoolSafe(this Animator animator, string strName, bool fDefault, AnimatorControllerParameter[] aAp=null)
	{
		if (aAp == null)
		{
			aAp = animator.parameters;
		}

		foreach (AnimatorControllerParameter ap in aAp)
		{
			if (ap.name == strName)
			{
				if (ap.type == AnimatorControllerParameterType.Bool)
				{
					return animator.GetBool(ap.name);
				}
				LogMistypedParameter(animator, strName, AnimatorControllerParameterType.Bool, ap.type);
			}
		}

		return fDefault;
	}

	/// <summary>
	/// Same lookup as SetBoolSafe, writing only when the named parameter is an Int.
	/// </summary>
	public static void	SetIntegerSafe(this Animator animator, string strName, int n, AnimatorControllerParameter[] aAp=null)
	{
		if (aAp == null)
		{
			aAp = animator.parameters;
		}

		foreach (AnimatorControllerParameter ap in aAp)
		{
			if (ap.name == strName)
			{
				if (ap.type == AnimatorControllerParameterType.Int)
				{
					animator.SetInteger(ap.name, n);
				}
				else
				{
					LogMistypedParameter(animator, strName, AnimatorControllerParameterType.Int, ap.type);
				}
				return;
			}
		}

		LogMissingParameter(animator, strName, AnimatorControllerParameterType.Int);
	}

	/// <summary>
	/// Returns the Int parameter's current value, or nDefault when no Int parameter of that name is
	/// found.
	/// </summary>
	public static int	GetIntegerSafe(this Animator animator, string strName, int nDefault, AnimatorControllerParameter[] aAp=null)
	{
		if (aAp == null)
		{
			aAp = animator.parameters;
		}

		foreach (AnimatorControllerParameter ap in aAp)
		{
			if (ap.name == strName)
			{
				if (ap.type == AnimatorControllerParameterType.Int)
				{
					return animator.GetInteger(ap.name);
				}
				LogMistypedParameter(animator, strName, AnimatorControllerParameterType.Bool, ap.type);
			}
		}

		return nDefault;
	}

	/// <summary>
	/// Fires the trigger only when the named parameter is a Trigger; an unknown name leaves the
	/// animator unchanged.
	/// </summary>
	public static void SetTriggerSafe(this Animator animator, string strName, AnimatorControllerParameter[] aAp=null)
	{
		if (aAp == null)
		{
			aAp = animator.parameters;
		}

		foreach (AnimatorControllerParameter ap in aAp)
		{
			if (ap.name == strName)
			{
				if (ap.type == AnimatorControllerParameterType.Trigger)
				{
					animator.SetTrigger(ap.name);
				}
				else
				{
					LogMistypedParameter(animator, strName, AnimatorControllerParameterType.Trigger, ap.type);
				}
				return;
			}
		}

		LogMissingParameter(animator, strName, AnimatorControllerParameterType.Int);
	}

	/// <summary>
	/// Yields null rather than throwing when the transform is not a RectTransform.
	/// </summary>
	public static RectTransform	AsRectTransform(this Transform xfm) { return xfm as RectTransform; }
	/// <summary>
	/// Starts from the normalized corners (0,0) and (1,1), shifts them by the pivot and scales them
	/// by the rect size to get local lower-left and upper-right points, then maps both to world
	/// space. With pivot (0.5,0.5) and size 200x100 the local corners are (-100,-50) and (100,50)
	/// before TransformPoint; the world z is dropped when the result becomes a Vector2.
	/// </summary>
	public static void		GetMinMaxWorld(this RectTransform rt, out Vector2 posLL, out Vector2 posUR)
	{
		posLL = new Vector2(0f, 0f);
		posUR = new Vector2(1f, 1f);

		Vector2 pivot = rt.pivot;
		posLL -= pivot;
		posUR -= pivot;

		Vector2 size = rt.rect.size;
		posLL = Vector2.Scale(posLL, size);
		posUR = Vector2.Scale(posUR, size);

		posLL = rt.TransformPoint(posLL);
		posUR = rt.TransformPoint(posUR);
	}

	/// <summary>
	/// Same corner math as GetMinMaxWorld, stopping before the world transform, so the points are
	/// relative to the pivot in the rect's own space.
	/// </summary>
	public static void		GetMinMaxLocal(this RectTransform rt, out Vector2 posLL, out Vector2 posUR)
	{
		posLL = new Vector2(0f, 0f);
		posUR = new Vector2(1f, 1f);

		Vector2 pivot = rt.pivot;
		posLL -= pivot;
		posUR -= pivot;

		Vector2 size = rt.rect.size;
		posLL = Vector2.Scale(posLL, size);
		posUR = Vector2.Scale(posUR, size);
	}

	/// <summary>
	/// Treats x and y as the ends of a range; (2, 6) gives 4.
	/// </summary>
	public static float		Midpoint(this Vector2 v)
	{
		return (v.x + v.y) * .5f;
	}

	/// <summary>
	/// Unity's float Random.Range includes both ends, so the result lies in [x, y].
	/// </summary>
	public static float		Rand(this Vector2 v)
	{
		return Random.Range(v.x, v.y);
	}

	/// <summary>
	/// Swaps so that x is never greater than y, turning (5, 2) into (2, 5).
	/// </summary>
	public static Vector2	Sort(this Vector2 v)
	{
		if (v.x > v.y)
		{
			float	g=v.x;
			v.x = v.y;
			v.y = g;
		}
		return v;
	}

	/// <summary>
	/// Mathf.Round sends halves to the even integer, so 2.5 becomes 2 and 3.5 becomes 4.
	/// </summary>
	public static Vector2	Snap(this Vector2 v)
	{
		v.x = Mathf.Round(v.x);
		v.y = Mathf.Round(v.y);
		return v;
	}

	/// <summary>
	/// Standard 2D rotation by rad radians, counterclockwise for positive angles: (1, 0) rotated by
	/// π/2 gives about (0, 1).
	/// </summary>
	public static Vector2	Rotate(this Vector2 v, float rad)
	{
		Vector2	vRet;
		float	gCos = Mathf.Cos(rad);
		float	gSin = Mathf.Sin(rad);
		vRet.x = v.x * gCos - v.y * gSin;
		vRet.y = v.x * gSin + v.y * gCos;

		return vRet;
	}

	public static Vector3	Snap(this Vector3 v)
	{
		v.x = Mathf.Round(v.x);
		v.y = Mathf.Round(v.y);
		v.z = Mathf.Round(v.z);
		return v;
	}

	public static Vector2	WithX(this Vector2 v, float x)
	{
		v.x = x;
		return v;
	}
	public static Vector2	WithY(this Vector2 v, float y)
	{
		v.y = y;
		return v;
	}
	/// <summary>
	/// Unlike the other With helpers, this widens a Vector2 into a Vector3 that carries the given
	/// z.
	/// </summary>
	public static Vector3	WithZ(this Vector2 v, float z)
	{
		return new Vector3(v.x, v.y, z);
	}

	public static Vector3	WithX(this Vector3 v, float x)
	{
		v.x = x;
		return v;
	}
	public static Vector3	WithY(this Vector3 v, float y)
	{
		v.y = y;
		return v;
	}
	public static Vector3	WithZ(this Vector3 v, float z)
	{
		v.z = z;
		return v;
	}

	/// <summary>
	/// Rects that only share an edge do not count as intersecting: r0 ending at x=10 and r1
	/// starting at x=10 gives false.
	/// </summary>
	public static bool		FIsIntersecting(this Rect r0, Rect r1)
	{
		if (r0.xMax <= r1.xMin || r0.yMax <= r1.yMin ||
			r0.xMin >= r1.xMax || r0.yMin >= r1.yMax)
		{
			return false;
		}
		return true;
	}

	//
	// Dictionary stuff
	//

	public static Dictionary<string, string>	Clone(this Dictionary<string, string> mpStrStrIn)
	{
		// The copy uses the default string comparer, whatever comparer the source dictionary has.
		Dictionary<string, string> mpStrStr = new Dictionary<string, string>();
		foreach (KeyValuePair<string, string> kv in mpStrStrIn)
		{
			mpStrStr.Add(kv.Key, kv.Value);
		}
		return mpStrStr;
	}

	/// <summary>
	/// Each pair becomes one field of a new JSONObject, added in the dictionary's enumeration
	/// order.
	/// </summary>
	public static JSONObject		Serialize(this Dictionary<string, string> mpStrStr)
	{
		JSONObject	json = new JSONObject();
		foreach (KeyValuePair<string, string> kv in mpStrStr)
		{
			json.AddField(kv.Key, kv.Value);
		}
		return json;
	}

	/// <summary>
	/// Writes only entries whose key is absent from mpStrStrOther or maps to a different value
	/// there, so the result holds the difference from a baseline; keys found only in mpStrStrOther
	/// leave no trace.
	/// </summary>
	public static JSONObject	SerializeStripped(this Dictionary<string, string> mpStrStr, Dictionary<string, string> mpStrStrOther)
	{
		JSONObject	json = new JSONObject();
		foreach (KeyValuePair<string, string> kv in mpStrStr)
		{
			string strOther;
			if (!mpStrStrOther.TryGetValue(kv.Key, out strOther) || strOther != kv.Value)
			{
				json.AddField(kv.Key, kv.Value);
			}
		}
		return json;
	}

	//
	// String stuff
	//

	public static bool	StartsWith(this string str, char ch)
	{
		// Null and empty strings give false instead of failing on the index.
		return !string.IsNullOrEmpty(str) && str[0] == ch;
	}

	public static bool	EndsWith(this string str, char ch)
	{
		return !string.IsNullOrEmpty(str) && str[str.Length - 1] == ch;
	}

	/// <summary>
	/// Splits on every occurrence of sep: a null or empty input gives an empty array, adjacent
	/// separators give empty entries, and a trailing separator adds no final empty entry, so
	/// "a,,b," split on "," gives a, an empty string, b. sep must be non-empty, because the scan
	/// position advances by its length.
	/// </summary>
	public static string[]	Split(this string str, string sep)
	{
		if (string.IsNullOrEmpty(str))
		{
			return new string[0];
		}

		List<string> aryStr = new List<string>();

		int i = 0;
		while (i < str.Length)
		{
			int iMatch = str.IndexOf(sep, i);
			if (iMatch < 0)
			{
				aryStr.Add(str.Substring(i));
				break;
			}
			aryStr.Add(str.Substring(i, iMatch - i));
			i = iMatch + sep.Length;
		}

		return aryStr.ToArray();
	}

	/// <summary>
	/// Simple hashing function for small amounts of text (i.e. savable state flags)
	/// </summary>
	/// <param name="str">String to hash</param>
	public static ulong		UlHash(this string str)
	{
		// Each character's low byte is XORed into byte slot i mod 8 of the result, so "ab" hashes
		// to 0x6261 and characters eight positions apart land in the same slot.
		if (string.IsNullOrEmpty(str)) return 0;
		ulong ul = 0;

		for (int i = 0; i < str.Length; i++)
		{
			ulong ulChar = (byte)((str)[i]);
			// Later characters get changed more by XORing since they're more towards the left of the ulong
			ul ^= ulChar << (i % sizeof(ulong)) * 8;
		}

		return ul;
	}

	//
	// Color stuff
	//

	public static Color		WithAlpha(this Color colIn, float gAlpha)
	{
		Color	col = colIn;
		col.a = gAlpha;
		return col;
	}

	/// <summary>
	/// Sets the alpha of the material color on every active Renderer under the object;
	/// Renderer.material gives each renderer its own material instance, so the shared material
	/// asset is not altered.
	/// </summary>
	public static void		SetAlpha(this GameObject gobj, float gAlpha)
	{
		if (gobj == null) return;

		Renderer[]	aRend = gobj.GetComponentsInChildren<Renderer>();
		foreach (Renderer rend in aRend)
		{
			rend.material.color = rend.material.color.WithAlpha(gAlpha);
		}
	}

	/// <summary>
	/// Moves gCur toward gTarget by at most dGMax and never past it: 0.9 toward 1 with a step of
	/// 0.25 gives 1, and a value already equal to the target comes back unchanged.
	/// </summary>
	public static float		FadeTo(this float gCur, float gTarget, float dGMax)
	{
		if (gCur < gTarget)
		{
			gCur += dGMax;
			if (gCur > gTarget)
			{
				gCur = gTarget;
			}
		}
		else if (gCur > gTarget)
		{
			gCur -= dGMax;
			if (gCur < gTarget)
			{
				gCur = gTarget;
			}
		}
		return gCur;
	}
}
