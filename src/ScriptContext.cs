using UnityEngine;
using System.Collections.Generic;
using System;



/// <summary>
/// A ScriptContext is an instance of a particular script running. You can push multiple 
/// states onto the script to allow re-entrancy.
/// </summary>
public class ScriptContext : System.IDisposable {
  
  private string m_strScript;
  private MEvalContext m_ectx;
  private ScriptContext m_scrctxNext;
  private bool m_fPushed;
  private string m_strStateEntryPoint;
  private const string SINGLE_COMMAND_SCRIPT_NAME = "<Debug console command>";

  /// <summary>
  // This number is incremented once every time a script runs. Due to recursion,
  // it won't match - but it's useful to just see what changed in debug output when 
  // debugging.
  /// </summary>
  public static int HOW_MANY_SCRIPTS_HAVE_RUN_LIKE_EVER = 0;
  public static readonly string KEY_SCRIPT_CONTEXT_DATA = "script_context_data";
  public static readonly string KEY_SCRIPT_CONTEXT_WAA = "script_context_waa";

  /// <summary>
  /// 
  /// </summary>
  public MEvalContext evalContext {
    get {
      return m_ectx;
    }
  }

  /// <summary>
  /// 
  /// </summary>
  public bool isError {
    get;
    private set;
  }

  /// <summary>
  /// 
  /// </summary>
  public bool isExited {
    get;
    private set;
  }

  /// <summary>
  /// Has this script context ever run anything?
  /// </summary>
  public bool hasRun {
    get;
    private set;
  }

  public ScriptType type {
    get;
    private set;
  }

  /// <summary>
  /// 
  /// </summary>
  public string scriptID {
    get { return m_strScript; }
  }

  /// <summary>
  /// If true, don't increment the scripts run count. Used for building tooltips.
  /// Not a permanent setting. It'll return to false for the next script.
  /// </summary>
  public bool dontIncrementScriptsRunCount {
    get;
    set;
  }

  /// <summary>
  /// 
  /// </summary>
  public static ScriptContext current {
    get;
    private set;
  }

  /// <summary>
  /// Execute a single command from the debug console
  /// </summary>
  /// <param name="cmd"></param>
  public static void DebugRunOneCommand(MCommand cmd) {
    MScript scr = new MScript(SINGLE_COMMAND_SCRIPT_NAME, new Dictionary<string, string>());
    MScript.State state = new MScript.State("<single command>");
    state.AddCommand(cmd);
    scr.states.Add(state.id, state);
    ScriptContext scrctx = new ScriptContext(scr, MPlayer.instance, Waa.instance.waa, null);
    scrctx.RunState(state.id);
  }

  /// <summary>
  /// Callback passed to the eval context. Will be called before commands are run, to 
  /// check if we should run them or not.
  /// </summary>
  /// <returns></returns>
  private bool IgnoreCommand(MEvalContext scrctx, MCommand cmd) {
    return false;
  }

  private void DebugConstruct() {
  }

  /// <summary>
  /// Constructor for scripts that already have an MScript instantiated (usually used for command eval)
  /// </summary>
  /// <param name="script"></param>
  private ScriptContext(MScript script, MData dataContext, MWaa waaContext, MData objContext) {
    isError = false;
    isExited = false;
    hasRun = false;
    
    m_ectx = new MEvalContext(dataContext);
    m_strScript = script.id;
    m_strStateEntryPoint = null;
    m_ectx.strScriptContext = m_strScript;
    EnsureContextNamespaces(m_ectx, waaContext, objContext);
    SetupScript(script, null);
    DebugConstruct();
  }

