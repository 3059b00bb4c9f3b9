using UnityEngine;

/// <summary>
/// One screen or mode on a GameStateMachine stack. The machine calls OnPush and OnPop when the
/// state joins and leaves the stack, OnEnter and OnExit when it gains and loses the top, and
/// OnUpdate each frame while it is on top.
/// </summary>
public abstract class GameState {
	public string name { get; private set; }
	public GameStateFlags flags { get; private set; }

	/// <summary>
	/// The machine whose stack holds this state; null before the push and after the pop.
	/// </summary>
	public GameStateMachine statemachineCur { get; internal set; }

	// Bookkeeping for the machine: the flags applied at push (undone at pop even if AddFlags ran
	// since), whether OnEnter is in force, and whether OnPop is running.
	internal GameStateFlags flagsApplied;
	internal bool isEntered;
	internal bool isPopping;

	protected GameState( string strName, GameStateFlags flags = GameStateFlags.Default ) {
		name = strName;
		this.flags = flags;
	}

	/// <summary>
	/// Takes effect only when called before the push, as constructors do.
	/// </summary>
	protected void AddFlags( GameStateFlags flagsAdd ) {
		flags |= flagsAdd;
	}

	public virtual void OnPush() {
	}

	public virtual void OnPop() {
	}

	public virtual void OnEnter() {
	}

	public virtual void OnExit() {
	}

	public virtual void OnUpdate() {
	}

	/// <summary>
	/// Asked to close, by its UI or by a "close:name" script exit. States that can be closed this
	/// way override it; by default the request is ignored.
	/// </summary>
	public virtual void OnClose() {
	}

	/// <summary>
	/// States that want a particular WAA loaded fill in the request and return true; the machine
	/// asks from the top down.
	/// </summary>
	public virtual bool FTryGetWaareq( ref WaaRequest waareq ) {
		return false;
	}

	/// <summary>
	/// Pops this state wherever it is on the stack, immediately; does nothing once it is off.
	/// </summary>
	public void PopSelf() {
		if( statemachineCur != null ) {
			statemachineCur.Remove( this, true );
		}
	}

	public void PushState( GameState state ) {
		statemachineCur.Push( state );
	}

	protected static T Instantiate<T>( T original ) where T : Object {
		return Object.Instantiate( original );
	}

	protected static void Destroy( Object obj ) {
		Object.Destroy( obj );
	}
}
