/// <summary>
/// How a fight ended; None while it is still going.
/// </summary>
public enum CombatResult {
	None,
	Won,
	Lost,
}
