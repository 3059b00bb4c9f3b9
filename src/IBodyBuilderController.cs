/// <summary>
/// Whoever drives a BodyBuilder (Actor, Element, PlayerController). Each frame the BodyBuilder
/// asks FWantsActive; a controller that wants it and is not waiting on a running move or
/// teleport request gets UpdateActive, every other one UpdateInactive.
/// </summary>
public interface IBodyBuilderController {
	bool FWantsActive(BodyBuilder bb);
	void UpdateActive(BodyBuilder bb);
	void UpdateInactive(BodyBuilder bb);
}
