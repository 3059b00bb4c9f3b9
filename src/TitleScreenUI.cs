/*
 * Drives gamepad and keyboard navigation on the title screen and character creator scenes, moving
 * a highlight label between in-world menu elements and firing their actions on confirm. Each frame
 * Update derives a State from Waa and the state machine. SetState saves the old state's selected
 * index, rebuilds the list of navigable transforms for the new state and restores that state's
 * last index. Arrow input goes through IxfmBestInDirection, which follows explicit neighbor links
 * for character creator buttons and otherwise runs a geometric search. Confirm triggers the
 * selected element's Shootable or Button and may then jump to its auto link.
 */
#define VERBOSE

using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

public class TitleScreenUI : MonoBehaviour {
  public GameObject saveStateMenu, showMenuButton, clearSavesButton;

  public Transform buttonParent;

  /// <summary>
  /// Label moved onto the selected element; when it is null the selection still changes but nothing
  /// is shown.
  /// </summary>
  public TrackWorldTransform selectButtonLabel;

  /// <summary>
  /// The geometric search skips candidates whose sideways distance exceeds their forward distance
  /// times this value; 2.0 allows roughly 63 degrees off the pressed direction.
  /// </summary>
  public float NAV_PERP_THRESH = 2.0f;
  /// <summary>
  /// Id passed to Waa.ElementForId to find the sign whose first Shootable opens the DLC store.
  /// </summary>
  public string BUY_DLC_ELEMENT = "dlcsign";

  public GameObject gamepadControlLegend, moveControlLegend, backControlLegend;

  /// <summary>
  /// Navigable transforms for the current state, rebuilt by UpdateGamepadMenuButtonList; m_iXfm
  /// indexes into it, and -1 means nothing is selected.
  /// </summary>
  List<Transform> m_aryXfmMenuButton;
  /// <summary>
  /// Filled only in CharacterCreation; maps each button transform to its neighbor links for
  /// navigation, label alignment and auto-advance.
  /// </summary>
  Dictionary<Transform, CharacterCreatorShootingGallery.MenuButton> m_mpXfmMb;
  int m_iXfm = -1;

  /// <summary>
  /// Max is a count that sizes m_mpStateIxfm. Nil is the default, and Update never requests it, so
  /// the first SetState call always sees a change and allocates the collections.
  /// </summary>
  enum State {
    Nil,
    Idle,
    Title,
    CharacterCreation,
    Max,
  };

  State m_state;
  /// <summary>
  /// Last selected index per State, indexed by (int)State; it starts at all zeros, so a state
  /// entered for the first time selects index 0.
  /// </summary>
  int[] m_mpStateIxfm;
  /// <summary>
  /// Control legend group active at Awake; Update does nothing while a different group is active.
  /// </summary>
  int m_ctrlgrp = -1;

  /// <summary>
  /// True only during the confirm handling in Update, carrying fpressedLast from GetKeyDownExtra so
  /// triggered handlers can read it.
  /// </summary>
  public bool isActingOnGamepadPress { get; private set; }

  /// <summary>
  /// Calls, including evaluation of their arguments, are removed when VERBOSE is not defined.
  /// </summary>
  [Conditional("VERBOSE")]
  static void Log(string str) {
    UnityEngine.Debug.Log("[title screen ui] " + str);
  }

  void Awake() {
    saveStateMenu.SetActive(false);
    showMenuButton.SetActive(false);
    clearSavesButton.SetActive(false);

    m_ctrlgrp = ControlLegend.activeGroup;

    // The pivot is centered and the base offset is zero, so the label is placed only by the
    // alignment offset, 27 units away from the target edge.
    if (selectButtonLabel != null) {
      selectButtonLabel.screenOffset = Vector2.zero;
      selectButtonLabel.screenOffsetAwayFromTarget = 27.0f;
      (selectButtonLabel.transform as RectTransform).pivot = new Vector2(0.5f, 0.5f);
    }
  }

  /// <summary>
  /// Shoot handler for the DLC sign. When Galaxy is available with utils, it opens the store page
  /// in the overlay; otherwise it asks first and opens the page through OnConfirmViewStoreGalaxy.
  /// The hit position is ignored.
  /// </summary>
  void ShowDlcList(Vector3 pos) {
    var utils = Galaxy.Api.GalaxyInstance.Utils();
    if (Platform.isGalaxyAvailable && utils != null) {
      utils.ShowOverlayWithWebPage(GALAXY_STORE_URL);
    } else {
      WestOfLoathing.instance.state_machine.Push(new ConfirmState("Visit the GOG store", "Do you want to view available DLC on GOG.com?", "Yes", "No", OnConfirmViewStoreGalaxy));
    }
  }
  const string GALAXY_STORE_URL = "https://www.gog.com/game/west_of_loathing";

