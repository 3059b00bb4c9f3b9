/*
 * Shows the options menu while the world clock is paused and the world blurred, and routes its
 * close, quit, main-menu and surrender events. m_fDone makes close, quit and main menu act at most
 * once, and it stops later events once one of them has run.
 */
using UnityEngine;

public class OptionsState : MenuOverlayState {
	public const string NAME = "options";

	Options m_options;
	bool m_fDone;

	// Some menu options call into special behavior that should coexist with the sounds they play
	UISound m_uisndPop = UISound.OPTIONSCLOSE;

	public OptionsState () : base(NAME)
		{
		}

	public override void OnPush ()
		{
		Popup.instance.ForceUntrigger();

		string strPrefab = "prefabs/ui/options_switch";

		m_options = Instantiate(PrefabLoader.Load<Options>(strPrefab));
		m_options.transform.SetParent(UI.instance.transform, false);
		m_options.onClose += OnClose;
		m_options.onQuit += OnQuit;
		m_options.onMainMenu += OnMainMenu;
		m_options.onSurrender += OnSurrender;

		ClockState.PushPause(ClockState.Clock.World);
		Blur.Push();

		SoundPlayer.instance.PlayUISound(UISound.OPTIONSOPEN);

		m_fDone = false;
		}

	public override void OnPop ()
		{
		// This is NIL after quit or main menu, so no close sound plays then.
		SoundPlayer.instance.PlayUISound(m_uisndPop);

		Blur.Pop();
		ClockState.PopPause(ClockState.Clock.World);

		Destroy(m_options.gameObject);
		}

	public override void OnClose ()
		{
		if (m_fDone)
			return;
		m_fDone = true;
		PopSelf();
		}

	void OnQuit ()
		{
		if (m_fDone)
			return;

		//Don't play close sound when application quits
		m_uisndPop = UISound.NIL;

		m_fDone = true;
		WestOfLoathing.instance.QuitGame();
		}

	void OnMainMenu ()
		{
		if (m_fDone)
			return;

		m_uisndPop = UISound.NIL;
		// The title sound plays at once, and the return to the title waits for a zero-delay
		// DelayState.
		SoundPlayer.instance.PlayUISound(UISound.RETURNTOTITLE);

		m_fDone = true;

		WestOfLoathing.instance.state_machine.Push(new DelayState(WestOfLoathing.instance.ReturnToTitle, 0f, true));
		}

	void OnSurrender ()
		{
		if (m_fDone)
			return;
		PopSelf();
		CombatState.ForceSurrender();
		}
	}
