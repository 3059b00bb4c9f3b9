/// <summary>
/// Shows a text prompt under the dialog parent, set up with a style, a default output and text.
/// Once the prompt is filled, the state pops and passes the value to the callback.
/// </summary>
public class PromptState : GameState {
	public const string NAME = "prompt";

	const string PREFAB_NAME = "prefabs/ui/dialog_prompt_switch";

	DialogPrompt m_prompt;
	string m_strStyle;
	string m_strDefault;
	string m_strText;
	DialogPrompt.PromptCallback m_onFilled;

	public PromptState (
			string strStyle,
			string strDefault,
			string strText,
			DialogPrompt.PromptCallback onFilled)
			: base(NAME, GameStateFlags.LetWorldFadeOut | GameStateFlags.BlurWorld | GameStateFlags.ShowUI | GameStateFlags.Exclusive | GameStateFlags.LetUIFadeIn)
		{
		m_strStyle = strStyle;
		m_strDefault = strDefault;
		m_strText = strText;
		m_onFilled = onFilled;
		}

	public override void OnPush ()
		{
		m_prompt = Instantiate(PrefabLoader.Load<DialogPrompt>(PREFAB_NAME));
		m_prompt.transform.SetParent(UI.dialogParent, false);
		m_prompt.Configure(m_strStyle);
		m_prompt.defaultOutput = m_strDefault;
		m_prompt.text = m_strText;
		m_prompt.onFilled += OnFilled;
		}

	public override void OnUpdate ()
		{
		// Pops the state if the prompt object is gone without its fill event having run.
		if (m_prompt == null)
			PopSelf();
		}

	public override void OnPop ()
		{
		if (m_prompt != null)
			Destroy(m_prompt.gameObject);
		}

	void OnFilled (string strValue)
		{
		PopSelf();
		if (m_onFilled != null)
			m_onFilled(strValue);
		}
	}