  /// <summary>
  /// Opens the page only when f is true.
  /// </summary>
  static void OnConfirmViewStoreGalaxy(bool f) {
    if (!f) return;
    Application.OpenURL(GALAXY_STORE_URL);
  }

  /// <summary>
  /// Rebuilds the navigable list for m_state. Idle leaves both collections empty, which makes
  /// Update skip navigation. Title collects SignSwing children that have a uiName, plus the DLC
  /// sign's Shootable. CharacterCreation takes the gallery's buttons in their given order.
  /// </summary>
  void UpdateGamepadMenuButtonList() {
    m_aryXfmMenuButton.Clear();
    m_mpXfmMb.Clear();

    var waa = Waa.instance;
    if (waa == null) {
      return;
    }

    switch (m_state) {
      case State.Title: {
          var signSwings = waa.GetComponentsInChildren<SignSwing>();
          if (signSwings != null) {
            for (int i = 0, c = signSwings.Length; i < c; i++) {
              var signSwing = signSwings[i];
              if (string.IsNullOrEmpty(signSwing.uiName)) continue;
              if (signSwing.GetComponent<Renderer>() != null || signSwing.GetComponent<Shootable>() != null) {
                // HACK: sometimes the Galaxy menu seems to have
                //  a Renderer that isn't actually visible
                //  so for the Galaxy signs, only use menu items
                //  that contain renderers or shootables
                m_aryXfmMenuButton.Add(signSwing.transform);
              }
            }
          }

          var dlcsign = waa.ElementForId(BUY_DLC_ELEMENT);
          if (dlcsign != null) {
            var sObjdlcsignshoot = dlcsign.GetComponentsInChildren<Shootable>();
            if (sObjdlcsignshoot != null && sObjdlcsignshoot.Length > 0) {
              var dlcsignshoot = sObjdlcsignshoot[0];
              if (dlcsignshoot != null) {
                m_aryXfmMenuButton.Add(dlcsignshoot.transform);

                // Removing before adding keeps a single subscription, even though this runs on
                // every entry into Title.
                dlcsignshoot.onShoot -= ShowDlcList;
                dlcsignshoot.onShoot += ShowDlcList;
                Log("Registered onShoot on the DLC sign to show the DLC list");
              } else {
                Log("Shootable 0/" + sObjdlcsignshoot.Length + " on the DLC sign is null");
              }
            } else {
              Log("No shootable on the DLC sign was found");
            }
          } else {
            Log("No DLC sign was found");
          }

          // The back legend is shown only in character creation, where Menus_CloseMenu goes back.
          if (backControlLegend != null) {
            backControlLegend.SetActive(false);
          }
          break;
        }
      case State.CharacterCreation: {
          var shootingGallery = waa.GetComponentInChildren<CharacterCreatorShootingGallery>();
          foreach (var mb in shootingGallery.menuButtons) {
            m_aryXfmMenuButton.Add(mb.button);
            m_mpXfmMb[mb.button] = mb;
          }
          if (backControlLegend != null) {
            backControlLegend.SetActive(true);
          }
          break;
        }
    }
  }

  /// <summary>
  /// Any out-of-range index, including -1, hides the label. In CharacterCreation, a button with a
  /// left neighbor gets the label centered above it. Other buttons, and every Title element, get it
  /// at the middle left.
  /// </summary>
  void SetMenuIndex(int iXfm) {
    m_iXfm = iXfm;
    if (selectButtonLabel != null) {
      if (m_iXfm < 0 || m_iXfm >= m_aryXfmMenuButton.Count) {
        selectButtonLabel.gameObject.SetActive(false);
      } else {
        selectButtonLabel.gameObject.SetActive(true);
        var xfm = m_aryXfmMenuButton[m_iXfm];
        selectButtonLabel.targetTransform = xfm;
        if (m_state == State.CharacterCreation) {
          CharacterCreatorShootingGallery.MenuButton mb;
          if (m_mpXfmMb.TryGetValue(xfm, out mb)) {
            if (mb.left != null) {
              selectButtonLabel.alignment = TextAnchor.UpperCenter;
            } else {
              selectButtonLabel.alignment = TextAnchor.MiddleLeft;
            }
          }
        } else {
          selectButtonLabel.alignment = TextAnchor.MiddleLeft;
        }
      }
    }
  }

