using UnityEngine;
using UnityEngine.UI;

public static partial class Views {
	/// <summary>
	/// The new-game path: the character creator's gallery (an element of the title area, to the
	/// right of the signs), the name prompt, the class picker, and the two trays gameplay puts up.
	/// </summary>
	static void RegisterNewGame() {
		Prefab( "prefabs/title/character_creator", CharacterCreator );
		Prefab( "prefabs/title/gallery_duck", () => GalleryTarget( "duck", null ) );
		Prefab( "prefabs/title/gallery_bullseye", () => GalleryTarget( "bullseye", null ) );
		Prefab( "prefabs/ui/dialog_prompt_switch", DialogPromptView );
		Prefab( "prefabs/ui/choose_class", ChooseClass );
		Prefab( "prefabs/ui/overlay_buttons_switch", OverlayButtons );
		Prefab( "prefabs/ui/effects_tray", () => Go( "effects_tray", null, typeof( RectTransform ) ) );
	}

	/// <summary>
	/// The gallery: a target for each id it handles (play, back, dice, female, male, firstname,
	/// lastname, an animal, a meat bonus), a rail that carries ducks and bullseyes across, the two
	/// name texts, the meat reward's digits, and the buttons the gamepad walks through, top to bottom.
	/// </summary>
	static GameObject CharacterCreator() {
		var gallery = Go<CharacterCreatorShootingGallery>( "character_creator", null );
		var xfm = gallery.transform;
		gallery.animalNames = new[] {
			new CharacterCreatorShootingGallery.AnimalInfo { girlNames = "%cc_cowgirlfirstname%", boyNames = "%cc_cowboyfirstname%" },
			new CharacterCreatorShootingGallery.AnimalInfo { animal = "dog", girlNames = "%cc_dogfirstname%", boyNames = "%cc_dogfirstname%" },
		};
		gallery.firstNamePrompt = "What's your first name?";
		gallery.lastNamePrompt = "What's your last name?";
		gallery.firstNameText = Text( "first_name", xfm );
		gallery.lastNameText = Text( "last_name", xfm );
		gallery.reward = Go<DigitSprites>( "reward", xfm );
		gallery.reward.digitSprites = new Sprite[10];
		for( int i = 0; i < 10; i++ ) {
			gallery.reward.digitSprites[i] = Sprite.Create( new Texture2D( 1, 1 ), new Rect( 0, 0, 1, 1 ), Vector2.zero );
		}
		gallery.reward.places = new Image[5];
		for( int i = 0; i < 5; i++ ) {
			gallery.reward.places[i] = Go<Image>( "digit" + i, gallery.reward.transform );
		}

		var aStrId = new[] { "firstname", "lastname", "female", "male", "dog", "100", "dice", "back", "play" };
		gallery.menuButtons = new CharacterCreatorShootingGallery.MenuButton[aStrId.Length];
		for( int i = 0; i < aStrId.Length; i++ ) {
			gallery.menuButtons[i].button = GalleryTarget( aStrId[i], xfm ).transform;
			gallery.menuButtons[i].button.localPosition = new Vector3( 0, -60 * i, 0 );
			if( i > 0 ) {
				gallery.menuButtons[i].up = gallery.menuButtons[i - 1].button;
				gallery.menuButtons[i - 1].down = gallery.menuButtons[i].button;
			}
		}
		gallery.playButtonNavTransform = gallery.menuButtons[aStrId.Length - 1].button;
		gallery.backButtonNavTransform = gallery.menuButtons[aStrId.Length - 2].button;

		var rail = Go<ShootingGalleryTargetRail>( "rail", xfm );
		rail.railStart = Go( "rail_start", rail.transform ).transform;
		rail.railEnd = Go( "rail_end", rail.transform ).transform;
		rail.railStart.localPosition = new Vector3( -500, 200, 0 );
		rail.railEnd.localPosition = new Vector3( 500, 200, 0 );
		rail.spawnInterval = 0.5f;
		rail.targets = new[] {
			new ShootingGalleryTargetRail.Target { id = "duck", prefab = Resources.Load<GameObject>( "prefabs/title/gallery_duck" ) },
			new ShootingGalleryTargetRail.Target { id = "bullseye", prefab = Resources.Load<GameObject>( "prefabs/title/gallery_bullseye" ) },
		};
		return gallery.gameObject;
	}

	/// <summary>
	/// A gallery target named after the id it reports when shot.
	/// </summary>
	static GameObject GalleryTarget( string strId, Transform parent ) {
		var gobj = Go( strId, parent, typeof( Shootable ), typeof( NamedShootable ) );
		gobj.GetComponent<Shootable>().points = new[] { new Vector2( -40, -25 ), new Vector2( 40, -25 ), new Vector2( 40, 25 ), new Vector2( -40, 25 ) };
		gobj.GetComponent<NamedShootable>().id = strId;
		return gobj;
	}

	/// <summary>
	/// The text prompt: its label, the field and an OK button.
	/// </summary>
	static GameObject DialogPromptView() {
		var prompt = Go<DialogPrompt>( "dialog_prompt", null );
		prompt.label = Text( "label", prompt.transform );
		prompt.input = Go<InputField>( "input", prompt.transform );
		prompt.submitButton = Go<Button>( "ok", prompt.transform );
		Text( "label", prompt.submitButton.transform, "OK" );
		return prompt.gameObject;
	}

	/// <summary>
	/// One button per class, named after the stat ChooseClassState stores as class_stat.
	/// </summary>
	static GameObject ChooseClass() {
		var gobj = Go( "choose_class", null, typeof( RectTransform ) );
		foreach( var strClass in new[] { "muscle", "mysticality", "moxie" } ) {
			var btn = Go( strClass, gobj.transform, typeof( RectTransform ), typeof( Button ) );
			Text( "label", btn.transform, char.ToUpper( strClass[0] ) + strClass.Substring( 1 ) );
		}
		return gobj;
	}

	/// <summary>
	/// The menu tray: a button per menu key (the journal's stays hidden, Journal.isAvailable being
	/// false), each pressing its key through SimulateKeyButton.
	/// </summary>
	static GameObject OverlayButtons() {
		var panel = Go( "overlay_buttons", null, typeof( RectTransform ), typeof( OverlayButtonPanel ) ).GetComponent<OverlayButtonPanel>();
		panel.inventoryButton = OverlayButton( "inventory_button", Key.Menus_Inventory, panel.transform );
		panel.mapButton = OverlayButton( "map_button", Key.Menus_Map, panel.transform );
		OverlayButton( "charsheet_button", Key.Menus_CharacterSheet, panel.transform );
		OverlayButton( "options_button", Key.Menus_Options, panel.transform );
		panel.journalButton = Go( "journal_button", panel.transform, typeof( RectTransform ), typeof( Button ) );
		return panel.gameObject;
	}

	static GameObject OverlayButton( string strName, Key key, Transform parent ) {
		var gobj = Go( strName, parent, typeof( RectTransform ), typeof( Button ), typeof( SimulateKeyButton ) );
		gobj.GetComponent<SimulateKeyButton>().hotkey = key;
		return gobj;
	}
}
