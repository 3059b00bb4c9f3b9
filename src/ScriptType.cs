/// <summary>
/// Which window shows a script, chosen from the name of its entry state.
/// </summary>
public enum ScriptType {
	Dialog,
	Popup,
	InventoryPopup,
	SilentMovie,
	TopTitlePopup,
}
