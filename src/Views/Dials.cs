using UnityEngine;
using UnityEngine.UI;

public static partial class Views {
	/// <summary>
	/// The dials DialInputState loads for promptdials: the text, a row the dials are put in, and an
	/// OK button (Dials wires it); and one dial: its value and a "dial_up" and "dial_down" button
	/// turning it by one.
	/// </summary>
	static void RegisterDials() {
		Prefab( "views/dial", DialView );
		Prefab( "prefabs/ui/dials_ui", DialsView );
	}

	static GameObject DialsView() {
		var dials = Go( "dials", null, typeof( RectTransform ), typeof( Dials ) ).GetComponent<Dials>();
		dials.label = Text( "label", dials.transform );
		dials.dialParent = Go( "dial_row", dials.transform, typeof( RectTransform ) ).transform;
		dials.dialPrefab = Resources.Load<Dial>( "views/dial" );
		dials.submitButton = Go( "dials_ok", dials.transform, typeof( RectTransform ), typeof( Button ) ).GetComponent<Button>();
		Text( "label", dials.submitButton.transform, "OK" );
		return dials.gameObject;
	}

	static GameObject DialView() {
		var dial = Go( "dial", null, typeof( RectTransform ), typeof( Dial ) ).GetComponent<Dial>();
		dial.label = Text( "value", dial.transform );
		foreach( var strDir in new[] { "up", "down" } ) {
			var call = Go( "dial_" + strDir, dial.transform, typeof( RectTransform ), typeof( Button ), typeof( PersistentCall ) ).GetComponent<PersistentCall>();
			call.target = dial;
			call.method = "ChangeValue";
			call.argument = strDir == "up" ? "1" : "-1";
		}
		return dial.gameObject;
	}
}
