/*
 * Runs script commands in per-context queues and steps each queue once per frame. Callers append
 * through the static wrappers, and a new queue waits in a staging list until the next Update
 * merges it. Update starts the head command of each queue and keeps dequeuing while commands
 * finish at once, so a queue stops at a command that needs time, such as a delay or a move waiting
 * on a named event. While a command starts, callbacks can ask for a delay or register the event
 * name that a later end event clears.
 */
using System.Collections.Generic;
using UnityEngine;

public class ScriptQueue : MonoBehaviour
{
	public static ScriptQueue instance
	{
		get
		{
			if (s_sq == null)
			{
				// A component on a GameObject gets Update called each frame, which drives every
				// queue.
				GameObject obj = new GameObject("ScriptQueue", typeof(ScriptQueue));
				s_sq = obj.GetComponent<ScriptQueue>();
			}

			return s_sq;
		}
	}

	public static void StartOrAppendQueue(List<MCommand> aryCmd, MEvalContext ectx)
	{
		instance.AddOrAppendQueue(aryCmd, ectx);
    }

    public static void StartOrAppendQueue(MCommand cmd, MEvalContext ectx)
	{
		instance.AddOrAppendQueue(cmd, ectx);
	}

	public static void HandleStartEvent(string strName)
	{
		instance.OnStartEvent(strName);
	}

	public static void HandleEndEvent(string strName)
	{
		instance.OnEndEvent(strName);
	}

	public static void HandleDelayExecution()
	{
		instance.OnDelayExecution();
	}

	public static void ClearAllQueues()
	{
		instance.Clear();
	}

	public static bool hasQueue
	{
		get
		{
			// Queues created since the last Update still sit in the staging list, so they count
			// too.
			return instance.m_aryQe.Count > 0 || instance.m_aryQeAdd.Count > 0;
		}
	}

	public static string Log()
	{
		return instance.LogInternal();
	}

	private static ScriptQueue s_sq;

	private List<QueueEntry> m_aryQe = new List<QueueEntry>();
	/// <summary>
	/// QeEnsure adds new queues here rather than to m_aryQe, which lets commands that run inside
	/// Update's loop create queues without changing the list being iterated.
	/// </summary>
	private List<QueueEntry> m_aryQeAdd = new List<QueueEntry>();
	/// <summary>
	/// This is set only while StartCommand runs, so OnStartEvent can tie an event name to the queue
	/// whose command raised it.
	/// </summary>
	private QueueEntry m_qeExecutingCommand = null;
	private bool m_fExecutionDelayed = false;
	private bool m_fUpdating = false;
	private bool m_fClearAfterUpdate = false;

	private class QueueEntry
	{
		public MEvalContext ectx;

		public Queue<CommandEntry> queueCmd;

		public bool fCommandStarted;

		public double tCommandStarted;

		public string strNameWaitingFor;
	}

	private struct CommandEntry
	{
		public MCommand cmd;

		public MEvalContext ectx;
	}

	private QueueEntry QeEnsure(MEvalContext ectx)
	{
		// While a clear is pending, m_aryQe is about to be emptied, so its entries are not reused
		// and a staged queue is returned; that queue survives because the deferred clear empties
		// only m_aryQe.
		if (!m_fClearAfterUpdate)
		{
			foreach (QueueEntry qe in m_aryQe)
			{
				if (qe.ectx == ectx)
				{
					return qe;
				}
			}
		}

		foreach (QueueEntry qe in m_aryQeAdd)
		{
			if (qe.ectx == ectx)
			{
				return qe;
			}
		}

		QueueEntry newEntry = new QueueEntry();
		newEntry.ectx = ectx;
		newEntry.queueCmd = new Queue<CommandEntry>();
		newEntry.fCommandStarted = false;
		m_aryQeAdd.Add(newEntry);

		return newEntry;
	}

	private void AddOrAppendQueue(List<MCommand> aryCmd, MEvalContext ectx)
	{
		// Commands are grouped by ectx.ectxQueue, but each entry keeps its own ectx for execution,
		// so several contexts can feed one queue.
		QueueEntry qe = QeEnsure(ectx.ectxQueue);

		foreach (MCommand cmd in aryCmd)
		{
			DebugLog("adding [" + cmd + "]:" + ectx.uid + " to queue " + ectx.ectxQueue.uid);

			CommandEntry ce;
			ce.cmd = cmd;
			ce.ectx = ectx;
			qe.queueCmd.Enqueue(ce);
		}
	}

