/// <summary>
/// Saved as the player's "gender" int: 1 cowboy, 2 cowgirl, 0 not chosen yet. Player and Dunno are
/// only for avatar looks: follow the player's gender, or not known.
/// </summary>
public enum Gender {
	None = 0,
	Cowboy = 1,
	Cowgirl = 2,
	Player,
	Dunno,
}
