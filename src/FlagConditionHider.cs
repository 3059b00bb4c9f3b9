using UnityEngine;

public class FlagConditionHider : MonoBehaviour 
{
	public string	flag;
	public bool		hideIfTrue = true;

	/// <summary>
	/// The flag is checked only in Awake. Later flag changes neither hide nor re-show the object.
	/// </summary>
	void	Awake()
	{
		// If hideIfTrue, then we hide if the flag is true. If not hideIfTrue, we hide
		// when the flag is false.
		if (MPlayer.instance.GetBool(flag, false, false) == hideIfTrue)
		{
			gameObject.SetActive(false);
		}
	}
}
