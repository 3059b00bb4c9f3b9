/// <summary>
/// One line of the "options" bucket: the player flag a toggle sets, its label and tooltips, and
/// where it shows (always, on the title screen, in combat); invert shows the flag negated.
/// </summary>
public struct OptionInfo {
	public string flag;
	public string displayName;
	public string tooltipChecked;
	public string tooltipUnchecked;
	public bool always;
	public bool invert;
	public bool title;
	public bool combat;
}