	private void AddOrAppendQueue(MCommand cmd, MEvalContext ectx)
	{
		QueueEntry qe = QeEnsure(ectx.ectxQueue);

		DebugLog("adding [" + cmd + "]:" + ectx.uid + " to queue " + ectx.ectxQueue.uid);

		CommandEntry ce;
		ce.cmd = cmd;
		ce.ectx = ectx;
		qe.queueCmd.Enqueue(ce);
	}

	/// <summary>
	/// Clearing m_aryQe during Update would break its index loop and the empty-queue indices, so it
	/// is deferred until Update's finally.
	/// </summary>
	private void Clear()
	{
		// Delay if we're currently updating
		if (m_fUpdating)
		{
			m_fClearAfterUpdate = true;
			// Queues staged during the current Update are dropped now; m_aryQe is emptied in
			// Update's finally.
			m_aryQeAdd.Clear();
			return;
		}

		m_fClearAfterUpdate = false;

		m_aryQe.Clear();
		m_aryQeAdd.Clear();
	}

	void Update()
	{
		try
		{
			m_fUpdating = true;

			double tNow = ClockState.T( ClockState.Clock.World );

			// Tack on additions
			m_aryQe.AddRange( m_aryQeAdd );
			m_aryQeAdd.Clear();		

			// Execute each queue.
			List<int> anEmptyQueueIndices = null;
			for ( int nQe = 0 ; nQe < m_aryQe.Count ; ++nQe )
			{				
				QueueEntry qe = m_aryQe[nQe];

				// Empty queues are not removed right away; their indices are collected
				// and the queues are removed after all queues have been processed.
				while ( true )
				{
					if ( qe.queueCmd.Count == 0 )
					{
						if ( anEmptyQueueIndices == null )
							anEmptyQueueIndices = new List<int>();

						anEmptyQueueIndices.Add( nQe ); // will clean up blank queues later
						
						break;
					}

					CommandEntry ce = qe.queueCmd.Peek();

					// Reset before each step so that only a delay requested by this command's
					// start is seen.
					m_fExecutionDelayed = false;

					if ( !qe.fCommandStarted )
					{
						try
						{
							DebugLog("start command [" + ce.cmd + "]:" + ce.ectx.uid + " in queue " + qe.ectx.uid);
							m_qeExecutingCommand = qe;
							// An exception is logged and the command still counts as started, so a
							// failing command is dequeued like a finished one unless it first
							// asked for a delay.
							StartCommand(ce.ectx, ce.cmd);
						}
						catch ( System.Exception ex )
						{
							string strLog = "Queued command [" + ce.cmd + "] caused an exception:\n" + ex;
							if ( ce.ectx != null )
								ce.ectx.LogError( strLog );
							else
								MEvalContext.LogErrorStatic( strLog );
						}
						finally
						{
							m_qeExecutingCommand = null;
						}

						// A delayed command stays unstarted, so StartCommand runs it again on the
						// next frame.
						if ( !m_fExecutionDelayed )
						{
							qe.fCommandStarted = true;
							qe.tCommandStarted = tNow;
						}
						else
							DebugLog( "delaying queue " + qe.ectx.uid );
					}

					// For example, a DELAY whose DtArg is 2, started at world time 10, completes
					// on the first frame whose time is at least 12.
					if ( m_fExecutionDelayed || !FIsCommandComplete( qe, ce.cmd, (float)(tNow - qe.tCommandStarted) ) )
						break;

					DebugLog("finished command [" + ce.cmd + "]:" + ce.ectx.uid + " in queue " + qe.ectx.uid);
					qe.queueCmd.Dequeue();
					qe.fCommandStarted = false;
				}
			}

			if ( anEmptyQueueIndices != null )
			{
				// Go in reverse so our indices our still valid for removal
				for ( int i = anEmptyQueueIndices.Count - 1 ; i >= 0 ; --i )
				{
					// The emptiness check is repeated because a command run later in the same pass
					// can append to a queue that was already recorded as empty.
					if ( m_aryQe[anEmptyQueueIndices[i]].queueCmd.Count == 0 )
						m_aryQe.RemoveAt( anEmptyQueueIndices[i] );
				}
			}
		}
		finally
		{
			// Flush clears
			m_fUpdating = false;

			if (m_fClearAfterUpdate)
			{
				m_fClearAfterUpdate = false;
				m_aryQe.Clear();
			}
		}
	}

