/*
 * Holds a script as named states, each an ordered list of commands. NewState creates or replaces
 * states, and the first state created becomes firstState.
 */
using System;
using System.Collections.Generic;

public class MScript : MData {
	public class State {
		public string		id;
		public List<MCommand>	commands;

		public State(string i) {
			id = i;
			commands = new List<MCommand>();
		}
		public void Clear()  {
			foreach (MCommand c in commands) {
				c.Clear();
			}
			commands.Clear();
		}

		public void AddCommand(MCommand c)	{
			commands.Add(c);
		}

		/// <summary>
		/// Commands run in order, and the loop stops at the first one whose Execute returns false.
		/// </summary>
		public void Execute(Action<MCommand> callback = null) {
			foreach (MCommand c in commands) {
				if (!c.Execute(callback)) {
					break;
				}
			}
		}

	};

	public Dictionary<string, State>	states;
	public State						firstState;

	public State StateForName(string strName) {
		State s;
		if (states.TryGetValue(strName, out s)) {
			return s;
		}
		return null;
	}

	public bool FHasState(string strName) {
		return states.ContainsKey(strName);
	}

	public MScript(string i, Dictionary<string,string> d) : base(Category.SCRIPT, i, d) {
		states = new Dictionary<string, State>();
	}

	public override void Clear() {
		foreach (State s in states.Values) {
			s.Clear();
		}
		states.Clear();
		base.Clear();
	}

	public State NewState(string id) {
		if (states.ContainsKey(id)) {
			// A replaced state's commands are cleared before the new empty state takes its place.
			states[id].Clear();
		}
		State s = new State(id);
		states[id] = s;
		// Count is 1 only for the first state added since construction or Clear, so firstState is
		// set then. It is also reset if that sole state is recreated.
		if (states.Count == 1) {
			firstState = s;
		}
		return s;
	}

	public string GetCanonicalName() {
		return GetCanonicalName(id, name);
	}

	/// <summary>
	/// Returns fallback unchanged; qid is not used.
	/// </summary>
	public static string GetCanonicalName(string qid, string fallback) {
		return fallback;
	}

	public override string Dump() {
		string s = base.Dump();
		foreach (State state in states.Values) {
			s += "\n\t(" + state.id;
			foreach (MCommand c in state.commands) {
				s += "\n\t\t" + c.ToString();
			}
			s += "\n\t)";
		}
		return s;
	}

	public string DumpBrief() {
		string s = base.Dump();
		foreach (State state in states.Values) {
			s += "\n\t(" + state.id;
			foreach (MCommand c in state.commands) {
				if (c.op == MCommand.Op.SAY) {
					string st = c.ToString();
					// SAY commands longer than 30 characters keep their first 30 characters and
					// end in ...".
					if (st.Length > 30) {
						s += "\n\t\t" + st.Substring(0, 30) + "...\"";
						continue;
					}
				}
				s += "\n\t\t" + c.ToString();
			}
			s += "\n\t)";
		}
		return s;
	}
}
