/*
 * Matches strings with a hand-built state machine. Callers first add states and transitions.
 * FTryMatch then walks from state 0, taking the first transition of the current state that fits
 * the next character, and reports each consumed character to a callback with its group number.
 * Each state owns a contiguous range of the shared transition list, so transitions must be added
 * right after the state they belong to. Reaching ID_SUCCEED returns true, and finding no usable
 * transition returns false.
 */
using System;
using System.Collections.Generic;

public class MRegEx {
	public enum CharacterClass {
		Nothing, EOF, Whitespace, Digit, LetterOrDigit, Identifier, Operator, SingleCharacter, AnyCharacter
	}
	public delegate void HandleCharacter(char ch, int nGroup);

	public const int ID_FAIL = -2;
	public const int ID_SUCCEED = -1;
	public const int NO_GROUP = -1;

	private const string OPERATOR_CHARACTERS = "=><!|&*/+-%";

	/// <summary>
	/// A state's transitions sit in m_aryTransition from index transitionFirst up to, but not
	/// including, transitionLast.
	/// </summary>
	private struct State {
		public int id;
		public int transitionFirst;
		public int transitionLast;
	}
	private struct Transition {
		public CharacterClass cc;
		public char ch;
		public int nGroup;
		public int idNextState;
	}
	List<State> m_aryState = new List<State>();
	List<Transition> m_aryTransition = new List<Transition>();

	public int AddState() {
		State mState;
		// The new state's id is its index in the list, and it starts with an empty range because
		// both bounds equal the current transition count.
		mState.id = m_aryState.Count;
		mState.transitionFirst = m_aryTransition.Count;
		mState.transitionLast = m_aryTransition.Count;
		m_aryState.Add(mState);
		return mState.id;
	}
	public void AddTransition(char ch, int nGroup, int idNextState) {
		AddTransitionInternal(CharacterClass.SingleCharacter, ch, nGroup, idNextState);
	}
	public void AddTransition(CharacterClass cc, int nGroup, int idNextState) {
		AddTransitionInternal(cc, '?', nGroup, idNextState);
	}
	public void AddTransition(int nGroup, int idNextState) {
		AddTransitionInternal(CharacterClass.Nothing, '?', nGroup, idNextState);
	}
	private void AddTransitionInternal(CharacterClass cc, char ch, int nGroup, int idNextState) {
		Transition mTransition;
		mTransition.cc = cc;
		mTransition.ch = ch;
		mTransition.nGroup = nGroup;
		mTransition.idNextState = idNextState;

		// A transition added before any state exists creates state 0 to own it.
		if (m_aryState.Count == 0) {
			AddState();
		}

		m_aryTransition.Add(mTransition);

		// Moving the end bound of the newest state attaches the transition to that state. State is
		// a struct, so the changed copy must be written back into the list.
		State mState = m_aryState[m_aryState.Count - 1];
		mState.transitionLast = m_aryTransition.Count;
		m_aryState[m_aryState.Count - 1] = mState;
	}

	/// <summary>
	/// Index of the character being examined in the latest FTryMatch; it is left unchanged once the
	/// end of input is reached.
	/// </summary>
	public int iChCur { get; private set; }


	public bool FTryMatch(string strIn, HandleCharacter handleChar) {
		// Matching always starts at state 0, so at least one state must exist before calling.
		State mStateCur = m_aryState[0];
		int ich = 0;

		while (true) {
			int idNextState = ID_FAIL;

			// At the end of input only EOF and Nothing transitions count, and the first of them in
			// the state's range wins.
			if (ich == strIn.Length) {
				for (int iTransition = mStateCur.transitionFirst; iTransition < mStateCur.transitionLast; ++iTransition) {
					Transition mTransition = m_aryTransition[iTransition];
					if (mTransition.cc == CharacterClass.EOF) {
						idNextState = mTransition.idNextState;
						break;
					} else if (mTransition.cc == CharacterClass.Nothing) {
						idNextState = mTransition.idNextState;
						break;
					}
				}
			} else {
				char ch = strIn[ich];

				iChCur = ich;

				for (int iTransition = mStateCur.transitionFirst; iTransition < mStateCur.transitionLast; ++iTransition) {
					Transition mTransition = m_aryTransition[iTransition];
					bool fEatCharacter = false;

					switch (mTransition.cc) {
						// A Nothing transition is taken without advancing ich; fEatCharacter only
						// marks that a transition was chosen.
						case CharacterClass.Nothing:
							idNextState = mTransition.idNextState;
							fEatCharacter = true;
							break;
						case CharacterClass.AnyCharacter:
							++ich;
							if ((mTransition.nGroup >= 0) && (handleChar != null)) {
								handleChar(ch, mTransition.nGroup);
							}
							idNextState = mTransition.idNextState;
							fEatCharacter = true;
							break;
						case CharacterClass.Digit:
							if (char.IsDigit(ch)) {
								++ich;
								if ((mTransition.nGroup >= 0) && (handleChar != null)) {
									handleChar(ch, mTransition.nGroup);
								}
								idNextState = mTransition.idNextState;
								fEatCharacter = true;
							}
							break;
						case CharacterClass.LetterOrDigit:
							if (char.IsLetterOrDigit(ch)) {
								++ich;
								if ((mTransition.nGroup >= 0) && (handleChar != null)) {
									handleChar(ch, mTransition.nGroup);
								}
								idNextState = mTransition.idNextState;
								fEatCharacter = true;
							}
							break;
						case CharacterClass.Whitespace:
							if (char.IsWhiteSpace(ch)) {
								++ich;
								if ((mTransition.nGroup >= 0) && (handleChar != null)) {
									handleChar(ch, mTransition.nGroup);
								}
								idNextState = mTransition.idNextState;
								fEatCharacter = true;
							}
							break;
						case CharacterClass.Identifier:
							if ((ch == '_') || (ch == '.') || char.IsLetterOrDigit(ch)) {
								++ich;
								if ((mTransition.nGroup >= 0) && (handleChar != null)) {
									handleChar(ch, mTransition.nGroup);
								}
								idNextState = mTransition.idNextState;
								fEatCharacter = true;
							}
							break;
						case CharacterClass.Operator:
							if (OPERATOR_CHARACTERS.IndexOf(ch) >= 0) {
								++ich;
								if ((mTransition.nGroup >= 0) && (handleChar != null)) {
									handleChar(ch, mTransition.nGroup);
								}
								idNextState = mTransition.idNextState;
								fEatCharacter = true;
							}
							break;
						case CharacterClass.SingleCharacter:
							if (ch == mTransition.ch) {
								++ich;
								if ((mTransition.nGroup >= 0) && (handleChar != null)) {
									handleChar(ch, mTransition.nGroup);
								}
								idNextState = mTransition.idNextState;
								fEatCharacter = true;
							}
							break;
					}

					if (fEatCharacter) {
						break;
					}
				}
			}

			// Example: state 0 with Digit back to 0 and EOF to ID_SUCCEED accepts "42", calling
			// handleChar for '4' and '2'. It rejects "4a" because 'a' fits no transition. A
			// transition to ID_SUCCEED returns true even if characters remain.
			if (idNextState == ID_FAIL) {
				return false;
			} else if (idNextState == ID_SUCCEED) {
				return true;
			}

			if (idNextState != mStateCur.id) {
				mStateCur = m_aryState[idNextState];
			}
		}
	}

}
