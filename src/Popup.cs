/*
 * Shows a single dialog popup either beside the player's head or at a primed world position.
 * Callers stage a position and reference object with PrimePopup. When the dialog triggers,
 * OnTrigger adopts that object, depopulating first if the object changed or the script exited. It
 * then picks the background whose entryPoint matches the script context and places it. LateUpdate
 * repositions the popup every frame. Update starts a timeout when the player leaves the trigger or
 * moves, and ends the dialog once both the timeout and the minimum show time have passed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class Popup : Dialog
{
	/// <summary>
	/// Set in Awake and cleared in OnDestroy. Static members other than FIsScriptTriggered
	/// dereference it directly, so a Popup must exist when they are called.
	/// </summary>
	public static Popup instance { get; private set; }

	/// <summary>
	/// One look for the popup. entryPoint is matched against the script context's entry point, and
	/// headPositioning chooses placement beside the player instead of at the primed position.
	/// </summary>
	[Serializable]
	public struct Background
	{
		public string entryPoint;
		public GameObject artLeftSide;
        public RectOffset paddingLeftSide;
		public GameObject artRightSide;
        public RectOffset paddingRightSide;
        public bool headPositioning;
		/// <summary>
		/// Added to half the popup's width when offsetting it sideways from the player's head.
		/// </summary>
		public int xOffset;
		/// <summary>
		/// Raises the player's world position before projecting it to the UI.
		/// </summary>
		public float yOffset;
        public Vector2 minSize;
	}

	/// <summary>
	/// Seconds of world clock after the last exit or move event; ending also needs minShowTime
	/// since the trigger.
	/// </summary>
	[SerializeField] float timeout = 1f;
	[SerializeField] float minShowTime = 1f;
    public LayoutElement layoutElementFinal;
    public HorizontalOrVerticalLayoutGroup layoutGroupFinal;
    /// <summary>
    /// Hysteresis distance that stops the popup flipping sides while the player sits near the
    /// centre.
    /// </summary>
    public float sideSwitchSlack = 10f;
    /// <summary>
    /// Both are -1 while not set; m_tLastEvent &gt;= 0 means a timeout is running.
    /// </summary>
    double m_tTrigger = -1;
    double m_tLastEvent = -1;

    [SerializeField] Background[] backgrounds;

    /// <summary>
    /// Staged by PrimePopup and only copied into the live fields when OnTrigger runs.
    /// </summary>
    Vector3 m_posPrimed = Vector3.zero;
    Component m_objPrimed;
    bool m_fUntriggerOnMovementPrimed;

    Background m_bgCur;
    bool m_fUsingLeftBackground;

    Component m_objRef;

    bool m_fUntriggerOnMovement;
    bool m_fPlayerMoved;
    bool m_fScriptExited;
    /// <summary>
    /// Stays true until the next OnTrigger, even if the original object is primed again, and forces
    /// a depopulate then.
    /// </summary>
    bool m_fPrimedAnotherObject;

    // Public client API (mostly static).

    public static bool FIsScriptTriggered(string strScript)
    {
        // The script flags are per-stack not global.
        if (instance == null)
            return false;

        return instance.FIsScriptTriggeredInternal(strScript);
    }

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        instance = null;
    }

    public static void PrimePopup(Vector3 posWorld, Component objRef, bool fUntriggerOnMovement = false)
    {
        if (instance.m_objPrimed != objRef)
            instance.m_fPrimedAnotherObject = true;
        instance.m_posPrimed = posWorld;
        instance.m_objPrimed = objRef;
        instance.m_fUntriggerOnMovementPrimed = fUntriggerOnMovement;
    }

    // Try to dismiss the popup quietly; will fail if popup is currently visible for another object.
    public static bool FTryDismissPopupForObject(Component objRef)
    {
        // Succeeds only while triggered and only for the object currently primed.
        Popup popup = instance;

        // Basic sanity checks.
        if (objRef == null || objRef != popup.m_objPrimed || !popup.isTriggered)
            return false;

        instance.ForceUntrigger();
        return true;
    }

	public static void CloseAnyPopup()
	{
		Popup popup = instance;
		if( popup.isTriggered )
			popup.ForceUntrigger();
	}

    // Implementation.

    protected override void OnTrigger()
    {
        // Already showing for the same object, with no new priming and a live script, so nothing
        // is rebuilt.
        if (isTriggered && !m_fPrimedAnotherObject && m_objRef == m_objPrimed && !m_fScriptExited)
        {
            return;
        }

        if (m_fPrimedAnotherObject || m_objRef != m_objPrimed || m_fScriptExited)
        {
            m_objRef = m_objPrimed;

            // MInteractable will trigger/untrigger to update itself after we depopulate
            // and because those events will happen synchronously with (logically) 0 time
            // passing, the fie graphic will not have time to empty out.
            // Thus, we must rush the depopulation so it completes before the events fire.
            // This is intentional and required behavior.
            Depopulate();
        }

        m_fPrimedAnotherObject = false;

        m_fUntriggerOnMovement = m_fUntriggerOnMovementPrimed; // Ick, threading.
        // Captures the exit state at trigger time so a later trigger can detect a script that has
        // since exited.
        m_fScriptExited = m_context != null && m_context.isExited;

        // Marks the start of minShowTime and cancels any pending timeout.
        m_tTrigger = ClockState.T(ClockState.Clock.World);
        HaltTimeout();

		int idx = 0;
		string pchEntry = (m_context != null) ? m_context.entryPoint : null;
		// Starts at 1 so index 0 is the default. string.Equals lets a null entry point match a
		// background whose entryPoint is null.
		for (int i=1; i<backgrounds.Length; i++)
		{
			if( string.Equals( backgrounds[i].entryPoint, pchEntry ) )
			{
				idx = i;
				break;
			}
		}
		// Hides every background's art so only the side UpdatePosition enables is visible.
		for (int i=0; i<backgrounds.Length; i++)
		{
			Background bg = backgrounds[i];
			if (bg.artLeftSide != null)
				bg.artLeftSide.SetActive(false);
			if (bg.artRightSide != null)
				bg.artRightSide.SetActive(false);
		}
        // A copy of the struct; edits to backgrounds afterwards are not seen until the next
        // trigger.
        m_bgCur = backgrounds[idx];
        UpdatePosition(true);
        m_fPlayerMoved = false;
    }

    void UpdatePosition(bool fFirstTime)
    {
        // Head positioning follows the player every call; other backgrounds are only placed when
        // fFirstTime is true.
        if (m_bgCur.headPositioning)
        {
            if (PlayerController.instance == null)
                return;

            Vector3 posWorld = PlayerController.instance.transform.position;
            posWorld.y += m_bgCur.yOffset;

            Vector3 posUi = PosUIFromWorld(posWorld);

            RectTransform rtCanvas = transform as RectTransform;
            Vector3 posLocal = (transform.parent as RectTransform).InverseTransformPoint(posUi);

            // Example with slack 10: while on the left, it stays left until x <= -10, then needs x
            // > 10 to return. The first call uses 0.
            float dxSlack = fFirstTime ? 0 : (m_fUsingLeftBackground ? -sideSwitchSlack : +sideSwitchSlack);
            m_fUsingLeftBackground = posLocal.x > dxSlack;
            this.m_bgCur.artLeftSide.SetActive(m_fUsingLeftBackground);
            this.m_bgCur.artRightSide.SetActive(!m_fUsingLeftBackground);

            // Example: width 300 and xOffset 20 give 170, negated for the left background so the
            // popup sits left of the head.
            float dx = rtCanvas.sizeDelta.x * 0.5f + m_bgCur.xOffset;
            if (m_fUsingLeftBackground)
                dx = -dx;
            Vector3 posFinal = posLocal + new Vector3(dx, 0, 0);

            transform.localPosition = posFinal.Snap();

            GetComponent<VerticalLayoutGroup>().childAlignment = m_fUsingLeftBackground ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
        }
        else if (fFirstTime)
        {
            // Don't bring the tail in until it's time to compute head position (see above).
            m_fUsingLeftBackground = true;
            // Centres content and shows only the left art with no tail padding.
            VerticalLayoutGroup layout = GetComponent<VerticalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.padding.left = layout.padding.right = 0;
            this.m_bgCur.artLeftSide.SetActive(true);

            Vector3 posUi = PosUIFromWorld(m_posPrimed);
            RectTransform rtCanvas = transform.parent as RectTransform;
            posUi = rtCanvas.InverseTransformPoint(posUi);

            // Ensure popup is in bounds.
            Vector2 sizePopup = (transform.GetChild(0) as RectTransform).rect.size;
            Rect rect = rtCanvas.rect;
            Vector2 min = rect.min;
            min.x += sizePopup.x * 0.5f;
            Vector2 max = rect.max;
            max.x -= sizePopup.x * 0.5f;
            max.y -= sizePopup.y;
            posUi = Vector2.Max(min, Vector2.Min(posUi, max));

            transform.localPosition = posUi.Snap();
        }

        // Runs on every call, so padding and minimum size track the current side.
        layoutGroupFinal.padding = m_fUsingLeftBackground ? m_bgCur.paddingLeftSide : m_bgCur.paddingRightSide;
        layoutElementFinal.minWidth = m_bgCur.minSize.x;
        layoutElementFinal.minHeight = m_bgCur.minSize.y;
    }

    /// <summary> Helper to convert a spot in world-space to its equivalent UI position. </summary>
    Vector3 PosUIFromWorld(Vector3 posWorld)
    {
        // Uses the main camera when no world camera is set.
        Camera cam = UpRender.worldCamera != null ? UpRender.worldCamera : UpRender.mainCamera;
        Vector3 posSS = cam.WorldToViewportPoint(posWorld);
        RectTransform rtCanvas = GetComponentInParent<Canvas>().transform as RectTransform;
        Vector2 sizeCanvas = rtCanvas.sizeDelta;
        // Maps viewport 0..1 to coordinates centred on the canvas. Example: x 0.75 on a 1024-wide
        // canvas gives 256.
        Vector3 posUi = new Vector3((posSS.x - 0.5f) * sizeCanvas.x, (posSS.y - 0.5f) * sizeCanvas.y, 0);
        return rtCanvas.TransformPoint(posUi);
    }

    protected override void OnUntrigger()
    {
        // Drops the reference only while still triggered, so the next trigger counts as a new
        // object.
        if (isTriggered)
            m_objRef = null;
    }

    protected override void OnPostRunScript()
    {
        // If script doesn't close itself and there are no choices, exit default.
        if (m_context != null && !this.hasOptions)
            m_context.ForceExitScript();

        // Update portrait after changes.
        Canvas.ForceUpdateCanvases();
        // Repositions after the forced canvas update so layout sizes from the new content are
        // used.
        UpdatePosition(true);
        if (m_context == null || m_context.isExited)
            m_fScriptExited = true; // Ick, threading, when exit is triggered through the API.
    }

    public static void OnPlayerMoved()
    {
        instance.m_fPlayerMoved = true;
    }

    public static void OnPlayerExitTrigger()
    {
        // Starts the timeout immediately, without waiting for movement.
        instance.StartTimeout();
    }

    void StartTimeout()
    {
        instance.m_tLastEvent = ClockState.T(ClockState.Clock.World);
        // Clearing the reference makes Update treat movement as a dismiss and makes the next
        // trigger rebuild.
        instance.m_objRef = null;
    }

    void HaltTimeout()
    {
        instance.m_tLastEvent = -1;
    }

    protected override void Update()
    {
        base.Update();

        // While no timeout runs, movement is ignored if an object is held and movement-untrigger
        // is off; otherwise movement starts the timeout.
        if (m_tLastEvent < 0 && gameObject.activeSelf)
        {
            if (m_objRef != null && !m_fUntriggerOnMovement)
            {
                m_fPlayerMoved = false;
            }
            else if (m_fPlayerMoved)
            {
                StartTimeout();
            }
        }

        if (m_tLastEvent >= 0)
        {
            double tNow = ClockState.T(ClockState.Clock.World);
            // Example with both at 1: triggered at 10 and exited at 10.2, the dialog ends once the
            // clock passes 11.2.
            if (tNow - m_tLastEvent > timeout && tNow - m_tTrigger > minShowTime)
                EndDialog();
        }
    }

    void LateUpdate()
    {
        // Runs after Update so placement uses this frame's player position.
        UpdatePosition(false);
    }

    Rect RectWorld(RectTransform rt)
    {
        Rect rect = rt.rect;
        // Position goes through TransformPoint and size through TransformVector, so scale applies
        // to the size but translation does not.
        rect.position = rt.TransformPoint(rect.position);
        rect.size = rt.TransformVector(rect.size);
        return rect;
    }
}
