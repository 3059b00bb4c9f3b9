/*
 * Shows the keyboard options panel and refreshes it each time the state becomes active. On pop, it
 * updates the current Waa's elements, if any, before closing and destroying the panel.
 */
using UnityEngine;

public class KeyboardOptionsState : MenuOverlayState {
	public const string NAME = "keyboard_options";

	KeyboardOptions m_keyopts;

	public KeyboardOptionsState () : base(NAME)
		{
		}

	public override void OnPush ()
		{
		m_keyopts = Instantiate(PrefabLoader.Load<KeyboardOptions>("prefabs/ui/keyboard_options"));
		m_keyopts.transform.SetParent(UI.uiParent, false);
		m_keyopts.onClose += OnCloseUI;
		}

	public override void OnEnter ()
		{
		m_keyopts.Refresh();
		}

	public override void OnPop ()
		{
		if (Waa.instance != null)
			Waa.instance.UpdateElementsAfterScript();

		m_keyopts.OnClose();
		Destroy(m_keyopts.gameObject);
		m_keyopts = null;
		}

	void OnCloseUI ()
		{
		PopSelf();
		}
	}
