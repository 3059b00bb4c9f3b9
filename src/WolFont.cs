/// <summary>
/// The font the text is shown in; Nil until one is set.
/// </summary>
public enum WolFont {
	Nil,
	Main,
	Alternate,
	Arial,
}
