/*
 * Shows the journal while the world clock is paused and the world blurred. OnPop undoes the blur
 * and the pause in reverse order, then destroys the journal.
 */
using UnityEngine;

public class JournalState : MenuOverlayState {
	public const string NAME = "journal";

	Journal m_journal;

	public JournalState () : base(NAME)
		{
		}

	public override void OnPush ()
		{
		m_journal = Instantiate(PrefabLoader.Load<Journal>("prefabs/ui/journal"));
		m_journal.transform.SetParent(UI.instance.transform, false);
		m_journal.onClose += OnClose;

		ClockState.PushPause(ClockState.Clock.World);
		Blur.Push();
		}

	public override void OnPop ()
		{
		Blur.Pop();
		ClockState.PopPause(ClockState.Clock.World);

		Destroy(m_journal.gameObject);
		}

	public override void OnClose ()
		{
		PopSelf();
		}
}
