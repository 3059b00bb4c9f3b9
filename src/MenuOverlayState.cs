/// <summary>
/// Base for menu overlays whose default update only handles the shared menu keys.
/// </summary>
public class MenuOverlayState : GameState {
	protected MenuOverlayState (string strName, GameStateFlags flags = GameStateFlags.Default) : base(strName, flags)
		{
		}

	public override void OnUpdate ()
		{
		WestOfLoathing.HandleMenuKeys();
		}
	}
