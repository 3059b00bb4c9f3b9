/// <summary>
/// Pushed in the demo build after demoTimeout seconds without input during play: fades the UI out,
/// then returns to the title.
/// </summary>
public class DemoTimeoutState : GameState {
	public const string NAME = "demo_timeout";

	public DemoTimeoutState() : base( NAME, GameStateFlags.FadeUI ) {
	}

	public override void OnUpdate() {
		if( FadeState.instance.uiFader.isOn ) {
			WestOfLoathing.instance.ReturnToTitle();
		}
	}
}
