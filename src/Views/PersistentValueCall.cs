using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A Slider's, Toggle's or Dropdown's onValueChanged call set in the inspector with the dynamic
/// value (a persistent listener in Unity, kept with the prefab): the method of target by name. The
/// engine stand-in keeps only runtime listeners, so this adds it when the control wakes.
/// </summary>
public class PersistentValueCall : MonoBehaviour {
	public Component target;
	public string method;

	void Awake() {
		var mi = target.GetType().GetMethod( method );
		var slider = GetComponent<Slider>();
		var toggle = GetComponent<Toggle>();
		if( slider != null ) {
			slider.onValueChanged.AddListener( g => mi.Invoke( target, new object[] { g } ) );
		} else if( toggle != null ) {
			toggle.onValueChanged.AddListener( f => mi.Invoke( target, new object[] { f } ) );
		} else {
			GetComponent<Dropdown>().onValueChanged.AddListener( i => mi.Invoke( target, new object[] { i } ) );
		}
	}
}
