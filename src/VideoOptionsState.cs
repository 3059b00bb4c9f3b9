/*
 * Shows the video options prefab under the UI parent and pops itself when the panel closes. Menu
 * keys are ignored while isTesting is set, and OnPop closes, then destroys the panel.
 */
using UnityEngine;

public class VideoOptionsState : MenuOverlayState {

	public const string NAME = "video_options";

	private VideoOptions m_vidopt;

	public VideoOptionsState() :
		base( NAME, GameStateFlags.Default ) {
	}

	public override void OnPush() {
		m_vidopt = GameObject.Instantiate( PrefabLoader.Load<VideoOptions>( "prefabs/ui/video_options" ) );
		m_vidopt.transform.SetParent( UI.uiParent, false );
		m_vidopt.onClose += OnCloseUI;
	}

	public override void OnUpdate() {
		if( m_vidopt.isTesting ) {
			return;
		}
		WestOfLoathing.HandleMenuKeys();
	}

	public override void OnPop() {
		m_vidopt.OnClose();
		GameObject.Destroy( m_vidopt.gameObject );
		m_vidopt = null;
	}

	private void OnCloseUI() {
		PopSelf();
	}
}
