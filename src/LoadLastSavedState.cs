/// <summary>
/// Waits for the UI fade, then starts play from the most recent save; pops itself if there is none.
/// </summary>
public class LoadLastSavedState : GameState {
	public LoadLastSavedState () : base("load_last_saved", GameStateFlags.FadeUI)
		{
		}

	public override void OnUpdate ()
		{
		// Ditch this automatically if there's no last saved file to attempt (we'll give control back to the title menu)
		string strSaveLast = SavedGame.StrLastSaved();
		if (string.IsNullOrEmpty(strSaveLast))
			PopSelf();
		// Once the UI has faded in, we can shift to the real state, replacing ourselves in the stack
		else if (FadeState.instance.uiFader.isOn)
			WestOfLoathing.instance.StartGameplay(strSaveLast);
		}
	}
