/// <summary>
/// Whether the store platform's overlay is over the game (the game then pauses under it). The
/// Galaxy build here shows no overlay of its own, so it is never up.
/// </summary>
public static class SocialOverlay {
	public static bool isOverlayActive { get { return false; } }
}
