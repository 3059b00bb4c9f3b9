/*
 * Central input gate: a singleton MonoBehaviour, created on first use, that each frame works out
 * the keyboard modifier state, polls a Rewired player's buttons into a bit mask, turns that mask
 * into logical Key presses with auto-repeat, and picks the controller shown by GlyphTextures.
 * Callers read input through per-context properties such as player, ui, dialog and prompt. Each
 * property returns either a live proxy or one that reports nothing. The choice depends on push/pop
 * counters, the open-prompt count, a timed player lock and paused clocks. The live proxy checks
 * the gamepad-driven key sets first and then up to three keyboard bindings from
 * KeyMapping.current. Push and pop calls are meant to be paired, and pops clamp at zero.
 */
#define VERBOSE

using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public class Controls : MonoBehaviour
{
	/// <summary>
	/// Returned by a context property when that context is blocked, so callers can query keys
	/// without checking permission first; every query reports not pressed and clears fGamepad.
	/// </summary>
	private class NoInputProxy : InputProxy
	{
		public bool GetKey( Key key )
		{
			return false;
		}

		public bool GetKey( Key key, MetaKey metakey )
		{
			return false;
		}

		public bool GetKeyDown( Key key )
		{
			return false;
		}

		public bool GetKeyDown( Key key, MetaKey metakey )
		{
			return false;
		}

		public bool GetKeyExtra( Key key, out bool fGamepad )
		{
			fGamepad = false;
			return false;
		}

		public bool GetKeyDownExtra( Key key, out bool fGamepad )
		{
			fGamepad = false;
			return false;
		}


		public bool GetKeycode( KeyCode key )
		{
			return false;
		}

		public bool GetKeycode( KeyCode key, MetaKey metakey )
		{
			return false;
		}

		public bool GetKeycodeDown( KeyCode key )
		{
			return false;
		}

		public bool GetKeycodeDown( KeyCode key, MetaKey metakey )
		{
			return false;
		}


		public bool anyKeyDown
		{
			get { return false; }
		}
	}

	/// <summary>
	/// Live input for an allowed context. Logical Key queries look first at the sets filled by
	/// UpdatePlatformControls and then at the keyboard through three binding slots. KeyCode queries
	/// read Unity Input directly and compare against the current metaKeyState.
	/// </summary>
	private class AllInputProxy : InputProxy
	{
		public bool GetKey( Key key )
		{
			if ( instance.GetKeyPlatform( key ) )
				return true;

			// The keyboard fallback passes Any, so a binding still fires while Shift or Control is
			// held.
			return GetKey( key, MetaKey.Any );
		}

		public bool GetKey( Key key, MetaKey metakey )
		{
			// Tries binding slots 0 to 2 and stops at the first one held with the requested
			// modifier state.
			for ( int ikeymap = 0 ; ikeymap < 3 ; ikeymap++ )
			{
				KeyCode keycode = KeyMapping.Keycode( key, ikeymap );
				if ( GetKeycode( keycode, metakey ) )
					return true;
			}
			return false;
		}

		public bool GetKeyDown( Key key )
		{
			if ( instance.GetKeyDownPlatform( key ) )
				return true;

			return GetKeyDown( key, MetaKey.Any );
		}

		public bool GetKeyDown( Key key, MetaKey metakey )
		{
			for ( int ikeymap = 0 ; ikeymap < 3 ; ikeymap++ )
			{
				KeyCode keycode = KeyMapping.Keycode( key, ikeymap );
				if ( GetKeycodeDown( keycode, metakey ) )
					return true;
			}
			return false;
		}

		/// <summary>
		/// fGamepad is true only when the platform set answered; a keyboard match returns true with
		/// fGamepad false.
		/// </summary>
		public bool GetKeyExtra( Key key, out bool fGamepad )
		{
			if ( instance.GetKeyPlatform( key ) )
			{
				fGamepad = true;
				return true;
			}

			fGamepad = false;
			return GetKey( key, MetaKey.Any );
		}

		public bool GetKeyDownExtra( Key key, out bool fGamepad )
		{
			if ( instance.GetKeyDownPlatform( key ) )
			{
				fGamepad = true;
				return true;
			}

			fGamepad = false;
			return GetKeyDown( key, MetaKey.Any );
		}


		public bool GetKeycode( KeyCode keycode )
		{
			// None demands that no modifier be held, apart from one the key itself is: while Shift
			// is held, GetKeycode(KeyCode.A) is false.
			return GetKeycode( keycode, MetaKey.None );
		}

		public bool GetKeycode( KeyCode key, MetaKey metakey )
		{
			// Holding a modifier key changes metaKeyState itself, so the required state is widened
			// to include it. Example: GetKeycode(LeftShift, None) becomes a request for Shift,
			// which matches when left shift alone is held.
			metakey = MetakeyIncludeMetaKeycode( metakey, key );
			if ( Input.GetKey( key ) && FHasMetaKey( metakey ) )
				return true;

			return false;
		}

		public bool GetKeycodeDown( KeyCode key )
		{
			return GetKeycodeDown( key, MetaKey.Any );
		}

		public bool GetKeycodeDown( KeyCode key, MetaKey metakey )
		{
			metakey = MetakeyIncludeMetaKeycode( metakey, key );
			if ( Input.GetKeyDown( key ) && FHasMetaKey( metakey ) )
				return true;

			return false;
		}


		private bool FHasMetaKey( MetaKey metakey )
		{
			// Exact match unless Any: a request for Shift fails while both shifts are held,
			// because Update then reports BothShifts, and it also fails while Control is held.
			return metakey == MetaKey.Any || instance.metaKeyState == metakey;
		}

		private MetaKey MetakeyIncludeMetaKeycode( MetaKey metakey, KeyCode keycode )
		{
			switch ( metakey )
			{
			case MetaKey.Shift:
			// A Control key with BothShifts also maps to ControlAndShift, matching Update, where
			// Control with any shift gives ControlAndShift.
			case MetaKey.BothShifts:
				if ( keycode == KeyCode.LeftControl || keycode == KeyCode.RightControl )
					return MetaKey.ControlAndShift;
				else
					return metakey;

			case MetaKey.Control:
				if ( keycode == KeyCode.LeftShift || keycode == KeyCode.RightShift )
					return MetaKey.ControlAndShift;
				else
					return metakey;

			case MetaKey.None:
				if ( keycode == KeyCode.LeftShift || keycode == KeyCode.RightShift )
					return MetaKey.Shift;
				else if ( keycode == KeyCode.LeftControl || keycode == KeyCode.RightControl )
					return MetaKey.Control;
				else
					return metakey;

			default:
				return metakey;
			}
		}


		public bool anyKeyDown
		{
			// Reads only the platform flag, which UpdatePlatformControls sets on a new gamepad
			// press or on a keyboard or mouse press.
			get { return instance.anyKeyDownPlatform; }
		}
	}


	/// <summary>
	/// Update computes one of these each frame as the modifier state; as a request value, Any skips
	/// the modifier check.
	/// </summary>
	public enum MetaKey
	{
		None,
		Any,
		Shift,
		Control,
		BothShifts,
		ControlAndShift,
	}


	// if you add more of these, you MUST update the Max field!
	public enum ControlClass
	{
		Player,
		UI,
		Dialog,
		Prompt,
		Dev,
		UnityDev,
		Max,
	}


	public interface InputProxy
	{
		bool GetKey( Key key );                  // allow common platform keys (gamepad etc)
		bool GetKey( Key key, MetaKey metakey );
		bool GetKeyDown( Key key );
		bool GetKeyDown( Key key, MetaKey metakey );
		bool GetKeyExtra( Key key, out bool fGamepad );
		bool GetKeyDownExtra( Key key, out bool fGamepad );

		// These are now only intended for the player keymapping dialog, to add actual keycodes
		bool GetKeycode( KeyCode key );
		bool GetKeycode( KeyCode key, MetaKey metakey );
		bool GetKeycodeDown( KeyCode key );
		bool GetKeycodeDown( KeyCode key, MetaKey metakey );

		bool anyKeyDown { get; }
	}

	/// <summary>
	/// Auto-repeat timing in seconds on the Dialog clock: the first repeat comes 0.25 after the
	/// press, then one every 0.15.
	/// </summary>
	private const float KEY_REPEAT_DELAY = 0.25f;
	private const float KEY_REPEAT_INTERVAL = 0.15f;

	private static Controls s_controls;

	/// <summary>
	/// World-clock time at which the timed player lock ends; -1 when no timer is running.
	/// </summary>
	private double m_tUninhibitPlayer = -1;
	private bool m_fInhibitPlayerKeysOnTimer;
	/// <summary>
	/// Push/pop counters indexed by ControlClass; a nonzero count blocks that class.
	/// </summary>
	private int[] m_aCInhibit;
	/// <summary>
	/// Number of open prompts; while nonzero, prompt keys are allowed and player, UI and dialog
	/// keys are blocked.
	/// </summary>
	private int m_cPrompt;
	private int m_cIgnoreGamepad;
	/// <summary>
	/// Real time since the last keyboard or gamepad input; Update adds to it and
	/// UpdatePlatformControls zeroes it.
	/// </summary>
	private double m_dTLastInput = 0;
	private NoInputProxy m_noinput = new NoInputProxy();
	private AllInputProxy m_allinput = new AllInputProxy();
	/// <summary>
	/// Whether any of the low sixteen gamepad bits was held on the previous gamepad update, used
	/// for edge detection.
	/// </summary>
	private bool m_fWasAnyKeyDown = false;

	/// <summary>
	/// Dialog-clock time of the current gamepad update, the base for repeat deadlines.
	/// </summary>
	private double m_tKeyUpdate = -1;
	private HashSet<Key> m_setKey = new HashSet<Key>();                    // keys currently pressed
	private HashSet<Key> m_setKeyDown = new HashSet<Key>();                // just pressed
	/// <summary>
	/// Next repeat time for each held key that repeats; keys set without repeat never appear here.
	/// </summary>
	private Dictionary<Key, double> m_mpKeyNextRepeatTime = new Dictionary<Key, double>();

	/// <summary>
	/// Maps a Rewired action id to a gamepad element; built once, on the first platform update.
	/// </summary>
	private Dictionary<int, CommonElement> m_mpActionidComel;
	private Dictionary<CommonElement, int> m_mpComelActionid;

	private Rewired.Controller m_controllerLast;
	/// <summary>
	/// Set once a non-null controller has been chosen; until then every SetController call goes
	/// through.
	/// </summary>
	private bool m_fEverSetController;



	/// <summary>
	/// Resolves the player's stored map name, falling back to a default, and writes back the name
	/// actually used so the stored name matches the active map.
	/// </summary>
	public static void InitializeKeyMappings()
	{
		string strKeyMappingMpgraciass = MPlayer.instance.keymapping;
		string strNameFinal;
		KeyMapping.current = MKeyMapping.KeymapFindOrGetDefault( strKeyMappingMpgraciass, out strNameFinal );
		Log( "Controls: player keymap is [" + strKeyMappingMpgraciass + "], MKeyMapping gave back [" + strNameFinal + "]" );
		MPlayer.instance.keymapping = strNameFinal;
	}

	/// <summary>
	/// Saves the name of the map actually set, which may differ from strName if KeymapFind resolves
	/// it to another map.
	/// </summary>
	public static void SetKeyMapping( string strName )
	{
		KeyMapping.current = MKeyMapping.KeymapFind( strName );
		MPlayer.instance.keymapping = KeyMapping.current.name;
	}

	/// <summary>
	/// The range checks rely on Alpha0 to Alpha9 and Keypad0 to Keypad9 being contiguous in Unity's
	/// KeyCode.
	/// </summary>
	public static bool FIsReservedKeycode( KeyCode keycode )
	{
		if ( keycode == KeyCode.Escape )    // needed for pause menu and closing other kinds of menus
			return true;

		// can't conflict with the dev combat num keys
		if ( keycode >= KeyCode.Alpha0 && keycode <= KeyCode.Alpha9 )
			return true;

		// not allowing the keypad number keys either
		if ( keycode >= KeyCode.Keypad0 && keycode <= KeyCode.Keypad9 )
			return true;

		return false;
	}

	#region Properties

	/// <summary>
	/// Each context property picks the live or empty proxy on every read, so a stored reference
	/// keeps whichever proxy was current when it was read.
	/// </summary>
	public static InputProxy player
	{
		get { return allowPlayerKeys ? instance.m_allinput : instance.m_noinput; }
	}

	public static InputProxy ui
	{
		get { return allowUIKeys ? instance.m_allinput : instance.m_noinput; }
	}

	public static InputProxy dialog
	{
		get { return allowDialogKeys ? instance.m_allinput : instance.m_noinput; }
	}

	public static InputProxy prompt
	{
		get { return allowPromptKeys ? instance.m_allinput : instance.m_noinput; }
	}

	/// <summary>
	/// Ignores every inhibit counter, prompt and clock pause.
	/// </summary>
	public static InputProxy actual
	{
		get { return instance.m_allinput; }
	}

	public static InputProxy dev
	{
		get { return allowDevKeys ? instance.m_allinput : instance.m_noinput; }
	}

	public static InputProxy unitydev
	{
		get { return allowUnityDevKeys ? instance.m_allinput : instance.m_noinput; }
	}

	/// <summary>
	/// Created on a new GameObject on first use; Unity runs Awake while the component is added, so
	/// m_aCInhibit exists before the first allow check.
	/// </summary>
	public static Controls instance
	{
		get
		{
			if ( s_controls == null )
			{
				GameObject gameObject = new GameObject( "controls", typeof( Controls ) );
				s_controls = gameObject.GetComponent<Controls>();
			}
			return s_controls;
		}
	}

	public MetaKey metaKeyState { get; private set; }

	public static double timeSinceLastInput
	{
		get { return instance.m_dTLastInput; }
	}

	/// <summary>
	/// Blocked by an open prompt, the timed lock, the Player counter, or a paused World clock.
	/// </summary>
	public static bool allowPlayerKeys
	{
		get
		{
			if ( instance.m_cPrompt > 0 )
				return false;

			if ( instance.m_fInhibitPlayerKeysOnTimer )
				return false;

			if ( instance.m_aCInhibit[(int)ControlClass.Player] > 0 )
				return false;

			if ( ClockState.IsPaused( ClockState.Clock.World ) )
				return false;

			return true;
		}
	}

	public static void PushDisablePlayerKeys()
	{
		instance.PushInhibit( ControlClass.Player );
	}

	/// <summary>
	/// Only moves the deadline later: at World time 100 with a deadline of 103, a call with dT 1
	/// gives 101 and the deadline stays 103. The timer is separate from the counter, so
	/// PopDisablePlayerKeys does not end it.
	/// </summary>
	public static void PushDisablePlayerKeys( float dT )
	{
		double tNew = ClockState.T( ClockState.Clock.World ) + dT;
		if ( tNew > instance.m_tUninhibitPlayer )
			instance.m_tUninhibitPlayer = tNew;

		instance.m_fInhibitPlayerKeysOnTimer = true;
	}

	public static void PopDisablePlayerKeys()
	{
		instance.PopInhibit( ControlClass.Player );
	}

	/// <summary>
	/// Reflects only the timed lock, not the counter, prompts or clock pause.
	/// </summary>
	public static bool isPlayerInputDisabled
	{
		get { return instance.m_fInhibitPlayerKeysOnTimer; }
	}

	public static bool allowUIKeys
	{
		get
		{
			if ( instance.m_cPrompt > 0 )
				return false;

			if ( instance.m_aCInhibit[(int)ControlClass.UI] > 0 )
				return false;

			// for the moment, UI and dialog share a clock...
			if ( ClockState.IsPaused( ClockState.Clock.Dialog ) )
				return false;

			return true;
		}
	}

	public static void PushDisableUIKeys()
	{
		instance.PushInhibit( ControlClass.UI );
	}

	public static void PopDisableUIKeys()
	{
		instance.PopInhibit( ControlClass.UI );
	}

	public static bool allowDialogKeys
	{
		get
		{
			if ( instance.m_cPrompt > 0 )
				return false;

			if ( instance.m_aCInhibit[(int)ControlClass.Dialog] > 0 )
				return false;

			// for the moment, UI and dialog share a clock...
			if ( ClockState.IsPaused( ClockState.Clock.Dialog ) )
				return false;

			return true;
		}
	}

	public static void PushDisableDialogKeys()
	{
		instance.PushInhibit( ControlClass.Dialog );
	}

	public static void PopDisableDialogKeys()
	{
		instance.PopInhibit( ControlClass.Dialog );
	}

	/// <summary>
	/// The reverse of the other contexts: allowed only while at least one prompt is open.
	/// </summary>
	public static bool allowPromptKeys
	{
		get
		{
			if ( instance.m_aCInhibit[(int)ControlClass.Prompt] > 0 )
				return false;

			// for the moment, UI and dialog share a clock...
			if ( ClockState.IsPaused( ClockState.Clock.Dialog ) )
				return false;

			if ( instance.m_cPrompt == 0 )
				return false;

			return true;
		}
	}

	public static void PushDisablePromptKeys()
	{
		instance.PushInhibit( ControlClass.Prompt );
	}

	public static void PopDisablePromptKeys()
	{
		instance.PopInhibit( ControlClass.Prompt );
	}

	public static void PushPrompt()
	{
		instance.PushPromptInternal();
	}

	public static void PopPrompt()
	{
		instance.PopPromptInternal();
	}

	/// <summary>
	/// Returns false whatever the Dev counter holds, so dev always yields the empty proxy; push and
	/// pop still change the counter.
	/// </summary>
	public static bool allowDevKeys
	{
		get { return false; }
	}

	public static void PushDisableDevKeys()
	{
		instance.PushInhibit( ControlClass.Dev );
	}

	public static void PopDisableDevKeys()
	{
		instance.PopInhibit( ControlClass.Dev );
	}

	public static bool allowUnityDevKeys
	{
		// Same as allowDevKeys: unitydev always yields the empty proxy.
		get { return false; }
	}

	public static void PushDisableUnityDevKeys()
	{
		instance.PushInhibit( ControlClass.UnityDev );
	}

	public static void PopDisableUnityDevKeys()
	{
		instance.PopInhibit( ControlClass.UnityDev );
	}

	/// <summary>
	/// Max and any other value report disabled.
	/// </summary>
	public static bool FIsControlClassEnabled( ControlClass cls )
	{
		switch ( cls )
		{
		case ControlClass.Player:
			return allowPlayerKeys;

		case ControlClass.UI:
			return allowUIKeys;

		case ControlClass.Dialog:
			return allowDialogKeys;

		case ControlClass.Prompt:
			return allowPromptKeys;

		case ControlClass.Dev:
			return allowDevKeys;

		case ControlClass.UnityDev:
			return allowUnityDevKeys;

		default:
			return false;
		}
	}

	public static void PushIgnoreGamepad()
	{
		instance.m_cIgnoreGamepad++;
	}

	public static void PopIgnoreGamepad()
	{
		// An unmatched pop logs an error and leaves the count at zero instead of going negative.
		if ( instance.m_cIgnoreGamepad <= 0 )
		{
			LogError( "Got a PopIgnoreGamepad with no matching PushIgnoreGamepad!" );
			instance.m_cIgnoreGamepad = 0;
		}
		else
		{
			instance.m_cIgnoreGamepad--;
		}
	}

	#endregion

	#region Instance Methods

	private void PushInhibit( ControlClass cls )
	{
		m_aCInhibit[(int)cls]++;
	}

	private void PopInhibit( ControlClass cls )
	{
		// Clamping at zero means an extra pop is forgotten: a pop at 0 stays 0, and the next push
		// disables the class again.
		m_aCInhibit[(int)cls]--;
		if ( m_aCInhibit[(int)cls] < 0 )
			m_aCInhibit[(int)cls] = 0;
	}

	private void PushPromptInternal()
	{
		m_cPrompt++;

	}

	private void PopPromptInternal()
	{
		m_cPrompt--;
		if ( m_cPrompt < 0 )
			m_cPrompt = 0;
	}

	private void Awake()
	{
		// One counter per ControlClass value; Max sizes the array, so a class placed before Max
		// gets a slot.
		m_aCInhibit = new int[(int)ControlClass.Max];
	}

	private void Update()
	{
		// UpdatePlatformControls, called at the end of this method, zeroes this again on input.
		m_dTLastInput += ClockState.Dt( ClockState.Clock.Realtime );

		// update control state
		bool fLeftShiftDown = Input.GetKey( KeyCode.LeftShift );
		bool fRightShiftDown = Input.GetKey( KeyCode.RightShift );
		// Control takes precedence: Control with either shift is ControlAndShift, so BothShifts is
		// reported only without Control.
		if ( Input.GetKey( KeyCode.LeftControl ) || Input.GetKey( KeyCode.RightControl ) )
		{
			if ( fLeftShiftDown | fRightShiftDown )
				metaKeyState = MetaKey.ControlAndShift;
			else
				metaKeyState = MetaKey.Control;
		}
		else if ( fLeftShiftDown & fRightShiftDown )
		{
			metaKeyState = MetaKey.BothShifts;
		}
		else if ( fLeftShiftDown | fRightShiftDown )
		{
			metaKeyState = MetaKey.Shift;
		}
		else
		{
			metaKeyState = MetaKey.None;
		}

		// check if we expired the player key inhibit
		if ( m_fInhibitPlayerKeysOnTimer )
		{
			// Ends the timed lock once World time reaches the deadline.
			if ( ClockState.T( ClockState.Clock.World ) >= m_tUninhibitPlayer )
			{
				m_tUninhibitPlayer = -1;
				m_fInhibitPlayerKeysOnTimer = false;
			}
		}

		// Modifier state and gamepad key sets are both refreshed here, once per frame.
		UpdatePlatformControls();
	}

	private void SetDownWithRepeat( Key key, bool fDown )
	{
		SetDownInternal( key, fDown, true );
	}

	private void SetDownNoRepeat( Key key, bool fDown )
	{
		SetDownInternal( key, fDown, false );
	}

	/// <summary>
	/// Only a change from up to down records a press: Add returns false for a key already held, so
	/// holding gives no further down events except through repeat. Release drops the key and its
	/// repeat schedule, but its down flag stays until the next clear.
	/// </summary>
	private void SetDownInternal( Key key, bool fDown, bool fRepeat )
	{
		if ( fDown )
		{
			if ( m_setKey.Add( key ) )
			{
				m_setKeyDown.Add( key );
				if ( fRepeat )
				{
					m_mpKeyNextRepeatTime[key] = m_tKeyUpdate + KEY_REPEAT_DELAY;
				}
			}
		}
		else
		{
			m_setKey.Remove( key );
			m_mpKeyNextRepeatTime.Remove( key );
		}
	}

	/// <summary>
	/// Due deadlines are gathered first because the dictionary cannot be written while it is
	/// enumerated. Each next deadline advances from the old deadline, not from now: pressed at
	/// 10.0, repeats fall at 10.25, 10.40, 10.55. After a long frame the key catches up one event
	/// per update.
	/// </summary>
	private void UpdateKeyRepeat()
	{
		List<KeyValuePair<Key, double>> listToSet = null;

		foreach ( KeyValuePair<Key, double> kvp in m_mpKeyNextRepeatTime )
		{
			if ( kvp.Value <= m_tKeyUpdate )
			{
				if ( listToSet == null )
					listToSet = new List<KeyValuePair<Key, double>>();
				listToSet.Add( kvp );
			}
		}

		if ( listToSet != null )
		{
			foreach ( KeyValuePair<Key, double> kvp in listToSet )
			{
				m_setKeyDown.Add( kvp.Key );
				m_mpKeyNextRepeatTime[kvp.Key] = kvp.Value + KEY_REPEAT_INTERVAL;
			}
		}
	}

	private void UpdateButtonsCommon( CommonElement buttons )
	{
		// Down flags last one gamepad update: cleared here, then refilled by new presses and
		// repeats.
		m_tKeyUpdate = ClockState.T( ClockState.Clock.Dialog );

		m_setKeyDown.Clear();

		// anyKeyDown pressed
		int ibuttonHighest = 16;
		// (1 << 16) - 1 is 0xFFFF, bits 0 to 15: face, stick-click, shoulder, trigger, Plus, Minus
		// and d-pad buttons. Stick directions do not count.
		bool fAnyKeyDown = ( buttons & (CommonElement)( (1 << ibuttonHighest) - 1 ) ) != 0;
		// True only on the first update on which such a button is held: pressing A gives true, and
		// holding it gives false on the next update, even if a second button is added.
		if ( m_fWasAnyKeyDown )
		{
			anyKeyDownPlatform = false;
		}
		else if ( fAnyKeyDown )
		{
			anyKeyDownPlatform = true;
		}
		else
		{
			anyKeyDownPlatform = false;
		}
		m_fWasAnyKeyDown = fAnyKeyDown;

		// The d-pad and left stick share each direction, driving combat action, map scroll, dialog
		// option and UI navigation keys together.
		bool fLeft = ( buttons & ( CommonElement.Left | CommonElement.StickLLeft ) ) != 0;
		bool fRight = ( buttons & ( CommonElement.Right | CommonElement.StickLRight ) ) != 0;
		bool fDown = ( buttons & ( CommonElement.Down | CommonElement.StickLDown ) ) != 0;
		bool fUp = ( buttons & ( CommonElement.Up | CommonElement.StickLUp ) ) != 0;

		SetDownWithRepeat( Key.Combat_Action_Left, fLeft );
		SetDownNoRepeat( Key.Map_ScrollLeft, fLeft );
		SetDownWithRepeat( Key.UI_Left, fLeft );

		SetDownWithRepeat( Key.Combat_Action_Right, fRight );
		SetDownNoRepeat( Key.Map_ScrollRight, fRight );
		SetDownWithRepeat( Key.UI_Right, fRight );

		SetDownWithRepeat( Key.Combat_Action_Down, fDown );
		SetDownNoRepeat( Key.Map_ScrollDown, fDown );
		SetDownNoRepeat( Key.Dialog_OptionDown, fDown );
		SetDownWithRepeat( Key.UI_Down, fDown );

		SetDownWithRepeat( Key.Combat_Action_Up, fUp );
		SetDownNoRepeat( Key.Map_ScrollUp, fUp );
		SetDownNoRepeat( Key.Dialog_OptionUp, fUp );
		SetDownWithRepeat( Key.UI_Up, fUp );

		bool fStickRLeft = ( buttons & CommonElement.StickRLeft ) != 0;
		bool fStickRRight = ( buttons & CommonElement.StickRRight ) != 0;
		bool fStickRDown = ( buttons & CommonElement.StickRDown ) != 0;
		bool fStickRUp = ( buttons & CommonElement.StickRUp ) != 0;

		// Movement takes the d-pad, the left stick or the right stick; the right stick also
		// scrolls UI, moves combat targets, scrolls dialog and zooms the map.
		SetDownNoRepeat( Key.Movement_Right, fRight | fStickRRight );
		SetDownNoRepeat( Key.Movement_Left, fLeft || fStickRLeft );
		SetDownNoRepeat( Key.Movement_Down, ( fDown || fStickRDown ) );
		SetDownNoRepeat( Key.Movement_Up, fUp || fStickRUp );

		SetDownWithRepeat( Key.UI_ScrollLeft, fStickRLeft );
		SetDownWithRepeat( Key.UI_ScrollRight, fStickRRight );
		SetDownWithRepeat( Key.UI_ScrollDown, fStickRDown );
		SetDownWithRepeat( Key.UI_ScrollUp, fStickRUp );

		SetDownWithRepeat( Key.Combat_Target_Left, fStickRLeft );
		SetDownWithRepeat( Key.Combat_Target_Right, fStickRRight );
		SetDownWithRepeat( Key.Combat_Target_Down, fStickRDown );
		SetDownWithRepeat( Key.Combat_Target_Up, fStickRUp );

		SetDownNoRepeat( Key.Dialog_ScrollDown, fStickRDown );
		SetDownNoRepeat( Key.Dialog_ScrollUp, fStickRUp );

		SetDownNoRepeat( Key.Map_ZoomIn, fStickRUp );
		SetDownNoRepeat( Key.Map_ZoomOut, fStickRDown );

		// now do the buttons
		bool fA = ( buttons & CommonElement.A ) != 0;
		bool fB = ( buttons & CommonElement.B ) != 0;
		bool fX = ( buttons & CommonElement.X ) != 0;
		bool fY = ( buttons & CommonElement.Y ) != 0;
		bool fPlus = ( buttons & CommonElement.Plus ) != 0;
		bool fMinus = ( buttons & CommonElement.Minus ) != 0;
		bool fL = ( buttons & CommonElement.L ) != 0;
		bool fR = ( buttons & CommonElement.R ) != 0;
		bool fZL = ( buttons & CommonElement.ZL ) != 0;
		bool fZR = ( buttons & CommonElement.ZR ) != 0;

		// One button feeds several keys at once, for example A for confirm, map select, the first
		// dialog button and combat action; each context reads its own Key.
		SetDownNoRepeat( Key.Movement_Jump, fX );
		SetDownNoRepeat( Key.UI_Confirm, fA );
		SetDownNoRepeat( Key.UI_Sort, fX );

		SetDownNoRepeat( Key.Menus_ShowHideOverlay, fY );
		SetDownNoRepeat( Key.Menus_Map, fMinus || fZL );
		SetDownNoRepeat( Key.Menus_Inventory, fPlus || fZR );
		SetDownNoRepeat( Key.Menus_CharacterSheet, fL );
		SetDownNoRepeat( Key.Menus_Options, fR );
		SetDownNoRepeat( Key.Menus_CloseMenu, fB );

		SetDownNoRepeat( Key.Map_Select, fA );
		SetDownNoRepeat( Key.Map_Wander, fX );

		SetDownNoRepeat( Key.Dialog_Button_1, fA );
		SetDownNoRepeat( Key.Dialog_Button_2, fB );

		SetDownNoRepeat( Key.Combat_Action, fA );
		SetDownNoRepeat( Key.Combat_Options, fR );

		SetDownNoRepeat( Key.UI_LeftTrigger, fZL );
		SetDownNoRepeat( Key.UI_RightTrigger, fZR );

		// Runs after the new presses, and a fresh press has already scheduled its first repeat
		// 0.25 ahead, so it does not repeat on the same update.
		UpdateKeyRepeat();
	}

	private bool GetKeyPlatform( Key key )
	{
		return m_setKey.Contains( key );
	}

	private bool GetKeyDownPlatform( Key key )
	{
		return m_setKeyDown.Contains( key );
	}

	private bool anyKeyDownPlatform { get; set; }

	private void UpdatePlatformControls()
	{
		// Keys are the Rewired action ids passed to GetButton below; ids 20 to 22 are not mapped,
		// and the LeftSL to RightSR elements have no action.
		if ( m_mpActionidComel == null )
		{
			m_mpActionidComel = new Dictionary<int, CommonElement>();
			m_mpActionidComel[0] = CommonElement.A;
			m_mpActionidComel[1] = CommonElement.B;
			m_mpActionidComel[2] = CommonElement.X;
			m_mpActionidComel[3] = CommonElement.Y;
			m_mpActionidComel[4] = CommonElement.StickL;
			m_mpActionidComel[5] = CommonElement.StickR;
			m_mpActionidComel[6] = CommonElement.L;
			m_mpActionidComel[7] = CommonElement.R;
			m_mpActionidComel[8] = CommonElement.ZL;
			m_mpActionidComel[9] = CommonElement.ZR;
			m_mpActionidComel[10] = CommonElement.Plus;
			m_mpActionidComel[11] = CommonElement.Minus;
			m_mpActionidComel[12] = CommonElement.Left;
			m_mpActionidComel[15] = CommonElement.Up;
			m_mpActionidComel[14] = CommonElement.Right;
			m_mpActionidComel[13] = CommonElement.Down;
			m_mpActionidComel[16] = CommonElement.StickLLeft;
			m_mpActionidComel[17] = CommonElement.StickLUp;
			m_mpActionidComel[18] = CommonElement.StickLRight;
			m_mpActionidComel[19] = CommonElement.StickLDown;
			m_mpActionidComel[23] = CommonElement.StickRLeft;
			m_mpActionidComel[24] = CommonElement.StickRUp;
			m_mpActionidComel[25] = CommonElement.StickRRight;
			m_mpActionidComel[26] = CommonElement.StickRDown;

			m_mpComelActionid = new Dictionary<CommonElement, int>();
			foreach ( KeyValuePair<int, CommonElement> kvp in m_mpActionidComel )
				m_mpComelActionid[kvp.Value] = kvp.Key;
		}

		CommonElement buttons = CommonElement.None;
		// Keyboard activity means Escape, or any bound slot that is set and pressed this frame;
		// the search stops at the first hit.
		bool fKeyboardAny = Input.GetKeyDown( KeyCode.Escape );
		if ( !fKeyboardAny && KeyMapping.current.keys != null)
		{
			foreach ( KeyMapping.KeyInfo info in KeyMapping.current.keys )
			{
				if (info.keyMapped1 != KeyCode.None && Input.GetKeyDown(info.keyMapped1))
				{
					fKeyboardAny = true;
					break;
				}
				if (info.keyMapped2 != KeyCode.None && Input.GetKeyDown(info.keyMapped2))
				{
					fKeyboardAny = true;
					break;
				}
				if (info.keyMapped3 != KeyCode.None && Input.GetKeyDown(info.keyMapped3))
				{
					fKeyboardAny = true;
					break;
				}
			}
		}

		// Ignoring the gamepad clears the down flags and leaves gamepad keys and controller
		// unchanged.
		if ( m_cIgnoreGamepad > 0 )
		{
			m_setKeyDown.Clear();
			return;
		}

		// Without Rewired the controller drops to keyboard mode and the gamepad key sets are left
		// as they were.
		if ( !Rewired.ReInput.isReady )
		{
			SetController( null );
			return;
		}

		Rewired.Player player0 = Rewired.ReInput.players.GetPlayer( 0 );
		// Each held action ORs its element bit into buttons.
		foreach ( KeyValuePair<int, CommonElement> kvp in m_mpActionidComel )
		{
			if ( player0.GetButton( kvp.Key ) )
				buttons |= kvp.Value;
		}

		UpdateButtonsCommon( buttons );

		// Any held key or gamepad element, stick directions included, resets the idle time.
		if ( Input.anyKey || (long)buttons != 0 )
		{
			m_dTLastInput = 0;
		}

		Rewired.Controller controller;
		// Controller choice, in order. While dialog keys are blocked, keep the last controller and
		// suppress any-key reporting. Gamepad input switches to the last active gamepad. A key or
		// mouse press switches to keyboard mode and also counts as any key down. A still-connected
		// last controller is kept. On first use the first joystick is taken; otherwise there is
		// none.
		if ( !allowDialogKeys )
		{
			controller = m_controllerLast;
			anyKeyDownPlatform = false;
		}
		else if ( (long)buttons != 0 )
		{
			controller = player0.controllers.GetLastActiveController( );
		}
		else if ( fKeyboardAny || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2) )
		{
			controller = null;
			anyKeyDownPlatform = true;
		}
		else if ( m_controllerLast != null && m_controllerLast.isConnected )
		{
			controller = m_controllerLast;
		}
		else if ( !m_fEverSetController && player0.controllers.joystickCount > 0 )
		{
			// initialize using the first recognized joystick
			controller = player0.controllers.Joysticks[0];
		}
		else
		{
			controller = null;
		}

		SetController( controller );
	}

	private void SetController( Rewired.Controller controller )
	{
		// Acts on a change, or on every call before a non-null controller has ever been set, so
		// GlyphTextures keeps receiving null until a controller appears.
		if ( controller != m_controllerLast || !m_fEverSetController )
		{
			LogController( "Switching joysticks, " + ( m_controllerLast == null ? "null" : m_controllerLast.name ) + " to " + ( controller == null ? "null" : controller.name ) );
			m_controllerLast = controller;
			if ( controller != null )
				m_fEverSetController = true;
			GlyphTextures.SetController( m_controllerLast );
		}
	}

	/// <summary>
	/// Does not create the instance; before one exists this does nothing.
	/// </summary>
	public static void SetNoController()
	{
		if ( s_controls != null )
		{
			s_controls.SetController( null );
		}
	}

	/// <summary>
	/// Compiled in only while VERBOSE is defined, as it is at the top of this file; otherwise the
	/// calls and the building of their arguments are dropped.
	/// </summary>
	[Conditional( "VERBOSE" )]
	private static void Log( string str )
	{
		UnityEngine.Debug.Log( "[controls] " + str );
	}

	private static void LogError( string str )
	{
		UnityEngine.Debug.LogError( "[controls] " + str );
	}

	/// <summary>
	/// Calls are kept only where VERBOSE_CONTROLLER is defined; this file defines only VERBOSE.
	/// </summary>
	[Conditional( "VERBOSE_CONTROLLER" )]
	private static void LogController( string str )
	{
		UnityEngine.Debug.Log( "[controls - controller] " + str );
	}

	#endregion

	// when you add more actions, you also need to modify UpdatePlatformControls
	private enum CommonElement : long
	{
		/// <summary>
		/// Bit flags combined into one mask per gamepad update; each held element sets its bit. The
		/// any-key mask in UpdateButtonsCommon covers A through Down, bits 0 to 15.
		/// </summary>
		A = 1 << 0,
		B = 1 << 1,
		X = 1 << 2,
		Y = 1 << 3,
		StickL = 1 << 4,      // l3 or r3
		StickR = 1 << 5,
		L = 1 << 6,           // l or r
		R = 1 << 7,
		ZL = 1 << 8,           // zl or zr
		ZR = 1 << 9,
		Plus = 1 << 10,        // start or back
		Minus = 1 << 11,
		Left = 1 << 12,
		Up = 1 << 13,
		Right = 1 << 14,
		Down = 1 << 15,
		StickLLeft = 1 << 16,
		StickLUp = 1 << 17,
		StickLRight = 1 << 18,
		StickLDown = 1 << 19,
		StickRLeft = 1 << 20,
		StickRUp = 1 << 21,
		StickRRight = 1 << 22,
		StickRDown = 1 << 23,
		LeftSL = 1 << 24,
		LeftSR = 1 << 25,
		RightSL = 1 << 26,
		RightSR = 1 << 27,

		None = 0x0,
		MaxBit = 28
	}
}
