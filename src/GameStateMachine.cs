using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stack of game states; the last pushed is the current one. A push exits the old top, applies
/// the new state's flags, then calls its OnPush and OnEnter. A pop exits the state if it is on
/// top, calls OnPop while it is still on the stack, removes it, undoes its flags and enters the
/// state below. Only the top state is updated.
/// </summary>
public class GameStateMachine {
	private List<GameState> m_stack = new List<GameState>();

	/// <summary>
	/// States with RunApplicationInBackground on any machine; the application runs in the
	/// background while this is above zero.
	/// </summary>
	private static int s_cRunInBackground;

	public GameState state {
		get { return m_stack.Count > 0 ? m_stack[m_stack.Count - 1] : null; }
	}

	public void Push( GameState stateNew ) {
		Exit( state );
		m_stack.Add( stateNew );
		stateNew.statemachineCur = this;
		stateNew.flagsApplied = stateNew.flags;
		ApplyFlags( stateNew.flagsApplied, true );
		stateNew.OnPush();
		// OnPush may have pushed a state of its own; the new state is then entered when that
		// one pops.
		if( state == stateNew ) {
			Enter( stateNew );
		}
	}

	/// <summary>
	/// Pops the topmost state of that name, wherever it is on the stack.
	/// </summary>
	public void Pop( string strName ) {
		var stateFound = GetState( strName );
		if( stateFound != null ) {
			Remove( stateFound, true );
		}
	}

	/// <summary>
	/// Pops every state from the top down; none of the states below the top is entered on the way.
	/// </summary>
	public void PopAll() {
		for( int i = m_stack.Count - 1; i >= 0; --i ) {
			if( i < m_stack.Count ) {
				Remove( m_stack[i], false );
			}
		}
	}

	/// <summary>
	/// Pops the states above the topmost one of that name, which is then entered. Does nothing
	/// when no state has that name.
	/// </summary>
	public void PopTo( string strName ) {
		var stateTarget = GetState( strName );
		if( stateTarget == null ) {
			return;
		}
		for( int i = m_stack.Count - 1; i >= 0 && i < m_stack.Count && m_stack[i] != stateTarget; --i ) {
			Remove( m_stack[i], false );
		}
		Enter( state );
	}

	public bool HasState( string strName ) {
		return GetState( strName ) != null;
	}

	/// <summary>
	/// True when the current (top) state has that name.
	/// </summary>
	public bool IsState( string strName ) {
		return state != null && state.name == strName;
	}

	public GameState GetState( string strName ) {
		for( int i = m_stack.Count - 1; i >= 0; --i ) {
			if( m_stack[i].name == strName ) {
				return m_stack[i];
			}
		}
		return null;
	}

	public void OnUpdate() {
		var stateTop = state;
		if( stateTop != null ) {
			stateTop.OnUpdate();
		}
	}

	/// <summary>
	/// The first state from the top that makes a request answers for the machine.
	/// </summary>
	public bool FTryGetWaareq( ref WaaRequest waareq ) {
		for( int i = m_stack.Count - 1; i >= 0; --i ) {
			if( m_stack[i].FTryGetWaareq( ref waareq ) ) {
				return true;
			}
		}
		return false;
	}

	public void LogStates() {
		var strb = new System.Text.StringBuilder( "Game states (top first):" );
		for( int i = m_stack.Count - 1; i >= 0; --i ) {
			strb.Append( "\n  " ).Append( m_stack[i].name ).Append( " [" ).Append( m_stack[i].flags ).Append( "]" );
		}
		Debug.Log( strb.ToString() );
	}

	internal void Remove( GameState stateOld, bool fEnterNext ) {
		// A state whose OnPop is running is already on its way out, so a nested pop of it is
		// ignored.
		if( stateOld.isPopping || !m_stack.Contains( stateOld ) ) {
			return;
		}
		stateOld.isPopping = true;
		Exit( stateOld );
		stateOld.OnPop();
		m_stack.Remove( stateOld );
		ApplyFlags( stateOld.flagsApplied, false );
		stateOld.statemachineCur = null;
		stateOld.isPopping = false;
		if( fEnterNext ) {
			Enter( state );
		}
	}

	private static void Enter( GameState stateEnter ) {
		if( stateEnter != null && !stateEnter.isEntered ) {
			stateEnter.isEntered = true;
			stateEnter.OnEnter();
		}
	}

	private static void Exit( GameState stateExit ) {
		if( stateExit != null && stateExit.isEntered ) {
			stateExit.isEntered = false;
			stateExit.OnExit();
		}
	}

	/// <summary>
	/// Turns a state's flags on at push and off at pop through the game's counted helpers.
	/// </summary>
	private static void ApplyFlags( GameStateFlags flags, bool fOn ) {
		if( ( flags & GameStateFlags.BlurWorld ) != 0 ) {
			if( fOn ) Blur.Push(); else Blur.Pop();
		}
		// FadeState lives in the main scene, which the start-up machine runs without.
		if( FadeState.instance != null ) {
			if( ( flags & GameStateFlags.FadeUI ) != 0 ) {
				if( fOn ) FadeState.PushFadeUI(); else FadeState.PopFadeUI();
			}
			if( ( flags & GameStateFlags.FadeWorld ) != 0 ) {
				if( fOn ) FadeState.PushFadeWorld(); else FadeState.PopFadeWorld();
			}
		}
		if( ( flags & GameStateFlags.PauseDialog ) != 0 ) {
			if( fOn ) ClockState.PushPause( ClockState.Clock.Dialog ); else ClockState.PopPause( ClockState.Clock.Dialog );
		}
		// An exclusive state keeps the player character still and tucks the overlay buttons away.
		if( ( flags & GameStateFlags.Exclusive ) != 0 ) {
			if( fOn ) Controls.PushDisablePlayerKeys(); else Controls.PopDisablePlayerKeys();
			if( WestOfLoathing.instance != null ) {
				if( fOn ) WestOfLoathing.instance.PushHideUI(); else WestOfLoathing.instance.PopHideUI();
			}
		}
		if( ( flags & GameStateFlags.RunApplicationInBackground ) != 0 ) {
			s_cRunInBackground += fOn ? 1 : -1;
			Application.runInBackground = s_cRunInBackground > 0;
		}
	}
}
