/*
 * Drives the options screen. Awake reads whether the title or combat state is on the stack and
 * shows or hides buttons to match. It then loads sliders and toggles from the MPlayer settings and
 * builds one OptionsMenuToggle for each entry in MOptions.optionInfo. Slider and toggle callbacks
 * write changed values straight back to MPlayer and refresh their percentage labels. Each frame,
 * Update runs keyboard or controller navigation, but only while its legend group is active and the
 * options state is on top: it moves the context hints onto the selected control and turns scroll
 * and confirm keys into slider, toggle and button actions. The static isTitle and isCombat flags
 * are set at the start of Awake, before any toggle is created, and OptionsMenuToggle reads them to
 * decide whether it is enabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Options : MonoBehaviour
{
	/// <summary>
	/// Raised after the rumble setting or a data-defined toggle changes. It is static so
	/// OptionsMenuToggle instances can raise it without holding a reference to this screen.
	/// </summary>
	public static Action onOptionsChanged;
	/// <summary>
	/// Set from the state machine in each Awake. Being static, they keep their last value after the
	/// screen closes.
	/// </summary>
	public static bool isTitle { get; private set; }
	public static bool isCombat { get; private set; }

	public GameObject mainOptions;

	public GameObject titleButton;
	public GameObject quitButton;
	public GameObject videoButton;
	public GameObject surrenderButton;
	public GameObject keyboardButton;

	public Slider	dialogSpeedSlider;
	public Text		dialogSpeedText;
	/// <summary>
	/// Speed multipliers the slider steps through. The slider value is an index into this array,
	/// and the label shows the entry times 100, so an entry of 1.5 reads 150%.
	/// </summary>
	public float[]	dialogSpeedValues;
	public Slider combatSpeedSlider;
	public Text combatSpeedText;
	public float[] combatSpeedValues;
	public Slider horseSpeedSlider;
	public Text horseSpeedText;
	public float[] horseSpeedValues;
	public Text sfxLevelText;
	public Slider sfxLevelSlider;
	public Text musicLevelText;
	public Slider musicLevelSlider;
	public Toggle combatAudioToggle;
	public Text combatAudioToggleLabel;
	public Color combatAudioToggleLabelDisabledColor = Color.grey;
	public Color combatAudioToggleLabelEnabledColor = Color.black;
	public GameObject combatAudioDisabledObject;

	public GameObject rumbleOptions;
	public Toggle rumbleToggle;

	public GameObject characterOptions;
	public OptionsMenuToggle dataDefinedTogglePrefab;
	public Transform dataDefinedToggleParent;
	/// <summary>
	/// Given to every generated toggle, which shows it instead of its checked or unchecked tooltip
	/// while on the title screen.
	/// </summary>
	public string titleTooltip = "You can change these settings after entering the game.";
	public GameObject tooltipParent;
	public Text tooltipText;

	/// <summary>
	/// Hint widget that is reparented onto whichever control is selected. One child hint is shown
	/// for each control kind.
	/// </summary>
	public RectTransform contextControls;
	public GameObject toggleContextControl;
	public GameObject sliderContextControl;
	public GameObject buttonContextControl;
	public Selectable closeButton;
	public Selectable closeButtonKeyboard;

	public Action onClose;
	public Action onQuit;
	public Action onMainMenu;
	public Action onSurrender;
	/// <summary>
	/// False while Awake runs, so the click sounds in the change callbacks stay silent when Awake
	/// sets the initial slider and toggle values, which can fire those callbacks.
	/// </summary>
	private bool m_fAwake = false;
	/// <summary>
	/// True while combat speed is above 2 and the combat audio toggle is locked off. While it is
	/// true, OnCombatAudioChange ignores changes, so the forced false is not saved to MPlayer as
	/// the player's choice.
	/// </summary>
	private bool m_fCombatAudioForcedOff = false;
	/// <summary>
	/// Control currently selected by keyboard or controller navigation. It is null until Update
	/// picks the top-left control.
	/// </summary>
	private Selectable m_selCur;
	/// <summary>
	/// Legend group that was active when this screen woke. Update does nothing while a different
	/// group is active.
	/// </summary>
	private int m_ctrlgrp;

	#region Unity

	private void Awake()
	{
		m_ctrlgrp = ControlLegend.activeGroup;

		// The title button is hidden on both the title screen and in combat. Quit and video show
		// only on the title screen, and surrender only in combat.
		isTitle = WestOfLoathing.instance.state_machine.HasState("title_waa");
		isCombat = WestOfLoathing.instance.state_machine.HasState("combat");

		if (titleButton != null)
		{
			titleButton.SetActive(!isTitle && !isCombat);
		}
		if (quitButton != null)
		{
			quitButton.SetActive(isTitle);
		}
		if (videoButton != null)
		{
			bool fActive = isTitle;
			videoButton.SetActive(fActive);
		}
		if (surrenderButton != null)
		{
			bool fActive = isCombat;
			surrenderButton.SetActive(fActive);
		}
		if (keyboardButton != null)
		{
			bool fActive = true;
			keyboardButton.SetActive(fActive);
		}

		// check for active options
		if (mainOptions != null)
		{
			// Hides the whole main options block unless at least one direct child is active itself
			// and contains a Selectable, so an empty panel never shows. activeSelf checks only the
			// child's own flag, not its parents'.
			bool fActive = false;
			var trans = mainOptions.transform;
			int cTrans = trans.childCount;
			for (int iTrans = 0; iTrans < cTrans; iTrans++)
			{
				var trFirstChild = trans.GetChild(iTrans);
				if (trFirstChild.GetComponentInChildren<Selectable>() != null && trFirstChild.gameObject.activeSelf)
				{
					fActive = true;
					break;
				}
			}
			mainOptions.SetActive(fActive);
		}

		// sliders
		InitSlider(dialogSpeedSlider, dialogSpeedValues, MPlayer.instance.dialogSpeed);
		InitSlider(combatSpeedSlider, combatSpeedValues, MPlayer.instance.combatSpeed);
		InitSlider(horseSpeedSlider, horseSpeedValues, MPlayer.instance.horseSpeed);

		// The labels are filled from the slider index rather than straight from MPlayer, so they
		// show the nearest array entry. These lines need each speed array to be non-empty, because
		// InitSlider leaves the value at -1 for an empty array.
		UpdateSliderText(dialogSpeedText, dialogSpeedValues[Mathf.RoundToInt(dialogSpeedSlider.value)] * 100f);
		UpdateSliderText(combatSpeedText, combatSpeedValues[Mathf.RoundToInt(combatSpeedSlider.value)] * 100f);
		UpdateSliderText(horseSpeedText, horseSpeedValues[Mathf.RoundToInt(horseSpeedSlider.value)] * 100f);

		// Volume sliders map directly to levels 0 to 100, unlike the speed sliders, which hold
		// array indexes.
		sfxLevelSlider.minValue = 0f;
		sfxLevelSlider.maxValue = 100f;
		sfxLevelSlider.wholeNumbers = true;
		sfxLevelSlider.value = MPlayer.instance.sfxLevel;
		musicLevelSlider.minValue = 0f;
		musicLevelSlider.maxValue = 100f;
		musicLevelSlider.wholeNumbers = true;
		musicLevelSlider.value = MPlayer.instance.musicLevel;

		UpdateSliderText(sfxLevelText, sfxLevelSlider.value);
		UpdateSliderText(musicLevelText, musicLevelSlider.value);

		// Runs after the speed sliders are set up, since it reads the stored combat speed to
		// decide whether the audio toggle is locked.
		UpdateCombatAudioToggleForce();

		// When rumble is unavailable and a rumbleOptions group exists, the whole group is hidden.
		// The toggle alone is hidden only when there is no group.
		if (Rumble.isAvailable)
		{
			if (rumbleOptions != null)
			{
				rumbleOptions.SetActive(true);
			}
			if (rumbleToggle != null)
			{
				rumbleToggle.gameObject.SetActive(true);
				rumbleToggle.isOn = MPlayer.instance.rumble;
			}
		}
		else if (rumbleOptions != null)
		{
			rumbleOptions.SetActive(false);
		}
		else if (rumbleToggle != null)
		{
			rumbleToggle.gameObject.SetActive(false);
		}


		// character options

		if (characterOptions != null)
		{
			// Character options are hidden on the title screen. With no characterOptions object
			// assigned, the toggles are still built.
			characterOptions.SetActive(!isTitle);
		}

		if (characterOptions == null || characterOptions.activeSelf)
		{
			List<OptionInfo> aInfo = MOptions.optionInfo;
			if (aInfo != null)
			{
				foreach (var info in aInfo)
				{
					// Each entry becomes a toggle under dataDefinedToggleParent, and its tooltip
					// strings get a literal: prefix. The toggle itself reads its flag in Start to
					// decide whether it is visible and enabled.
					var toggle = (OptionsMenuToggle)Instantiate(dataDefinedTogglePrefab);
					toggle.flagName = info.flag;
					toggle.labelText = info.displayName;
					toggle.titleTooltip = titleTooltip;
					toggle.checkedTooltip = "literal:" + info.tooltipChecked;
					toggle.uncheckedTooltip = "literal:" + info.tooltipUnchecked;
					toggle.invert = info.invert;
					toggle.always = info.always;
					toggle.title = info.title;
					toggle.combat = info.combat;
					toggle.transform.SetParent(dataDefinedToggleParent, false);
				}
			}
		}
		
		// tooltip
		SetTooltip(null);

		// Set last, so the callbacks fired while setting the initial values above play no sound.
		m_fAwake = true;
	}

	private void Update()
	{
		// The sub-screens (video, keyboard, remap, confirm) push no legend group, so the top state
		// is checked too; otherwise their keys would also move and press this screen's controls.
		if (ControlLegend.activeGroup != m_ctrlgrp || !WestOfLoathing.instance.state_machine.IsState(OptionsState.NAME))
		{
			return;
		}

		// context controls
		if (this.contextControls == null)
		{
			return;
		}

		Selectable selNextActive = null;

		// With nothing selected yet, picks the interactable control whose top-left corner is
		// highest. Heights within 1 unit count as a tie, broken by the smallest x. For example, a
		// control at (0,199.5) beats one at (10,200). The close buttons are never picked.
		if (m_selCur == null)
		{
			var aSel = GetComponentsInChildren<Selectable>();
			if (aSel != null)
			{
				Vector2 posBest = Vector2.zero;
				foreach (Selectable sel in aSel)
				{
					if (!sel.IsInteractable() || sel == closeButton || sel == closeButtonKeyboard)
					{
						continue;
					}

					RectTransform rt = sel.transform as RectTransform;
					// rect.xMin and yMax are offsets from the pivot, so adding them to the
					// position gives roughly the top-left corner.
					Vector2 pos = (Vector2)rt.position + new Vector2(rt.rect.xMin, rt.rect.yMax);
					if (selNextActive == null || pos.y > posBest.y + 1f || (pos.y > posBest.y - 1f && pos.x < posBest.x))
					{
						posBest = pos;
						selNextActive = sel;
					}
				}
			}
		}
		else
		{
			var closeBtn = closeButton != null ? closeButton.transform : null;
			var closeBtnKbd = closeButtonKeyboard != null ? closeButtonKeyboard.transform : null;
			// Each arrow key asks the navigation helpers for a neighbour, passing this screen's
			// transform and the close buttons. Up and down wrap around. If several keys fire in
			// one frame, the later check wins.
			if (Controls.ui.GetKeyDown(Key.UI_Up))
			{
				selNextActive = m_selCur.SelNavUpWrap(transform, closeBtn, closeBtnKbd);
			}
			if (Controls.ui.GetKeyDown(Key.UI_Left))
			{
				selNextActive = m_selCur.SelNavLeft(transform, closeBtn, closeBtnKbd);
			}
			if (Controls.ui.GetKeyDown(Key.UI_Down))
			{
				selNextActive = m_selCur.SelNavDownWrap(transform, closeBtn, closeBtnKbd);
			}
			if (Controls.ui.GetKeyDown(Key.UI_Right))
			{
				selNextActive = m_selCur.SelNavRight(transform, closeBtn, closeBtnKbd);
			}
		}

		// When the selection moves to an OptionsMenuToggle that has a tooltip link, that tooltip
		// is forced open. Otherwise any forced tooltip is released.
		if (selNextActive != null)
		{
			if (m_selCur != selNextActive)
			{
				var optionsMenuToggle = selNextActive.GetComponent<OptionsMenuToggle>();

				bool fUnforce = true;

				if (optionsMenuToggle != null)
				{
					// Figure out which one they're on, and then see if we should "force it"
					var linkTooltip = optionsMenuToggle.tooltip;
					if (linkTooltip != null)
					{
						linkTooltip.Force();
						fUnforce = false;
					}
				}

				if (fUnforce)
				{
					Link.UnforceTooltip();
				}
			}

			m_selCur = selNextActive;
			// The hints follow the selection by becoming its child, keeping their local layout.
			contextControls.SetParent(m_selCur.transform, false);
		}

		if (m_selCur != null)
		{
			var slider = m_selCur as Slider;
			var toggle = m_selCur as Toggle;
			var button = m_selCur as Button;

			if (sliderContextControl != null)
			{
				sliderContextControl.SetActive(slider != null);
			}
			if (toggleContextControl != null)
			{
				toggleContextControl.SetActive(toggle != null);
			}
			if (buttonContextControl != null)
			{
				buttonContextControl.SetActive(button != null);
			}

			if (slider != null)
			{
				// Step size for the scroll keys is one unit for ranges under 20, otherwise a tenth
				// of the range. So the 0 to 100 volume sliders move by 10, and a speed slider over
				// five entries moves by 1.
				int cScaleSize = (int)(slider.maxValue - slider.minValue);

				int cScroll = cScaleSize < 20 ? 1 : (cScaleSize/10);
				int cpSlide = 0;
				switch (slider.direction)
				{
					case Slider.Direction.LeftToRight:
					case Slider.Direction.RightToLeft:
						if (Controls.ui.GetKeyDown(Key.UI_ScrollRight)) cpSlide = cScroll;
						if (Controls.ui.GetKeyDown(Key.UI_ScrollLeft)) cpSlide = -cScroll;
						break;
					case Slider.Direction.BottomToTop:
					case Slider.Direction.TopToBottom:
						if (Controls.ui.GetKeyDown(Key.UI_ScrollUp)) cpSlide = cScroll;
						if (Controls.ui.GetKeyDown(Key.UI_ScrollDown)) cpSlide = -cScroll;
						break;
				}

				// Reversed sliders get the sign flipped, so the right or up key still moves the
				// handle visually right or up. Setting value fires the slider's onValueChanged
				// listeners. The sfx slider also plays its test sound here, because key input
				// gives no pointer-up.
				if (cpSlide != 0)
				{
					switch (slider.direction)
					{
						case Slider.Direction.RightToLeft:
						case Slider.Direction.TopToBottom:
							cpSlide = -cpSlide;
							break;
					}
					slider.value += cpSlide;

					if (slider == sfxLevelSlider)
					{
						OnSfxLevelPointerUp();
					}
				}
			}

			// Confirm flips the toggle, scroll-left turns it off and scroll-right turns it on.
			if (toggle != null)
			{
				if (Controls.ui.GetKeyDown(Key.UI_Confirm))
				{
					// toggle
					toggle.isOn = !toggle.isOn;
				}
				if (Controls.ui.GetKeyDown(Key.UI_ScrollLeft))
				{
					toggle.isOn = false;
				}
				if (Controls.ui.GetKeyDown(Key.UI_ScrollRight))
				{
					toggle.isOn = true;
				}
			}

			// Confirm on a button runs its onClick listeners as if it were clicked.
			if (button != null && Controls.ui.GetKeyDown(Key.UI_Confirm))
			{
				button.onClick.Invoke();
			}
		}
	}
	#endregion

	#region Logic
	/// <summary>
	/// Null clears the tooltip. Otherwise the string is resolved through Tooltip.StrResolveTooltip,
	/// and the parent is hidden when the result is null or empty.
	/// </summary>
	private void SetTooltip(string str)
	{
		string str_parsed = str == null ? null : Tooltip.StrResolveTooltip(str);

		if (tooltipParent != null)
		{
			tooltipParent.SetActive(!string.IsNullOrEmpty(str_parsed));
		}
		if (tooltipText != null)
		{
			tooltipText.text = str_parsed;
		}
	}

	private void UpdateSliderText(Text text, float gValue)
	{
		// Rounds to a whole percent, so 0.75 times 100 shows as "75%".
		text.text = string.Format("{0}%", Mathf.Round(gValue));
	}

	/// <summary>
	/// Turns the slider into an index over aG and selects the entry nearest gTarget. Ties keep the
	/// earlier index because the comparison is strict. Example: aG {0.5, 1, 2} with target 1.4
	/// gives deltas 0.9, 0.4 and 0.6, so index 1 is chosen.
	/// </summary>
	private void InitSlider(Slider slider, float[] aG, float gTarget)
	{
		slider.minValue = 0f;
		slider.maxValue = aG.Length - 1f;
		slider.wholeNumbers = true;

		int iBest = -1;
		float gNearestDelta = float.MaxValue;
		for (int i = 0; i < aG.Length; i++)
		{
			float gDelta = Mathf.Abs(aG[i] - gTarget);
			if (gDelta < gNearestDelta)
			{
				gNearestDelta = gDelta;
				iBest = i;
			}
		}
		slider.value = iBest;
	}
	#endregion

	#region Callbacks
	/// <summary>
	/// Like the other callbacks here, this only invokes the action its owner assigned, and does
	/// nothing if none is set.
	/// </summary>
	public void Close()
	{
		if (onClose != null)
		{
			onClose();
		}
	}

	public void MainMenu()
	{
		// When continuing from the title screen is not allowed, a confirmation is pushed first,
		// and onMainMenu runs only if the player answers yes.
		if (!WestOfLoathing.instance.allowContinueOnTitleScreen)
		{
			WestOfLoathing.instance.state_machine.Push(new ConfirmState("End the demo?", "You won't be able to continue with this character!", "Yes", "No", OnConfirmMainMenu));
		}
		else if (onMainMenu != null)
		{
			onMainMenu();
		}
	}

	private void OnConfirmMainMenu(bool f)
	{
		if (f && onMainMenu != null)
		{
			onMainMenu();
		}
	}

	public void Quit()
	{
		if (onQuit != null)
		{
			onQuit();
		}
	}

	public void Surrender()
	{
		if (onSurrender != null)
		{
			onSurrender();
		}
	}

	public void VideoOptions()
	{
		WestOfLoathing.instance.state_machine.Push(new VideoOptionsState());
	}

	public void KeyboardOptions()
	{
		WestOfLoathing.instance.state_machine.Push(new KeyboardOptionsState());
	}

	public void OnDialogSpeedChange(float gValue)
	{
		if (m_fAwake)
		{
			SoundPlayer.ButtonSelect();
		}

		// gValue is an index, rounded before use, so 2.0 selects entry 2.
		float gSpeed = dialogSpeedValues[Mathf.RoundToInt(gValue)];
		MPlayer.instance.dialogSpeed = gSpeed;
		UpdateSliderText(dialogSpeedText, gSpeed * 100f);
	}

	public void OnCombatSpeedChange(float gValue)
	{
		if (m_fAwake)
		{
			SoundPlayer.ButtonSelect();
		}

		float gSpeed = combatSpeedValues[Mathf.RoundToInt(gValue)];
		MPlayer.instance.combatSpeed = gSpeed;
		UpdateSliderText(combatSpeedText, gSpeed * 100f);
		// A combat speed change can lock or unlock the combat audio toggle, so the lock is
		// re-checked after saving.
		UpdateCombatAudioToggleForce();
	}

	public void OnHorseSpeedChange(float gValue)
	{
		if (m_fAwake)
		{
			SoundPlayer.ButtonSelect();
		}

		float gSpeed = horseSpeedValues[Mathf.RoundToInt(gValue)];
		MPlayer.instance.horseSpeed = gSpeed;
		UpdateSliderText(horseSpeedText, gSpeed * 100f);
	}

	public void OnSfxLevelChange(float gValue)
	{
		// Stores the level as a whole number. The audible preview is left to OnSfxLevelPointerUp.
		MPlayer.instance.sfxLevel = Mathf.RoundToInt(gValue);
		UpdateSliderText(sfxLevelText, gValue);
	}

	public void OnSfxLevelPointerUp()
	{
		if (m_fAwake)
		{
			SoundPlayer.instance.PlayUISound(UISound.SFXTEST);
		}
	}

	public void OnMusicLevelChange(float gValue)
	{
		MPlayer.instance.musicLevel = Mathf.RoundToInt(gValue);
		UpdateSliderText(musicLevelText, gValue);
	}

	public void OnCombatAudioChange(bool fIgnored)
	{
		// The bool argument is ignored and the toggle's own isOn is read. Returning here while
		// forced off keeps the forced false from being saved.
		if (m_fCombatAudioForcedOff)
		{
			return;
		}

		if (m_fAwake)
		{
			SoundPlayer.ButtonSelect();
		}
		MPlayer.instance.combatAudioDisabled = !combatAudioToggle.isOn;
	}

	private void UpdateCombatAudioToggleForce()
	{
		// Combat speeds above 2 force combat audio off; the 0.001 margin keeps an entry of exactly
		// 2.0 unlocked. At or below 2, the toggle shows the stored preference. The flag is set
		// before isOn, so the change callback this may fire sees the current state.
		if (MPlayer.instance.combatSpeed > 2.001f)
		{
			m_fCombatAudioForcedOff = true;
			combatAudioToggle.interactable = false;
			combatAudioToggle.isOn = false;
			combatAudioToggleLabel.color = combatAudioToggleLabelDisabledColor;
			if (combatAudioDisabledObject != null)
			{
				combatAudioDisabledObject.SetActive(true);
			}
		}
		else
		{
			m_fCombatAudioForcedOff = false;
			combatAudioToggle.interactable = true;
			combatAudioToggle.isOn = !MPlayer.instance.combatAudioDisabled;
			combatAudioToggleLabel.color = combatAudioToggleLabelEnabledColor;
			if (combatAudioDisabledObject != null)
			{
				combatAudioDisabledObject.SetActive(false);
			}
		}
	}

	public void OnRumbleChange(bool fIgnored)
	{
		if (m_fAwake)
		{
			SoundPlayer.ButtonSelect();
		}
		// Saves the toggle's state, then notifies listeners so other systems can react to the new
		// setting.
		MPlayer.instance.rumble = rumbleToggle.isOn;

		if (onOptionsChanged != null)
		{
			onOptionsChanged();
		}
	}
	#endregion
}
