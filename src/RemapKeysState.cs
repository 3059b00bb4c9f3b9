/*
 * Shows the key remapping panel, and its close event pops the state. Menu keys are ignored while
 * the panel waits for a new binding, so the pressed key isn't taken as a menu command.
 */
using UnityEngine;

public class RemapKeysState : MenuOverlayState {
	public const string NAME = "remap_keys";

	RemapKeys m_remapkeys;

	public RemapKeysState () : base(NAME)
		{
		}

	public override void OnPush ()
		{
		m_remapkeys = Instantiate(PrefabLoader.Load<RemapKeys>("prefabs/ui/remap_keys"));
		m_remapkeys.transform.SetParent(UI.uiParent, false);
		m_remapkeys.onClose += OnCloseUI;
		}

	public override void OnUpdate ()
		{
		if (m_remapkeys.isWaitingForBinding)
			return;

		WestOfLoathing.HandleMenuKeys();
		}

	public override void OnPop ()
		{
		Destroy(m_remapkeys.gameObject);
		m_remapkeys = null;
		}

	void OnCloseUI ()
		{
		PopSelf();
		}
	}