  /// <summary>
  /// Called every frame from Update, so it works only on a real change. Order matters: the old
  /// index is stored under the old state before m_state changes, and the list is rebuilt before
  /// SetMenuIndex checks the index against it.
  /// </summary>
  void SetState(State state) {
    if (m_state == state) return;

    if (m_mpStateIxfm == null) {
      m_mpStateIxfm = new int[(int)State.Max];
    }
    if (m_aryXfmMenuButton == null) {
      m_aryXfmMenuButton = new List<Transform>();
    }
    if (m_mpXfmMb == null) {
      m_mpXfmMb = new Dictionary<Transform, CharacterCreatorShootingGallery.MenuButton>();
    }

    // With indiecadeDemo set, indices are never stored, so every state is re-entered at index 0.
    if (!WestOfLoathing.instance.indiecadeDemo) {
      m_mpStateIxfm[(int)m_state] = m_iXfm;
    }
    m_state = state;
    m_iXfm = m_mpStateIxfm[(int)m_state];

    UpdateGamepadMenuButtonList();

    SetMenuIndex(m_iXfm);
  }

  /// <summary>
  /// Returns while the world clock is paused or another legend group owns input, so neither state
  /// nor selection changes then.
  /// </summary>
  void Update() {
    if (ClockState.IsPaused(ClockState.Clock.World)) return;

    if (ControlLegend.activeGroup != m_ctrlgrp) return;

    // Loading counts as Idle, so the list is cleared before the Waa scene changes under it.
    if (Waa.instance == null || Waa.instance.isLoadingOrGoingToLoad) {
      SetState(State.Idle);
    } else {
      var state_machine = WestOfLoathing.instance.state_machine;
      if (state_machine.IsState("title_waa")) {
        SetState(State.Title);
      } else if (state_machine.IsState("create_character_waa")) {
        SetState(State.CharacterCreation);
      } else {
        SetState(State.Idle);
      }
    }


    switch (m_state) {
      case State.Title:
      case State.CharacterCreation:
        var cmb = m_aryXfmMenuButton.Count;
        // An empty list also skips the confirm and close handling.
        if (cmb == 0) return;

        // Opposite keys pressed together cancel out. Diagonals give an unnormalized vector such as
        // (1,1), so both axes weigh in IxfmBestInDirection.
        var dir = Vector2.zero;
        if (Controls.player.GetKeyDown(Key.UI_Up)) dir.y++;
        if (Controls.player.GetKeyDown(Key.UI_Left)) dir.x--;
        if (Controls.player.GetKeyDown(Key.UI_Down)) dir.y--;
        if (Controls.player.GetKeyDown(Key.UI_Right)) dir.x++;
        if (dir.sqrMagnitude > 0) {
          var iXfmNew = IxfmBestInDirection(m_iXfm, dir);
          // -1 means no candidate was found, and the current selection is kept.
          if (iXfmNew >= 0) {
            SetMenuIndex(iXfmNew);
          }
        }
        bool fpressedLast;

        // Confirm needs a valid selection. After the action, TryAutoNav may move the highlight,
        // and returning skips the close check for this frame.
        if (m_iXfm >= 0 && m_iXfm < cmb && Controls.player.GetKeyDownExtra(Key.UI_Confirm, out fpressedLast)) {
          isActingOnGamepadPress = fpressedLast;
          TryTriggerAction(m_aryXfmMenuButton[m_iXfm]);
          TryAutoNav(m_aryXfmMenuButton[m_iXfm]);
          isActingOnGamepadPress = false;
          return;
        }
        if (Controls.player.GetKeyDown(Key.Menus_CloseMenu)) {
          // because Waa locks input when it is transitioning out
          //  we don't even have to check if we are transitioning
          //  to anything
          if (m_state == State.CharacterCreation) {
            Waa.instance.GetComponentInChildren<CharacterCreatorShootingGallery>().GoBack();
          }
        }
        break;
    }
  }

  /// <summary>
  /// Prefers a Shootable, simulating a shot, and falls back to a UI Button click; an element with
  /// neither does nothing.
  /// </summary>
  void TryTriggerAction(Transform xfm) {
    if (xfm == null) return;
    var shootable = xfm.GetComponent<Shootable>();
    if (shootable != null) {
      shootable.FakeOnShoot();
    } else {
      var button = xfm.GetComponent<Button>();
      if (button != null) {
        button.onClick.Invoke();
      }
    }
  }

  /// <summary>
  /// The selection moves only for a character creator button whose auto link is itself in the list.
  /// </summary>
  void TryAutoNav(Transform xfm) {
    if (xfm == null) return;
    CharacterCreatorShootingGallery.MenuButton mb;
    if (!m_mpXfmMb.TryGetValue(xfm, out mb)) return;
    if (mb.auto == null) return;
    var iXfmNew = m_aryXfmMenuButton.IndexOf(mb.auto);
    if (iXfmNew < 0) return;
    SetMenuIndex(iXfmNew);
  }

