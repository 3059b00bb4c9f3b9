/*
 * A single scrolling combat log panel shown only in the player's nerd mode. Log adds a text line
 * from the prefab under contentParent. The panel slides between its authored open height and a
 * closed height offset by a font-dependent amount, timed on the world clock.
 */
using UnityEngine;
using UnityEngine.UI;


public class CombatLog : MonoBehaviour {

    public static CombatLog instance {get; private set;}
    
    public static void Log(string str) {
        if (instance == null) {
            Debug.LogError("CombatLog.Log was called, but there's no instance available (log string: [" + str + "])");
            return;
        }
        instance.LogInternal(str);
    }

    public static void RefreshVisible() {
        if (instance == null) {
            return;
        }
        instance.gameObject.SetActive(MPlayer.instance.nerdMode);
    }

    void LogInternal(string str) {
        Text text = GameObject.Instantiate<Text>(linePrefab);
        text.text = str;
        text.transform.SetParent(contentParent, false);
    }

    public void ToggleOpen() {
        SetOpen(!isOpen);
    }

    bool m_fOpen;
    public bool isOpen {get {return m_fOpen;}}
    public void SetOpen(bool fOpen) {
        m_fOpen = fOpen;
        // Closing scrolls back to the start and detaches and hides the scrollbar; opening
        // reattaches it.
        if (!m_fOpen) {
            if (scroll != null) {
                scroll.normalizedPosition = Vector2.zero;
            }
            if (scrollbar != null) {
                scroll.verticalScrollbar = null;
                scrollbar.gameObject.SetActive(false);
            }
        } else if (scroll != null && scrollbar != null) {
            scroll.verticalScrollbar = scrollbar;
        }
    }


    public ScrollRect scroll;
    public Scrollbar scrollbar;
    public Transform contentParent;
    public Text linePrefab;

    public float closedOffsetDefault;
    public float closedOffsetArial;
    float closedOffset {get; set;}

    float m_yOpen;
    float m_uOpen;

    public float slideTime = 0.25f;

    /// <summary>
    /// Chosen once in Start from the font setting.
    /// </summary>
    void SetClosedOffset() {
        closedOffset = MPlayer.instance.bestFontMode ? closedOffsetArial : closedOffsetDefault;
    }

    void Awake() {
        if (instance != null) {
            // A second instance is reported but still replaces the first.
            Debug.LogError("Two CombatLog instances are present, what happened?");
        }
        instance = this;
        RefreshVisible();
    }

    void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }

	void Start () {
        SetClosedOffset();
        // The panel's scene position is taken as the open position, and it starts fully closed.
        m_yOpen = transform.localPosition.y;
        SetOpen(false);
        m_uOpen = 0;
        SetY(m_yOpen + closedOffset);
	}
	
	void Update () {
        if (m_fOpen) {
            // m_uOpen moves between 0 and 1 at 1/slideTime per second; with the default 0.25 a
            // full slide takes a quarter second of world time.
            m_uOpen = Mathf.Min(1, m_uOpen + ClockState.Dt(ClockState.Clock.World) / slideTime);
        } else {
            m_uOpen = Mathf.Max(0, m_uOpen - ClockState.Dt(ClockState.Clock.World) / slideTime);
        }
        SetY(Mathf.Lerp(m_yOpen + closedOffset, m_yOpen, m_uOpen));
	}

    void SetY(float y) {
        Vector3 vPos = transform.localPosition;
        vPos.y = y;
        transform.localPosition = vPos;
    }
}
