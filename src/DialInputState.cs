/*
 * Runs a dial-picker dialog. OnPush builds the dials under the dialog parent and fills them from a
 * model bucket's lines. Their submit event pops the state and passes the joined chosen values and
 * their indexes to the caller's callback.
 */
using System;

public class DialInputState : GameState {
	public const string NAME = "dialinput";

	const string PREFAB_NAME = "prefabs/ui/dials_ui";

	string m_strBucket;
	int m_cStrOut;
	string m_strDefault;
	string m_strText;
	Action<string, int[]> m_onSubmit;

	Dials m_dials;

	public DialInputState (
			string						strBucket,
			int								cStrOut,
			string						strDefault,
			string						strText,
			Action<string, int[]>	onSubmit)
			: base(NAME, GameStateFlags.LetWorldFadeOut | GameStateFlags.BlurWorld | GameStateFlags.ShowUI | GameStateFlags.Exclusive | GameStateFlags.LetUIFadeIn)
		{
		m_strBucket = strBucket;
		m_cStrOut = cStrOut;
		m_strDefault = strDefault;
		m_strText = strText;
		m_onSubmit = onSubmit;
		}

	public override void OnPush ()
		{
		m_dials = Instantiate(PrefabLoader.Load<Dials>(PREFAB_NAME));
		m_dials.transform.SetParent(UI.dialogParent, false);
		m_dials.onSubmit += OnSubmit;

		m_dials.optionCount = m_cStrOut;
		// A pipe-separated default such as "a|b" becomes {"a", "b"}.
		m_dials.defaults = (m_strDefault == null) ? null : m_strDefault.Split('|');
		m_dials.text = m_strText;
		var bucket = ModelManager.GetBucket(m_strBucket);
		if (bucket != null) {
			m_dials.options = bucket.lines.ToArray();
			m_dials.Init();
			}
		}

	public override void OnPop ()
		{
		if (m_dials != null) {
			Destroy(m_dials.gameObject);
			m_dials = null;
			}
		}

	void OnSubmit ()
		{
		string[] strs = null;
		int[] ai = null;

		// The values are read before PopSelf, because OnPop destroys the dials and clears m_dials.
		if (m_dials != null) {
			strs = m_dials.currentValues;
			ai = m_dials.currentIndexes;
			}

		PopSelf();

		if (m_onSubmit != null)
			m_onSubmit(string.Concat(strs), ai);
		}
	}
