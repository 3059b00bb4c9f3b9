/// <summary>
/// The direction a camera shake moves in.
/// </summary>
public enum ShakeStyle {
	Anywhere,
	Horizontal,
	Vertical,
}
