// The start: does the engine's part and nothing more. It registers the views, makes the boot scene
// (and the main scene, which the game would add from a bundle that is not here), runs frames, and
// reads typed lines standing for the player's hands and eyes, from standard input or a file:
//   frames N     run N frames
//   key K        press KeyCode K for a frame
//   click NAME   a pointer click on the active object of that name (a button or pointer handler), or a
//                shot at the Shootable on or under it; then a frame. NAME#N clicks the Nth active object
//                of that name, in hierarchy order (rows made from one view share a name)
//   type TEXT    type into the focused InputField; then a frame
//   screen       print the text of every active Text and TextMesh, in hierarchy order
//   quit         quit the application
// The log (Debug.Log, MLog) goes to standard output.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

static class Program {
	static int Main( string[] args ) {
		Views.Register();
		SceneManager.LoadSceneAsync( Views.BOOT_SCENE, LoadSceneMode.Single );
		SceneManager.LoadSceneAsync( Views.MAIN_SCENE, LoadSceneMode.Additive );

		TextReader input = args.Length > 0 ? new StreamReader( args[0] ) : Console.In;
		string line;
		while( !StandIn.quitRequested && ( line = input.ReadLine() ) != null ) {
			line = line.Trim();
			if( line.Length == 0 || line.StartsWith( "#" ) ) {
				continue;
			}
			Console.WriteLine( "> " + line );
			int ich = line.IndexOf( ' ' );
			string verb = ich < 0 ? line : line.Substring( 0, ich );
			string arg = ich < 0 ? "" : line.Substring( ich + 1 ).Trim();
			switch( verb ) {
			case "frames":
				for( int i = int.Parse( arg ); i > 0 && !StandIn.quitRequested; --i ) {
					StandIn.Frame();
				}
				break;
			case "key":
				if( !Enum.TryParse( arg, true, out KeyCode key ) ) {
					Console.WriteLine( "no such key: " + arg );
					break;
				}
				StandIn.SetKey( key, true );
				StandIn.Frame();
				StandIn.SetKey( key, false );
				break;
			case "click":
				if( !Click( arg ) ) {
					Console.WriteLine( "nothing to click: " + arg );
				}
				StandIn.Frame();
				break;
			case "type":
				if( !StandIn.Type( arg ) ) {
					Console.WriteLine( "no focused input field" );
				}
				StandIn.Frame();
				break;
			case "screen":
				foreach( var gobj in StandIn.roots ) {
					PrintTexts( gobj );
				}
				break;
			case "quit":
				Application.Quit();
				StandIn.Frame();
				break;
			default:
				Console.WriteLine( "unknown command: " + verb );
				break;
			}
		}
		return 0;
	}

	// The first active object of that name after passing over cSkip others.
	static GameObject Find( GameObject gobj, string name, ref int cSkip ) {
		if( !gobj.activeInHierarchy ) {
			return null;
		}
		if( gobj.name == name || gobj.name == name + "(Clone)" ) {
			return cSkip-- == 0 ? gobj : null;
		}
		foreach( Transform xfm in gobj.transform ) {
			var found = Find( xfm.gameObject, name, ref cSkip );
			if( found != null ) {
				return found;
			}
		}
		return null;
	}

	// A pointer click on the object's handlers; failing those, the shot a click on it would fire.
	// Without #N, the first of that name in each root in turn.
	static bool Click( string name ) {
		int ich = name.LastIndexOf( '#' );
		int n = 0;
		if( ich > 0 && int.TryParse( name.Substring( ich + 1 ), out int nParsed ) && nParsed > 0 ) {
			name = name.Substring( 0, ich );
			n = nParsed;
		}
		int cSkip = n - 1;
		foreach( var root in StandIn.roots ) {
			if( n == 0 ) {
				cSkip = 0;
			}
			var gobj = Find( root, name, ref cSkip );
			if( gobj == null ) {
				continue;
			}
			if( ExecuteEvents.Execute( gobj, new PointerEventData( EventSystem.current ), ExecuteEvents.pointerClickHandler ) ) {
				return true;
			}
			var shootable = gobj.GetComponentInChildren<Shootable>();
			if( shootable != null ) {
				shootable.FakeOnShoot();
				return true;
			}
			if( n > 0 ) {
				return false;
			}
		}
		return false;
	}

	static void PrintTexts( GameObject gobj ) {
		if( !gobj.activeInHierarchy ) {
			return;
		}
		foreach( var text in gobj.GetComponents<UnityEngine.UI.Text>() ) {
			if( text.enabled && !string.IsNullOrEmpty( text.text ) ) {
				Console.WriteLine( "  " + text.text );
			}
		}
		foreach( var mesh in gobj.GetComponents<TextMesh>() ) {
			if( !string.IsNullOrEmpty( mesh.text ) ) {
				Console.WriteLine( "  " + mesh.text );
			}
		}
		foreach( Transform xfm in gobj.transform ) {
			PrintTexts( xfm.gameObject );
		}
	}
}
