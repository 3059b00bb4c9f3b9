/// <summary>
/// Calls StartGameplay with the stored save name from its update, so the start happens inside the
/// state machine's update loop.
/// </summary>
public class StartGameplayState : GameState {
	public const string NAME = "start_gameplay";

	string m_strGame;

	public StartGameplayState (string strLoad) : base(NAME)
		{
		m_strGame = strLoad;
		}

	public override void OnUpdate ()
		{
		WestOfLoathing.instance.StartGameplay(m_strGame);
		}
	}
