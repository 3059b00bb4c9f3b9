/// <summary>
/// Gamepad vibration keyed to sounds: the data (MRumble, buckets "rumbles" and "rumblesbysound")
/// picks the rumble and strength for a sound, and the player's "rumble" option turns it off. No pad
/// with motors is driven here, so isAvailable stays false, the options hide the toggle and nothing
/// vibrates.
/// </summary>
public static class Rumble {
	public static bool isAvailable { get; private set; }

	/// <summary>
	/// Looks for a pad that can vibrate; none is. MRumble is not touched here: it reads its buckets
	/// once, and the data is not loaded yet.
	/// </summary>
	public static void Init() {
		isAvailable = false;
	}

	public static void Play(string strSound, bool fPauseWithWorldClock) {
		if (!isAvailable || !MPlayer.instance.rumble) {
			return;
		}
		MRumble.RumbleMapping mapping = MRumble.RumbleForSound(strSound);
		if (mapping.rumble == null) {
			return;
		}
		// A pad would play mapping.rumble at mapping.scale here, held with the world clock when
		// fPauseWithWorldClock.
	}
}
