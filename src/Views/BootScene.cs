using UnityEngine;

public static partial class Views {
	/// <summary>
	/// The first scene: the splash StartupState finds by name, then Bootstraps, which pushes
	/// StartupState in its Awake.
	/// </summary>
	static void BootScene() {
		Root( "splash_screen", typeof( SplashScreen ) );
		Root( "Bootstraps", typeof( Bootstraps ) );
		Wake();
	}
}
