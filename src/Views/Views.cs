using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// The plainest working views of the scenes and prefabs the game finds or loads by name, built in
/// code since no Unity assets are here: the objects, the components the code looks up and the
/// fields it dereferences, nothing more. Register makes them known to the engine stand-in; the host
/// and the tests both call it.
/// </summary>
public static partial class Views {
	public const string BOOT_SCENE = "boot";
	/// <summary>
	/// The main scene, which StartupState asks the asset bundles for; with no bundle here the
	/// engine's part (the host) loads this view beside the boot scene under this plain name.
	/// </summary>
	public const string MAIN_SCENE = "main";

	public static void Register() {
		StandIn.RegisterScene( BOOT_SCENE, BootScene );
		StandIn.RegisterScene( MAIN_SCENE, MainScene );
		RegisterPrefabs();
		RegisterTitleSigns();
		RegisterOptions();
		RegisterNewGame();
		RegisterSaves();
		RegisterExplore();
		RegisterCombat();
		RegisterInventoryAndSheet();
		RegisterMapTravel();
		RegisterStore();
		RegisterJournal();
		RegisterDials();
		RegisterDeleteSaves();
	}

	static void Prefab( string strPath, Func<GameObject> make ) {
		StandIn.RegisterResource( strPath, make );
	}

	/// <summary>
	/// Roots of the scene being built. They stay inactive until Wake, so every Awake sees the
	/// fields set, as when Unity loads a scene.
	/// </summary>
	static readonly List<GameObject> s_aryGobjRoot = new List<GameObject>();

	static GameObject Root( string strName, params Type[] aType ) {
		var gobj = new GameObject( strName );
		gobj.SetActive( false );
		s_aryGobjRoot.Add( gobj );
		foreach( var type in aType ) {
			gobj.AddComponent( type );
		}
		return gobj;
	}

	static void Wake() {
		foreach( var gobj in s_aryGobjRoot ) {
			gobj.SetActive( true );
		}
		s_aryGobjRoot.Clear();
	}

	/// <summary>
	/// An object under parent (or a prefab's root when parent is null) with the given components.
	/// </summary>
	static GameObject Go( string strName, Transform parent, params Type[] aType ) {
		var gobj = new GameObject( strName );
		if( parent != null ) {
			gobj.transform.SetParent( parent, false );
		}
		foreach( var type in aType ) {
			gobj.AddComponent( type );
		}
		return gobj;
	}

	static T Go<T>( string strName, Transform parent ) where T : Component {
		return Go( strName, parent, typeof( T ) ).GetComponent<T>();
	}

	static UnityEngine.UI.Text Text( string strName, Transform parent, string str = "" ) {
		var text = Go<UnityEngine.UI.Text>( strName, parent );
		text.text = str;
		return text;
	}

	/// <summary>
	/// Sets an inspector field the game keeps private ([SerializeField]), declared on the
	/// component's type or a base type.
	/// </summary>
	static void Set( object obj, string strField, object value ) {
		for( var type = obj.GetType(); type != null; type = type.BaseType ) {
			var field = type.GetField( strField, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly );
			if( field != null ) {
				field.SetValue( obj, value );
				return;
			}
		}
		throw new MissingFieldException( obj.GetType().Name, strField );
	}
}
