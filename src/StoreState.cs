/*
 * Opens the store prefab under the UI root while pausing the world clock and pushing a blur; OnPop
 * undoes these in reverse order and destroys the store. The store's close event pops this state.
 */
using UnityEngine;

public class StoreState : MenuOverlayState {

	public const string NAME = "store";

	private const string PREFAB_NAME = "prefabs/ui/npc_store";

	private NpcStore m_npcstore;

	public StoreState() :
		base( NAME, GameStateFlags.Default ) {
	}

	public override void OnPush() {
		m_npcstore = GameObject.Instantiate( PrefabLoader.Load<NpcStore>( PREFAB_NAME ) );
		m_npcstore.transform.SetParent( UI.instance.transform, false );
		
		m_npcstore.onClose += OnCloseUI;

		ClockState.PushPause( ClockState.Clock.World );

		Blur.Push();

		SoundPlayer.instance.PlayUISound( UISound.STOREOPEN );
	}

	public override void OnPop() {
		SoundPlayer.instance.PlayUISound( UISound.STORECLOSE );

		Blur.Pop();

		ClockState.PopPause( ClockState.Clock.World );
		GameObject.Destroy( m_npcstore.gameObject );
	}

	private void OnCloseUI() {
		PopSelf();
	}
}
