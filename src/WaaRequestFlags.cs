/// <summary>
/// How a waa load should go: fade the UI rather than the world, skip the title card, place the
/// player at the request's position, save once loaded, reload even the waa already loaded.
/// </summary>
[System.Flags]
public enum WaaRequestFlags {
	None = 0,
	FadeUI = 1 << 0,
	SuppressTitleCard = 1 << 1,
	PlayerPosition = 1 << 2,
	Save = 1 << 3,
	ForceReload = 1 << 4,
}
