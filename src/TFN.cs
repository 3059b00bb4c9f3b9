/// <summary>
/// A yes/no answer that can also be "don't know" or "leave it to the callee" (Nil).
/// </summary>
public enum TFN {
	True,
	False,
	Nil,
}
