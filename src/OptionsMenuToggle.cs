/*
 * A Toggle bound to one named boolean flag in MPlayer. In Start it decides whether to hide, enable
 * or disable itself from the flag, its always, title and combat settings, and Options.isTitle and
 * isCombat. It then loads its checked state, flipped when invert is set, and picks a tooltip. A
 * new sticker shows the first time the option is seen. Player changes go through OnStateChanged,
 * which saves the flag and raises Options.onOptionsChanged.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionsMenuToggle : Toggle
{
	public string flagName;
	public Text label;
	public GameObject newSticker;
	public Link tooltip;
	public CanvasGroup disableGroup;
	public GameObject disableOverlay;

	private State m_state = State.Nil;
	/// <summary>
	/// True while UpdateVisible sets isOn from the stored flag, so the resulting change event is
	/// neither saved back nor sounded.
	/// </summary>
	private bool m_fUpdatingValue = false;

	public string labelText
	{
		get { return label.text; }
		set { label.text = value; }
	}

	public string checkedTooltip { get; set; }
	public string uncheckedTooltip { get; set; }
	public string titleTooltip { get; set; }
	public bool invert { get; set; }
	public bool always { get; set; }
	public bool title { get; set; }
	public bool combat { get; set; }

	protected override void Awake()
	{
		base.Awake();

		onValueChanged.AddListener(OnStateChanged);
	}

	protected override void Start()
	{
		base.Start();

		UpdateVisible();

		// The sticker shows only on the first Start after the option appears, because marking it
		// seen here hides it from then on.
		if (newSticker != null && !string.IsNullOrEmpty(flagName))
		{
			if (MPlayer.instance.FHasSeenOption(flagName))
			{
				newSticker.SetActive(false);
			}
			else
			{
				newSticker.SetActive(true);
				MPlayer.instance.SetHasSeenOption(flagName);
			}
		}
	}

	private void SetState(State state)
	{
		// A repeated state is skipped. m_state starts at Nil, so the first call always applies.
		if (m_state == state)
		{
			return;
		}
		m_state = state;

		switch(m_state)
		{
			case State.Hidden:
				gameObject.SetActive(false);
				break;
			case State.Enabled:
				gameObject.SetActive(true);
				interactable = true;
				if (disableGroup != null)
				{
					disableGroup.interactable = true;
				}
				if (disableOverlay != null)
				{
					disableOverlay.SetActive(false);
				}
				break;
			case State.Disabled:
				gameObject.SetActive(true);
				interactable = false;
				if (disableGroup != null)
				{
					disableGroup.interactable = false;
				}
				if (disableOverlay != null)
				{
					disableOverlay.SetActive(true);
				}
				break;
		}
	}

	private void UpdateVisible()
	{
		if (string.IsNullOrEmpty(flagName))
		{
			SetState(State.Hidden);
		}
		else if (!always && !MPlayer.instance.FHasOption(flagName))
		{
			SetState(State.Hidden);
		}
		else
		{
			m_fUpdatingValue = true;
			bool f = MPlayer.instance.GetBool(flagName);
			isOn = invert ? !f : f;
			m_fUpdatingValue = false;
			if (tooltip != null)
			{
				if(Options.isTitle)
				{
					tooltip.href = titleTooltip;
				}
				else if (isOn)
				{
					tooltip.href = checkedTooltip;
				}
				else
				{
					tooltip.href = uncheckedTooltip;
				}
			}
			// On the title screen only toggles with title set are usable, and in combat only those
			// with combat set. Elsewhere every shown toggle is enabled.
			if (Options.isTitle)
			{
				SetState(title ? State.Enabled : State.Disabled);
			}
			else if (Options.isCombat)
			{
				SetState(combat ? State.Enabled : State.Disabled);
			}
			else 
			{
				SetState(State.Enabled);
			}
		}
	}

	private void OnStateChanged(bool f)
	{
		if (m_fUpdatingValue || string.IsNullOrEmpty(flagName))
		{
			return;
		}

		SoundPlayer.ButtonSelect();

		// When invert is set, the saved value is flipped back, so a checked inverted toggle saves
		// false.
		MPlayer.instance.SetBool(flagName, invert ? !f : f);
		if (tooltip != null)
		{
			tooltip.href = isOn ? checkedTooltip : uncheckedTooltip;
			tooltip.Reapply();
		}

		if (Options.onOptionsChanged != null)
		{
			Options.onOptionsChanged();
		}
	}

	#region Types
	private enum State
	{
		Nil,
		Hidden,
		Enabled,
		Disabled
	}
	#endregion
}
