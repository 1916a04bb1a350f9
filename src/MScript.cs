/*
 * Holds a script as named states, each with an ordered list of commands, and produces text dumps
 * for inspection. NewState creates or replaces a state by id and records the first one added as
 * firstState. State.Execute runs its commands in order and passes the callback to each one.
 */
using System;
using System.Collections.Generic;

public class MScript : MData {
	public class State {
		public string id;
		public List<MCommand> commands;

		public State(string i) {
			id = i;
			commands = new List<MCommand>();
		}

		/// <summary>
		/// Each command's Clear is called before the list drops it.
		/// </summary>
		public void Clear() {
			foreach (MCommand comm in commands) {
				comm.Clear();
			}
			commands.Clear();
		}

		public void AddCommand(MCommand c) {
			commands.Add(c);
		}

		public void Execute(Action<MCommand> callback = null) {
			foreach (MCommand c in commands) {
				// A false result skips the rest of this state's commands.
				if (!c.Execute(callback)) {
					break;
				}
			}
		}
	}

	public Dictionary<string, State> states;
	public State firstState;

	public MScript(string i, Dictionary<string, string> d) : base(Category.SCRIPT, i, d) {
		states = new Dictionary<string, State>();
	}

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

	public override void Clear() {
		foreach (var kv in states) {
			kv.Value.Clear();
		}
		states.Clear();
		base.Clear();
	}

	public State NewState(string id) {
		// Reusing an id clears the old state's commands and puts a new State in its place, so
		// anyone still holding the old object sees an empty list.
		if (states.ContainsKey(id)) {
			states[id].Clear();
		}
		State s = new State(id);
		states[id] = s;
		// Count is 1 only when the dictionary held nothing before this id; re-creating that sole
		// id also points firstState at the new object.
		if (states.Count == 1) {
			firstState = s;
		}
		return s;
	}

	public string GetCanonicalName() {
		return GetCanonicalName(id, name);
	}

	public static string GetCanonicalName(string qid, string fallback) {
		string strName = fallback;
		return strName;
	}

	public override string Dump() {
		string s = base.Dump();
		foreach (State state in states.Values) {
			s += "\n\t(" + state.id;
			foreach (MCommand comm in state.commands) {
				s += "\n\t\t" + comm.ToString();
			}
			s += "\n\t)";
		}
		return s;
	}

	public string DumpBrief() {
		string s = base.Dump();
		foreach (State state in states.Values) {
			s += "\n\t(" + state.id;
			foreach (MCommand comm in state.commands) {
				if (comm.op == MCommand.Op.SAY) {
					string strCommand = comm.ToString();
					// SAY commands longer than 30 characters are cut to their first 30 and closed
					// with ...\" to keep the brief dump short.
					if (strCommand.Length > 30) {
						s += "\n\t\t" + strCommand.Substring(0, 30) + "...\"";
					} else {
						s += "\n\t\t" + strCommand;
					}
				} else {
					s += "\n\t\t" + comm.ToString();
				}
			}
			s += "\n\t)";
		}
		return s;
	}
}
