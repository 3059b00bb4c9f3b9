using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A Button's onClick call set in the inspector (a persistent listener in Unity, kept with the
/// prefab): the method of target by name, with an optional argument. The engine stand-in keeps
/// only runtime listeners, so this adds it when the button wakes.
/// </summary>
public class PersistentCall : MonoBehaviour {
	public Component target;
	public string method;
	public string argument;

	void Awake() {
		GetComponent<Button>().onClick.AddListener( Call );
	}

	void Call() {
		var mi = target.GetType().GetMethod( method );
		var aParam = mi.GetParameters();
		mi.Invoke( target, aParam.Length == 0 ? null : new[] { Convert.ChangeType( argument, aParam[0].ParameterType, CultureInfo.InvariantCulture ) } );
	}
}
