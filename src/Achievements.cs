/*
 * Tracks GOG Galaxy achievements through a static facade that forwards every call to one lazily
 * created private implementation object. That object runs a small state machine whose step
 * function, UpdateState, is re-run after each public request and after each asynchronous Galaxy
 * callback. Grants are queued and applied with SetAchievement only while in the Ready state, and
 * each batch then triggers a store request. Retrieves take priority over stores. Listener objects
 * are created the first time the state leaves Nil with Galaxy available, and OnShutdown disposes
 * them.
 */
using System;
using Galaxy.Api;
using System.Collections.Generic;
using System.Diagnostics; // for conditional

/// <summary>
/// Most public entry points catch and log exceptions from the implementation, so callers do not see
/// Galaxy failures; OnStart, LogAchievements and OnShutdown do not catch.
/// </summary>
public class Achievements {
  /// <summary>
  /// 
  /// </summary>
  /// <returns></returns>
  public static void OnStart() {
    // Requests an initial retrieve; on first use this also drives the state out of Nil, into Ready
    // or NoGalaxy.
    instance.Refresh();
  }

  /// <summary>
  /// Call this EVERY FRAME. Unfortunate but all stats (steam and galaxy, anyway) Refresh might fail
  /// if requests are arriving too often. Eh. Gross.
  /// </summary>
  public static void OnUpdate() {
  }

