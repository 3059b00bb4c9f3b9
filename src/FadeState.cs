/*
 * Static access point for two Fader components, one for world content and one for UI, reached
 * through the single FadeState that stores itself in Awake and clears itself in OnDestroy. Every
 * static method dereferences instance directly, so calls are valid only while a FadeState exists
 * in the scene.
 */
using UnityEngine;

public class FadeState : MonoBehaviour
{
	public Fader	worldFader;
	public Fader	uiFader;

	void Awake()
	{
		_fs = this;
	}

	void OnDestroy()
	{
		_fs = null;
	}

	public static void	HideUIImmediately()
	{
		instance.uiFader.HideImmediately();
	}
	public static void	ShowUIImmediately()
	{
		instance.uiFader.ShowImmediately();
	}
	public static void	PushFadeUI()
	{
		instance.uiFader.Push();
	}
	public static void	PopFadeUI()
	{
		instance.uiFader.Pop();
	}
	public static void	FadeUIForTicks(int n)
	{
		instance.uiFader.FadeForTicks(n);
	}

	public static void	HideWorldImmediately()
	{
		instance.worldFader.HideImmediately();
	}
	public static void	ShowWorldImmediately()
	{
		instance.worldFader.ShowImmediately();
	}
	public static void	PushFadeWorld()
	{
		instance.worldFader.Push();
	}
	public static void	PopFadeWorld()
	{
		instance.worldFader.Pop();
	}
	public static void	FadeWorldForTicks(int n)
	{
		instance.worldFader.FadeForTicks(n);
	}

	/// <summary>
	/// True only when each assigned fader reports isOff; isFading below runs the same checks and
	/// always returns the opposite.
	/// </summary>
	public static bool	isWorldVisible
	{
		get
		{
			if (instance.uiFader != null && !instance.uiFader.isOff) return false;
			if (instance.worldFader != null && !instance.worldFader.isOff) return false;
			return true;
		}
	}

	public static bool	isFading
	{
		get
		{
			if (instance.worldFader != null && !instance.worldFader.isOff) return true;
			if (instance.uiFader != null && !instance.uiFader.isOff) return true;
			return false;
		}
	}

	public static FadeState		instance
	{
		get { return _fs; }
	}

	static FadeState		_fs;
}
