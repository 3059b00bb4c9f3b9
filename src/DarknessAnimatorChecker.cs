/*
 * Sets the named Animator bool to whether the current Waa is dark with noLantern false, inverted
 * when trueIfDark is false; refreshed on Awake, on enable and optionally on each Waa load.
 */
using UnityEngine;

public class DarknessAnimatorChecker : MonoBehaviour
{
	public string flagName;
	public bool trueIfDark = true;
	public bool updateInEachWaa = false;

	void Awake()
	{
		UpdateParam();

		if (updateInEachWaa)
		{
			Waa.onWaaLoaded += OnWaaLoaded;
		}
	}

	void OnEnable()
	{
		UpdateParam();
	}

	void OnDestroy()
	{
		Waa.onWaaLoaded -= OnWaaLoaded;
	}

	void OnWaaLoaded(Waa waaIgnored)
	{
		UpdateParam();
	}

	void UpdateParam()
	{
		var animator = GetComponent<Animator>();
		if (animator != null)
		{
			animator.SetBoolSafe(flagName, (Waa.instance.isDark && !Waa.instance.noLantern) == trueIfDark);
		}
	}
}
