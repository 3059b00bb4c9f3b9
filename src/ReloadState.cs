public class ReloadState : GameState {
	public const string NAME = "reload";

	/// <summary>
	/// The reload arguments are not stored; the state just pauses and clears UI for one frame.
	/// </summary>
	public ReloadState (TFN tfnReloadJson, bool fPartialJson, TFN tfnReloadSprites, TFN tfnReloadSounds) : base(NAME, GameStateFlags.RunApplicationInBackground)
		{
		}

	public override void OnPush ()
		{
		// Don't let the world clock tick while the reloading takes place
		ClockState.PushPause(ClockState.Clock.Console);

		// Dismiss all open UI elements, because their data and texture references may soon be out of date
		if (Dialog.instance != null)
			Dialog.instance.ForceUntrigger();
		if (Popup.instance != null)
			Popup.instance.ForceUntrigger();
		}

	/// <summary>
	/// Stays one update only; the console clock pause is released in OnPop.
	/// </summary>
	public override void OnUpdate ()
		{
		PopSelf();
		}

	public override void OnPop ()
		{
		ClockState.PopPause(ClockState.Clock.Console);
		}
	}
