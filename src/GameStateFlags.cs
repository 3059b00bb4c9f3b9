/// <summary>
/// What a state asks of the rest of the game while it is on the stack. GameStateMachine applies
/// the flags that an existing helper serves (blur, UI and world faders, dialog pause, player keys
/// and overlay hiding, running in the background) from push to pop; the others only describe the
/// state.
/// </summary>
[System.Flags]
public enum GameStateFlags {
	Default = 0,
	LetWorldFadeOut = 1 << 0,
	BlurWorld = 1 << 1,
	ShowUI = 1 << 2,
	Exclusive = 1 << 3,
	LetUIFadeIn = 1 << 4,
	FadeUI = 1 << 5,
	FadeWorld = 1 << 6,
	IgnoreMouselook = 1 << 7,
	IgnorePlayerInput = 1 << 8,
	IsMenuState = 1 << 9,
	FreeMouse = 1 << 10,
	PauseDialog = 1 << 11,
	RunApplicationInBackground = 1 << 12,
}
