using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Character sheet: a view of SkillListing lists (which fill themselves) and the stats paragraph
/// from the ui_playerstats script, shown in the Text on the child named "stats". After a skill
/// upgrade every list and the paragraph are refreshed.
/// </summary>
public class CharacterSheetState : MenuOverlayState {
	public const string NAME = "character_sheet";

	const string PREFAB_NAME = "prefabs/ui/character_sheet";

	GameObject m_gobjUI;
	SkillListing[] m_arySkillListing;
	Text m_textStats;

	public CharacterSheetState() :
		base( NAME, GameStateFlags.LetWorldFadeOut | GameStateFlags.BlurWorld | GameStateFlags.ShowUI | GameStateFlags.Exclusive | GameStateFlags.LetUIFadeIn ) {
	}

	public override void OnPush() {
		// Any open popup is dismissed first so it does not sit over the sheet.
		Popup.instance.ForceUntrigger();

		m_gobjUI = Instantiate( PrefabLoader.Load<GameObject>( PREFAB_NAME ) );
		m_gobjUI.transform.SetParent( UI.uiParent, false );

		m_arySkillListing = m_gobjUI.GetComponentsInChildren<SkillListing>( true );
		foreach( var listing in m_arySkillListing ) {
			listing.onStatChange += Refresh;
		}
		var xfmStats = m_gobjUI.transform.Find( "stats" );
		m_textStats = xfmStats != null ? xfmStats.GetComponent<Text>() : null;
		RefreshStats();
	}

	public override void OnPop() {
		// The selection is shared by all listings; it must not outlive their lines.
		SkillListing.DeselectAll();
		Destroy( m_gobjUI );
	}

	/// <summary>
	/// A "close:character_sheet" script exit closes it, as the other menu screens close.
	/// </summary>
	public override void OnClose() {
		PopSelf();
	}

	void Refresh() {
		foreach( var listing in m_arySkillListing ) {
			listing.UpdateAllInfo();
		}
		RefreshStats();
	}

	void RefreshStats() {
		if( m_textStats != null ) {
			m_textStats.text = MPlayer.instance.StrCharSheetStats();
		}
	}
}