  /// <summary>
  /// Returns the index to select when moving in vecDir, or -1 when the geometric search finds
  /// nothing. An empty list returns iXfmCur, and an invalid current index returns 0, so the first
  /// press selects the first element.
  /// </summary>
  int IxfmBestInDirection(int iXfmCur, Vector2 vecDir) {
    int cmb = m_aryXfmMenuButton.Count;
    if (cmb == 0) return iXfmCur;
    if (iXfmCur < 0 || iXfmCur >= cmb) return 0;

    var xfmCur = m_aryXfmMenuButton[iXfmCur];
    CharacterCreatorShootingGallery.MenuButton mb;
    // Character creator buttons move only through their links, and horizontal input wins over
    // vertical. A missing link keeps the current index instead of searching.
    if (m_mpXfmMb != null && m_mpXfmMb.TryGetValue(xfmCur, out mb)) {
      Transform xfm = null;
      if (vecDir.x > 0.1f) xfm = mb.right;
      else if (vecDir.x < -0.1f) xfm = mb.left;
      else if (vecDir.y > 0.1f) xfm = mb.up;
      else if (vecDir.y < -0.1f) xfm = mb.down;
      if (xfm == null) return iXfmCur;
      var iXfm = m_aryXfmMenuButton.IndexOf(xfm);
      if (iXfm < 0) return iXfmCur;
      return iXfm;
    }

    // The geometric search uses world x and y. A candidate must lie at least 1 unit ahead along
    // vecDir.
    var ptCur = (Vector2)xfmCur.position;

    float delPar = float.MaxValue, delPerp = float.MaxValue;
    var ptBestOld = ptCur;
    int iXfmBest = -1;

    for (int ixfm = 0; ixfm < cmb; ixfm++) {
      var ptCmp = (Vector2)m_aryXfmMenuButton[ixfm].position;

      var vecFromCur = ptCmp - ptCur;
      var delParCmp = Vector2.Dot(vecFromCur, vecDir);
      if (delParCmp < 1.0f) continue;

      // Subtracting the forward part leaves the sideways offset. Pressing right toward a candidate
      // at (3,4) from here gives forward 3 and sideways 4, which is within 3 times 2.
      vecFromCur -= vecDir * delParCmp;
      var delPerpCmp = vecFromCur.magnitude;
      if (delPerpCmp > delParCmp * NAV_PERP_THRESH) continue;

      // Candidates are grouped by whether they are farther ahead than aside. In the same group as
      // the best so far, one more than 10 units farther ahead loses and one more than 10 units
      // nearer wins. Within 10 units, the leftmost wins for vertical moves and the highest for
      // horizontal moves. A candidate from the other group wins only if it is farther ahead than
      // aside.
      if (delPerpCmp < delParCmp == delPerp < delPar) {
        if (delParCmp > delPar + 10.0f) continue;
        if (delParCmp > delPar - 10.0f) {
          if (Mathf.Abs(vecDir.y) > Mathf.Abs(vecDir.x)) {
            if (ptCmp.x > ptBestOld.x) continue;
          } else {
            if (ptCmp.y < ptBestOld.y) continue;
          }
        }
      } else if (delPerpCmp >= delParCmp) continue;

      delPar = delParCmp;
      delPerp = delPerpCmp;
      ptBestOld = ptCmp;
      iXfmBest = ixfm;
    }

    return iXfmBest;
  }

  public void ShowSaveStateMenu() { }
  public void HideSaveStateMenu() { }

  public void ClearSaves() { }

  /// <summary>
  /// Pushes options when it is absent. When it is present, pops it only if IsState also reports it;
  /// otherwise does nothing.
  /// </summary>
  public void Options() {
    if (!WestOfLoathing.instance.state_machine.HasState("options")) {
      WestOfLoathing.instance.state_machine.Push(new OptionsState());
    } else {
      if (WestOfLoathing.instance.state_machine.IsState("options")) {
        WestOfLoathing.instance.state_machine.Pop("options");
      }
    }
  }

  /// <summary>
  /// Acts only when character creation is on the stack. Steps back through the shooting gallery if
  /// one exists, and otherwise pops the creation state directly.
  /// </summary>
  public void OnBack() {
    if (WestOfLoathing.instance.state_machine.HasState("create_character_waa")) {
      SoundPlayer.Ricochet();
      var waa = Waa.instance;
      if (waa == null) {
        WestOfLoathing.instance.state_machine.Pop("create_character_waa");
      } else {
        var shootingGallery = waa.GetComponentInChildren<CharacterCreatorShootingGallery>();
        if (shootingGallery == null) {
          WestOfLoathing.instance.state_machine.Pop("create_character_waa");
        } else {
          shootingGallery.GoBack();
        }
      }
    }
  }
}
