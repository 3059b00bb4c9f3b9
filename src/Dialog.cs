/*
 * Runs a script-driven modal dialog panel. Script commands come in through HandleCommand, and
 * OnCommand turns each one into UI: text, pictures, portraits and reward lines go into content
 * blocks under contentParent, and choices become OptionButtons under optionParent. The first
 * command that adds anything calls EnsureTriggered, which pauses the world clock, pushes blur and
 * a control-legend group, and activates the panel. After a script state has run, PostRunScript
 * numbers the buttons and closes the dialog if nothing is left to choose. Every frame, Update
 * fades the panel, reads option and scroll input, auto-scrolls toward new content and fades queued
 * canvas groups in one after another. Clicking an option runs the named state through RunScript,
 * which keeps the old buttons aside so they can be restored if the new state leaves the dialog
 * closed with no options.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Dialog : MonoBehaviour {
	//--------------------------------------------------------------------------
	// private constants

	private const KeyCode KEY_DEBUG_EXIT_DIALOG = KeyCode.Escape;
	/// <summary>
	/// A full panel fade takes this many seconds of dialog-clock time, because alpha changes by Dt
	/// divided by this value each frame.
	/// </summary>
	private const float DIALOG_FADE_TIME = 0.1f;
	/// <summary>
	/// Font sizes of every WolText under added content and options are multiplied by this and
	/// truncated to int; for example, 20 becomes 25 and 21 becomes 26.
	/// </summary>
	private const float SWITCH_TEXT_SCALE = 1.25f;

	// Prefs

	private const int MIN_DIALOG_WIDTH = 800;
	/// <summary>
	/// OnTrigger reads the width preference under KEY_DIALOG_WIDTH, falls back to the default and
	/// clamps it to this range; a stored 1200 becomes 1000.
	/// </summary>
	private const int MAX_DIALOG_WIDTH = 1000;
	private const int DEFAULT_DIALOG_WIDTH = 900;
	private const string KEY_DIALOG_WIDTH = "__dialog_width";

	//--------------------------------------------------------------------------
	// fields

	// general
	[SerializeField] protected Transform contentParent;
	[SerializeField] private Transform optionParent;
	[SerializeField] private ScrollRect dialogScroll;
	/// <summary>
	/// Fraction of the remaining scroll distance kept each frame during smooth auto-scroll, so 0.9
	/// moves 10% of what is left.
	/// </summary>
	[SerializeField] private float autoScrollSmooth = 0.9f;
	/// <summary>
	/// Minimum auto-scroll step in content pixels, so the scroll still finishes when 10% of the
	/// remainder becomes tiny.
	/// </summary>
	[SerializeField] private float autoScrollOffset = 1f;
	/// <summary>
	/// Auto-scroll speed cap in pixels per second, applied after the time step is scaled by the
	/// player's dialog speed.
	/// </summary>
	[SerializeField] private float autoScrollMaxSpeed = 500f;
	[SerializeField] private float gamepadScrollSpeed = 500f;
	[SerializeField] private ControlLegend scrollAvailableIndicator;
	[SerializeField] private ControlLegend anyControlsAvailableIndicator;
	[SerializeField] private ControlLegend multipleOptionsAvailableIndicator;

	[SerializeField] private float contentFadeTime = 0.3f;

	// content blocks
	[SerializeField] private OptionsContentBlock contentBlockPrefab;
	[SerializeField] private OptionsContentBlock contentBlockNoGuttersPrefab;
	[SerializeField] private LayoutElement separatorPrefab;

	// text
	[SerializeField] private OptionSay sayPrefab;
	[SerializeField] private OptionSay sayCenteredPrefab;
	[SerializeField] private OptionSay sayLeftPrefab;
	[SerializeField] private OptionSay sayRightPrefab;
	[SerializeField] private OptionSayColumns sayColumnsPrefab;
	[SerializeField] private Text addStatPrefab;
	/// <summary>
	/// Say-option labels are passed through string.Format with this pattern; the default wraps the
	/// label in double quotes.
	/// </summary>
	[SerializeField] private string sayOptionFormat = "\"{0}\"";
	[SerializeField] private OptionsIconAndSay addSkillPrefab;
	[SerializeField] private OptionsIconAndSay removeSkillPrefab;
	[SerializeField] private OptionsIconAndSay progressSkillPrefab;
	[SerializeField] private OptionsLevelSkill levelSkillPrefab;
	[SerializeField] private OptionsIconAndSay addPerkPrefab;
	[SerializeField] private OptionsIconAndSay removePerkPrefab;
	[SerializeField] private OptionsIconAndSay addItemPrefab;
	[SerializeField] private OptionsIconAndSay addMeatPrefab;
	[SerializeField] private OptionsIconAndSay loseMeatPrefab;
	[SerializeField] private OptionsIconAndSay addXpPrefab;
	[SerializeField] private OptionsIconAndSay mapUnlockPrefab;
	[SerializeField] private OptionsIconAndSay addEffectPrefab;
	[SerializeField] private OptionsIconAndSay addJournalPrefab;

	// options
	[SerializeField] protected OptionButton optionPrefab;
	[SerializeField] private OptionButton greyOptionPrefab;
	[SerializeField] private OptionButton sayOptionPrefab;
	[SerializeField] private OptionButton greySayOptionPrefab;
	[SerializeField] private OptionButton anyKeyOptionPrefab;

	// image
	[SerializeField] private OptionImage leftpicturePrefab;
	[SerializeField] private OptionImage rightpicturePrefab;
	[SerializeField] private OptionImage pictureOnTheLeftPrefab;
	[SerializeField] private OptionImage pictureOnTheRightPrefab;

	// debug ui
	[SerializeField] private GameObject debugObjectsRoot;
	[SerializeField] private Text debugScriptName;
	[SerializeField] private Text debugStateName;

	//--------------------------------------------------------------------------
	// private fields

	// state
	private bool m_fPopup;
	/// <summary>
	/// Script context of the running dialog, refreshed from ScriptContext.current on every
	/// EnsureTriggered call and cleared when EndDialog forces the script to exit.
	/// </summary>
	protected ScriptContext m_context;

	// last used image
	private Sprite m_sprLeftLast;
	/// <summary>
	/// The most recent picture and portrait per side are reused when AddContent opens a new sided
	/// block, and a portrait takes priority over a picture. Depopulate forgets them and Cls keeps
	/// them.
	/// </summary>
	private Sprite m_sprRightLast;
	private string m_strLeftPortraitLast;
	private string m_strRightPortraitLast;

	// settings
	protected bool m_fNoGutters;

	// scrolling
	private bool m_fShouldAutoScroll;
	/// <summary>
	/// Distance from the content top to the bottom edge of the viewport as of the last frame; -1
	/// marks the first auto-scroll after a trigger. m_hPrev holds last frame's content height so
	/// growth can be detected.
	/// </summary>
	private float m_yBottomPrev;
	private float m_hPrev;

	// time
	private float m_rdT;
	/// <summary>
	/// True when the player's dialog speed is 9.9 or more; scrolling then jumps straight to the
	/// bottom and all queued fades finish in one frame.
	/// </summary>
	private bool m_fIsInstant;

	// groups
	private ControlLegendGroup m_clg;
	/// <summary>
	/// Control-legend group of this dialog; Update only reads input while this group is the active
	/// one.
	/// </summary>
	private int m_ctrlgrp;

	// components
	private CanvasGroup m_cgroupOptionParent;
	private CanvasGroup m_cgroupFadeDialog;
	/// <summary>
	/// FIFO queue of canvas groups to fade in. Only the head advances, and any leftover alpha
	/// budget carries over to the next group, so content appears in the order it was added.
	/// </summary>
	private List<CanvasGroup> m_aryCgroupFadeIn = new List<CanvasGroup>();

	// sound
	private int m_iStrNextAddStuffSound;

	// buttons
	protected List<OptionButton> m_aryBtnCur = new List<OptionButton>();
	/// <summary>
	/// Option rows detached from optionParent while a clicked state runs, kept so they can be
	/// restored if that state shows nothing new.
	/// </summary>
	private List<Transform> m_aryXfmStash = new List<Transform>();

	// cached strings
	private string m_strScriptLast;

	//--------------------------------------------------------------------------
	// properties

	public static Dialog instance { get; private set; }

	/// <summary>
	/// Returns false when no Dialog instance exists.
	/// </summary>
	public static bool FIsScriptTriggered(string strScript) {
		if (instance == null) {
			return false;
		}
		return instance.FIsScriptTriggeredInternal(strScript);
	}

	/// <summary>
	/// True only while the dialog is showing and its context's scriptID equals the argument
	/// exactly.
	/// </summary>
	protected bool FIsScriptTriggeredInternal(string strScript) {
		if (!isTriggered) {
			return false;
		}
		if (m_context == null || m_context.scriptID != strScript) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns whether OnCommand recognized the op; unrecognized ops return false.
	/// </summary>
	public bool HandleCommand(MEvalContext ectx, MCommand cmd) {
		return OnCommand(ectx, cmd);
	}

	//--------------------------------------------------------------------------
	//
	// Lifecycle
	//
	//--------------------------------------------------------------------------

	private void Awake() {
		// The last Dialog to wake becomes the static instance, and OnDestroy clears it.
		instance = this;
	}

	private void Start() {
		m_clg = GetComponent<ControlLegendGroup>();
		// optionParent must be assigned, because it is dereferenced here without a check.
		m_cgroupOptionParent = optionParent.GetComponent<CanvasGroup>();
		m_cgroupFadeDialog = GetComponent<CanvasGroup>();
		if (m_cgroupFadeDialog != null) {
			// Starts fully transparent so the first trigger fades in from nothing.
			m_cgroupFadeDialog.alpha = 0f;
		}
		gameObject.SetActive(false);
		SetDebugObjectsVisible(false);
		// True when the runtime type is Popup or derives from it. Popups share the active legend
		// group, skip up and down navigation and mark their buttons as popup.
		m_fPopup = typeof(Popup).IsAssignableFrom(GetType());
	}

	private void OnDestroy() {
		instance = null;
	}

	//--------------------------------------------------------------------------
	// fade implementation

	private void UpdateFadeInOut() {
		// While triggered, alpha rises toward 1; at 50 fps (Dt 0.02) it rises by 0.2 per frame,
		// about 5 frames to opaque. After untrigger it falls, and on reaching 0 the panel is
		// deactivated and cleared. Because Unity stops calling Update on an inactive object, that
		// teardown runs once.
		if (isTriggered) {
			if (m_cgroupFadeDialog != null) {
				m_cgroupFadeDialog.interactable = true;
				m_cgroupFadeDialog.blocksRaycasts = true;
				float a = m_cgroupFadeDialog.alpha;
				if (a < 1f) {
					m_cgroupFadeDialog.alpha = a + ClockState.Dt(ClockState.Clock.Dialog) / DIALOG_FADE_TIME;
				}
			}
		} else {
			bool fShow = false;
			if (m_cgroupFadeDialog != null) {
				m_cgroupFadeDialog.interactable = false;
				m_cgroupFadeDialog.blocksRaycasts = false;
				float a = m_cgroupFadeDialog.alpha;
				if (a > 0f) {
					a -= ClockState.Dt(ClockState.Clock.Dialog) / DIALOG_FADE_TIME;
					m_cgroupFadeDialog.alpha = a;
				}
				if (a <= 0f) {
					fShow = true;
				}
			} else {
				fShow = true;
			}
			if (fShow == true) {
				gameObject.SetActive(false);
				Depopulate();
				// A popup never pushed its own legend group in EnsureTriggered, so only non-popup
				// dialogs pop one here.
				if (!m_fPopup) {
					ControlLegend.NGroupPop(m_ctrlgrp);
				}
				m_ctrlgrp = 0;
				if (m_clg != null) {
					m_clg.SetGroup(0);
				}
			}
		}
	}

	//--------------------------------------------------------------------------
	// Update
	//--------------------------------------------------------------------------

	/// <summary>
	/// Update is called once every frame
	/// </summary>
	protected virtual void Update() {

		// The fade runs before the isTriggered check so that the closing fade keeps running after
		// EndDialog.
		UpdateFadeInOut();

		if (!isTriggered) {
			return;
		}

		SetDebugObjectsVisible(true);

		if (ClockState.IsPaused(ClockState.Clock.Dialog)) {
			return;
		}

		float t = ClockState.Dt(ClockState.Clock.Dialog);
		// The frame time is scaled by the player's dialog speed, so scrolling and content fades
		// follow that setting.
		t *= m_rdT;

		// user input

		int dirFocusChange = 0;
		// fMultipleOptions stays false unless the option loop below runs; dirFocusChange later
		// becomes +1 while scroll-up is held and -1 while scroll-down is held.
		bool fMultipleOptions = false;
		if (m_ctrlgrp == ControlLegend.activeGroup) {
			// keys
			int dirVChange = 0;
			// +1 for option-down, -1 for option-up, and 0 when both or neither are pressed this
			// frame.
			if (!m_fPopup) {
				dirVChange =
					(Controls.dialog.GetKeyDown(Key.Dialog_OptionDown) ? 1 : 0) -
					(Controls.dialog.GetKeyDown(Key.Dialog_OptionUp) ? 1 : 0);
			}
			// While the viewport bottom is more than 5 pixels above the content bottom, option
			// keys do not move focus and only restart auto-scroll, so the reader reaches the end
			// first.
			if (m_yBottomPrev < m_hPrev - 5) {
				if ((dirVChange != 0) ||
					Controls.dialog.GetKeyDown(Key.Dialog_Button_1)) {
					m_fShouldAutoScroll = true;
				}
			} else if (m_cgroupOptionParent == null || m_cgroupOptionParent.interactable) {
				if (dirVChange != 0) {
					// -1 becomes Count-1, so stepping forward Count-1 places wraps back by one.
					// With 4 buttons focused on index 0, up tries (0+3)%4 = 3 first.
					if (dirVChange < 0) {
						dirVChange += m_aryBtnCur.Count;
					}
					for (int iBtn = 0; iBtn < m_aryBtnCur.Count; iBtn++) {
						OptionButton btn = m_aryBtnCur[iBtn];
						// The focused button is the interactable one with gamepadIndex 0. The
						// search walks from it past non-interactable buttons and moves index 0 to
						// the first interactable one it finds.
						if (btn.interactable && btn.gamepadIndex == 0) {
							for (int i = 1; i < m_aryBtnCur.Count; i++) {
								int iBtnNext = (iBtn + i * dirVChange + m_aryBtnCur.Count) % m_aryBtnCur.Count;
								OptionButton btnNext = m_aryBtnCur[iBtnNext];
								if (btnNext.interactable) {
									btn.gamepadIndex = -1;
									btnNext.gamepadIndex = 0;
									break;
								}
							}
							break;
						}
					}
				}
				// Counts interactable buttons for the multiple-options indicator; the loop stops
				// at the first button it fires, so the count can be partial on that frame.
				int cBtn = 0;
				for (int i = 0; i < m_aryBtnCur.Count; i++) {
					OptionButton btn = m_aryBtnCur[i];
					if (!btn.interactable) {
						continue;
					}
					cBtn++;
					// Any-key buttons fire on any key press and skip the hotkey and single-button
					// checks.
					if (btn.anyKey) {
						if (Controls.dialog.anyKeyDown) {
							btn.onClick.Invoke();
							break;
						}
						continue;
					}
					if (btn.wasHotkeyPressed) {
						btn.onClick.Invoke();
						break;
					}
					// When exactly one button exists and it is not a popup button, Interact,
					// Return, keypad Enter or Space also fire it; Interact also records whether
					// the press came from the gamepad scheme.
					if (m_aryBtnCur.Count == 1 && !btn.popup) {
						bool fPressed = false;
						bool fControlScheme;
						if (Controls.dialog.GetKeyDownExtra(Key.Interact, out fControlScheme)) {
							fPressed = true;
							WestOfLoathing.lastMenuKeyWasFromGamepad = fControlScheme;
						} else if (
							Controls.dialog.GetKeycodeDown(KeyCode.Return) ||
							Controls.dialog.GetKeycodeDown(KeyCode.KeypadEnter) ||
							Controls.dialog.GetKeycodeDown(KeyCode.Space)) {
							fPressed = true;
						}
						if (!fPressed) {
							continue;
						}
						btn.onClick.Invoke();
						break;
					}
				}
				fMultipleOptions = cBtn > 1;
			}

			// gamepad
			dirFocusChange =
				(Controls.dialog.GetKey(Key.Dialog_ScrollUp) ? 1 : 0) -
				(Controls.dialog.GetKey(Key.Dialog_ScrollDown) ? 1 : 0);
		}

		// scrolling
		bool fScrollAvailable = false;
		if (dialogScroll != null) {
			// hScrollbox is the viewport height, dySizeDelta the content height and dScroll the
			// scrollable distance. A normalized position of 1 is the top. For example, content
			// 1500 and viewport 500 give dScroll 1000, and position 0.25 gives yBottom 1500 - 250
			// = 1250.
			float hScrollbox = ((RectTransform)dialogScroll.transform).sizeDelta.y;
			float dySizeDelta = dialogScroll.content.sizeDelta.y;
			float dScroll = dySizeDelta - hScrollbox;
			float yBottom = dySizeDelta - dScroll * dialogScroll.verticalNormalizedPosition;
			fScrollAvailable = dySizeDelta > hScrollbox;
			if (dirFocusChange != 0) {
				m_fShouldAutoScroll = false;
				// Manual scrolling cancels auto-scroll. Held for t = 0.02 at speed 500, the bottom
				// edge moves 10 px, so 1250 becomes 1240 and the position becomes 0.26. The clamp
				// keeps the edge between the viewport height and the content height.
				float dyFocusChange = dirFocusChange * gamepadScrollSpeed * t;
				m_yBottomPrev = yBottom - dyFocusChange;
				m_yBottomPrev = Mathf.Clamp(m_yBottomPrev, hScrollbox, dySizeDelta);
				float unFieldPos = (dySizeDelta - m_yBottomPrev) / dScroll;
				dialogScroll.verticalNormalizedPosition = unFieldPos;
			} else if (m_fShouldAutoScroll) {
				// On the first auto-scroll the view starts at the top, with the bottom edge at
				// min(content, viewport), and scrolls down from there in later frames.
				if (m_yBottomPrev < 0) {
					// first update at full scroll
					m_yBottomPrev = Mathf.Min(dySizeDelta, hScrollbox);
					float unFieldPos = (dySizeDelta - m_yBottomPrev) / dScroll;
					dialogScroll.verticalNormalizedPosition = unFieldPos;
				} else if (dySizeDelta <= hScrollbox) {
					// no need to scroll
					m_yBottomPrev = hScrollbox;
					m_hPrev = dySizeDelta;
					dialogScroll.verticalNormalizedPosition = 0;
				} else if (dySizeDelta == m_hPrev && Mathf.Floor(Mathf.Abs(yBottom - m_yBottomPrev)) > 1) {
					// not finished scrolling, not trying to go down
					m_fShouldAutoScroll = false;
				} else if (m_fIsInstant) {
					// instantaneous jump to bottom
					m_yBottomPrev = dySizeDelta;
					dialogScroll.verticalNormalizedPosition = 0;
				} else {
					// smoothly scroll down
					float dScrollToEnd = (dySizeDelta - m_yBottomPrev) / dScroll;
					float unPct = Mathf.Max(dScrollToEnd * (1f - autoScrollSmooth), autoScrollOffset / dScroll);
					float unMax = autoScrollMaxSpeed * t / dScroll;
					unPct = Mathf.Min(unPct, unMax);
					float unFieldPos = Mathf.Max(dScrollToEnd - unPct, 0);
					m_yBottomPrev = dySizeDelta - unFieldPos * dScroll;
					dialogScroll.verticalNormalizedPosition = unFieldPos;
				}
			} else {
				// Without auto-scroll, the code only tracks where the view currently is so later
				// comparisons use fresh values.
				m_yBottomPrev = yBottom;
			}
			m_hPrev = dySizeDelta;
		}

		// Each flag is forced false when its indicator is missing, so the combined indicator
		// reflects only the indicators that exist.
		if (scrollAvailableIndicator != null) {
			scrollAvailableIndicator.enableSelf = fScrollAvailable;
		} else {
			fScrollAvailable = false;
		}

		if (multipleOptionsAvailableIndicator != null) {
			multipleOptionsAvailableIndicator.enableSelf = fMultipleOptions;
		} else {
			fMultipleOptions = false;
		}

		if (anyControlsAvailableIndicator != null) {
			anyControlsAvailableIndicator.enableSelf = fScrollAvailable || fMultipleOptions;
		}

		// fade content in
		float dt = (m_fIsInstant || contentFadeTime < 1e-06f) ? m_aryCgroupFadeIn.Count + 1 : t / contentFadeTime;
		while (m_aryCgroupFadeIn.Count > 0 && dt > 0) {
			CanvasGroup cgroup = m_aryCgroupFadeIn[0];
			float a = cgroup.alpha;
			if (a + dt < 1) {
				cgroup.alpha = a + dt;
				// Content becomes interactable above 0.8 alpha, before its fade completes.
				if (cgroup.alpha > 0.8f) {
					cgroup.interactable = true;
				}
				break;
			} else {
				dt -= (1 - a);
				cgroup.alpha = 1f;
				cgroup.interactable = true;
				m_aryCgroupFadeIn.RemoveAt(0);
			}
		}
	}

	//--------------------------------------------------------------------------
	// debug

	private void SetDebugObjectsVisible(bool fVisible) {
		if (debugObjectsRoot != null) {
			debugObjectsRoot.SetActive(false);
		}
	}

	//--------------------------------------------------------------------------
	// public properties

	public bool hasOptions {
		// Prompt and dial-input states on the state machine count as options, as does any
		// interactable button; grey, non-interactable buttons do not.
		get {
			if (WestOfLoathing.instance.state_machine.HasState("prompt")) {
				return true;
			}
			if (WestOfLoathing.instance.state_machine.HasState("dialinput")) {
				return true;
			}
			for (int i = 0; i < m_aryBtnCur.Count; i++) {
				if (m_aryBtnCur[i].interactable) {
					return true;
				}
			}
			return false;
		}
	}

	public ScriptContext scriptContext {
		get { return m_context; }
	}

	/// <summary>
	/// Incremented once per PostRunScript call.
	/// </summary>
	public int cScriptRun { get; private set; }

	//--------------------------------------------------------------------------
	// triggering

	protected virtual void OnTrigger() {
		// Runs its setup only on the first trigger, because EnsureTriggered calls it before
		// setting isTriggered. The pushes of pause, blur and UI-key disabling here are matched by
		// the pops in OnUntrigger, which is also guarded by isTriggered.
		if (!isTriggered) {
			ClockState.PushPause(ClockState.Clock.World);
			Blur.Push();
			Controls.PushDisableUIKeys();
			RectTransform xfmRect = transform as RectTransform;
			int dx = MEvalContext.GetInt(KEY_DIALOG_WIDTH, DEFAULT_DIALOG_WIDTH);
			dx = Mathf.Clamp(dx, MIN_DIALOG_WIDTH, MAX_DIALOG_WIDTH);
			xfmRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, dx);
			Popup.instance.ForceUntrigger();
			m_rdT = MPlayer.instance.dialogSpeed;
			m_fIsInstant = (m_rdT >= 9.9f);
			// -1 makes the next auto-scroll start from the top of the content.
			m_yBottomPrev = -1;
			m_hPrev = 0;
		}
	}

	protected virtual void OnUntrigger() {
		// EndDialog calls this before clearing isTriggered, so the guard holds exactly when
		// OnTrigger's pushes are outstanding. Gutters reset so the next dialog starts with normal
		// blocks.
		if (isTriggered) {
			m_fNoGutters = false;
			ClockState.PopPause(ClockState.Clock.World);
			Blur.Pop();
			Controls.PopDisableUIKeys();
		}
	}

	/// <summary>
	/// Set only by EnsureTriggered and cleared only by EndDialog; the panel may still be visible
	/// and fading out after this becomes false.
	/// </summary>
	public bool isTriggered { get; private set; }

	/// <summary>
	/// Does nothing when the dialog is not showing.
	/// </summary>
	public void ForceUntrigger() {
		if (isTriggered) {
			EndDialog();
		}
	}

	/// <summary>
	/// Every path that adds content or prompts calls this. The context is refreshed on every call
	/// even when the dialog is already showing.
	/// </summary>
	private void EnsureTriggered() {
		m_context = ScriptContext.current;
		m_strScriptLast = (m_context != null) ? m_context.scriptID : null;
		OnTrigger();
		if (!isTriggered) {
			// Clears anything left from a previous dialog whose fade-out had not finished.
			Depopulate();
			isTriggered = true;
			gameObject.SetActive(true);
			if (m_fPopup) {
				m_ctrlgrp = ControlLegend.activeGroup;
			} else {
				// Normal dialogs push a fresh legend group, which UpdateFadeInOut pops after the
				// fade-out; popups reuse the currently active group.
				m_ctrlgrp = ControlLegend.NGroupPush();
			}
			if (m_clg != null) {
				m_clg.SetGroup(m_ctrlgrp);
			}
			if (scrollAvailableIndicator != null) {
				scrollAvailableIndicator.group = m_ctrlgrp;
			}
			if (multipleOptionsAvailableIndicator != null) {
				multipleOptionsAvailableIndicator.group = m_ctrlgrp;
			}
			if (anyControlsAvailableIndicator != null) {
				anyControlsAvailableIndicator.group = m_ctrlgrp;
			}
		}
	}

	/// <summary>
	/// Order matters: OnUntrigger must run while isTriggered is still true. The object stays active
	/// until UpdateFadeInOut finishes the fade-out.
	/// </summary>
	protected void EndDialog() {
		OnUntrigger();
		if (m_context != null) {
			m_context.ForceExitScript();
			m_context = null;
		}
		if (isTriggered) {
			isTriggered = false;
			SetDebugObjectsVisible(false);
		}
	}

	//--------------------------------------------------------------------------
	// manage content objects

	private void RemoveButtons() {
		// Also drops the option parent's group from the fade queue so a hidden group is not faded
		// in later.
		m_aryBtnCur.Clear();
		DestroyChildren(optionParent);
		optionParent.gameObject.SetActive(false);
		m_aryCgroupFadeIn.Remove(m_cgroupOptionParent);
	}

	/// <summary>
	/// Moves the current option rows onto this object's own transform, inactive, so
	/// DestroyChildren(optionParent) does not destroy them. Any older stash is destroyed first, so
	/// at most one set is held at a time.
	/// </summary>
	private void StashButtons() {
		DestroyStashedButtons();
		while (optionParent.childCount > 0) {
			Transform xf = optionParent.GetChild(0);
			m_aryXfmStash.Add(xf);
			xf.gameObject.SetActive(false);
			xf.SetParent(transform, false);
		}
		RemoveButtons();
	}

	/// <summary>
	/// Restores the stashed rows in their old order, rebuilds m_aryBtnCur from the OptionButton
	/// inside each row, and shows the options at full alpha without a fade.
	/// </summary>
	private void UnstashButtons() {
		for (int i = 0; i < m_aryXfmStash.Count; i++) {
			Transform xf = m_aryXfmStash[i];
			xf.SetParent(optionParent, false);
			xf.gameObject.SetActive(true);
			OptionButton btn = xf.GetComponentInChildren<OptionButton>();
			if (btn != null) {
				m_aryBtnCur.Add(btn);
			}
		}
		m_aryXfmStash.Clear();
		optionParent.gameObject.SetActive(true);
		if (m_cgroupOptionParent != null) {
			m_cgroupOptionParent.alpha = 1f;
		}
	}

	private void DestroyStashedButtons() {
		for (int i = 0; i < m_aryXfmStash.Count; i++) {
			Destroy(m_aryXfmStash[i].gameObject);
		}
		m_aryXfmStash.Clear();
	}

	/// <summary>
	/// Unlike Cls, this also forgets the last pictures and portraits, so the next sided block
	/// starts without an image.
	/// </summary>
	protected void Depopulate() {
		m_aryBtnCur.Clear();
		m_sprLeftLast = null;
		m_sprRightLast = null;
		m_strLeftPortraitLast = null;
		m_strRightPortraitLast = null;
		DestroyChildren(contentParent);
		DestroyChildren(optionParent);
		optionParent.gameObject.SetActive(false);
		m_aryCgroupFadeIn.Clear();
	}

	/// <summary>
	/// Clears the screen but keeps the remembered pictures and portraits, so later speech on a side
	/// reuses them.
	/// </summary>
	protected void Cls() {
		m_aryBtnCur.Clear();
		DestroyChildren(contentParent);
		DestroyChildren(optionParent);
		optionParent.gameObject.SetActive(false);
		m_aryCgroupFadeIn.Clear();
	}

	/// <summary>
	/// Each child is detached before Destroy because Destroy is deferred to the end of the frame;
	/// without the detach childCount would never drop and the loop would not end.
	/// </summary>
	private void DestroyChildren(Transform xfmParent) {
		while (xfmParent.childCount > 0) {
			Transform xf = xfmParent.GetChild(0);
			xf.SetParent(null);
			Destroy(xf.gameObject);
		}
	}

	//--------------------------------------------------------------------------
	// running the script

	private void RunScript(string strState) {
		// The old buttons are set aside before the state runs so its commands can add new ones.
		// Afterwards the stash is discarded if the state produced options or left the dialog open,
		// and restored otherwise.
		StashButtons();
		if (m_context == null) {
			ForceUntrigger();
		} else {
			m_context.RunState(strState);
		}
		if (hasOptions || isTriggered) {
			DestroyStashedButtons();
		} else {
			UnstashButtons();
		}
	}

	//--------------------------------------------------------------------------
	// accessors

	public float xOptionButtonMin {
		// Leftmost world-space x over all option buttons' rect minimums, or 0 when there are none.
		get {
			if (m_aryBtnCur == null || m_aryBtnCur.Count == 0) {
				return 0;
			} else {
				Transform xf = m_aryBtnCur[0].transform;
				float result = xf.TransformPoint(((RectTransform)xf).rect.min).x;
				for (int i = 1; i < m_aryBtnCur.Count; i++) {
					xf = m_aryBtnCur[i].transform;
					result = Mathf.Min(result, xf.TransformPoint(((RectTransform)xf).rect.min).x);
				}
				return result;
			}
		}
	}

	/// <summary>
	/// One entry per button: hotkeyIndex + 1 for interactable ones and -1 otherwise, or null when
	/// there are no buttons. Hotkeys 0 and 1 with a grey button between them give {1, -1, 2}.
	/// </summary>
	public int[] AnOptionKey() {
		if (m_aryBtnCur == null || m_aryBtnCur.Count == 0) {
			return null;
		}
		int[] aKey = new int[m_aryBtnCur.Count];
		for (int i = 0; i < m_aryBtnCur.Count; i++) {
			OptionButton btn = m_aryBtnCur[i];
			if (btn.interactable) {
				aKey[i] = btn.hotkeyIndex + 1; // as a number
			} else {
				aKey[i] = -1;
			}
		}
		return aKey;
	}

	//--------------------------------------------------------------------------
	// callbacks

	public void PostRunScript() {
		// Interactable buttons get consecutive indices 0, 1, 2 in list order. A grey button gets
		// no hotkey and shares the gamepadIndex of the next interactable button, so [grey, A, B]
		// gives gamepad indices 0, 0, 1 and hotkeys -1, 0, 1.
		m_iStrNextAddStuffSound = 0;
		cScriptRun++;
		if (m_aryBtnCur != null) {
			bool fFirstOptionIsHotkey = true;
			int index = 0;
			for (int i = 0; i < m_aryBtnCur.Count; i++) {
				OptionButton btn = m_aryBtnCur[i];
				if (btn.interactable) {
					btn.hotkeyIndex = fFirstOptionIsHotkey ? index : -1;
					btn.gamepadIndex = index;
					index++;
				} else {
					btn.hotkeyIndex = -1;
					btn.gamepadIndex = index;
				}
			}
			// index equals the number of interactable buttons, so exactly one marks it as the only
			// option.
			bool fOnlyOption = (index == 1);
			for (int i = 0; i < m_aryBtnCur.Count; i++) {
				OptionButton btn = m_aryBtnCur[i];
				if (btn.interactable) {
					btn.isOnlyOption = fOnlyOption;
				} else {
					btn.isOnlyOption = false;
				}
			}
		}
		OnPostRunScript();
	}

	/// <summary>
	/// With nothing to choose the script is forced to exit, and an exited or missing context closes
	/// the dialog. Otherwise TFN.Nil checks both sides for picture overhang, and the option group
	/// joins the end of the fade queue so the options appear after all content.
	/// </summary>
	protected virtual void OnPostRunScript() {
		if (!hasOptions && m_context != null) {
			m_context.ForceExitScript();
		}
		if (m_context == null || m_context.isExited) {
			ForceUntrigger();
		} else {
			EnsureInvisibleSeparatorIfPreviousPortrait(TFN.Nil);
			m_fShouldAutoScroll = true;
			if (hasOptions) {
				if (m_cgroupOptionParent != null) {
					m_aryCgroupFadeIn.Add(m_cgroupOptionParent);
					m_cgroupOptionParent.alpha = 0f;
					m_cgroupOptionParent.interactable = false;
				}
			}
		}
	}

	//--------------------------------------------------------------------------
	// intepreting script commands

	private bool OnCommand(MEvalContext ectx, MCommand cmd) {
		// Set false only by the default case, meaning the op was not recognized.
		bool fProcessed = true;

		if (debugScriptName != null) {
			debugScriptName.text = ectx.strScriptContext;
		}

		if (debugStateName != null) {
			if (ectx.stateContext != null) {
				debugStateName.text = ectx.stateContext.id;
			} else {
				debugStateName.text = "<unknown>";
			}
		}

		OptionsContentBlock ocbNew;

		switch (cmd.op) {
			#region pictures
			// The right side is chosen by the op name or by a second argument equal to "right".
			// Each picture opens a new block and is remembered for later speech on that side.
			case MCommand.Op.PICTURE:
			case MCommand.Op.LEFTPICTURE:
			case MCommand.Op.RIGHTPICTURE:
			case MCommand.Op.PICTURELEFT:
			case MCommand.Op.PICTURERIGHT: {
				if (cmd.argCount == 0) {
					ectx.LogError("Command [" + cmd + "] expects at least an image name as an argument, got nothing.");
					break;
				}
				string strSprite = cmd.StrArg(0);
				bool fRight = false;
				switch (cmd.op) {
					case MCommand.Op.RIGHTPICTURE:
					case MCommand.Op.PICTURERIGHT:
					fRight = true;
					break;
				}
				if (cmd.argCount > 1 && cmd.StrArg(1) == "right") {
					fRight = true;
				}
				// Only the side of the new picture is checked for overhang from the previous
				// block: TFN.True checks right and TFN.False checks left.
				EnsureInvisibleSeparatorIfPreviousPortrait(fRight ? TFN.True : TFN.False);
				Sprite spr = SpriteLoader.SpriteForNameLocalFallback(strSprite);
				ocbNew = OcbAddBlock();
				if (fRight) {
					m_sprRightLast = spr;
					ocbNew.SetRightPicture(spr);
				} else {
					m_sprLeftLast = spr;
					ocbNew.SetLeftPicture(spr);
				}
				break;
			}
			#endregion
			#region portraits
			// Portraits open a new block like pictures, and AddContent later prefers a remembered
			// portrait over a remembered picture.
			case MCommand.Op.LEFTPORTRAIT:
			case MCommand.Op.RIGHTPORTRAIT: {
				if (cmd.argCount == 0) {
					ectx.LogError("Command [" + cmd + "]: expect one argument, the name of the element to show in this portrait");
					break;
				}
				string strPortrait = cmd.StrArg(0);
				EnsureInvisibleSeparatorIfPreviousPortrait(cmd.op == MCommand.Op.RIGHTPORTRAIT ? TFN.True : TFN.False);
				ocbNew = OcbAddBlock();
				if (cmd.op == MCommand.Op.LEFTPORTRAIT) {
					m_strLeftPortraitLast = strPortrait;
					ocbNew.SetLeftPortrait(strPortrait);
				}
				else {
					m_strRightPortraitLast = strPortrait;
					ocbNew.SetRightPortrait(strPortrait);
				}
				break;
			}
			#endregion
			#region say
			// say
			case MCommand.Op.LEFTSAY:
			// Left and right speech go into blocks marked with that side, so consecutive lines on
			// the same side can share a block.
			case MCommand.Op.SAYLEFT:
			case MCommand.Op.LEFTSPEAK:
			case MCommand.Op.SPEAKLEFT: {
				OptionSay optionSay = Instantiate(sayLeftPrefab);
				optionSay.text.text = cmd.StrArgSay(" ");
				AddContent(optionSay, OptionsContentBlock.Side.Left);
				break;
			}
			case MCommand.Op.RIGHTSAY:
			case MCommand.Op.SAYRIGHT:
			case MCommand.Op.RIGHTSPEAK:
			case MCommand.Op.SPEAKRIGHT: {
				OptionSay optionSay = Instantiate(sayRightPrefab);
				optionSay.text.text = cmd.StrArgSay(" ");
				AddContent(optionSay, OptionsContentBlock.Side.Right);
				break;
			}
			case MCommand.Op.SAY:
			case MCommand.Op.SAYCENTER:
			case MCommand.Op.SAYCENTERED: {
				OptionSay optionSay = Instantiate(cmd.op == MCommand.Op.SAY ? sayPrefab : sayCenteredPrefab);
				optionSay.text.text = cmd.StrArgSay(" ");
				AddContent(optionSay);
				break;
			}
			#endregion
			#region say columns
			case MCommand.Op.SAYCOLUMN:
			case MCommand.Op.SAYCOLUMNS: {
				OptionSayColumns saycols = Instantiate(sayColumnsPrefab);
				string strText = cmd.StrArgSay(" ");
				saycols.SetText(strText);
				AddContent(saycols);
				break;
			}
			#endregion
			#region icon and say stuff
			// A wrong argument count only logs an error, and the command still runs when at least
			// one argument exists. The icon uses the player's current level, and the tooltip uses
			// the second argument or level 1.
			case MCommand.Op.ADDSKILL: {
				if (cmd.argCount != 1 && cmd.argCount != 2) {
					ectx.LogError("Command [" + cmd + "] expects a skill name and possibly a level, got [" + cmd.argChunk + "]");
					if (cmd.argCount < 1) {
						break;
					}
				}
				OptionsIconAndSay oias;
				MSkill skl = ModelManager.GetSkill(cmd.StrArg(0));
				if (skl == null) {
					oias = Instantiate(addSkillPrefab);
					oias.textInsert = "[unknown skill " + cmd.StrArg(0) + "]";
				}
				else {
					if (skl.isPerk) {
						oias = Instantiate(addPerkPrefab);
					} else {
						oias = Instantiate(addSkillPrefab);
					}
					oias.textInsert = MCommand.MadlibString(skl.name);
					string strIcon = skl.StrIcon(MPlayer.instance.NSkillLevel(skl.id));
					if (strIcon != null) {
						oias.icon = SpriteLoader.SpriteForName(strIcon);
					}
					oias.tooltipText = skl.StrTooltipAtLevel(cmd.argCount > 1 ? cmd.NArg(1) : 1);
				}
				AddContent(oias);
				CompAddStuff(oias);
				break;
			}
			// An unknown skill still shows a line using the remove-skill prefab and a bracketed
			// placeholder name.
			case MCommand.Op.REMOVESKILL: {
				if (cmd.argCount != 1) {
					cmd.LogError("expected one argument, the name of the removed skill, got [" + cmd.argChunk + "]");
					if (cmd.argCount < 1) {
						break;
					}
				}
				MSkill skl = ModelManager.GetSkill(cmd.StrArg(0));
				OptionsIconAndSay oias;
				if (skl != null && skl.isPerk) {
					oias = Instantiate(removePerkPrefab);
				} else {
					oias = Instantiate(removeSkillPrefab);
				}
				if (skl != null) {
					oias.textInsert = MCommand.MadlibString(skl.name);
					string strIcon = skl.StrIcon(MPlayer.instance.NSkillLevel(skl.id));
					if (!string.IsNullOrEmpty(strIcon)) {
						oias.icon = SpriteLoader.SpriteForName(strIcon);
					}
				} else {
					oias.textInsert = "[unknown skill " + cmd.StrArg(0) + "]";
				}
				AddContent(oias);
				CompAddStuff(oias);
				break;
			}
			// The bar starts at previous/goal and animates to full; previous 30 with goal 100
			// starts at 0.3 and targets 1.
			case MCommand.Op.LEVELSKILL: {
				if (cmd.argCount != 5) {
					ectx.LogError("Command [" + cmd + "] expects a skill, a level, previous xp, current xp, and goal xp; got [" + cmd.argChunk + "]");
					if (cmd.argCount < 5) {
						break;
					}
				}
				MSkill skl = ModelManager.GetSkill(cmd.StrArg(0));
				OptionsLevelSkill oias = Instantiate(levelSkillPrefab);
				if (skl == null) {
					oias.textInsert = "[unknown skill " + cmd.StrArg(0) + "]";
				} else {
					int iLevel = cmd.NArg(1);
					oias.SetAlternateInserts(MCommand.MadlibString(skl.name), iLevel);
					string strIcon = skl.StrIcon(iLevel);
					if (strIcon != null) {
						oias.icon = SpriteLoader.SpriteForName(strIcon);
					}
					string strLevelup = skl.GetStringAtLevel(iLevel, "levelup");
					oias.levelUpMessage = strLevelup;
					ProgressBar mb = oias.GetComponentInChildren<ProgressBar>();
					if (mb != null) {
						int mpPrev = cmd.NArg(2);
						int mp = cmd.NArg(4);
						mb.currentValue = (float)mpPrev / mp;
						mb.target = 1;
					}
					oias.tooltipText = skl.StrTooltipAtLevel(iLevel, fLevelBenefitShown: true);
				}
				AddContent(oias);
				CompAddStuff(oias);
				break;
			}
			// The bar moves from previous/goal to current/goal; 20, 50 and 100 give 0.2 rising to
			// 0.5.
			case MCommand.Op.PROGRESSSKILL: {
				if (cmd.argCount != 5) {
					ectx.LogError("Command [" + cmd + "] expects a skill, a level, previous xp, current xp, and goal xp; got [" + cmd.argChunk + "]");
					if (cmd.argCount < 5) {
						break;
					}
				}
				MSkill skl = ModelManager.GetSkill(cmd.StrArg(0));
				int iLevel = cmd.NArg(1);
				int mpPrev = cmd.NArg(2);
				int mp = cmd.NArg(3);
				int mpGoal = cmd.NArg(4);
				OptionsIconAndSay oias = Instantiate(progressSkillPrefab);
				if (skl == null) {
					oias.textInsert = "[unknown skill " + cmd.StrArg(0) + "]";
				} else {
					oias.SetAlternateInserts(MCommand.MadlibString(skl.name), iLevel, mp, mpGoal);
					string strIcon = skl.StrIcon(iLevel);
					if (strIcon != null) {
						oias.icon = SpriteLoader.SpriteForName(strIcon);
					}
					ProgressBar mb = oias.GetComponentInChildren<ProgressBar>();
					if (mb != null) {
						mb.currentValue = (float)mpPrev / mpGoal;
						mb.target = (float)mp / mpGoal;
					}
					oias.tooltipText = skl.StrTooltipAtLevel(iLevel, fLevelBenefitShown: true);
				}
				AddContent(oias);
				CompAddStuff(oias);
				break;
			}
			// Prefers the inventory entry stored under MCommand.invidLastAdded and falls back to a
			// model lookup by id. A count of 1 shows just the name; other counts use alternate
			// inserts.
			case MCommand.Op.ADDITEM: {
				if (cmd.argCount < 1) {
					ectx.LogError("Command [" + cmd + "] expects an item and maybe a count, got [" + cmd.argChunk + "]");
					break;
				}
				OptionsIconAndSay oias = Instantiate(addItemPrefab);
				string id = cmd.StrArg(0);
				MItem itm;
				if (!MPlayer.instance.items.TryGetValue(MCommand.invidLastAdded, out itm) || itm == null) {
					itm = ModelManager.GetItem(id);
				}
				if (itm == null) {
					oias.textInsert = "[unknown item " + id + "]";
				} else {
					string strName = MCommand.MadlibString(itm.name);
					int c = cmd.argCount > 1 ? cmd.NArg(1) : 1;
					if (c == 1) {
						oias.textInsert = strName;
					} else {
						oias.SetAlternateInserts(strName, c);
					}
					string strIcon = itm.GetString("icon");
					if (strIcon != null) {
						oias.icon = SpriteLoader.SpriteForName(strIcon);
					}
					oias.tooltipText = itm.StrFullDescription();
				}
				AddContent(oias);
				CompAddStuff(oias);
				break;
			}
			// When the count is positive and the flag is true, the player's percent bonus is
			// added, rounded up: 10 meat with a 15 bonus adds (150 + 99) / 100 = 2, giving 12.
			// Negative counts use the loss prefab with the absolute value.
			case MCommand.Op.ADDMEAT: {
				if (cmd.argCount < 1 || cmd.argCount > 2) {
					ectx.LogError("Command [" + cmd + "] expects a meat count and possibly a flag, got [" + cmd.argChunk + "]");
					if (cmd.argCount < 1) {
						break;
					}
				}
				int c = cmd.NArg(0);
				OptionsIconAndSay oias;
				if (c > 0 && cmd.argCount > 1 && cmd.FArg(1) == true) {
					int bonus = MPlayer.instance.meatbonus;
					c += (bonus * c + 99) / 100;
				}
				if (c >= 0) {
					oias = Instantiate(addMeatPrefab);
				} else {
					oias = Instantiate(loseMeatPrefab);
				}
				oias.textInsert = Mathf.Abs(c).ToString();
				AddContent(oias);
				CompAddStuff(oias);
				break;
			}
			// Every XP variant shows the same prefab with the given count.
			case MCommand.Op.ADDXP:
			case MCommand.Op.ADDMUSXP:
			case MCommand.Op.ADDMYSXP:
			case MCommand.Op.ADDMYSTXP:
			case MCommand.Op.ADDMOXXP: {
				if (cmd.argCount != 1) {
					ectx.LogError("Command [" + cmd + "] expects an xp count, got [" + cmd.argChunk + "]");
					if (cmd.argCount < 1) {
						break;
					}
				}
				OptionsIconAndSay oias = Instantiate(addXpPrefab);
				int c = cmd.NArg(0);
				oias.textInsert = c.ToString();
				AddContent(oias);
				CompAddStuff(oias);
				break;
			}
			case MCommand.Op.ADDEFFECT: {
				if (cmd.argCount != 1) {
					ectx.LogError("Command [" + cmd + "] expects an effect name, got [" + cmd.argChunk + "]");
					if (cmd.argCount < 1) {
						break;
					}
				}
				OptionsIconAndSay oias = Instantiate(addEffectPrefab);
				string id = cmd.StrArg(0);
				MEffect eft = ModelManager.GetEffect(id);
				if (eft == null) {
					oias.textInsert = "[unknown effect " + id + "]";
				} else {
					oias.textInsert = MCommand.MadlibString(eft.name);
					oias.icon = SpriteLoader.SpriteForName(eft.GetString("icon"));
					oias.tooltipText = eft.StrFullDescriptionNoName(1);
				}
				AddContent(oias);
				CompAddStuff(oias);
				break;
			}
			case MCommand.Op.ADDJOURNAL: {
				OptionsIconAndSay oias = Instantiate(addJournalPrefab);
				AddContent(oias);
				CompAddStuff(oias);
				break;
			}
			#endregion
			#region options
			// Every option variant takes a target state as its first argument and the button text
			// after it.
			case MCommand.Op.OPTION:
			case MCommand.Op.SAYOPTION:
			case MCommand.Op.GREYOPTION:
			// few variant typings of "grey"
			case MCommand.Op.GRAYOPTION:
			case MCommand.Op.GREYSAYOPTION:
			case MCommand.Op.GRAYSAYOPTION:
			case MCommand.Op.ANYKEYOPTION: {
				if (cmd.argCount < 1) {
					MEvalContext.LogErrorStatic(
						"Command [" + cmd + "]: requires arguments and a string, like [" +
						cmd.op.ToString().ToLower() + " (label) Go to a label]");
					break;
				}
				string strStateOption = cmd.StrArg(0);
				string strLabel = cmd.StrArgSay("[blank button]");
				string strWhy = null;
				{
					// A trailing bracketed part becomes the "why" text: "Shoot him [Gunslinger]"
					// gives the label "Shoot him" and the why "[Gunslinger]".
					System.Text.RegularExpressions.Regex rx =
						new System.Text.RegularExpressions.Regex("^(.*[^ ]+)\\s*(\\[[^\\]]*\\])\\s*$");
					var match = rx.Match(strLabel);
					if (match.Success) {
						strLabel = match.Groups[1].Value;
						strWhy = match.Groups[2].Value;
					}
				}
				// Captured before say-option quoting, so lastoption stores the label without
				// quotes.
				string strLastOption = strLabel;
				OptionButton btnPrefab;
				switch (cmd.op) {
					case MCommand.Op.SAYOPTION:
					btnPrefab = sayOptionPrefab;
					strLabel = string.Format(sayOptionFormat, strLabel);
					break;
					case MCommand.Op.GREYSAYOPTION:
					case MCommand.Op.GRAYSAYOPTION:
					btnPrefab = greySayOptionPrefab;
					strLabel = string.Format(sayOptionFormat, strLabel);
					break;
					case MCommand.Op.ANYKEYOPTION:
					btnPrefab = anyKeyOptionPrefab;
					break;
					case MCommand.Op.GREYOPTION:
					case MCommand.Op.GRAYOPTION:
					btnPrefab = greyOptionPrefab;
					break;
					default:
					btnPrefab = optionPrefab;
					break;
				}
				AddButton(
					btnPrefab,
					strStateOption, () => {
						ectx.GetNamespace("dialog_state").SetString("lastoption", strLastOption);
						OnButton(strStateOption);
					}, 
					strLabel, strWhy, fAnyKey: cmd.op == MCommand.Op.ANYKEYOPTION);
				break;
			}
			#endregion
			#region clear
			case MCommand.Op.CLEAR:
			case MCommand.Op.CLS:
				Cls();
				break;
			#endregion
			#region prompt
			// prompt
			case MCommand.Op.PROMPT: {
				// Only one text prompt may wait at a time. While it is on the state machine,
				// hasOptions is true, so OnPostRunScript keeps the script alive.
				if (WestOfLoathing.instance.state_machine.HasState("prompt")) {
					ectx.LogError("Got a second prompt while still waiting on the first one!");
					break;
				}
				if (cmd.argCount != 3) {
					ectx.LogError("Command [" + cmd + "] requires three arguments, plus following text, but got [" + cmd.argChunk + "]");
					if (cmd.argCount < 3) {
						break;
					}
				}
				EnsureTriggered();
				// The arguments are the default text, the state to run on submit, and the prompt
				// text. The callback stores the reply in promptvalue before running that state.
				string strDefault = cmd.StrArg(0);
				string strPromptLabel = cmd.StrArg(1);
				string strPromptText = cmd.StrArgRestSay(2);
				string strPromptSubmit = cmd.StrArgSay(" ");
				MData dataStateCapturePrompt = ectx.GetNamespace("dialog_state");
				WestOfLoathing.instance.state_machine.Push(new PromptState(strPromptSubmit, strDefault, strPromptText, (string strResponse) => {
					dataStateCapturePrompt.SetString("promptvalue", strResponse);
					OnButton(strPromptLabel);
				}));
				break;
			}
			// Arguments are a bucket, a dial count and a target state, plus optional default
			// settings. Only one dial prompt may wait at a time.
			case MCommand.Op.PROMPTDIALS: {
				if (WestOfLoathing.instance.state_machine.HasState("dialinput")) {
					ectx.LogError("Got a second promptdials while still waiting for the first one!");
					break;
				}
				if (cmd.argCount < 3 || cmd.argCount > 4) {
					ectx.LogError("Command [" + cmd + "] requires three arguments (a bucket name, a dial count, and a target label), an optional default settings string, plus following descriptive text, but got [" + cmd.argChunk + "]");
					if (cmd.argCount < 1) {
						break;
					}
				}
				// Counts outside 1 to 20 are rejected before the dialog is shown.
				int c = cmd.NArg(1);
				if (c < 1 || c > 20) {
					ectx.LogError("Command [" + cmd + "] expects an integer count between 1 and about 20, got [" + cmd.StrArg(1) + "]");
					break;
				}
				EnsureTriggered();
				string strBucket = cmd.StrArg(0);
				string strDialsLabel = cmd.StrArg(2);
				string strDefaultSettings = (cmd.argCount >= 4) ? cmd.StrArg(3) : null;
				string strDialsText = cmd.StrArgSay(" ");
				MData dataStateCaptureDials = ectx.GetNamespace("dialog_state");
				WestOfLoathing.instance.state_machine.Push(new DialInputState(strBucket, c, strDefaultSettings, strDialsText, (string strResponse, int[] aN) => {
					dataStateCaptureDials.SetString("promptvalue", strResponse);
					if (aN != null) {
						for (int i = 0; i < aN.Length; i++) {
							// Dial values are stored 1-based: results {0, 3} become dialvalue1 = 1
							// and dialvalue2 = 4.
							dataStateCaptureDials.SetInt("dialvalue" + (i + 1), aN[i] + 1);
						}
					}
					OnButton(strDialsLabel);
				}));
				break;
			}
			#endregion
			#region map pieces
			// The text shows the second argument. The icon comes from the node for the first
			// argument on the player's current map, and no reward sound is attached.
			case MCommand.Op.MAPUNLOCK: {
				if (cmd.argCount != 2) {
					MEvalContext.LogErrorStatic("Command [" + cmd + "] expects a flag name and a location name, but got [" + cmd.argChunk + "].");
					if (cmd.argCount < 2) {
						break;
					}
				}
				OptionsIconAndSay oias = Instantiate(mapUnlockPrefab);
				oias.textInsert = cmd.StrArg(1);
				string strMapID = MPlayer.instance.GetString("map");
				if (!string.IsNullOrEmpty(strMapID)) {
					MMap map = MMap.MapFind(strMapID);
					if (map != null) {
						MMap.Node node = map.NodeForLocation(cmd.StrArg(0));
						oias.icon = SpriteLoader.SpriteForName(node.icon);
					}
				}
				AddContent(oias);
				break;
			}
			#endregion
			#region settings
			// With no argument gutters are turned off; a numeric argument turns them off when
			// nonzero. Only blocks created afterwards are affected.
			case MCommand.Op.NOGUTTERS: {
				if (cmd.argCount > 0) {
					int n = cmd.NArg(0);
					m_fNoGutters = (n != 0);
				} else {
					m_fNoGutters = true;
				}
				break;
			}
			#endregion
			default:
				fProcessed = false;
				break;
		}

		// Updated after every command, including unrecognized ones, and the count includes grey
		// buttons.
		MEvalContext.SetInt("dialog_state.numoptions", m_aryBtnCur.Count);

		return fProcessed;
	}

	//--------------------------------------------------------------------------
	// create

	protected void AddButton(
		OptionButton btnPrefab,
		string strName,
		UnityAction onClick,
		string strLabel,
		string strWhy,
		bool fAnyKey) {
		// The button name is the target state, and popup buttons are excluded from the
		// single-button Enter and Space shortcut in Update.
		EnsureTriggered();
		OptionButton btnNew = Instantiate(btnPrefab);
		btnNew.popup = m_fPopup;
		btnNew.name = strName;
		m_aryBtnCur.Add(btnNew);
		btnNew.onClick.AddListener(onClick);
		btnNew.label = strLabel;
		btnNew.why = strWhy;
		btnNew.anyKey = fAnyKey;
		AddOption(btnNew);
	}

	/// <summary>
	/// Adds a visible separator only when the last real child is a content block whose alpha is not
	/// 0.
	/// </summary>
	private void EnsureSeparator() {
		if (separatorPrefab == null) {
			return;
		}
		if (contentParent.childCount == 0) {
			return;
		}
		Transform xf = contentParent.GetChild(contentParent.childCount - 1);
		OptionsContentBlock ocb = xf.GetComponent<OptionsContentBlock>();
		bool fIgnoreInvisibleSeparator = true;
		// If the last child is an invisible separator, the block before it is examined instead,
		// and the separator is not sized for overhang because the invisible one already covers it.
		if (ocb == null && xf.gameObject.name == "invisible_separator" && contentParent.childCount > 1) {
			xf = contentParent.GetChild(contentParent.childCount - 2);
			ocb = xf.GetComponent<OptionsContentBlock>();
			fIgnoreInvisibleSeparator = false;
		}
		if (ocb == null || ocb.alpha == 0) {
			// previous part isn't content -> no separator
			return;
		}
		LayoutElement le = Instantiate(separatorPrefab);
		le.transform.SetParent(contentParent);
		// The separator grows to cover a picture taller than its block: a 300-high picture in a
		// 200-high block needs at least 100.
		if (fIgnoreInvisibleSeparator == true) {
			RectTransform xfRect = xf as RectTransform;
			if (ocb.leftPictureParent != null) {
				float dy = ocb.leftPictureParent.rect.height - xfRect.rect.height;
				if (dy > 0) {
					le.minHeight = Mathf.Max(le.minHeight, dy);
				}
			}
			if (ocb.rightPictureParent != null) {
				float dy = ocb.rightPictureParent.rect.height - xfRect.rect.height;
				if (dy > 0) {
					le.minHeight = Mathf.Max(le.minHeight, dy);
				}
			}
		}
	}

	/// <summary>
	/// Adds a spacer when the previous block's picture on the checked side extends below the block,
	/// so the next block starts beneath it.
	/// </summary>
	private void EnsureInvisibleSeparatorIfPreviousPortrait(TFN tfnRight) {
		if (contentParent.childCount == 0) {
			return;
		}
		Transform xf = contentParent.GetChild(contentParent.childCount - 1);
		OptionsContentBlock ocb = xf.GetComponent<OptionsContentBlock>();
		if (ocb == null) {
			return;
		}
		// Forces layout so rect heights reflect content added during this frame.
		Canvas.ForceUpdateCanvases();
		float yOverhang = 0;
		RectTransform xfRect = xf as RectTransform;
		if (tfnRight != TFN.True && ocb.leftPictureParent != null) {
			float dy = ocb.leftPictureParent.rect.height - xfRect.rect.height;
			if (dy > 0) {
				yOverhang = Mathf.Max(yOverhang, dy);
			}
		}
		if (tfnRight != TFN.False && ocb.rightPictureParent != null) {
			float dy = ocb.rightPictureParent.rect.height - xfRect.rect.height;
			if (dy > 0) {
				yOverhang = Mathf.Max(yOverhang, dy);
			}
		}
		if (yOverhang > 0) {
			LayoutElement leInvisible = new GameObject("invisible_separator", typeof(LayoutElement)).GetComponent<LayoutElement>();
			leInvisible.transform.SetParent(contentParent);
			LayoutGroup lg = contentParent.GetComponent<LayoutGroup>();
			if (lg != null) {
				// The layout group's vertical padding is subtracted, floored at 0; an overhang of
				// 120 with 20 padding leaves a spacer of 100.
				yOverhang = Mathf.Max(0, yOverhang - lg.padding.vertical);
			}
			leInvisible.minHeight = yOverhang;
		}
	}

	/// <summary>
	/// A new block starts transparent and is queued to fade in after everything already queued.
	/// </summary>
	private OptionsContentBlock OcbAddBlock() {
		EnsureTriggered();
		EnsureSeparator();
		OptionsContentBlock ocbNew;
		if (m_fNoGutters) {
			ocbNew = Instantiate(contentBlockNoGuttersPrefab);
		} else {
			ocbNew = Instantiate(contentBlockPrefab);
		}
		ocbNew.transform.SetParent(contentParent, false);
		if (ocbNew.canvasGroup != null) {
			ocbNew.canvasGroup.alpha = 0f;
			m_aryCgroupFadeIn.Add(ocbNew.canvasGroup);
		}
		return ocbNew;
	}

	/// <summary>
	/// Does nothing for a null component.
	/// </summary>
	private void AddContent(Component compContent, OptionsContentBlock.Side side = OptionsContentBlock.Side.None) {
		if (compContent == null) {
			return;
		}
		EnsureTriggered();

		// existing content block available?
		OptionsContentBlock ocbNew = null;
		// The last block is reused only when it is on the same side and its alpha is 0; otherwise
		// a new block is made carrying the remembered image for that side.
		if (contentParent.childCount > 0) {
			OptionsContentBlock ocbLast = contentParent.GetChild(contentParent.childCount - 1).GetComponent<OptionsContentBlock>();
			if (ocbLast != null && ocbLast.side == side && ocbLast.alpha == 0) {
				ocbNew = ocbLast;
			}
		}

		// create, if needed
		if (ocbNew == null) {
			ocbNew = OcbAddBlock();
			ocbNew.SetSide(side);
			switch (side) {
				case OptionsContentBlock.Side.Left:
				if (m_strLeftPortraitLast != null) {
					ocbNew.SetLeftPortrait(m_strLeftPortraitLast);
				} else if (m_sprLeftLast != null) {
					ocbNew.SetLeftPicture(m_sprLeftLast);
				}
				break;
				case OptionsContentBlock.Side.Right:
				if (m_strRightPortraitLast != null) {
					ocbNew.SetRightPortrait(m_strRightPortraitLast);
				} else if (m_sprRightLast != null) {
					ocbNew.SetRightPicture(m_sprRightLast);
				}
				break;
			}
		}

		// "speak" flag controls hanging indent
		OptionSay say = compContent as OptionSay;
		// isFirst is true when the speech starts the block or follows something that is not
		// speech.
		if (say != null) {
			if (ocbNew.contentParent.childCount == 0) {
				say.isFirst = true;
			} else {
				OptionSay sayPrev = ocbNew.contentParent.GetChild(ocbNew.contentParent.childCount - 1).GetComponent<OptionSay>();
				say.isFirst = (sayPrev == null);
			}
		}

		compContent.transform.SetParent(ocbNew.contentParent, false);
		// The first item in a block fades in with the whole block's group. Later items get their
		// own CanvasGroup so they fade in after earlier content.
		if (ocbNew.canvasGroup != null) {
			if (ocbNew.contentParent.childCount == 1) {
				CanvasGroup cg = ocbNew.canvasGroup;
				if (!m_aryCgroupFadeIn.Contains(cg)) {
					m_aryCgroupFadeIn.Add(cg);
					cg.alpha = 0f;
				}
			} else {
				CanvasGroup cgmark = compContent.gameObject.AddComponent<CanvasGroup>();
				m_aryCgroupFadeIn.Add(cgmark);
				cgmark.alpha = 0f;
			}
		}
		foreach (var wt in compContent.GetComponentsInChildren<WolText>(true)) {
			wt.fontSize = (int)((float)wt.fontSize * SWITCH_TEXT_SCALE);
		}
	}

	/// <summary>
	/// Attaches a reward sound that plays when the line first becomes visible. With no sounds
	/// configured the component is returned unchanged.
	/// </summary>
	private Component CompAddStuff(Component compContent) {
		string[] arySound = WestOfLoathing.instance.dialogAddStuffSounds;
		if (arySound.Length == 0) {
			return compContent;
		}
		// The index is clamped to the last sound, so the fourth and later rewards reuse it when
		// only three sounds exist.
		string sound = arySound[Mathf.Min(m_iStrNextAddStuffSound, arySound.Length - 1)];
		// Sounds are staggered within one script run: with 0.2 spacing, three rewards play at T, T
		// + 0.2 and T + 0.4. PostRunScript resets the index.
		double t = ClockState.T(ClockState.Clock.Dialog) + m_iStrNextAddStuffSound * WestOfLoathing.instance.timeBetweenAddStuffSounds;
		m_iStrNextAddStuffSound++;
		UIPlaySoundWhenFirstVisible plus = compContent.gameObject.AddComponent<UIPlaySoundWhenFirstVisible>();
		plus.SetSound(sound, t);
		return compContent;
	}

	/// <summary>
	/// Shows the option parent whenever an option is added. The parent's fade-in is queued later by
	/// OnPostRunScript.
	/// </summary>
	private void AddOption(Component compOption) {
		if (compOption == null) {
			return;
		}
		EnsureTriggered();
		compOption.transform.SetParent(optionParent, false);
		optionParent.gameObject.SetActive(true);
		foreach (var wt in compOption.GetComponentsInChildren<WolText>(true)) {
			wt.fontSize = (int)((float)wt.fontSize * SWITCH_TEXT_SCALE);
		}
	}

	//--------------------------------------------------------------------------
	// callbacks

	private void OnButton(string strOption) {
		// The click sound plays before the state runs.
		SoundPlayer.ButtonDialog();
		RunScript(strOption);
	}
}
