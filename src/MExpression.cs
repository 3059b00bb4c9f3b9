/*
 * Evaluates text expressions to integers, where any nonzero value counts as true and comparisons
 * and logic yield 1 or 0. Evaluate first passes the stored text through MCommand.MadlibString and
 * MData.TrimMore. EvaluateInternalParensFirst then repeatedly replaces the innermost function call
 * or parenthesised group with its decimal result until none remain. EvaluateInternalOperations
 * splits the remaining flat text at a boolean, comparison or arithmetic operator, tried in that
 * order, and recurses on both halves through EvaluateInternal, ending at a literal number or a
 * property looked up through MEvalContext. The splitting and parsing use small MRegEx state
 * machines that are built on first use and kept in fields for later calls.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class MExpression
{
	/// <summary>
	/// Shared instance behind the static Evaluate. It is created on the first call and reused
	/// afterwards, so its original field holds whichever expression was evaluated last, and error
	/// messages from EvaluateFunction quote that text.
	/// </summary>
	private static MExpression _exprStatic;
	/// <summary>
	/// The values of Modulo through Add (1 to 5) double as the group numbers the arithmetic machine
	/// reports for '%', '/', '*', '-' and '+'. FFindArithmetic casts the group straight back to
	/// OPERATOR, so reordering these members changes which operation runs. Its precedence test also
	/// relies on Subtract and Add being the two highest of those five values.
	/// </summary>
	private enum OPERATOR { None, Modulo, Divide, Multiply, Subtract, Add, NotEqual, Equal, GreaterEqual, Greater, LessEqual, Less, Or, And };

	/// <summary>
	/// EvaluateFunction's switch matches function names against these exact lower-case strings
	/// after trimming whitespace from the name. A name that matches none of them evaluates to 0.
	/// </summary>
	private const string FUNCTION_HASFLAG = "hasflag";
	private const string FUNCTION_HASSTATE = "hasstate";
	private const string FUNCTION_HASPROPERTY = "hasproperty";
	private const string FUNCTION_ISSET = "isset";
	private const string FUNCTION_RAND = "rand";
	private const string FUNCTION_MIN = "min";
	private const string FUNCTION_MAX = "max";
	private const string FUNCTION_ABS = "abs";
	private const string FUNCTION_ITEMROLL = "itemroll";
	private const string FUNCTION_HASSKILL = "hasskill";
	private const string FUNCTION_HASITEM = "hasitem";
	private const string FUNCTION_HASGEAR = "hasgear";
	private const string FUNCTION_MATCHSTRING = "matchstring";
	private const string FUNCTION_NODEXISTS = "nodeexists";
	private const string FUNCTION_DIVISIBLE = "divisible";
	public const string FUNCTION_EMPTYSPACE = "emptyspace";
	public const string FUNCTION_HASNPCSTOREITEM = "hasnpcstoreitem";
	public const string FUNCTION_HASJOURNAL = "hasjournal";
	public const string FUNCTION_HASEFFECT = "haseffect";
	public const string FUNCTION_HASACHIEVEMENT = "hasachievement";
	public const string FUNCTION_HASDLC = "hasdlc";
	public const string FUNCTION_COUNTFLAGS = "countflags";
	public const string FUNCTION_COUNTDAILYFLAGS = "countdailyflags";
	public const string FUNCTION_COUNTPERMAFLAGS = "countpermaflags";

	/// <summary>
	/// Expression text for this instance: read by Evaluate, quoted in function error messages and
	/// returned by ToString. EvaluateExpression overwrites it.
	/// </summary>
	private string original;

	#region static methods

	/// <summary>
	/// Both branches produce the same result. The first call creates the shared instance with the
	/// text, and later calls hand the text to EvaluateExpression on that instance.
	/// </summary>
	public static int Evaluate(string es)
	{
		if (_exprStatic == null)
		{
			_exprStatic = new MExpression(es);
			return _exprStatic.Evaluate();
		}
		else
		{
			return _exprStatic.EvaluateExpression(es);
		}
	}

	#endregion
	#region ctors

	public MExpression(string a) { 
		original = a;
	}

	#endregion 
	#region Operations

	/// <summary>
	/// Substitution happens once, on the top-level text only. The recursive calls through
	/// EvaluateInternal see the already substituted string.
	/// </summary>
	public int Evaluate() {
		// A. replace boxlib values: [object.value]
		string exprSansPropVals = MData.TrimMore(MCommand.MadlibString(original));

		int res = EvaluateInternal(exprSansPropVals);
		return res;
	}
	
	/// <summary>
	/// Replaces the stored text before evaluating, which lets one instance be reused for many
	/// expressions.
	/// </summary>
	public int EvaluateExpression(string es) {
		original = es;
		return Evaluate();
	}
	
	/// <summary>
	/// Single entry point for every recursive evaluation. Operator halves and numeric function
	/// arguments all come back through here and get the full parenthesis-then-operator pass.
	/// </summary>
	private int EvaluateInternal(string es) {
		return EvaluateInternalParensFirst(es);
	}

	/// <summary>
	/// A span of the input string. FindFunctionOrParens returns start -1 and length 0 when nothing
	/// is found, and the caller stops on a length of zero or less.
	/// </summary>
	private struct Section
	{
		public int start;
		public int length;
	}

	/// <summary>
	/// Finds the innermost bracketed span: the scan remembers the latest '(' and stops at the first
	/// ')', so no other parentheses lie between them. It then looks left of that '(' past
	/// whitespace for a run of letters, digits or underscores. If one exists, the span covers name
	/// through ')' and is reported as a function; otherwise it covers just the parentheses. A ')'
	/// seen before any '(' ends the scan with nothing found.
	/// </summary>
	private Section FindFunctionOrParens(string strIn, out bool fIsFunction)
	{
		Section sec;
		int iChOpenParen = -1;
		for (int iCh = 0; iCh < strIn.Length; iCh++)
		{
			char ch = strIn[iCh];
			if (ch == '(')
			{
				iChOpenParen = iCh;
				continue;
			}
			if (ch == ')')
			{
				if (iChOpenParen < 0)
					break;
				
				// Walks left over whitespace before the '(' and stops one past the first other
				// character, so iChFunctionEnd marks the end of a possible name. For "max (3,4)"
				// it becomes 3.
				int iChFunctionEnd = iChOpenParen - 1;
				for (; iChFunctionEnd >= 0; iChFunctionEnd--)
				{
					if (!char.IsWhiteSpace(strIn[iChFunctionEnd]))
					{
						iChFunctionEnd++;
						break;
					}
				}
				
				// Walks further left while characters are letters, digits or '_'. For "max (3,4)"
				// this reaches -1, the increment below gives 0, and the whole "max (3,4)" of
				// length 9 is returned. For "2+(3)" the '+' stops it at once and start equals end,
				// so the group is treated as plain parentheses.
				int iChFunctionStart = iChFunctionEnd - 1;
				for (; iChFunctionStart >= 0; iChFunctionStart--)
				{
					char c = strIn[iChFunctionStart];
					if (c != '_' && !char.IsLetterOrDigit(c))
						break;
				}
				iChFunctionStart++;
				
				// Digits count as name characters too, so text like "2(3)" is handed to
				// EvaluateFunction as a call.
				if (iChFunctionStart < iChFunctionEnd)
				{
					// Found function!
					sec.start = iChFunctionStart;
					sec.length = iCh + 1 - iChFunctionStart;
					fIsFunction = true;
					return sec;
				}
				
				// Reached when no name precedes the '('. An empty "()" still forms a span of
				// length 2, leaving an empty string to evaluate.
				if (iCh > iChOpenParen)
				{
					// Found parens!
					sec.start = iChOpenParen;
					sec.length = iCh + 1 - iChOpenParen;
					fIsFunction = false;
					return sec;
				}
			}
		}
		
		// Nothing found
		sec.start = -1;
		sec.length = 0;
		fIsFunction = false;
		return sec;
	}

	/// <summary>
	/// Returns strIn from iCh for cCh characters, or to the end when cCh is negative, without
	/// leading or trailing whitespace. All-whitespace input gives an empty string; for example ("
	/// ab ", 0, 4) yields "ab".
	/// </summary>
	private static string TrimmedSubstring(string strIn, int iCh, int cCh = -1)
	{
		// Find the end
		int iChLimit;
		if (cCh < 0)
			iChLimit = strIn.Length;
		else
			iChLimit = iCh + cCh;
		
		// Trim whitespace from the start
		while (iCh < iChLimit && char.IsWhiteSpace(strIn[iCh]))
			iCh++;
		
		// Trim whietspace from the end
		while (iChLimit > iCh && char.IsWhiteSpace(strIn[iChLimit - 1]))
			iChLimit--;
		
		// Return the substring.
		return strIn.Substring(iCh, iChLimit - iCh);
	}

	/// <summary>
	/// Splits a call such as "max(3,4)" into name "max" and argument text "3,4". States are
	/// numbered in AddState order. The second argument of each AddTransition is the group the
	/// callback receives (0 for the name and surrounding whitespace, 1 for '(', 2 for each
	/// character inside), and the third is the next state. strArguments stays null for "f()"
	/// because no group-2 character is seen.
	/// </summary>
	private static bool FFindFunction(string strIn, out string strFunction, out string strArguments)
	{
		if (s_mreFunction == null)
		{
			MRegEx mre = new MRegEx();
			/* Initial State */ {
				mre.AddState();
				mre.AddTransition(MRegEx.CharacterClass.Whitespace, 0, 0);
				mre.AddTransition(MRegEx.CharacterClass.LetterOrDigit, 0, 1);
			}
			/* Function State */ {
				mre.AddState();
				mre.AddTransition(MRegEx.CharacterClass.LetterOrDigit, 0, 1);
				mre.AddTransition(MRegEx.CharacterClass.Whitespace, 0, 2);
				mre.AddTransition('(', 1, 3);
			}
			/* Arg Find State */ {
				mre.AddState();
				mre.AddTransition(MRegEx.CharacterClass.Whitespace, 0, 2);
				mre.AddTransition('(', 1, 3);
			}
			/* Arg Body State */ {
				mre.AddState();
				mre.AddTransition(')', -1, -1);
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 2, 3);
			}
			
			s_mreFunction = mre;
		}
		
		strFunction = null;
		strArguments = null;
		int iChFunctionEnd = -1;
		int iChArgumentsStart = -1;
		int iChArgumentsEnd = -1;
		int iCh = 0;
		// iCh counts the characters reported so far, so after the increment it is one past the
		// current character. iChArgumentsEnd ends up one past the last character before ')'.
		if (s_mreFunction.FTryMatch(strIn, delegate (char ch, int nGroup) {
			iCh++;
			if (nGroup == 0) {
				iChFunctionEnd = iCh;
			} else if (nGroup == 2) {
				if (iChArgumentsStart < 0)
				{
					iChArgumentsStart = iCh - 1; // + 1... -1 because we're after the increment -- don't want the '(' included
				}
				iChArgumentsEnd = iCh;
			}
		}))
		{
			// TrimmedSubstring removes the whitespace that group 0 also covers, so "max (" still
			// yields "max".
			strFunction = TrimmedSubstring(strIn, 0, iChFunctionEnd);
			if (iChArgumentsStart >= 0) {
				strArguments = strIn.Substring(iChArgumentsStart, iChArgumentsEnd - iChArgumentsStart);
			}
			return true;
		}
		
		return false;
	}

	/// <summary>
	/// Splits at "&amp;&amp;" or "||"; the accepting state is reached only through a doubled
	/// operator. iChStartOfOp ends one past the last group-0 character and iChStartOfRight one past
	/// the last group-1 character. In state 1 the first '|' is reported as group 2, which the
	/// callback ignores, so for "||" only the second '|' sets iChStartOfRight. Because this runs
	/// before comparison and arithmetic, &amp;&amp; and || bind loosest.
	/// </summary>
	private static bool FFindBoolean(string strIn, out string strLeft, out OPERATOR op, out string strRight)
	{
		if (s_mreBoolean == null)
		{
			MRegEx mre = new MRegEx();
			/* Initial State */ {
				mre.AddState();
				mre.AddTransition(MRegEx.CharacterClass.Whitespace, 0, 0);
				mre.AddTransition('&', -1, -2);
				mre.AddTransition('|', -1, -2);
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 1);
			}
			/* Maybe Op State */ {
				mre.AddState();
				mre.AddTransition('&', 1, 2);
				mre.AddTransition('|', 2, 3);
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 1);
			}
			/* Found And Op State */ {
				mre.AddState();
				mre.AddTransition('&', 1, 4);
			}
			/* Found Or Op State */ {
				mre.AddState();
				mre.AddTransition('|', 1, 4);
			}
			/* Found Op State */ {
				mre.AddState();
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 2, 4);
				mre.AddTransition(MRegEx.CharacterClass.EOF, -1, -1);
			}
			
			s_mreBoolean = mre;
		}
		
		strLeft = null;
		strRight = null;
		op = OPERATOR.None;
		int iCh = 0;
		int iChStartOfOp = -1;
		int iChStartOfRight = -1;
		if (s_mreBoolean.FTryMatch(strIn, delegate (char ch, int nGroup) {
			iCh++;
			if (nGroup == 0) {
				iChStartOfOp = iCh;
			} else if (nGroup == 1) {
				iChStartOfRight = iCh;
			}
		}))
		{
			// The character at the recorded operator start decides between And and Or. Any other
			// character means the split is refused.
			if (strIn[iChStartOfOp] == '&') {
				op = OPERATOR.And;
			} else if (strIn[iChStartOfOp] == '|') {
				op = OPERATOR.Or;
			} else {
				return false;
			}
			strLeft = TrimmedSubstring(strIn, 0, iChStartOfOp);
			// Everything after the operator, including any further operators, becomes the right
			// side and is evaluated recursively through EvaluateBoolean.
			strRight = TrimmedSubstring(strIn, iChStartOfRight, strIn.Length - iChStartOfRight);
			
			return true;
		}
		
		return false;
	}

	/// <summary>
	/// Splits at a run of comparison characters ('=', '&lt;', '&gt;', '!') that has text before it
	/// and, after it, text that is not one of those characters. The run length is iChStartOfRight
	/// minus iChStartOfOp, and only runs of one or two characters are accepted. Example: "hp &gt;=
	/// 10" gives left "hp", GreaterEqual and right "10".
	/// </summary>
	private static bool FFindComparator(string strIn, out string strLeft, out OPERATOR op, out string strRight)
	{
		if (s_mreComparator == null)
		{
			MRegEx mre = new MRegEx();
			/* Initial State */ {
				mre.AddState();
				mre.AddTransition('=', -1, -2);
				mre.AddTransition('<', -1, -2);
				mre.AddTransition('>', -1, -2);
				mre.AddTransition('!', -1, -2);
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 1);
			}
			/* Maybe Op State */ {
				mre.AddState();
				mre.AddTransition('=', 1, 2);
				mre.AddTransition('<', 1, 2);
				mre.AddTransition('>', 1, 2);
				mre.AddTransition('!', 1, 2);
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 1);
			}
			/* Found Op State */ {
				mre.AddState();
				mre.AddTransition('=', 1, 2);
				mre.AddTransition('<', 1, 2);
				mre.AddTransition('>', 1, 2);
				mre.AddTransition('!', 1, 2);
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 2, 3);
			}
			/* Found Op State */ {
				mre.AddState();
				mre.AddTransition('=', -1, -2);
				mre.AddTransition('<', -1, -2);
				mre.AddTransition('>', -1, -2);
				mre.AddTransition('!', -1, -2);
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 2, 3);
				mre.AddTransition(MRegEx.CharacterClass.EOF, -1, -1);
			}
			
			s_mreComparator = mre;
		}
		
		strLeft = null;
		strRight = null;
		op = OPERATOR.None;
		int iChStartOfOp = -1;
		int iChStartOfRight = -1;
		int iCh = 0;
		if (s_mreComparator.FTryMatch(strIn, delegate (char ch, int nGroup) {
			iCh++;
			if (nGroup == 0) {
				iChStartOfOp = iCh;
			} else if (nGroup == 1) {
				iChStartOfRight = iCh;
			}
		}))
		{
			int cChOperator = iChStartOfRight - iChStartOfOp;
			if (cChOperator < 1 || cChOperator > 2)
			{
				return false;
			}
			
			// Single-character forms are "=", "<" and ">"; a lone "!" is refused. Accepted pairs
			// are "==", "<=" and ">=", plus "<>", "><" or "!=" for NotEqual, "!<" for GreaterEqual
			// and "!>" for LessEqual. Any other pair, such as "=<", is refused, leaving the text
			// to the arithmetic, number and property parsers.
			char opFirst = strIn[iChStartOfOp];
			if (cChOperator == 1) {
				switch (opFirst)
				{
				case '=':
					op = OPERATOR.Equal;
					break;
				case '<':
					op = OPERATOR.Less;
					break;
				case '>':
					op = OPERATOR.Greater;
					break;
				default:
					return false;
				}
			} else {
				char opSecond = strIn[iChStartOfOp + 1];
				switch (opFirst)
				{
				case '=':
					if (opSecond != '=') {
						return false;
					}
					op = OPERATOR.Equal;
					break;
				case '<':
					if (opSecond == '=') {
						op = OPERATOR.LessEqual;
					} else if (opSecond == '>') {
						op = OPERATOR.NotEqual;
					} else {
						return false;
					}
					break;
				case '>':
					if (opSecond == '=') {
						op = OPERATOR.GreaterEqual;
					} else if (opSecond == '<') {
						op = OPERATOR.NotEqual;
					} else {
						return false;
					}
					break;
				case '!':
					if (opSecond == '=') {
						op = OPERATOR.NotEqual;
					} else if (opSecond == '<') {
						op = OPERATOR.GreaterEqual;
					} else if (opSecond == '>') {
						op = OPERATOR.LessEqual;
					} else {
						return false;
					}
					break;
				default:
					return false;
				}
			}
			
			strLeft = TrimmedSubstring(strIn, 0, iChStartOfOp);
			strRight = TrimmedSubstring(strIn, iChStartOfRight, strIn.Length - iChStartOfRight);
			
			return true;
		}
		
		return false;
	}

	/// <summary>
	/// The initial state keeps leading '-' signs with the left operand. The machine needs a
	/// character after the last operator, so "-3" or "4*" alone do not match and fall through to
	/// the number parser.
	/// </summary>
	private static bool FFindArithmetic(string strIn, out string strLeft, out OPERATOR op, out string strRight)
	{
		if (s_mreArithmetic == null)
		{
			MRegEx mre = new MRegEx();
			/* Initial State */ {
				mre.AddState();
				mre.AddTransition('+', -1, -2);
				mre.AddTransition('-', 0, 0);
				mre.AddTransition('*', -1, -2);
				mre.AddTransition('/', -1, -2);
				mre.AddTransition('%', -1, -2);
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 1);
			}
			/* Maybe Op State */ {
				mre.AddState();
				mre.AddTransition('+', 5, 2);
				mre.AddTransition('-', 4, 2);
				mre.AddTransition('*', 3, 2);
				mre.AddTransition('/', 2, 2);
				mre.AddTransition('%', 1, 2);
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 1);
			}
			/* Operand State */ {
				mre.AddState();
				mre.AddTransition('+', 5, 2);
				mre.AddTransition('-', 4, 2);
				mre.AddTransition('*', 3, 2);
				mre.AddTransition('/', 2, 2);
				mre.AddTransition('%', 1, 2);
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 3);
			}
			/* Found Op State */ {
				mre.AddState();
				mre.AddTransition('+', 5, 2);
				mre.AddTransition('-', 4, 2);
				mre.AddTransition('*', 3, 2);
				mre.AddTransition('/', 2, 2);
				mre.AddTransition('%', 1, 2);
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 3);
				mre.AddTransition(MRegEx.CharacterClass.EOF, -1, -1);
			}
			
			s_mreArithmetic = mre;
		}
		
		// find left, op, and right
		int iCh = 0;
		int iChOperatorLast = -1;
		int iChOperatorPrev = -1;
		int nGroupOperatorLast = -1;
		if (s_mreArithmetic.FTryMatch(strIn, delegate (char ch, int nGroup) {
			// Records the rightmost lowest-precedence operator ('+' or '-' before '*', '/', '%')
			// so the split is left-associative: "10-2-3" splits at
			// the last '-' into "10-2" and "3", giving 5. A '-' right after another operator is a
			// unary minus and is skipped, so "4*-2" splits at '*'.
			if (nGroup != 0 && (iChOperatorPrev != iCh - 1 || nGroup != 4))
			{
				// Replaces the recorded operator when that operator is '%', '/' or '*' (or none
				// yet), or when the new one is '+' or '-'. The result is the rightmost '+' or '-'
				// if any, else the rightmost '%', '/' or '*'. "2+3*4" keeps '+' and gives 2 + 12 =
				// 14; "8/2*3" splits at '*' into "8/2" and "3", giving 12.
				if (nGroupOperatorLast < 4 || nGroup >= 4)
				{
					nGroupOperatorLast = nGroup;
					iChOperatorLast = iCh;
				}
				// iCh is incremented only after these checks, so here it is the index of the
				// current character. A '-' counts as unary only at the very next index after an
				// operator, so "4* -2" with a space splits at the '-'.
				iChOperatorPrev = iCh;
			}
			iCh++;
		}))
		{
			// Left is everything before the chosen operator and right everything after, both
			// trimmed. "5--3" splits into "5" and "-3", giving 8.
			op = (OPERATOR)nGroupOperatorLast;
			strLeft = TrimmedSubstring(strIn, 0, iChOperatorLast);
			strRight = TrimmedSubstring(strIn, iChOperatorLast + 1, strIn.Length - iChOperatorLast - 1);
			
			return true;
		}
		
		strLeft = null;
		strRight = null;
		op = OPERATOR.None;
		return false;
	}

	/// <summary>
	/// Parses an integer literal with optional prefixes: each '-' toggles negation, each '!'
	/// toggles logical NOT, and the digits accumulate in base 10. A long digit run overflows int
	/// and wraps in the default unchecked context.
	/// </summary>
	private static bool FFindNumber(string strIn, out int n)
	{
		if (s_mreNumber == null)
		{
			MRegEx mre = new MRegEx();
			/* Initial State */ {
				mre.AddState();
				mre.AddTransition(MRegEx.CharacterClass.Whitespace, -1, 0);
				mre.AddTransition('-', 0, 0);
				mre.AddTransition('!', 0, 0);
				mre.AddTransition(MRegEx.CharacterClass.Nothing, -1, 1);
			}
			/* Found Number State */ {
				mre.AddState();
				mre.AddTransition(MRegEx.CharacterClass.Digit, 0, 2);
			}
			/* Found Number State */ {
				mre.AddState();
				mre.AddTransition(MRegEx.CharacterClass.Digit, 0, 2);
				mre.AddTransition(MRegEx.CharacterClass.Nothing, -1, -1);
			}
			
			s_mreNumber = mre;
		}
		
		// Parse the number digits
		int nOut = 0;
		bool fNegate = false;
		bool fNot = false;
		if (s_mreNumber.FTryMatch(strIn, delegate (char ch, int nGroup) {
			if (ch == '-')
			{
				// Negation!
				fNegate = !fNegate;
			}
			else if (ch == '!')
			{
				// Logical NOT!
				fNot = !fNot;
			}
			else
			{
				// That's it!
				nOut = nOut * 10 + (ch - '0');
			}
		}))
		{
			// The flags apply in a fixed order whatever order the prefixes were written in:
			// negation first, then NOT turns 0 into 1 and anything else into 0. So "--7" is 7,
			// "!5" is 0 and "-!0" is 1.
			n = nOut;
			if (fNegate)
				n = -n;
			if (fNot)
				n = (n == 0 ? 1 : 0);
			return true;
		}
		
		n = 0;
		return false;
	}

	/// <summary>
	/// Reads a property name after optional whitespace, '!' and '-' prefixes. The first character
	/// after the prefixes is taken as group 1 whatever it is, and the name continues over
	/// identifier characters and ':'. iChPropertyStart moves past each prefix character and
	/// iChPropertyEnd follows the last name character, so only that span is returned. Unlike the
	/// other machines, s_mreProperty is an instance field, so each new instance builds its own on
	/// its first property.
	/// </summary>
	private bool FFindProperty(string strIn, out string strProperty, out bool fNegate, out bool fNot) {
		if (s_mreProperty == null)
		{
			MRegEx mre = new MRegEx();
			/* Initial State */ {
				mre.AddState();
				mre.AddTransition(MRegEx.CharacterClass.Whitespace, 0, 0);
				mre.AddTransition('!', 0, 0);
				mre.AddTransition('-', 0, 0);
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 1, 1);
			}
			/* Property Label State */ {
				mre.AddState();
				mre.AddTransition(MRegEx.CharacterClass.Identifier, 1, 1);
				mre.AddTransition(':', 1, 1); // Namespace operator
				mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, -1, -1);
				mre.AddTransition(MRegEx.CharacterClass.EOF, -1, -1);
			}
			
			s_mreProperty = mre;
		}
		
		int iCh = 0;
		int iChPropertyStart = 0;
		int iChPropertyEnd = -1;
		bool fNotMatch = false;
		bool fNegateMatch = false;
		if (s_mreProperty.FTryMatch(strIn, delegate (char ch, int nGroup) {
			iCh++;
			if (nGroup == 1) {
				iChPropertyEnd = iCh;
			} else {
				iChPropertyStart = iCh;
				
				if (ch == '!') {
					fNotMatch = !fNotMatch;
				} else if (ch == '-') {
					fNegateMatch = !fNegateMatch;
				}
			}
		}))
		{
			fNegate = fNegateMatch;
			fNot = fNotMatch;
			// When there are no prefixes and the name runs to the end, the input string is
			// returned as is.
			if (iChPropertyStart == 0 && iChPropertyEnd == strIn.Length)
				strProperty = strIn;
			else
				strProperty = strIn.Substring(iChPropertyStart, iChPropertyEnd - iChPropertyStart);
			return true;
		}
		
		strProperty = null;
		fNot = false;
		fNegate = false;
		return false;
	}

	/// <summary>
	/// Each pass replaces the innermost call or group with its decimal result. Every pass removes
	/// exactly one ')', so the loop always ends. Example: "max(1,(2+3))" becomes "max(1,5)", then
	/// "5", returned as 5. A negative result is spliced in with its sign, so "3-(0-5)" becomes
	/// "3--5" and evaluates to 8.
	/// </summary>
	private int EvaluateInternalParensFirst(string strIn)
	{
		// Handle functions first (they can have parens in them...)
		for (;;)
		{
			bool fIsFunction;
			Section sec = FindFunctionOrParens(strIn, out fIsFunction);
			if (sec.length <= 0)
				break;
			
			int result;
			if (fIsFunction) {
				string strFunction = strIn.Substring(sec.start, sec.length);
				// Because the innermost span is taken first, any call nested in this one has
				// already been replaced by its number.
				result = EvaluateFunction(strFunction);
			} else {
				string strInSub = strIn.Substring(sec.start + 1, sec.length - 2);
				result = EvaluateInternalOperations(strInSub);
			}
			strIn = strIn.Substring(0, sec.start) + result.ToString() + strIn.Substring(sec.start + sec.length);
		}
		
		// Finally... handle the rest.
		return EvaluateInternalOperations(strIn);
	}

	/// <summary>
	/// Tries the parsers from loosest to tightest binding: boolean, comparison, arithmetic, plain
	/// number, then property name. The first that matches decides how the text is split, and text
	/// that none of them match evaluates to 0.
	/// </summary>
	private int EvaluateInternalOperations(string strIn)
	{
		// Find out what we're looking at...
		int n = 0;
		string strLeft, strRight;
		OPERATOR op;
		
		bool fNegate = false, fNot = false;
		if (FFindBoolean(strIn, out strLeft, out op, out strRight))
		{
			n = EvaluateBoolean(strLeft, op, strRight);
		}
		else if (FFindComparator(strIn, out strLeft, out op, out strRight))
		{
			n = EvaluateComparator(strLeft, op, strRight);
		}
		else if (FFindArithmetic(strIn, out strLeft, out op, out strRight))
		{
			n = EvaluateArithmetic(strLeft, op, strRight);
		}
		else if (FFindNumber(strIn, out n))
		{
			// It's just a number.
		}
		else if (FFindProperty(strIn, out strLeft, out fNegate, out fNot))
		{
			// It's just a property.
			n = EvaluateProperty(strLeft);
			// For a property, NOT is applied before negation, so "-!x" with x equal to 0 gives -1.
			if(fNot)
				n = n == 0 ? 1 : 0;
			if(fNegate)
			{
				n = -n;
			}
		}
		else
		{
			// No luck!  It's zero.
		}
		
		return n;
	}

	private int EvaluateProperty(string strProperty)
	{
		return MEvalContext.GetInt(strProperty, 0, false);
	}

	/// <summary>
	/// Splits argument text at commas outside nested parentheses. depth starts at 1 as if already
	/// inside the call's '(', so a ')' that brings it to 0 ends the list and drops the rest. Pieces
	/// are neither trimmed nor dropped when empty: "3, 4" gives "3" and " 4", and "a," gives "a"
	/// and "". Null or empty text gives an empty list.
	/// </summary>
	private static List<string> ParseFunctionArgs(string str)
	{
		var ret = new List<string>();
		if (string.IsNullOrEmpty(str)) {
			return ret;
		}
		int s = 0;
		int depth = 1;
		for (int i = 0; i < str.Length; i++)
		{
			switch (str[i])
			{
			case '(':
				depth++;
				break;
			case ')':
				depth--;
				if (depth == 0)
				{
					if (i - s >= 0)
					{
						ret.Add(str.Substring(s, i - s));
					}
					return ret;
				}
				break;
			case ',':
				if (depth == 1)
				{
					if (i - s >= 0)
					{
						ret.Add(str.Substring(s, i - s));
					}
					s = i + 1;
				}
				break;
			}
		}
		if (str.Length - s >= 0)
		{
			ret.Add(str.Substring(s, str.Length - s));
		}
		return ret;
	}

	/// <summary>
	/// Evaluates one call span; a span FFindFunction cannot split, or a name with no case below,
	/// yields 0. Most cases log through MEvalContext.LogErrorStatic on a wrong argument count. They
	/// still run with the leading arguments if enough are present, and otherwise leave the result
	/// at 0. Numeric arguments go through EvaluateInternal; the rest pass the raw argument text on
	/// as a key or name.
	/// </summary>
	private int EvaluateFunction(string strIn)
	{
		int n = 0;
		string strFunction;
		string strArguments;
		if (!FFindFunction(strIn, out strFunction, out strArguments)) {
			return 0;
		}

		var args = ParseFunctionArgs(strArguments);

		switch (strFunction)
		{
		// Random.Range with int bounds excludes the upper bound, hence the +1. rand(1,6) and
		// rand(6,1) both give 1 to 6 inclusive.
		case FUNCTION_RAND:
			if (args.Count != 2) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 2 arguments, not " + args.Count);
				if (args.Count < 2) {
					break;
				}
			} {
				int nA = EvaluateInternal(args[0]);
				int nB = EvaluateInternal(args[1]);
				if (nB < nA) {
					n = Random.Range(nB, nA + 1);
				} else {
					n = Random.Range(nA, nB + 1);
				}
			}
			break;

		// Folds over every argument. Any number of arguments is accepted; only an empty list is an
		// error.
		case FUNCTION_MIN:
			if (args.Count < 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects arguments, got none.");
				break;
			} {
				n = EvaluateInternal(args[0]);
				for (int i = 1; i < args.Count; i++) {
					int op = EvaluateInternal(args[i]);
					if (op < n) {
						n = op;
					}
				}
			}
			break;

		case FUNCTION_MAX:
			if (args.Count < 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects arguments, got none.");
				break;
			} {
				n = EvaluateInternal(args[0]);
				for (int i = 1; i < args.Count; i++) {
					int op = EvaluateInternal(args[i]);
					if (op > n) {
						n = op;
					}
				}
			}
			break;

		// With more than one argument, an error is logged and the first argument is still used.
		case FUNCTION_ABS:
			if (args.Count != 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects one argument, got " + args.Count);
				if (args.Count == 0) {
					break;
				}
			}
			n = EvaluateInternal(args[0]);
			if (n < 0)
				n = -n;
			break;

		// Treats the argument as a percent chance: Random.Range(0, 100) gives 0 to 99. So 25
		// returns 1 on 25 of the 100 outcomes, 100 or more always returns 1, and 0 or less always
		// returns 0.
		case FUNCTION_ITEMROLL:
			if (args.Count != 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
				if (args.Count < 1) {
					break;
				}
			} {
				int nChance = EvaluateInternal(args[0]);
				if (Random.Range(0, 100) < nChance)
					n = 1;
				else
					n = 0;
			}
			break;
			
		// The argument is evaluated as an expression. Positive values are returned as they are;
		// zero and negatives give 0.
		case FUNCTION_HASFLAG:
			if (args.Count != 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
				if (args.Count < 1) {
					break;
				}
			} {
				int nValue = EvaluateInternal(args[0]);
				n = nValue > 0 ? nValue : 0;
			}
			break;

		// The raw argument text, spaces included, is appended to "dialog_state." to form the key
		// checked.
		case FUNCTION_HASSTATE:
			if (args.Count != 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
				if (args.Count < 1) {
					break;
				}
			}
			n = (MEvalContext.HasKey("dialog_state." + args[0]) ? 1 : 0);
			break;
			
		// Both names share one check of the raw argument text through MEvalContext.FIsSet.
		case FUNCTION_HASPROPERTY:
		case FUNCTION_ISSET:
			if (args.Count != 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
				if (args.Count < 1) {
					break;
				}
			}
			n = (MEvalContext.FIsSet(args[0]) ? 1 : 0);
			break;

		case FUNCTION_HASSKILL:
			if (args.Count != 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
				if (args.Count < 1) {
					break;
				}
			}
			n = MPlayer.instance.NSkillLevel(args[0]);
			break;
			
		case FUNCTION_HASITEM:
			if (args.Count != 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
				if (args.Count < 1) {
					break;
				}
			}
			n = MPlayer.instance.CItem(args[0]);
			break;

		case FUNCTION_HASGEAR:
			if (args.Count != 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
				if (args.Count < 1) {
					break;
				}
			}
			n = MPlayer.instance.FHasGear(args[0]) ? 1 : 0;
			break;

		// Both strings go through MData.TrimMore and are compared ignoring case. This compares
		// text, not values, so "Abc" and "abc" give 1.
		case FUNCTION_MATCHSTRING:
			if (args.Count != 2) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 2 arguments, not " + args.Count);
				if (args.Count < 2) {
					break;
				}
			} {
					string strA = MData.TrimMore(args[0]);
					string strB = MData.TrimMore(args[1]);
					n = string.Compare(strA, strB, true) == 0 ? 1 : 0;
				}
			break;
			
		case FUNCTION_NODEXISTS:
			if (args.Count != 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
				if (args.Count < 1) {
					break;
				}
			}
			n = (MEvalContext.FDoesScriptNodeExistInCurrentContext(MData.TrimMore(args[0])) ? 1 : 0);
			break;
			
		// A divisor of 0 gives 0 instead of taking a modulo by zero. divisible(9,3) is 1 and
		// divisible(9,4) is 0.
		case FUNCTION_DIVISIBLE:
			if (args.Count != 2) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 2 arguments, not " + args.Count);
				if (args.Count < 2) {
					break;
				}
			} {
					int nA = EvaluateInternal(args[0]);
					int nB = EvaluateInternal(args[1]);
					n = nB != 0 && nA % nB == 0 ? 1 : 0;
				}
			break;
			
		// No count check; missing arguments default to "middle".
		case FUNCTION_EMPTYSPACE:
			{
				var location = args.Count > 0 ? args[0] : "middle";
				var spot = args.Count > 1 ? args[1] : "middle";
				n = CombatManager.EmptySpace(location, spot);
			}
			break;
			
		case FUNCTION_HASNPCSTOREITEM:
			if (args.Count != 2) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 2 arguments, not " + args.Count);
				if (args.Count < 2) {
					break;
				}
			}
			n = Store.CItem(args[0], args[1]);
			break;
			
		case FUNCTION_HASJOURNAL:
			if (args.Count != 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
				if (args.Count < 1) {
					break;
				}
			} {
				// The key is "journal_" plus the raw argument, looked up in permaflags.
				string flagKey = "journal_" + args[0];
				n = MPlayer.instance.permaflags.HasKey(flagKey) ? 1 : 0;
			}
			break;
			
		case FUNCTION_HASEFFECT:
			if (args.Count != 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
				if (args.Count < 1) {
					break;
				}
			}
			// Returns the stored effect value, or 0 when the player has no entry under that name.
			if (!MPlayer.instance.effects.TryGetValue(args[0], out n)) {
				n = 0;
			}
			break;

		case FUNCTION_HASACHIEVEMENT:
			if (args.Count != 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
				if (args.Count < 1) {
					break;
				}
			}
			// Only TFN.True counts; any other result gives 0.
			n = Achievements.HasAchievement(args[0]) == TFN.True ? 1 : 0;
			break;

		case FUNCTION_HASDLC:
			if (args.Count != 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
				if (args.Count < 1) {
					break;
				}
			}
			n = DLC.FHasDlc(args[0]) ? 1 : 0;
			break;

		// Takes zero or one argument, and with none, null is passed to CstrCountFlags. Extra
		// arguments are logged but the first is still used. The two cases below follow the same
		// rule on dailyflags and permaflags.
		case FUNCTION_COUNTFLAGS:
			if (args.Count > 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
			}
			n = MPlayer.instance.CstrCountFlags(args.Count > 0 ? args[0] : null);
			break;

		case FUNCTION_COUNTDAILYFLAGS:
			if (args.Count > 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
			}
			n = MPlayer.instance.dailyflags.CstrCountFlags(args.Count > 0 ? args[0] : null);
			break;

		case FUNCTION_COUNTPERMAFLAGS:
			if (args.Count > 1) {
				MEvalContext.LogErrorStatic("in expression [" + original + "], function " + strFunction + " expects 1 argument, not " + args.Count);
			}
			n = MPlayer.instance.permaflags.CstrCountFlags(args.Count > 0 ? args[0] : null);
			break;

		}
		
		return n;
	}

	/// <summary>
	/// Any nonzero side counts as true, and the result is 1 or 0. Function calls on either side
	/// were replaced in the parenthesis pass, so every rand or itemroll in the expression has
	/// already run whatever the outcome here.
	/// </summary>
	private int EvaluateBoolean(string strLeft, OPERATOR op, string strRight)
	{
		bool fLeft = EvaluateInternal(strLeft) != 0;
		bool fRight = EvaluateInternal(strRight) != 0;
		
		int nRes = 0;
		if (op == OPERATOR.And)
		{
			nRes = (fLeft && fRight ? 1 : 0);
		}
		else if (op == OPERATOR.Or)
		{
			nRes = (fLeft || fRight ? 1 : 0);
		}
		
		return nRes;
	}

	/// <summary>
	/// op is always one of the six comparison values set by FFindComparator, and the result is 1 or
	/// 0.
	/// </summary>
	private int EvaluateComparator(string strLeft, OPERATOR op, string strRight)
	{
		int nLeft = EvaluateInternal(strLeft);
		int nRight  = EvaluateInternal(strRight);
		
		int nRes = 0;
		switch (op)
		{
		case OPERATOR.Equal:
			nRes = nLeft == nRight ? 1 : 0;
			break;
		case OPERATOR.NotEqual:
			nRes = nLeft != nRight ? 1 : 0;
			break;
		case OPERATOR.Less:
			nRes = nLeft < nRight ? 1 : 0;
			break;
		case OPERATOR.LessEqual:
			nRes = nLeft <= nRight ? 1 : 0;
			break;
		case OPERATOR.Greater:
			nRes = nLeft > nRight ? 1 : 0;
			break;
		case OPERATOR.GreaterEqual:
			nRes = nLeft >= nRight ? 1 : 0;
			break;
		}
		
		return nRes;
	}

	/// <summary>
	/// Division truncates toward zero as C# integer division does, so "7/2" is 3 and "-7/2" is -3.
	/// Dividing by 0 returns the left operand unchanged.
	/// </summary>
	private int EvaluateArithmetic(string strLeft, OPERATOR op, string strRight)
	{
		int nRes = 0;
		int nLeft = EvaluateInternal(strLeft);
		int nRight  = EvaluateInternal(strRight);
		
		switch (op)
		{
		case OPERATOR.Add:
			nRes = nLeft + nRight;
			break;
		case OPERATOR.Subtract:
			nRes = nLeft - nRight;
			break;
		case OPERATOR.Multiply:
			nRes = nLeft * nRight;
			break;
		case OPERATOR.Divide:
			if (nRight == 0)
				nRes = nLeft;
			else
				nRes = nLeft / nRight;
			break;
		case OPERATOR.Modulo:
			// Modulo by zero gives the left operand, as division does.
			if (nRight == 0)
				nRes = nLeft;
			else
				nRes = nLeft % nRight;
			break;
		default:
			break;
		}
		
		return nRes;
	}

	#endregion
	
    /// <summary>
    /// Returns the stored text before substitution; for the shared instance this is the last
    /// expression evaluated.
    /// </summary>
    public override string ToString () {
		return original;
	}
	
	#region static members 
	
	/// <summary>
	/// Parsing machines built on first use by their Find methods and shared by every instance
	/// afterwards.
	/// </summary>
	private static MRegEx s_mreFunction;
	private static MRegEx s_mreBoolean;
	private static MRegEx s_mreComparator;
	private static MRegEx s_mreArithmetic;
	private static MRegEx s_mreNumber;
	private MRegEx s_mreProperty;
	
	#endregion 
	
}
