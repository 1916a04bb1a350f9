/*
 * Runs a small state machine over a string one character at a time and reports matched characters
 * to a callback by group number. AddState and AddTransition store states and transitions in two
 * flat lists. Each state owns a contiguous, half-open range of the transition list, so all of a
 * state's transitions must be added right after its AddState and before the next one. FTryMatch
 * starts at state 0 and takes the first transition, in insertion order, that fits the current
 * character or the end of input. It stops when a transition leads to ID_SUCCEED or ID_FAIL, or
 * when no transition fits.
 */
using System;
using System.Collections.Generic;

public class MRegEx {
	/// <summary>
	/// These are special next-state ids: FTryMatch returns false on reaching ID_FAIL and true on
	/// reaching ID_SUCCEED. Both are negative, so they never collide with ids from AddState, which
	/// start at 0.
	/// </summary>
	public const int ID_FAIL = -2;
	public const int ID_SUCCEED = -1;

	/// <summary>
	/// Any negative group, such as NO_GROUP, consumes the character without calling the callback.
	/// </summary>
	public const int NO_GROUP = -1;

	public enum CharacterClass {
		Nothing,
		EOF,
		Whitespace,
		Digit,
		LetterOrDigit,
		Identifier,
		Operator,
		SingleCharacter,
		AnyCharacter
	}

	public delegate void HandleCharacter(char ch, int nGroup);

	private struct State {
		public int id;
		public int transitionFirst;
		public int transitionLast;
	}

	private struct Transition {
		public CharacterClass cc;
		public char ch; // used only if cc == SingleCharacter
		public int nGroup;
		public int idNextState;
	}

	/// <summary>
	/// A character matches the Operator class if it appears anywhere in this string.
	/// </summary>
	private const string OPERATOR_CHARACTERS = "=><!|&*/+-%";

	/// <summary>
	/// Index of the character FTryMatch examined most recently; it is not updated once the end of
	/// input is reached.
	/// </summary>
	public int iChCur {
		get;
		private set;
	}

	private List<State> m_aryState = new List<State>();
	private List<Transition> m_aryTransition = new List<Transition>();

	public MRegEx() {
	}

	public int AddState() {
		State state = new State();
		// Ids are positions in m_aryState, so the new id equals the count before adding. The
		// state's transition range starts empty at the end of the transition list.
		state.id = m_aryState.Count;
		state.transitionFirst = m_aryTransition.Count;
		state.transitionLast = m_aryTransition.Count;
		m_aryState.Add(state);

		return state.id;
	}

	public void AddTransition(char ch, int nGroup, int idNextState) {
		AddTransitionInternal(CharacterClass.SingleCharacter, ch, nGroup, idNextState);
	}

	public void AddTransition(CharacterClass cc, int nGroup, int idNextState) {
		// The '?' is a placeholder, since ch is read only for SingleCharacter.
		AddTransitionInternal(cc, '?', nGroup, idNextState);
	}

	public void AddTransition(int nGroup, int idNextState) {
		// A Nothing transition moves to idNextState without consuming input, and at end of input
		// it is accepted like EOF.
		AddTransitionInternal(CharacterClass.Nothing, '?', nGroup, idNextState);
	}

	private void AddTransitionInternal(CharacterClass cc, char ch, int nGroup, int idNextState) {
		Transition transition = new Transition();
		transition.cc = cc;
		transition.ch = ch;
		transition.nGroup = nGroup;
		transition.idNextState = idNextState;

		// Adding a transition before any state exists creates state 0 so the transition has an
		// owner.
		if (m_aryState.Count == 0) {
			AddState();
		}
		m_aryTransition.Add(transition);
		// Only the last state's range is extended, which is why transitions must follow the
		// AddState of their owner. State is a struct, so the modified copy is written back.
		State state = m_aryState[m_aryState.Count - 1];
		state.transitionLast = m_aryTransition.Count;
		m_aryState[m_aryState.Count - 1] = state;
	}

