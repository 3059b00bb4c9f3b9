/*
 * Drives a video settings panel. Awake snapshots the current window size and fullscreen flag,
 * fills the resolution and quality dropdowns, and mirrors the night mode and light flashing values
 * held on MPlayer.instance. Each frame, Update does one of two things. While a test resolution is
 * applied, it runs a confirm countdown and reverts to the snapshot on timeout or on the close key.
 * Otherwise it handles key navigation, moving contextControl onto the current selection.
 * UpdateResolutionDropdown rebuilds m_aryRes and the option strings together so m_iOption indexes
 * both, OnTest applies the chosen entry, and static ForceReasonableResolution clamps the window to
 * the display and reapplies the stored vsync count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class VideoOptions : MonoBehaviour
{
	/// <summary>
	/// Base heights for synthesized windowed choices; UpdateResolutionDropdown multiplies each by 1
	/// to 9 and pairs it with every aspect below plus the display's own aspect.
	/// </summary>
	private readonly int[] WINDOWED_SCREEN_HEIGHTS = { 600, 640, 720, 768, 800, 900, 980, 1024, 1080 };
	/// <summary>
	/// Aspects 4:3, 1.6, 16:9 and 2:1; in the windowed loop, index -1 stands for the display's
	/// aspect instead.
	/// </summary>
	private readonly float[] WINDOWED_SCREEN_ASPECTS = { 4.0f / 3.0f, 1.6f, 16.0f / 9.0f, 2.0f };

	/// <summary>
	/// PlayerPrefs key written by OnLimitFpsToggleChanged and read by RestoreVsync, which falls
	/// back to 1 when unset.
	/// </summary>
	private const string PREFS_VSYNC_COUNT = "vsync_count";

	public GameObject mainWindow;
	public WolDropdown resolutionDropdown;
	public Toggle fullscreenToggle;
	public GameObject linuxFpsToggleLine;
	public Toggle linuxFpsLockToggle;
	public WolDropdown qualityDropdown;
	public Toggle nightmodeToggle;
	public Slider nightmodeSlider;
	public Text nightmodeValue;
	public GameObject nightmodeOff;
	public Toggle lightFlashingToggle;

	public GameObject confirmWindow;
	public Text confirmCountdownText;
	public string confirmCountdownFormat;

	public Transform contextControl;
	public GameObject buttonContextControl;
	public GameObject sliderContextControl;
	public Selectable closeButton;

	/// <summary>
	/// Snapshot used to revert when a test times out, and compared in OnTest to skip testing an
	/// unchanged setting; refreshRate 0 is passed straight to Screen.SetResolution.
	/// </summary>
	private Resolution m_resOriginal;
	private bool m_fFullscreenOriginal;
	/// <summary>
	/// Last seen display size; both start at 0 and Awake never sets them, so the first Update
	/// rebuilds the dropdown again unless the display reports 0x0.
	/// </summary>
	private int m_wDisplay;
	private int m_hDisplay;
	private List<string> m_aryStrQuality;

	/// <summary>
	/// Realtime clock value at which the confirm countdown expires and the snapshot is restored.
	/// </summary>
	private double m_tEndTest;
	/// <summary>
	/// Current key-navigation selection; null hides the context control and makes the next Update
	/// pick an initial selection.
	/// </summary>
	private Selectable m_selCur = null;
	/// <summary>
	/// Whether the previous pick was made inside an open dropdown list; when this differs from the
	/// current frame, the initial selection is chosen again.
	/// </summary>
	private bool m_fSelectingDropdownOption = false;

	public int confirmCountdownTimeout = 5;

	// Needed to hack around the insanity of Unity setting a window resolution that doesn't look
	// like what it should - i.e. slight differences that it can enter instead.
	[Range(1f, 1.5f)]
	public float resolutionMatchFudge = 1.05f;

	/// <summary>
	/// Testing state is the confirm window's active flag, and setting it shows exactly one of the
	/// confirm and main windows.
	/// </summary>
	public bool isTesting
	{
		get { return confirmWindow.activeSelf; }
		private set
		{
			confirmWindow.SetActive(value);
			mainWindow.SetActive(!value);
		}
	}

	void Awake()
	{
		m_resOriginal = new Resolution();
		m_resOriginal.width = Screen.width;
		m_resOriginal.height = Screen.height;
		m_resOriginal.refreshRate = 0;
		m_fFullscreenOriginal = Screen.fullScreen;

		// Set before UpdateResolutionDropdown, because the candidate list depends on the toggle's
		// state.
		fullscreenToggle.isOn = m_fFullscreenOriginal;

		// Hides the Linux FPS line, or only the toggle when no line object is assigned.
		if (linuxFpsToggleLine)
			linuxFpsToggleLine.SetActive(false);
		else
			linuxFpsLockToggle.gameObject.SetActive(false);

		UpdateResolutionDropdown();

		// Options are added in QualitySettings.names order, so a dropdown index equals a quality
		// level, which OnQualityChanged relies on.
		m_aryStrQuality = new List<string>(QualitySettings.names);
		if (m_aryStrQuality.Count > 0)
		{
			qualityDropdown.AddOptions(m_aryStrQuality);
			int nQuality = QualitySettings.GetQualityLevel();
			qualityDropdown.value = nQuality;
		}
		else
		{
			qualityDropdown.gameObject.SetActive(false);
		}

		nightmodeToggle.isOn = MPlayer.instance.nightmodeEnabled;
		nightmodeOff.SetActive(!nightmodeToggle.isOn);
		nightmodeSlider.value = MPlayer.instance.nightmodeLevel;
		nightmodeSlider.interactable = nightmodeToggle.isOn;
		UpdateSliderText(nightmodeSlider.value, nightmodeValue);

		lightFlashingToggle.isOn = MPlayer.instance.disablelightflashing;

		// Starts with the main window visible and the confirm window hidden.
		isTesting = false;
	}

	/// <summary>
	/// Shows a 0..1 value as a whole percent; for example, 0.456 becomes "46%".
	/// </summary>
	void UpdateSliderText(float g, Text text)
	{
		string str = string.Format("{0}%", Mathf.RoundToInt(g * 100f));
		text.text = str;
	}

	/// <summary>
	/// Returns early for the current selection. Otherwise it scrolls the enclosing WolScrollRect to
	/// show the selection, moves contextControl onto it, and picks the slider or button legend.
	/// Passing null only hides the legend.
	/// </summary>
	void Select(Selectable sel)
	{
		if (sel == m_selCur)
			return;

		m_selCur = sel;

		if (m_selCur != null)
		{
			WolScrollRect wsr = m_selCur.GetComponentInParent<WolScrollRect>();
			if (wsr != null)
			{
				float hView = wsr.viewport.rect.height;

				RectTransform rtContent = wsr.content;
				float hContent = rtContent.rect.height;
				float dhContent = hContent - hView;

				// Scrolls only when the content is taller than the viewport; this also keeps
				// dhContent from being zero or negative in the divisions below.
				if (dhContent > 0.0f)
				{
					RectTransform rtSel = m_selCur.transform as RectTransform;
					Rect rectSel = rtSel.rect;

					// yTop and yBottom are the selection's edges, padded by half its height,
					// measured from the content's bottom. yTop is lowered by the viewport height,
					// and dividing by the scrollable range turns both into normalized scroll
					// positions. The current position is then clamped into that range, so the
					// padded selection stays within the viewport.
					float yTop = rtSel.localPosition.y + rectSel.yMax + rectSel.height * 0.5f - rtContent.rect.yMin - hView;
					float yBottom = rtSel.localPosition.y + rectSel.yMin - rectSel.height * 0.5f - rtContent.rect.yMin;

					yTop /= dhContent;
					yBottom /= dhContent;

					float yCur = wsr.verticalNormalizedPosition;

					if (yCur < yTop)
						wsr.verticalNormalizedPosition = yTop;
					else if (yCur > yBottom)
						wsr.verticalNormalizedPosition = yBottom;
				}
			}

			// With the selection as parent and anchoredPosition zero, contextControl sits at the
			// selection's anchor. Reparenting back with worldPositionStays true keeps it there.
			contextControl.SetParent(m_selCur.transform, false);
			(contextControl as RectTransform).anchoredPosition = Vector3.zero;
			contextControl.SetParent(transform, true);

			bool fSlider = m_selCur.GetComponent<Slider>() != null;

			if (buttonContextControl != null)
				buttonContextControl.SetActive(!fSlider);

			if (sliderContextControl != null)
				sliderContextControl.SetActive(fSlider);
		}

		// Uses ControlLegend.enableSelf when that component exists, otherwise the GameObject's
		// active flag.
		ControlLegend cl = contextControl.GetComponent<ControlLegend>();
		if (cl != null)
			cl.enableSelf = m_selCur != null;
		else
			contextControl.gameObject.SetActive(m_selCur != null); // Emergency backup
	}

	void UpdateTestingCountdown(double tCur)
	{
		// Truncates the remaining seconds and adds one, so the display never reads 0 before
		// expiry; for example, 0.3 s left shows 1.
		int cSecondsLeft = (int) (m_tEndTest - tCur) + 1;
		confirmCountdownText.text = string.Format(confirmCountdownFormat, cSecondsLeft);
	}

	/// <summary>
	/// Resolutions behind the dropdown, index-aligned with its option strings; m_iOption is the
	/// chosen index, or -1.
	/// </summary>
	List<Resolution> m_aryRes = new List<Resolution>();
	int m_iOption = -1;

	void Update()
	{
		if (isTesting)
		{
			double t = ClockState.T(ClockState.Clock.Realtime);
			// The close key or an elapsed countdown reverts to the snapshot, while the confirm key
			// keeps the new resolution through OnConfirm.
			if (t >= m_tEndTest || Controls.ui.GetKeyDown(Key.Menus_CloseMenu))
			{
				isTesting = false;
				SetResolution(m_resOriginal, m_fFullscreenOriginal);
				return;
			}
			else if (Controls.ui.GetKeyDown(Key.UI_Confirm))
			{
				OnConfirm();
				return;
			}

			UpdateTestingCountdown(t);
		}
		else
		{
			// Rebuilds the list when the display size changes, because the candidates are capped
			// by it.
			Resolution res = Screen.currentResolution;
			if (res.width != m_wDisplay ||
				res.height != m_hDisplay)
			{
				m_wDisplay = res.width;
				m_hDisplay = res.height;
				UpdateResolutionDropdown();
			}
			
			if (contextControl == null)
				return;

			// go is the root whose Selectables are navigated. A dropdown list counts as open when
			// its child canvas exists and has no CanvasGroup or one faded in above 0.999 alpha.
			// The resolution dropdown is checked before the quality one.
			GameObject go = mainWindow;
			bool fSelectingDropdownOption = false;
			var go2 = resolutionDropdown.dropdown;
			if (go2 != null)
			{
				CanvasGroup cg = go2.GetComponent<CanvasGroup>();
				if (cg == null || cg.alpha > 0.999f)
				{
					fSelectingDropdownOption = true;
					go = go2;
				}
			}
			if (!fSelectingDropdownOption)
			{
				go2 = qualityDropdown.dropdown;
				if (go2 != null)
				{
					CanvasGroup cg = go2.GetComponent<CanvasGroup>();
					if (cg == null || cg.alpha > 0.999f)
					{
						fSelectingDropdownOption = true;
						go = go2;
					}
				}
			}

			// In the main window, this picks the highest Selectable by world y, skipping
			// closeButton. In an open list, it picks the option matching the dropdown's current
			// value.
			if (m_selCur == null || m_fSelectingDropdownOption != fSelectingDropdownOption)
			{
				// Hack: manually select an option if we're entering this window for the first time.
				// Bias towards bottom or top depending on whether we're selecting from a dropdown or not.
				m_fSelectingDropdownOption = fSelectingDropdownOption;

				float yBest = float.NegativeInfinity;
				Selectable selBest = null;
				foreach (Selectable sel in go.GetComponentsInChildren<Selectable>())
				{
					if (sel == closeButton)
						continue;

					if (fSelectingDropdownOption)
					{
						// The option for value v is taken as sibling v+1 of the first Selectable's
						// parent, so value 0 maps to the second child. The loop breaks after the
						// first non-close Selectable, which serves only to locate that parent.
						int iSelected = go.GetComponentInParent<WolDropdown>().value+1;

						// dropdown options have an inactive Toggle on them for tracking which is selected, so go by known 1:1 ordering
						selBest = sel.transform.parent.GetChild(iSelected).GetComponent<Selectable>();

						break;
					}
					else
					{
						float y = sel.transform.position.y;
						if (y > yBest)
						{
							yBest = y;
							selBest = sel;
						}
					}
				}
				Select(selBest);

				// Nothing selectable was found, so input is ignored this frame.
				if (m_selCur == null)
					return;
			}

			Selectable sel2 = m_selCur;
			if (Controls.ui.GetKeyDown(Key.UI_Up))
			{
				if (fSelectingDropdownOption)
				{
					// In a list, Up moves to the nearest earlier active sibling that has a
					// Selectable, and the selection stays put if there is none; Down mirrors this
					// forward.
					Transform tr = sel2.transform;
					Transform par = tr.parent;
					for (int i = tr.GetSiblingIndex()-1; i >= 0; i--)
					{
						Transform trChild = par.GetChild(i);
						if (trChild != null && trChild.gameObject.activeSelf)
						{
							Selectable selChild = trChild.GetComponent<Selectable>();
							if (selChild != null)
							{
								sel2 = selChild;
								break;
							}
						}
					}
				}
				else
				{
					// A null result leaves the selection unchanged, because of the null check
					// before Select below.
					sel2 = sel2.SelNavNextUp(go.transform, closeButton.transform);
				}
			}
			if (Controls.ui.GetKeyDown(Key.UI_Down))
			{
				if (fSelectingDropdownOption)
				{
					Transform tr = sel2.transform;
					Transform par = tr.parent;
					for (int i = tr.GetSiblingIndex()+1; i < par.childCount; i++)
					{
						Transform trChild = par.GetChild(i);
						if (trChild != null && trChild.gameObject.activeSelf)
						{
							Selectable selChild = trChild.GetComponent<Selectable>();
							if (selChild != null)
							{
								sel2 = selChild;
								break;
							}
						}
					}
				}
				else
				{
					sel2 = sel2.SelNavNextDown(go.transform, closeButton.transform);
				}
			}

			if (sel2 != null)
				Select(sel2);

			if (m_selCur == null)
				return;

			// Confirm opens a dropdown, clicks a button, or flips a toggle, checked in that order.
			if (Controls.ui.GetKeyDown(Key.UI_Confirm))
			{
				WolDropdown wd = m_selCur.GetComponent<WolDropdown>();
				if (wd != null)
				{
					wd.Show();
				}
				else
				{
					Button btn = m_selCur.GetComponent<Button>();
					if (btn != null)
					{
						btn.onClick.Invoke();
					}
					else
					{
						Toggle t = m_selCur.GetComponent<Toggle>();
						if (t != null)
						{
							// If we're in a dropdown options group, deselect ourselves to hide it
							if (m_fSelectingDropdownOption)
								Select(null);

							t.isOn = !t.isOn;
						}
					}
				}
			}

			// Left and right step a slider by a tenth of its range, clamped to the normalized 0..1
			// bounds.
			if (Controls.ui.GetKeyDown(Key.UI_ScrollLeft))
			{
				Slider s = m_selCur.GetComponent<Slider>();
				if (s != null)
					s.normalizedValue = Mathf.Max(0f, s.normalizedValue - 0.1f);
			}
			if (Controls.ui.GetKeyDown(Key.UI_ScrollRight))
			{
				Slider s = m_selCur.GetComponent<Slider>();
				if (s != null)
					s.normalizedValue = Mathf.Min(1f, s.normalizedValue + 0.1f);
			}
		}
	}

	static void SetResolution(Resolution res, bool fFullscreen)
	{
		Screen.SetResolution(res.width, res.height, fFullscreen, res.refreshRate);
	}

	static string StrFromWidthHeight(int w, int h)
	{
		return string.Format("{0}x{1}", w, h);
	}

	static string StrFromRes(Resolution res)
	{
		return StrFromWidthHeight(res.width, res.height);
	}

	/// <summary>
	/// Shrinks the window to fit the display while keeping its aspect. For example, 2560x1440 on a
	/// 1920x1080 display becomes 1920 by 1440*1920/2560 = 1080. In fullscreen, the size then snaps
	/// to the nearest listed mode; zero sizes fall back to the last listed mode, then 1024x768, and
	/// vsync is reapplied.
	/// </summary>
	public static void ForceReasonableResolution()
	{
		bool fFullscreen = Screen.fullScreen;
		int wWin = Screen.width;
		int hWin = Screen.height;

		Resolution resCur = Screen.currentResolution;
		int wMaxDisplay = resCur.width;
		int hMaxDisplay = resCur.height;

		Resolution[] aryRes = Screen.resolutions;

		if (aryRes != null && aryRes.Length > 0)
		{
			// Treats the last entry of Screen.resolutions as the largest mode.
			Resolution resLargest = aryRes[aryRes.Length-1];
			if (resLargest.width == wMaxDisplay*2 && resLargest.height == hMaxDisplay*2)
			{
				// Hack: on Windows standalone when switched to windowed mode, Unity seems to incorrectly
				// include a ridiculous 2x resolution mode that seems to cap least common on whatever
				// the destination monitor is at the time. Ignore it and assume it's double.
				wMaxDisplay *= 2;
				hMaxDisplay *= 2;
			}
		}

		// Initially fit width-wise
		int wDesk = wWin;
		int hDesk = hWin;

		if (wDesk > wMaxDisplay)
		{
			hDesk = hDesk * wMaxDisplay / wDesk;
			wDesk = wMaxDisplay;
		}

		// Make sure it's still valid height-wise, else fit height-wise
		if (hDesk > hMaxDisplay)
		{
			wDesk = wDesk * hMaxDisplay / hDesk;
			hDesk = hMaxDisplay;
		}

		// When fullscreen, emulate the resolution that would be matched in the dialog through some heuristic
		if (fFullscreen && aryRes != null && aryRes.Length > 0)
		{
			int iBestFit = -1;
			int dBestFit = -1;

			for (int i = 0; i < aryRes.Length; i++)
			{
				var res = aryRes[i];
				// Sum of the width and height differences; the first entry wins ties because the
				// comparison is strict.
				int d = Mathf.Abs(wDesk - res.width) + Mathf.Abs(hDesk - res.height);
				if (iBestFit < 0 || d < dBestFit)
				{
					iBestFit = i;
					dBestFit = d;
				}
			}

			if (iBestFit >= 0)
			{
				var res = aryRes[iBestFit];
				wDesk = res.width;
				hDesk = res.height;
			}
		}

		if (wDesk == 0 || hDesk == 0)
		{
			if (aryRes != null && aryRes.Length > 0)
			{
				var res = aryRes[aryRes.Length-1];
				wDesk = res.width;
				hDesk = res.height;
			}

			if (wDesk == 0 || hDesk == 0)
			{
				wDesk = 1024;
				hDesk = 768;
			}
		}

		// Reset Screen state if it differs from what we computed
		if (wDesk != wWin || hDesk != hWin)
			Screen.SetResolution(wDesk, hDesk, fFullscreen, 0);

		RestoreVsync();
	}

	static void RestoreVsync()
	{
		QualitySettings.vSyncCount = PlayerPrefs.GetInt(PREFS_VSYNC_COUNT, 1);
	}

	/// <summary>
	/// Builds candidates, filters them by mode, sorts by width then height, and drops adjacent
	/// duplicates. It then selects the exact window size if listed, otherwise the entry with the
	/// smallest width-plus-height difference.
	/// </summary>
	void UpdateResolutionDropdown()
	{
		resolutionDropdown.Hide();

		int wWin = Screen.width;
		int hWin = Screen.height;
		m_aryRes.Clear();

		Resolution resMax = Screen.currentResolution;
		
		m_aryRes.AddRange(Screen.resolutions);
		float asMax = (float)resMax.width / (float)resMax.height;

		// Windowed mode adds the current window size if it fits the display, plus synthesized
		// sizes. For example, 720 at 16:9 gives 1280x720 and then 2560x1440. Each multiplier loop
		// stops at the first height or width over the display, since both grow with the
		// multiplier.
		if (!fullscreenToggle.isOn)
		{
			if (wWin <= resMax.width && hWin <= resMax.height)
				m_aryRes.Add(new Resolution { width = wWin, height = hWin, refreshRate = 0 });

			foreach (int h in WINDOWED_SCREEN_HEIGHTS)
			{
				for (int iAs = -1; iAs < WINDOWED_SCREEN_ASPECTS.Length; iAs++)
				{
					float as2 = iAs == -1 ? asMax : WINDOWED_SCREEN_ASPECTS[iAs];

					for (int iMult = 1; iMult < 10; iMult++)
					{
						int h2 = h * iMult;
						if (h2 > resMax.height)
							break;

						int w2 = Mathf.RoundToInt(h2 * as2);
						if (w2 > resMax.width)
							break;

						m_aryRes.Add(new Resolution { width = w2, height = h2, refreshRate = 0 });
					}
				}
			}
		}
		else
		{
			// Limit ourselves to resolutions that are quite close to the ratio of the desktop if fullscreen
			int iNext = 0;
			// Fullscreen mode compacts in place the entries whose aspect is within 5% of the
			// desktop's in either direction. For example, on a 16:9 desktop, 16:10 differs by at
			// least 0.1 and is dropped.
			for (int i = 0; i < m_aryRes.Count; i++)
			{
				Resolution res = m_aryRes[i];
				if (res.height < 1)
					continue;

				float as2 = (float)res.width / (float)res.height;
				if (as2 < 0.0001f)
					continue;

				if (Mathf.Min(Mathf.Abs((as2 / asMax) - 1.0f),
							  Mathf.Abs((asMax / as2) - 1.0f)) >= 0.05f)
					continue;

				m_aryRes[iNext++] = res;
			}
			// When no entry passes the filter, iNext is 0 and the unfiltered list is kept.
			if (iNext > 0 && iNext < m_aryRes.Count)
				m_aryRes.RemoveRange(iNext, m_aryRes.Count - iNext);
		}

		// Order by width, then height
		m_aryRes.Sort((Resolution resA, Resolution resB) => {
			// Ascending by width, then by height; equal sizes end up adjacent for the dedupe
			// below.
			float d = resA.width - resB.width;
			if (d < 0.0f)
				return -1;
			else if (d > 0.0f)
				return 1;

			d = resA.height - resB.height;
			if (d < 0.0f)
				return -1;
			else if (d > 0.0f)
				return 1;

			return 0;
		});

		{
			// Remove refresh rates, which we can't control ourselves anyway
			int iNext = 0;
			// Because the list is sorted, skipping an entry equal to its predecessor removes every
			// duplicate size. Refresh rates are zeroed on the kept entries.
			for (int i = 0; i < m_aryRes.Count; i++)
			{
				Resolution res = m_aryRes[i];

				if (i > 0)
				{
					Resolution resPrev = m_aryRes[i-1];
					if (resPrev.width == res.width && resPrev.height == res.height)
					{
						continue;
					}
				}

				res.refreshRate = 0;
				m_aryRes[iNext++] = res;
			}
			if (iNext < m_aryRes.Count)
				m_aryRes.RemoveRange(iNext, m_aryRes.Count - iNext);

			// Find best initial choice, otherwise minimal difference in total by width and height
			m_iOption = -1;
			// An exact match sets the best distance to -1, which no later distance can beat, so it
			// keeps the index.
			int resolutionFitIndex = -1;
			int iBestFit = int.MaxValue;
			List<string> aryStrResolutions = new List<string>();
			for (int i = 0; i < m_aryRes.Count; i++)
			{
				var res = m_aryRes[i];
				if (res.width == wWin && res.height == hWin)
				{
					iBestFit = -1;
					resolutionFitIndex = aryStrResolutions.Count;
				}
				else
				{
					int d = Mathf.Abs((res.width - wWin)) + Mathf.Abs((res.height - hWin));
					if (resolutionFitIndex < 0 || d < iBestFit)
					{
						iBestFit = d;
						resolutionFitIndex = aryStrResolutions.Count;
					}
				}

				string s = StrFromRes(res);
				aryStrResolutions.Add(s);
			}

			// With no candidates, the dropdown still shows the window size, but m_aryRes stays
			// empty and m_iOption is -1, so OnTest just closes.
			if (aryStrResolutions.Count == 0)
				aryStrResolutions.Add(StrFromWidthHeight(wWin, hWin));

			resolutionDropdown.ClearOptions();
			resolutionDropdown.AddOptions(aryStrResolutions);

			m_iOption = resolutionFitIndex;

			if (m_iOption >= 0)
				resolutionDropdown.value = m_iOption;
		}
	}

	/// <summary>
	/// Only records the choice; OnTest applies it.
	/// </summary>
	public void OnResolutionChanged(int iRes)
	{
		m_iOption = iRes;
	}

	/// <summary>
	/// Rebuilds the list because windowed and fullscreen modes offer different candidates.
	/// </summary>
	public void OnFullscreenToggleChanged(bool f)
	{
		UpdateResolutionDropdown();
	}

	public void OnLimitFpsToggleChanged(bool f)
	{
		// A count of 2 waits for every second vertical blank, halving the frame rate.
		int vsyncRate = f ? 2 : 1; // 1 means monitor refresh rate
		PlayerPrefs.SetInt(PREFS_VSYNC_COUNT, vsyncRate);
		RestoreVsync();
	}

	public void OnNightModeChanged(bool f)
	{
		MPlayer.instance.nightmodeEnabled = f;
		nightmodeSlider.interactable = f;
		nightmodeOff.SetActive(!f);
	}

	public void OnNightModeBrightnessChanged(float gValue)
	{
		MPlayer.instance.nightmodeLevel = gValue;
		UpdateSliderText(gValue, nightmodeValue);
	} 

	public void OnLightFlashingChanged(bool f)
	{
		MPlayer.instance.disablelightflashing = f;
	}

	public void OnQualityChanged(int iQuality)
	{
		// Switching quality levels can change QualitySettings.vSyncCount, so the stored count is
		// reapplied afterwards.
		if (QualitySettings.GetQualityLevel() != iQuality)
		{
			QualitySettings.SetQualityLevel(iQuality);
			RestoreVsync();
		}
	}

	/// <summary>
	/// Closes without testing when the index is out of range or the size and fullscreen flag match
	/// the snapshot. Otherwise it applies the resolution, enters testing, and starts the countdown
	/// on the realtime clock.
	/// </summary>
	public void OnTest()
	{
		int i = m_iOption;
		if (i < 0 || i >= m_aryRes.Count)
		{
			OnClose();
			return;
		}

		Resolution res = m_aryRes[i];
		bool fFullscreen = fullscreenToggle.isOn;

		if (res.width == m_resOriginal.width &&
			res.height == m_resOriginal.height &&
			fFullscreen == m_fFullscreenOriginal)
		{
			OnClose();
			return;
		}

		SetResolution(res, fFullscreen);

		isTesting = true;

		double t = ClockState.T(ClockState.Clock.Realtime);
		m_tEndTest = t + confirmCountdownTimeout;
		UpdateTestingCountdown(t);
	}

	public void OnConfirm()
	{
		OnClose();
	}

	/// <summary>
	/// Hides any open dropdown list, then invokes onClose if a handler is assigned.
	/// </summary>
	public void OnClose()
	{
		if (resolutionDropdown != null)
			resolutionDropdown.Hide();

		if (qualityDropdown != null)
			qualityDropdown.Hide();

		if (onClose != null)
			onClose();
	}

	public Action onClose;
}
