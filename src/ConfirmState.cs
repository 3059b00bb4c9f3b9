/// <summary>
/// Modal yes/no question shown through a ConfirmDialog. A null or empty "no" label leaves a single
/// button. The state pops itself before passing the answer on, so the callback may push states of
/// its own.
/// </summary>
public class ConfirmState : GameState {
	public const string NAME = "confirm";

	const string PREFAB_NAME = "prefabs/ui/confirm_dialog";

	ConfirmDialog m_dialog;
	string m_strTitle;
	string m_strMessage;
	string m_strYes;
	string m_strNo;
	System.Action<bool> m_onConfirm;
	int m_ctrlgrp;

	public ConfirmState( string strTitle, string strMessage, string strYes, string strNo = null, System.Action<bool> onConfirm = null ) :
		base( NAME, GameStateFlags.LetWorldFadeOut | GameStateFlags.BlurWorld | GameStateFlags.ShowUI | GameStateFlags.Exclusive | GameStateFlags.LetUIFadeIn ) {
		m_strTitle = strTitle;
		m_strMessage = strMessage;
		m_strYes = strYes;
		m_strNo = strNo;
		m_onConfirm = onConfirm;
	}

	public override void OnPush() {
		m_dialog = Instantiate( PrefabLoader.Load<ConfirmDialog>( PREFAB_NAME ) );
		m_dialog.transform.SetParent( UI.dialogParent, false );
		// The dialog reads keys only while this state is on top.
		m_dialog.stateName = name;
		m_dialog.Init( m_strTitle, m_strMessage, m_strYes, m_strNo );
		m_dialog.onConfirm += OnConfirm;
		// A control group of its own, so the screen under the dialog (a store, the map, a menu) leaves
		// the keys to it.
		m_ctrlgrp = ControlLegend.NGroupPush();
	}

	public override void OnPop() {
		ControlLegend.NGroupPop( m_ctrlgrp );
		if( m_dialog != null ) {
			Destroy( m_dialog.gameObject );
			m_dialog = null;
		}
	}

	void OnConfirm( bool fYes ) {
		// Only the first answer counts.
		if( statemachineCur == null ) {
			return;
		}
		PopSelf();
		if( m_onConfirm != null ) {
			m_onConfirm( fYes );
		}
	}
}
