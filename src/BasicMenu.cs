/*
 * Forwards a button's name to the optional onButton callback, skipping when unset.
 */
using System;
using UnityEngine;

public class BasicMenu : MonoBehaviour {

	public Action<string> onButton;

	public void OnButton( string strName ) {
		if( onButton != null ) {
			onButton( strName );
		}
	}
}