  /// <summary>
  /// Constructor that takes a preconstructed eval context. Does not reload waa or anything!!!!
  /// </summary>
  /// <param name="ectx"></param>
  public ScriptContext(string strScript, MEvalContext ectx) {
    isError = false;
    isExited = false;
    hasRun = false;
    
    m_ectx = ectx;
    EnsureContextNamespaces(m_ectx, null, null);
    SetupScript(strScript, null);
    DebugConstruct();
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="strScript"></param>
  /// <param name="dataContext"></param>
  /// <param name="strState">Optional entry point into the given script, if given.</param>
  public ScriptContext(string strScript, string strState, MData dataContext, MWaa waa, MData obj, bool fReloadWaaAfter) {
    Init(strScript, strState, dataContext, waa, obj, fReloadWaaAfter);
    DebugConstruct();
  }

  public ScriptContext(string strScript, MData dataContext, MWaa waa = null, MData obj = null, bool fReloadWaaAfter = false) {
    Init(strScript, null, dataContext, waa, obj, fReloadWaaAfter);
    DebugConstruct();
  }
    
  /// <summary>
  /// 
  /// </summary>
  private void Init(string strScript, string strState, MData dataContext, MWaa waa, MData obj, bool fReloadWaaAfter) {
    isError = false;
    isExited = false;
    hasRun = false;
    m_ectx = new MEvalContext(dataContext);
    m_ectx.reloadWaaAfter = fReloadWaaAfter;
    EnsureContextNamespaces(m_ectx, waa, obj);
    SetupScript(strScript, strState);
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="ectx"></param>
  public static void EnsureContextNamespaces(MEvalContext ectx, MWaa waa = null, MData obj = null) {    
    ectx.EnsureNamespace("dialog_state");
    ectx.GetNamespace("dialog_state").SetInt("numoptions", 0);
    ectx.GetNamespace("dialog_state").SetInt("sizeofrandom", 0);
    ectx.EnsureNamespace("__command_args");
    if (obj != null) {
      ectx.AddNamespace(KEY_SCRIPT_CONTEXT_DATA, obj);
    }
    if (waa != null) {
      ectx.AddNamespace(KEY_SCRIPT_CONTEXT_WAA, waa);
    }
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="strScript"></param>
  private void SetupScript(string strScript, string strState) {
    m_strScript = strScript;
    m_strStateEntryPoint = strState;
    m_ectx.strScriptContext = strScript;
    MScript scr = ModelManager.GetScript(strScript);
    SetupScript(scr, strState);
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="script"></param>
  private void SetupScript(MScript script, string strState) {
    // A missing script only sets isError; the context is still built so the caller can log and
    // RunState refuses to run it.
    if (script == null) {
      m_ectx.LogError("The script was not found.");
      isError = true;
    }
    m_ectx.scriptContext = script;

    // The script type is derived from the entry state's name; the "invpopup" check must come
    // before "popup" because every "invpopup" name also contains "popup".
    string strEntryPointName = entryPoint;
    type = ScriptType.Dialog;

    if (strEntryPointName != null) {
      if (strEntryPointName.Contains("invpopup")) {
        type = ScriptType.InventoryPopup;
      } else if (strEntryPointName.Contains("popup")) {
        type = ScriptType.Popup;
      } else if (strEntryPointName.Contains("silentmovie")) {
        type = ScriptType.SilentMovie;
      } else if (strEntryPointName.Contains("toptitle")) {
        type = ScriptType.TopTitlePopup;
      }
    }

    // A handler already set on a shared eval context is kept, so a context built from a
    // preconstructed MEvalContext never gets a second UI handler.
    if (m_ectx.handleCommand == null) {
      switch (type) {
      case ScriptType.Popup:
        handleCommand = (MEvalContext.HandleCommand)System.Delegate.Combine(handleCommand, new MEvalContext.HandleCommand(Popup.instance.HandleCommand));
        break;
      case ScriptType.InventoryPopup:
        handleCommand = (MEvalContext.HandleCommand)System.Delegate.Combine(handleCommand, new MEvalContext.HandleCommand(InventoryPopup.instance.HandleCommand));
        break;
      case ScriptType.SilentMovie:
        handleCommand = (MEvalContext.HandleCommand)System.Delegate.Combine(handleCommand, new MEvalContext.HandleCommand(SilentMovieDialog.instance.HandleCommand));
        break;
      case ScriptType.TopTitlePopup:
        handleCommand = (MEvalContext.HandleCommand)System.Delegate.Combine(handleCommand, new MEvalContext.HandleCommand(TopTitlePopup.instance.HandleCommand));
        break;
      default:
        handleCommand = (MEvalContext.HandleCommand)System.Delegate.Combine(handleCommand, new MEvalContext.HandleCommand(Dialog.instance.HandleCommand));
        break;
      }
    }
  }

  /// <summary>
  /// 
  /// </summary>
  public MEvalContext.HandleCommand handleCommand {
    get {
      if (m_ectx == null) {
        return null;
      }
      return m_ectx.handleCommand;
    }
    set {
      if (m_ectx == null) {
        return;
      }
      m_ectx.handleCommand = value;
    }
  }

  /// <summary>
  /// 
  /// </summary>
  /// <returns></returns>
  public override string ToString() {
    if (! string.IsNullOrEmpty(m_strScript)) {
      return "SC:" + m_strScript;
    } else {
      return "SC:" + GetHashCode();
    }
  }

  /// <summary>
  /// 
  /// </summary>
  public void Dispose() {
    ExitScript();
  }

  /// <summary>
  /// 
  /// </summary>
  public void ForceExitScript() {
    ExitScript();
  }

  /// <summary>
  /// 
  /// </summary>
  private void ExitScript() {
    // Exit runs once; Dispose, ForceExitScript and RunState can all reach here, and later calls
    // must not push the exit state again.
    if (isExited) {
      return;
    }
    isExited = true;

    // Cleanup keys live in the eval context, so it is pushed to make the static MEvalContext calls
    // act on this script's namespace.
    if (hasRun && m_ectx != null) { 
      using (new MEvalContextPusher(m_ectx)) {
        MEvalContext.RemoveKey("__command_args.__PUSHRANDOM_QUEUE");
        MEvalContext.RemoveKey("__command_args.__EXIT");
        // An __EXIT argument names a game state to push after the script ends; it is read and
        // removed so it fires only once.
        string strPushState = MEvalContext.GetAndRemoveString("__command_args.__EXIT_ARG", null);
        if (! string.IsNullOrEmpty(strPushState)) {
          WestOfLoathing.instance.PushStateByName(strPushState);
        }
      }
    }

    // Dropping the eval context makes any later member that dereferences m_ectx fail, so an exited
    // context must not be reused.
    m_ectx = null;
  }

  /// <summary>
  /// 
  /// </summary>
  public string entryPoint {
    get {
      // Returns null when the script is missing or has no states, which leaves the type as Dialog.
      if (m_ectx.scriptContext == null || m_ectx.scriptContext.firstState == null) {
        return null;
      }

      if (! string.IsNullOrEmpty(m_strStateEntryPoint)) {
        return m_strStateEntryPoint;
      }

      return m_ectx.scriptContext.firstState.id;
    }
  }

  /// <summary>
  /// 
  /// </summary>
  private void Push() {
    // Contexts form a linked stack through m_scrctxNext; pushing twice would link the context to
    // itself.
    if (m_fPushed) {
      Debug.LogError("Tried to Push() script context [" + this + "] while it's already pushed!");
      return;
    }
    m_fPushed = true;

    m_scrctxNext = current;
    current = this;
  }

  /// <summary>
  /// 
  /// </summary>
  private void Pop() {
    if (! m_fPushed) {
      Debug.LogError("Tried to Pop() script context [" + this + "] while it's not pushed!");
      return;
    }
    m_fPushed = false;

    // It's not an error if this isn't current (but if we got this far, it MUST be in the stack)
    if (current != this) {
      for (ScriptContext scrctxWalk = current; scrctxWalk != null; scrctxWalk = scrctxWalk.m_scrctxNext) {
        if (scrctxWalk.m_scrctxNext == this) {
          scrctxWalk.m_scrctxNext = m_scrctxNext;
          m_scrctxNext = null;
          break;
        }
      }
      return;
    }

    current = m_scrctxNext;
  }

  /// <summary>
  /// 
  /// </summary>
  public void Run() {
    RunState(null);
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="strState">State in the script to run, or null to run the entry point by default.</param>
  public void RunState(string strState) {
    if (isError) {
      m_ectx.LogError("Can't run because of a previous error!");
    } else if (isExited) {
      MEvalContext.LogErrorStatic("ScriptContext " + GetHashCode() + " exited, but is being asked to run again!");
    } else if (m_ectx.scriptContext == null) {
      isError = true;
      m_ectx.LogError("A missing script tried to run! There's probably a prior error message about this.");
    }

		// Read before running, since the run may exit the script and null m_ectx.
		bool fExecuteSys = m_ectx != null && m_ectx.reloadWaaAfter;
    
    if (isError) {
      m_ectx.LogError("Can't run because of a previous error!");
    } else if (isExited) {
      MEvalContext.LogErrorStatic("ScriptContext " + GetHashCode() + " exited, but is being asked to run again!");
    } else {
      if (string.IsNullOrEmpty(strState)) {
        // Default to the entry point state, if not specified.
        strState = entryPoint;
      }

      MScript.State state = m_ectx.scriptContext.StateForName(strState);
      if (state == null) {
        m_ectx.LogError("Tried to run state [" + strState + "], but that state wasn't found in the script.");
        isError = true;
      } else {
        RunStateInternal(state);
      }
    }

		if (fExecuteSys && Waa.instance != null) {
			Waa.instance.UpdateElementsAfterScript();
		}

		{
			// After running, the UI that owns this context finishes it; a context owned by no UI
			// exits here so its exit arguments still apply.
			if (type == ScriptType.Popup && Popup.instance.scriptContext == this) {
				Popup.instance.PostRunScript();
			} else if (type == ScriptType.InventoryPopup && InventoryPopup.instance.scriptContext == this) {
				InventoryPopup.instance.PostRunScript();
			} else if (type == ScriptType.SilentMovie && SilentMovieDialog.instance.scriptContext == this) {
				SilentMovieDialog.instance.PostRunScript();
			} else if (type == ScriptType.TopTitlePopup && TopTitlePopup.instance.scriptContext == this) {
				TopTitlePopup.instance.PostRunScript();
			} else if (Dialog.instance.scriptContext == this) {
				Dialog.instance.PostRunScript();
			} else {
				ExitScript();
			}
		}
  }
    
  /// <summary>
  /// Max number of loops a script will make before we assume there's an infinite loop.
  /// </summary>
  private const int MAX_SCRIPT_LOOPS = 1000;

  /// <summary>
  /// Given a state, execute that state (and we assume) all following states.
  /// </summary>
  /// <param name="state"></param>
  private void RunStateInternal(MScript.State state) {
    
    if (state == null) {
      // This condition is only hit when a script jumps to some subscript, and that subscript
      // has an empty first state (or all metadata or something).
      m_ectx.LogError("Tried to run a missing state.");
      return;
    }

    try {
      Push();
      MEvalContext ectxCurrent = m_ectx;
      using(new MEvalContextPusher(ectxCurrent)) {
        // Each GOTO or script jump counts as one loop; after 1000 the script stops with an error
        // rather than hanging the game.
        int cLoops = 0;
        while (true) {
          if (cLoops >= MAX_SCRIPT_LOOPS) {
            ectxCurrent.LogError("looped " + MAX_SCRIPT_LOOPS + " times, is there an infinite loop somewhere?");
            isError = true;
            break;
          }

          hasRun = true;
          ectxCurrent.stateContext = state;
          state.Execute(ectxCurrent.CommandCallback);
          ectxCurrent.stateContext = null;
          // Commands signal control flow by writing __GOTO or __RUNSCRIPT into __command_args;
          // GOTO is checked first, so a state that sets both only follows the GOTO.
          string strGoTo = MEvalContext.GetAndRemoveString("__command_args.__GOTO", null);
          if (strGoTo != null) {
            MScript.State stateGoTo = ectxCurrent.scriptContext.StateForName(strGoTo);
            if (stateGoTo == null) {
              isError = true;
              ectxCurrent.LogError("References non-existent state [" + strGoTo + "]");
              break;
            }
            state = stateGoTo;
          } else {
            string strRunScript = MEvalContext.GetAndRemoveString("__command_args.__RUNSCRIPT", null);
            if (strRunScript == null) {
              break;
            }

            // When a script runs a script, it terminates unless it is specifcally told otherwise.
            MEvalContext.GetAndRemoveString("__command_args.__EXIT", null);

            MScript scriptRunScript = ModelManager.GetScript(strRunScript);
            if (scriptRunScript == null) {
              isError = true;
              ectxCurrent.LogError("Tried to jump to script [" + strRunScript + "], which wasn't found.");
              break;
            }
            
            MScript.State stateRunScript = scriptRunScript.firstState;
            if (stateRunScript == null) {
              isError = true;
              ectxCurrent.LogError("Jumped to script [" + strRunScript + "], which has no obvious first state.");
              break;
            }

            // The jump replaces the running script in place; the eval context and its namespaces
            // carry over to the new script.
            m_strScript = strRunScript;
            ectxCurrent.strScriptContext = strRunScript;
            ectxCurrent.scriptContext = scriptRunScript;
            state = stateRunScript;
          }
          cLoops++;
        }

        // Popups consume the exit flag without exiting, so the popup stays open; other types exit
        // immediately.
        if (MEvalContext.HasKey("__command_args.__EXIT")) {
          if (type == ScriptType.Popup) {
            MEvalContext.RemoveKey("__command_args.__EXIT");
          } else {
            ExitScript();
          }
        }
      }
    } catch (System.Exception exc) {
      Debug.LogError("Script stopped due to exception:\n" + exc.ToString());
    } finally {
      Pop();

      // The flag is only read here and never cleared in this class.
      if (! dontIncrementScriptsRunCount) {
        HOW_MANY_SCRIPTS_HAVE_RUN_LIKE_EVER++;
      }
    }
  }
}