	/// <summary>
	/// Example: state 0 has a Digit transition in group 0 back to 0, then an EOF transition to
	/// ID_SUCCEED. On "42" the callback gets ('4',0) and ('2',0), and the call returns true. On
	/// "4a" nothing fits 'a', so it returns false. At least one state must exist before calling.
	/// </summary>
	public bool FTryMatch(string strIn, HandleCharacter handleChar) {
		State state = m_aryState[0];
		int ichIn = 0;
		while (true) {
			int idStateToSwitchTo = ID_FAIL;

			if (ichIn == strIn.Length) {
				// at the end of input only EOF or empty transitions apply
				for (int iTransition = state.transitionFirst; iTransition < state.transitionLast; ++iTransition) {
					Transition trans = m_aryTransition[iTransition];
					// Whichever of EOF or Nothing comes first in the state's range wins; if the
					// state has neither, the match fails.
					if (trans.cc == CharacterClass.EOF) {
						idStateToSwitchTo = trans.idNextState;
						break;
					} else if (trans.cc == CharacterClass.Nothing) {
						idStateToSwitchTo = trans.idNextState;
						break;
					}
				}
			} else {
				char ch = strIn[ichIn];
				iChCur = ichIn;

				// find one of our transitions we can use
				for (int iTransition = state.transitionFirst; iTransition < state.transitionLast; ++iTransition) {
					Transition trans = m_aryTransition[iTransition];

					bool fTriggered = false;
					// Consuming cases advance ichIn before invoking the callback. EOF has no case
					// here, so EOF transitions never fire mid-input.
					switch (trans.cc) {
						case CharacterClass.Nothing: {
								idStateToSwitchTo = trans.idNextState;
								fTriggered = true;
							}
							break;

						case CharacterClass.AnyCharacter: {
								++ichIn;
								if (trans.nGroup >= 0 && handleChar != null) {
									handleChar(ch, trans.nGroup);
								}
								idStateToSwitchTo = trans.idNextState;
								fTriggered = true;
							}
							break;

						case CharacterClass.Digit: {
								if (Char.IsDigit(ch)) {
									++ichIn;
									if (trans.nGroup >= 0 && handleChar != null) {
										handleChar(ch, trans.nGroup);
									}
									idStateToSwitchTo = trans.idNextState;
									fTriggered = true;
								}
							}
							break;

						case CharacterClass.LetterOrDigit: {
								if (Char.IsLetterOrDigit(ch)) {
									++ichIn;
									if (trans.nGroup >= 0 && handleChar != null) {
										handleChar(ch, trans.nGroup);
									}
									idStateToSwitchTo = trans.idNextState;
									fTriggered = true;
								}
							}
							break;

						case CharacterClass.Whitespace: {
								if (Char.IsWhiteSpace(ch)) {
									++ichIn;
									if (trans.nGroup >= 0 && handleChar != null) {
										handleChar(ch, trans.nGroup);
									}
									idStateToSwitchTo = trans.idNextState;
									fTriggered = true;
								}
							}
							break;

						case CharacterClass.Identifier: {
								// Identifier accepts underscore and dot in addition to letters and
								// digits.
								if (ch == '_' || ch == '.' || Char.IsLetterOrDigit(ch)) {
									++ichIn;
									if (trans.nGroup >= 0 && handleChar != null) {
										handleChar(ch, trans.nGroup);
									}
									idStateToSwitchTo = trans.idNextState;
									fTriggered = true;
								}
							}
							break;

						case CharacterClass.Operator: {
								if (OPERATOR_CHARACTERS.IndexOf(ch) >= 0) {
									++ichIn;
									if (trans.nGroup >= 0 && handleChar != null) {
										handleChar(ch, trans.nGroup);
									}
									idStateToSwitchTo = trans.idNextState;
									fTriggered = true;
								}
							}
							break;

						case CharacterClass.SingleCharacter: {
								if (ch == trans.ch) {
									++ichIn;
									if (trans.nGroup >= 0 && handleChar != null) {
										handleChar(ch, trans.nGroup);
									}
									idStateToSwitchTo = trans.idNextState;
									fTriggered = true;
								}
							}
							break;
					}

					// The first fitting transition wins, so insertion order sets priority between
					// overlapping classes.
					if (fTriggered) {
						break;
					}
				}
			}

			if (idStateToSwitchTo == ID_FAIL) {
				return false;
			} else if (idStateToSwitchTo == ID_SUCCEED) {
				return true;
			} else {
				// A transition back to the current state keeps the same range and just continues
				// from the advanced position.
				if (idStateToSwitchTo != state.id) {
					state = m_aryState[idStateToSwitchTo];
				}
			}
		}
	}
}
