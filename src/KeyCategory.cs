/// <summary>
/// The group a remappable key belongs to; one keycode may serve keys of different categories.
/// </summary>
public enum KeyCategory {
	UI,
	Map,
	Combat,
	Dialog,
	World,
}