  /// <summary>
  /// Returns true if the Galaxy API is avaialble, is hanging on a networking request, or etc.
  /// </summary>
  public static bool isReady {
    get {
      // True only in NoGalaxy or Ready; Nil, Retrieving and Storing all report false.
      return instance.isReadyInternal;
    }
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="strKey"></param>
  /// <returns></returns>
  public static TFN HasAchievement(string strKey) {
    try {
      return instance.HasAchievementInternal(strKey);
    } catch (Exception exc) {
      LogError("An exception occurred while checking for an achievement:\n" + exc.ToString());
      // An exception here is reported as False, not Nil, so callers cannot tell it apart from a
      // locked achievement.
      return TFN.False;
    }
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="strKey"></param>
  public static void GiveAchievement(string strKey) {
    try {
      instance.GiveAchievementInternal(strKey);
    } catch (Exception exc) {
      LogError("An exception occurred while giving an achievement:\n" + exc.ToString());
    }
  }

  public static void TakeAchievement(string strKey) {
    try {
      instance.TakeAchievementInternal(strKey);
    } catch (Exception exc) {
      LogError("An exception occurred while removing for an achievement:\n" + exc.ToString());
    }
  }

  public static void ClearAchievements() {
    try {
      instance.ClearAchievementsInternal();
    } catch (Exception exc) {
      LogError("An exception occurred while clearing achievements:\n" + exc.ToString());
    }
  }

  public static void LogAchievements() {
    instance.LogAchievementsInternal();
  }

  public static void OnShutdown() {
    instance.OnShutdown();
  }

  private class AchievementsImplementation {
    private RetrieveAchievements m_retrieveachievements;
    private StoreAchievements m_storeachievements;
    private bool m_fHasRetrieved;
    private bool m_fWantsRetrieve;
    private bool m_fRetrievePending;
    private bool m_fWantsStore;
    private bool m_fStorePending;
    /// <summary>
    /// Starts as Nil, the enum's first value, so the first UpdateState call decides between Ready
    /// and NoGalaxy.
    /// </summary>
    private State m_state;

    //
    // Callbacks out of Galaxy API...
    //
    public void OnRetrieveAchievements(bool fSuccess, IUserStatsAndAchievementsRetrieveListener.FailureReason fail) {
      // Clearing the pending flag before UpdateState lets the Retrieving case move back to Ready
      // on this same call.
      m_fRetrievePending = false;
      if (fSuccess) {
        // Once set, this flag is never cleared, so later failed retrieves still let
        // HasAchievementInternal answer from the last successful one.
        m_fHasRetrieved = true;
      } else {
        LogError("Failed to retrieve achievements with code " + fail);
      }
      UpdateState();
    }

    public void OnStoreAchievements(bool fSuccess, IStatsAndAchievementsStoreListener.FailureReason fail) {
      m_fStorePending = false;
      if (! fSuccess) {
        LogError("Failed to store achievements with code " + fail);
      }
      UpdateState();
    }

    public bool isReadyInternal {
      get {
        switch (m_state) {
        case State.NoGalaxy:
        case State.Ready:
          return true;
        default:
          return false;
        }
      }
    }

    /// <summary>
    /// Ignored while a retrieve is in flight. In any other state it only raises a flag; from
    /// Storing the retrieve starts after the store callback returns the state to Ready, and from
    /// NoGalaxy it never starts.
    /// </summary>
    public void Refresh() {
      State state = m_state;
      switch (state) {
      case State.Retrieving:
        break;
      default:
        m_fWantsRetrieve = true;
        UpdateState();
        break;
      }
    }

    public TFN HasAchievementInternal(string strKey) {
      // Nil means unknown: no successful retrieve yet, or Galaxy is gone.
      if (! m_fHasRetrieved) {
        return TFN.Nil;
      }

      if (! Platform.isGalaxyAvailable) {
        return TFN.Nil;
      }

      bool fUnlocked = false;
      uint dwUnlockTime = 0;
      try {
        GalaxyInstance.Stats().GetAchievement(strKey, ref fUnlocked, ref dwUnlockTime); // hm.. wonder if threaded
      } catch (Exception exc) {
        LogError("failed to check for Galaxy achievement:\n" + exc.ToString());
      }
      // If GetAchievement throws, fUnlocked keeps its initial false and the result is False.
      return fUnlocked ? TFN.True : TFN.False;
    }

    /// <summary>
    /// Does nothing if we already have this achievement.
    /// </summary>
    /// <param name="strKey"></param>
    public void GiveAchievementInternal(string strKey) {
      // Keys are dropped, not queued, while Galaxy is unavailable.
      if (!Platform.isGalaxyAvailable) {
        LogError("Tried to give Galaxy achievement [" + strKey + "], but Galaxy isn't available right now.");
        return;
      }

			// The key is only queued here; it reaches Galaxy when UpdateState next processes the
			// Ready state, possibly right now.
			m_aryStrGive.Add(strKey);
      UpdateState();
    }

    /// <summary>
    /// Removes an achievement.
    /// </summary>
    /// <param name="strKey"></param>
    public void TakeAchievementInternal(string strKey) {
			// Only logs an error; no achievement state changes.
			LogError("Tried to take away an achievement, we don't allow that (but we COULD!)");
		}

    public void ClearAchievementsInternal() {
      LogError("Tried to clear achievements, we don't allow that (but we COULD!)");
    }

    public void LogAchievementsInternal() {
      LogAchievementHeader();
      // Writes a header, this single note line and a footer, because no per-achievement listing is
      // produced.
      LogAchievement("(the Galaxy API doesn't expose a way to enumerate achievements)");
      LogAchievementFooter();
    }

    public void OnShutdown() {
      if (m_retrieveachievements != null) {
        m_retrieveachievements.Dispose();
        m_retrieveachievements = null;
      }
      if (m_storeachievements != null) {
        m_storeachievements.Dispose();
        m_storeachievements = null;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    private void UpdateState() {
      // Runs the state machine until a pass leaves the state unchanged, capped at 100 passes.
      // Example with Galaxy up and a retrieve wanted: pass 0 goes Nil to Ready, pass 1 goes Ready
      // to Retrieving and sends the request, and pass 2 stays in Retrieving while it is pending,
      // so the loop ends.
      for (int i = 0; i < 100; ++i) {
        State stateStart = m_state;
        switch (m_state) {
        case State.Nil:
          if (Platform.isGalaxyAvailable) {
            SetState(State.Ready);
          } else {
            SetState(State.NoGalaxy);
          }
          break;

        case State.Ready:
          if (m_aryStrGive.Count > 0) {
            try {
              // Keys are removed only after SetAchievement succeeds. If it throws, that key and
              // any after it stay queued for the next Ready pass, and keys set before it still
              // leave m_fWantsStore raised.
              while (m_aryStrGive.Count > 0) {
                GalaxyInstance.Stats().SetAchievement(m_aryStrGive[0]);
                m_fWantsStore = true;
                m_aryStrGive.RemoveAt(0);
              }
            } catch (Exception exc) {
              LogError("failed to give achievement:\n" + exc.ToString());
            }
          }
          // Retrieve is checked before store, so a pending store request waits until the retrieve
          // completes.
          if (m_fWantsRetrieve) {
            SetState(State.Retrieving);
          } else if (m_fWantsStore) {
            SetState(State.Storing);
          }
          break;

        case State.Storing:
          // If the store call threw in SetState, pending was never set, so the next pass falls
          // straight back to Ready.
          if (! m_fStorePending) {
            SetState(State.Ready);
          }
          break;

        case State.Retrieving:
          if (! m_fRetrievePending) {
            SetState(State.Ready);
          }
          break;
        }
        if (stateStart == m_state) {
          break;
        }
        // Logged only when the 100th pass still changed the state.
        if (i >= 99) {
          LogError("Galaxy achievements update loop ran 100 times, something's wrong\n\t" + 
                   m_state + 
                   (m_fWantsRetrieve ? ", wants retrieve" : "") +
                   (m_fRetrievePending ? ", retrieve pending" : "") +
                   (m_fWantsStore ? ", wants store" : "") +
                   (m_fStorePending ? ", store pending" : ""));
        }
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="state"></param>
    private void SetState(State state) {
      // Re-entering the current state does nothing, so no second request is sent.
      if (m_state == state) {
        return;
      }

      State stateOld = m_state;
      // Listeners are built exactly once, on the first transition away from Nil, and only if
      // Galaxy is available at that moment.
      if (stateOld == State.Nil && Platform.isGalaxyAvailable) {
        m_retrieveachievements = new RetrieveAchievements(OnRetrieveAchievements);
        m_storeachievements = new StoreAchievements(OnStoreAchievements);
      }
      
      m_state = state;
      switch (m_state) {
      case State.Retrieving:
        // The want flag is cleared before the request, so a failed request is not retried until
        // Refresh is called again.
        m_fWantsRetrieve = false;
        if (Platform.isGalaxyAvailable) {
          try {
            GalaxyInstance.Stats().RequestUserStatsAndAchievements(); // async request
            // Set only after the async request was accepted; the listener callback clears it.
            m_fRetrievePending = true;
          } catch (Exception exc) {
            LogError("failed to retrieve Galaxy achievements:\n" + exc.ToString());
          }
        } else {
          LogError("can't refresh because Galaxy wasn't initialized!");
        }
        break;

      case State.Storing:
        m_fWantsStore = false;
        if (Platform.isGalaxyAvailable) {
          try {
            GalaxyInstance.Stats().StoreStatsAndAchievements(); // async store
            // As with retrieve, pending is set only if the call did not throw.
            m_fStorePending = true;
          } catch (Exception exc) {
            LogError("failed to store Galaxy achievements:\n" + exc.ToString());
          }
        } else {
          LogError("can't store because Galaxy wasn't initialized");
        }
        break;
      }
    }

    /// <summary>
    /// 
    /// </summary>
		private List<string> m_aryStrGive = new List<string>();

    /// <summary>
    /// Class to retrieve achievements
    /// </summary>
    private class RetrieveAchievements : IUserStatsAndAchievementsRetrieveListener {
      // We don't want this object garbage collected, so we save it the Collector

      /// <summary>
      /// 
      /// </summary>
      /// <param name="callback"></param>
      public RetrieveAchievements(Action<bool, IUserStatsAndAchievementsRetrieveListener.FailureReason> callback) {
        // Registering this object with the Galaxy registrar is what routes retrieve results to the
        // callback; Dispose unregisters it before the base cleanup.
        onRetrieve = callback;
        GalaxyInstance.ListenerRegistrar().Register(ListenerType.USER_STATS_AND_ACHIEVEMENTS_RETRIEVE, this);
      }

      /// <summary>
      /// 
      /// </summary>
      public override void Dispose() {
        GalaxyInstance.ListenerRegistrar().Unregister(ListenerType.USER_STATS_AND_ACHIEVEMENTS_RETRIEVE, this);
        base.Dispose();
      }

      private Action<bool, IUserStatsAndAchievementsRetrieveListener.FailureReason> onRetrieve;

      /// <summary>
      /// 
      /// </summary>
      /// <param name="fSuccess"></param>
      private void Callback(bool fSuccess, IUserStatsAndAchievementsRetrieveListener.FailureReason fail) {
        // Forwards to OnRetrieveAchievements. Success carries the UNDEFINED reason because there
        // is no failure to report.
        if (onRetrieve != null) {
          onRetrieve(fSuccess, fail);
        }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="userID"></param>
      public override void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID) {
        Callback(true, IUserStatsAndAchievementsRetrieveListener.FailureReason.FAILURE_REASON_UNDEFINED);
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="userID"></param>
      /// <param name="fail"></param>
      public override void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, IUserStatsAndAchievementsRetrieveListener.FailureReason fail) {
        Callback(false, fail);
      }
    }

    /// <summary>
    /// 
    /// </summary>
    private class StoreAchievements : IStatsAndAchievementsStoreListener {
      // We don't want this object garbage collected, so we save it the Collector

      /// <summary>
      /// 
      /// </summary>
      /// <param name="callback"></param>
      public StoreAchievements(Action<bool, IStatsAndAchievementsStoreListener.FailureReason> callback) {
        // The field is named onRetrieve, but here it holds the store callback,
        // OnStoreAchievements.
        onRetrieve = callback;
        GalaxyInstance.ListenerRegistrar().Register(ListenerType.STATS_AND_ACHIEVEMENTS_STORE, this);
      }

      /// <summary>
      /// 
      /// </summary>
      public override void Dispose() {
        GalaxyInstance.ListenerRegistrar().Unregister(ListenerType.STATS_AND_ACHIEVEMENTS_STORE, this);
        base.Dispose();
      }

      private Action<bool, IStatsAndAchievementsStoreListener.FailureReason> onRetrieve;

      /// <summary>
      /// 
      /// </summary>
      /// <param name="fSuccess"></param>
      private void Callback(bool fSuccess, IStatsAndAchievementsStoreListener.FailureReason fail) {
        if (onRetrieve != null) {
          onRetrieve(fSuccess, fail);
        }
      }

      /// <summary>
      /// 
      /// </summary>
      public override void OnUserStatsAndAchievementsStoreSuccess() {
        Callback(true, IStatsAndAchievementsStoreListener.FailureReason.FAILURE_REASON_UNDEFINED);
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="fail"></param>
      public override void OnUserStatsAndAchievementsStoreFailure(IStatsAndAchievementsStoreListener.FailureReason fail) {
        Callback(false, fail);
      }
    }
    
    /// <summary>
    /// Nil is the initial state and is never re-entered. NoGalaxy has no case in UpdateState, so
    /// once chosen the implementation stays there for its lifetime.
    /// </summary>
    private enum State {
      Nil,
      NoGalaxy,
      Ready,
      Retrieving,
      Storing,
    }
  }

  /// <summary>
  /// Created on first access through the instance property and kept for the process; OnShutdown
  /// disposes listeners but keeps this object.
  /// </summary>
  private static AchievementsImplementation s_ach;

  private static AchievementsImplementation instance {
    get {
      if (s_ach == null) {
        s_ach = new AchievementsImplementation();
      }
      return s_ach;
    }
  }

  private static void LogAchievementHeader() {
    LogInternal("listing:");
  }

  private static void LogAchievement(string str) {
    LogInternal("  " + str);
  }

  private static void LogAchievementFooter() {
    LogInternal("---");
  }

  /// <summary>
  /// Calls to Log are removed at compile time unless the VERBOSE symbol is defined; LogInternal and
  /// LogError always write.
  /// </summary>
  [Conditional("VERBOSE")]
  private static void Log(string str) {
    LogInternal(str);
  }

  private static void LogInternal(string str) {
    UnityEngine.Debug.Log(LOG_PREFIX + str);
  }

  private static void LogError(string str) {
    UnityEngine.Debug.LogError(LOG_PREFIX + str);
  }
  
  /// <summary>
  /// Prepended to every message from this class, so its log lines can be filtered.
  /// </summary>
  private const string LOG_PREFIX = "[galaxy achievements] ";
}
