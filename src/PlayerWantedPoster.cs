/*
 * Shows the last saved player's portrait and first and last name on a poster. Every frame it
 * checks the name of the last save and reloads only when that name changes. The poster root is
 * hidden when there is no save, when a load fails, or when the demo flag or the title-screen
 * continue setting rules a save out.
 */
using UnityEngine;
using UnityEngine.UI;

public class PlayerWantedPoster : MonoBehaviour {


	public GameObject disableRoot;

	public PortraitBuilder portrait;

	public Text firstName, lastName;

	/// <summary>
	/// Starts as a non-null value, so a first null result from StrLastSaved still counts as a
	/// change and hides the poster.
	/// </summary>
	string m_strSave = "INVALID_BAD_AND_WRONG";

	void Start() {
		UpdatePortrait();
	}

	void Update() {
		UpdatePortrait();
	}

	void UpdatePortrait() {
		string strSave = SavedGame.StrLastSaved();
		if( WestOfLoathing.INDIECADEDEMO || !WestOfLoathing.instance.allowContinueOnTitleScreen ) {
			strSave = null;
		}

		if( strSave == m_strSave ) {
			return;
		}
		m_strSave = strSave;

		// The player name fields are read only after the load call returns true, so the poster
		// shows data from the save that was just loaded.
		if( !string.IsNullOrEmpty( m_strSave ) && SavedGame.LoadFileNoTeleport( m_strSave) ) {
			if( portrait != null ) {
				portrait.ConfigureForPlayer();
			}
			if( firstName != null ) {
				firstName.text = MPlayer.instance.GetString( "firstname", null, false);
			}
			if( lastName != null ) {
				lastName.text = MPlayer.instance.GetString( "lastname", null, false);
			}
			if( disableRoot != null ) {
				disableRoot.SetActive( true);
			}
		} else {
			if( disableRoot != null ) {
				disableRoot.SetActive( false);
			}
		}
	}

}
