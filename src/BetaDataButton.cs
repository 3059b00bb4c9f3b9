/*
 * Holds the objects and tooltip text assigned for a button's busy, inactive and active looks.
 */
using UnityEngine;

public class BetaDataButton : MonoBehaviour {

	enum State {
		Nil,
		Busy,
		Inactive,
		Active,
	}

	public GameObject activeObject;
	public GameObject inactiveObject;
	public GameObject busyObject;

	public string activeTooltip;
	public string inactiveTooltip;
	public string busyTooltip;
}