	private void StartCommand(MEvalContext ectx, MCommand cmd)
	{
		switch (cmd.op)
		{
			case MCommand.Op.RUNSCRIPT:
				// RUNSCRIPT with no argument does nothing, and any argument after the first is
				// ignored.
				if (cmd.argCount == 1 || cmd.argCount > 1)
				{
					RunScript(cmd.StrArg(0), null, ectx.Clone());
				}
				break;

			case MCommand.Op.GOTO:
				if (cmd.argCount != 2)
				{
					ectx.LogError("Command [" + cmd + "] expects two arguments, has " + cmd.argCount + ".");
					// With more than two arguments, GOTO logs an error and still runs using the
					// first two. With fewer than two, it only logs.
					if (cmd.argCount < 2)
						break;
				}
				RunScript(cmd.StrArg(0), cmd.StrArg(1), ectx);
				break;

			default:
				// The context stays pushed for the whole Execute call and the element refresh that
				// follows.
				using (new MEvalContextPusher(ectx))
				{
					cmd.Execute(ectx.CommandCallback);

					// Hax - maybe should have QueueableCmd flag in the op t odo this
					switch (cmd.op)
					{
						// Move and animate operations skip the element refresh. Other operations
						// refresh only when reloadWaaAfter is set.
						case MCommand.Op.MOVEELEMENT:
						case MCommand.Op.MOVEP:
						case MCommand.Op.MOVEPTOTARGET:
						case MCommand.Op.MOVEPBYAREACIRCLE:
						case MCommand.Op.MOVEPBYAREARECT:
						case MCommand.Op.MOVEPHOME:
						case MCommand.Op.ANIMATEP:
						case MCommand.Op.ANIMATEELEMENT:
						case MCommand.Op.TELEPORTPLAYER:
						case MCommand.Op.FIREPROJECTILE:
						case MCommand.Op.MOVETOTARGET:
						case MCommand.Op.MOVEHOME:
							break;

						default:
							if (ectx.reloadWaaAfter)
								Waa.instance.UpdateElementsAfterScript();
							break;
					}
				}
					break;
			// DELAY starts nothing; FIsCommandComplete measures its wait.
			case MCommand.Op.DELAY:
				break;
		}
	}

	private void RunScript(string strScript, string strState, MEvalContext ectx)
	{
		ScriptContext sc = new ScriptContext(strScript, ectx);

		// A null or empty state runs the script from its start; otherwise the named state runs.
		if (string.IsNullOrEmpty(strState))
		{
			sc.Run();
		}
		else
		{
			sc.RunState(strState);
		}
	}

	private bool FIsCommandComplete(QueueEntry qe, MCommand cmd, float dT)
	{
		switch (cmd.op)
		{
			case MCommand.Op.DELAY:
				{
					float dTDelay = cmd.DtArg(0);
					return dT >= dTDelay;
				}

			case MCommand.Op.MOVETOTARGET:
			case MCommand.Op.MOVEELEMENT:
			case MCommand.Op.MOVEP:
			case MCommand.Op.MOVEPTOTARGET:
				// Hax - better maybe to use motion detection?
			case MCommand.Op.MOVEHOME:
			case MCommand.Op.FIREPROJECTILE:
				// A move that registered no start event completes on its first check. Otherwise it
				// waits until OnEndEvent clears the name.
				return dT >= 0 && qe.strNameWaitingFor == null;

			default:
				return true;
		}
	}

	private void OnStartEvent(string strName)
	{
		if (m_qeExecutingCommand != null)
		{
			// Each queue holds one pending name, so a second start event replaces the first.
			m_qeExecutingCommand.strNameWaitingFor = strName;
			DebugLog("start event [" + strName + "]");
		}
		else
		{
			DebugLog("can't start event [" + strName + "], no command is executing");
		}
	}

	private void OnEndEvent(string strName)
	{
		foreach (QueueEntry qe in m_aryQe)
		{
			// Every merged queue waiting on this name is released; staged queues are not checked.
			if (string.Equals(qe.strNameWaitingFor, strName))
			{
				qe.strNameWaitingFor = null;
				DebugLog("end event [" + strName + "]");
			}
		}
	}

	private void OnDelayExecution()
	{
		m_fExecutionDelayed = true;
	}

	private string LogInternal()
	{
		return null;
	}

	private void DebugLog(string str)
	{
	}
}
