/*
 * Evaluates a script condition string to an integer, where 0 means false and comparisons and
 * boolean operators give 1 or 0. The text first goes through MCommand.MadlibString and
 * MData.TrimMore. EvaluateInternalParensFirst then repeatedly takes the innermost parenthesised
 * group or function call, evaluates it and splices the decimal result back into the string until
 * none are left. The flat remainder goes to EvaluateInternalOperations, which tries to split on &&
 * or ||, then on a comparator, then on an arithmetic operator, then reads a literal number or a
 * property name, evaluating each side recursively through EvaluateInternal. Function calls are
 * dispatched by name to random rolls or to game-state queries on MEvalContext, MPlayer, Store,
 * CombatManager, Achievements and DLC. Most of the character matchers that do the splitting are
 * built on first use and kept in static fields, and the static Evaluate reuses one shared instance
 * whose text is replaced on each call.
 */
using System.Collections.Generic;
using UnityEngine;

// An Expression represents a conditional expression
//   dependent on the state of the game. This may be based
//   on quest plot flags, player items and/or stats, etc.

//   (! (explored_site3 == true) && ((number_gnolls > 5) || (danger_level > 8))

public class MExpression
    {
    /// <summary>
    /// Instance used by the static Evaluate: its first call creates it, and each later call
    /// retargets it through EvaluateExpression.
    /// </summary>
    static MExpression s_exprStatic;

    /// <summary>
    /// Names accepted before '(' in a call. EvaluateFunction looks them up in cm with the default
    /// case-sensitive string comparer, so a call must use exactly these lower-case spellings;
    /// hasproperty and isset share one handler.
    /// </summary>
    const string FUNCTION_HASFLAG = "hasflag";
    const string FUNCTION_HASSTATE = "hasstate";
    const string FUNCTION_HASPROPERTY = "hasproperty";
    const string FUNCTION_ISSET = "isset";
    const string FUNCTION_RAND = "rand";
    const string FUNCTION_ITEMROLL = "itemroll";
    const string FUNCTION_HASSKILL = "hasskill";          // skill: 1-100.
    const string FUNCTION_HASITEM = "hasitem";             // item: count
    const string FUNCTION_HASGEAR = "hasgear";             // gear (item): count
    const string FUNCTION_MATCHSTRING = "matchstring";     // existence of a string
    const string FUNCTION_NODEXISTS = "nodeexists";         // existence of a node
    const string FUNCTION_DIVISIBLE = "divisible";
    public const string FUNCTION_EMPTYSPACE = "emptyspace";       // existence of an empty space.
    public const string FUNCTION_HASNPCSTOREITEM = "hasnpcstoreitem";       // NPC has a store item.
    public const string FUNCTION_HASJOURNAL = "hasjournal";     // existence of a journal
    public const string FUNCTION_HASEFFECT = "haseffect";
    public const string FUNCTION_HASACHIEVEMENT = "hasachievement";     // achievement
    public const string FUNCTION_HASDLC = "hasdlc";        // character with DLC
    public const string FUNCTION_COUNTFLAGS = "countflags";  // count of permaflags

    /// <summary>
    /// The values Modulo through Add (1 to 5) are also the group numbers the arithmetic matcher
    /// reports. FFindArithmetic casts the recorded group straight to this enum, so these values
    /// must not move.
    /// </summary>
    enum OPERATOR { None, Modulo, Divide, Multiply, Subtract, Add, NotEqual, Equal, GreaterEqual, Greater, LessEqual, Less, Or, And };

    /// <summary>
    /// A span of the working string; FindFunctionOrParens returns start -1 and length 0 when it
    /// finds nothing.
    /// </summary>
    struct Section {public int start; public int length;};

    /// <summary>
    /// Expression text before madlib substitution. Evaluate reads it without changing it, and the
    /// argument-count error messages quote it.
    /// </summary>
    string original;

    /// <summary>
    /// Matchers for FFindFunction, FFindBoolean, FFindComparator, FFindArithmetic and FFindNumber;
    /// each is built the first time its method runs and is then shared by every instance.
    /// </summary>
    static MRegEx s_mreFunction;
    static MRegEx s_mreBoolean;
    static MRegEx s_mreComparator;
    static MRegEx s_mreArithmetic;
    static MRegEx s_mreNumber;
    /// <summary>
    /// Unlike the fields above, this field belongs to each instance, so every MExpression builds
    /// its own property matcher the first time FFindProperty runs on it.
    /// </summary>
    MRegEx s_mreProperty;

    public MExpression(string a)
    {
        original = a;
    }


    /// <summary>
    /// The first call builds the shared instance from es and evaluates it. Later calls replace that
    /// instance's text and evaluate the new string, so ToString on the shared instance shows the
    /// most recent expression.
    /// </summary>
    static public int Evaluate(string es)
    {
        if (s_exprStatic == null)
        {
            s_exprStatic = new MExpression(es);
            return s_exprStatic.Evaluate();
        } else
        {
            return s_exprStatic.EvaluateExpression(es);
        }

    }

    /// <summary>
    /// Madlib substitution and trimming run on every call, so one instance can be evaluated again
    /// after game state changes, or again for a new rand roll, and may give a different result.
    /// </summary>
    public int Evaluate()
    {
        string strT = MData.TrimMore(MCommand.MadlibString(original));
        return EvaluateInternal(strT);
    }

    /// <summary>
    /// Replaces original, so later Evaluate and ToString calls on this instance use es.
    /// </summary>
    public int EvaluateExpression(string es)
    {
        original = es;
        return Evaluate();
    }

    /// <summary>
    /// The single recursion point used by every operator and by numeric function arguments. Each
    /// sub-expression goes through the parentheses pass again before its operators are examined.
    /// </summary>
    private int EvaluateInternal(string es)
    {
        return EvaluateInternalParensFirst(es);
    }

    /// <summary>
    /// Finds the first closing parenthesis and pairs it with the last '(' before it, which is
    /// always an innermost pair with nothing nested inside. If a name made of letters, digits or
    /// '_' comes before that '(' (whitespace between is allowed), the section runs from the name
    /// through ')' and fIsFunction is true; otherwise it covers just the parentheses. Example: for
    /// 'a &amp;&amp; (b || hasflag(x))' the first pass returns 'hasflag(x)', and the next pass
    /// returns '(b || 1)'.
    /// </summary>
    private Section FindFunctionOrParens(string strIn, out bool fIsFunction)
    {
        Section sec;

        int iChOpen = -1;

        for (int iCh = 0; iCh < strIn.Length; iCh++)
            {
            if (strIn[iCh] == '(')
                {
                // Find an opening parentheses 
                iChOpen = iCh;
                }
            else if (strIn[iCh] == ')')
                {
                // and a closing parentheses
                if (iChOpen < 0)
                    {
                    // A ')' that comes before any '(' stops the scan, and the whole string is then
                    // left for operator evaluation as it stands.
                    break;
                    }

                // Find a function (space delimited, alphabetic)

                int iChEndIdent = iChOpen - 1;
                // Walks left from the '(' past whitespace and stops one past the last non-space
                // character. If only whitespace lies before it, or '(' is at index 0, the index
                // ends at -1 and no name can be found.
                for (; iChEndIdent >= 0; iChEndIdent--)
                    {
                    if (!char.IsWhiteSpace(strIn[iChEndIdent]))
                        {
                        iChEndIdent++;
                        break;
                        }
                    }

                // Walks further left over name characters, which are letters, digits and '_'.
                int iChStartIdent = iChEndIdent - 1;
                for (; iChStartIdent >= 0; iChStartIdent--)
                    {
                    char ch = strIn[iChStartIdent];

                    if (ch != '_' && !char.IsLetterOrDigit(ch))
                        {
                        break;
                        }
                    }
                // Steps back onto the first name character; start is less than end only when at
                // least one name character was found. After '&&' or '!' it is not, so '!(a)' is a
                // plain parenthesised group.
                ++iChStartIdent;

                if (iChStartIdent < iChEndIdent)
                    {
                    sec.start = iChStartIdent;
                    sec.length = (iCh + 1) - iChStartIdent;

                    fIsFunction = true;
                    return sec;
                    }
                else if (iCh > iChOpen)
                {

                    // Or just a pair of parentheses (note there can be no inner parens)
                    sec.start = iChOpen;
                    // The length includes both parentheses, so the caller strips one character
                    // from each end to get the inner text.
                    sec.length = (iCh + 1) - iChOpen;

                    fIsFunction = false;
                    return sec;
                }
                }
            }

        sec.start = -1;
        sec.length = 0;

        fIsFunction = false;
        return sec;
    }

    /// <summary>
    /// Returns the part of strIn from iCh over cCh characters, or to the end when cCh is negative,
    /// with whitespace trimmed from both ends; an all-space range gives an empty string. Example:
    /// ('  ab  ', 0, 5) trims indexes 0 to 4 down to 'ab'.
    /// </summary>
    static string TrimmedSubstring(string strIn, int iCh, int cCh = -1)
    {
        int iChLast;

        if (cCh < 0)
        {
            iChLast = strIn.Length;
        }
        else
        {
            iChLast = iCh + cCh;
        }

        while (iCh < iChLast)
        {
            if (!char.IsWhiteSpace(strIn[iCh]))
            {
                break;
            }

            ++iCh;
        }

        while (iChLast > iCh)
        {
            if (!char.IsWhiteSpace(strIn[iChLast - 1]))
            {
                break;
            }

            --iChLast;
        }

        return strIn.Substring(iCh, iChLast - iCh);
    }


    // [whitespace][function_name][whitespace][(][any character, including spaces, may be unbalanced][)]

    static bool FFindFunction(string strIn, out string strFunction, out string strArguments)
    {
        // [whitespace][function_name][whitespace]

        if (s_mreFunction == null)
        {
            // Leading whitespace and the name are tagged group 0, the '(' group 1, and the
            // characters between '(' and the closing ')' group 2; the callback below uses these
            // tags to locate the name and the argument text.
            MRegEx mre = new MRegEx();

            mre.AddState();
            mre.AddTransition(MRegEx.CharacterClass.Whitespace, 0, 0);
            mre.AddTransition(MRegEx.CharacterClass.LetterOrDigit, 0, 1);

            // function_name

            mre.AddState();
            mre.AddTransition(MRegEx.CharacterClass.LetterOrDigit, 0, 1);
            mre.AddTransition(MRegEx.CharacterClass.Whitespace, 0, 2);

            // terminating whitespace
            mre.AddTransition('(', 1, 3);

            mre.AddState();
            mre.AddTransition(MRegEx.CharacterClass.Whitespace, 0, 2);
            mre.AddTransition('(', 1, 3);

            // '(' any characters, even unbalanced ones
            mre.AddState();
            mre.AddTransition(')', -1, -1);
            mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 2, 3);

            s_mreFunction = mre;
        }

        strFunction = null;
        strArguments = null;

        int iChFunctionEnd = -1;
        int iChArgumentsStart = -1;
        int iChArgumentsEnd = -1;

        int iCh = 0;

        // iCh is incremented first, so inside the callback it is the index just past the current
        // character. Group 0 moves the name end forward, and the first group 2 character fixes
        // where the arguments start. Example: for 'rand(1, 6)' the name ends at 4, the arguments
        // run from 5 to 9, and strArguments is '1, 6'.
        if (s_mreFunction.FTryMatch(strIn, (char ch, int nGroup) =>
        {
            ++iCh;
            if (nGroup == 0)
            {
                iChFunctionEnd = iCh;
            }
            else if (nGroup == 2)
            {
                if (iChArgumentsStart < 0)
                {
                    iChArgumentsStart = iCh - 1;
                }

                iChArgumentsEnd = iCh;
            }
        }))
        {
            // The name is trimmed, but the arguments are kept as written, including spaces after
            // commas.
            strFunction = TrimmedSubstring(strIn, 0, iChFunctionEnd);

            // With nothing between the parentheses, strArguments stays null, and ParseFunctionArgs
            // turns that into an empty list.
            if (iChArgumentsStart >= 0)
            {
                strArguments = strIn.Substring(iChArgumentsStart, iChArgumentsEnd - iChArgumentsStart);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Splits strIn at a &amp;&amp; or || into trimmed left and right texts. Left-operand
    /// characters are tagged group 0, so iChStartOfOp ends on the first operator character; the
    /// operator characters that move iChStartOfRight are tagged group 1, so it ends just past the
    /// operator. Example: for 'a &amp;&amp; b', iChStartOfOp is 2 and iChStartOfRight is 4, giving
    /// And, 'a' and 'b'. Text that begins with &amp; or | is not split.
    /// </summary>
    private static bool FFindBoolean(string strIn, out string strLeft, out OPERATOR op, out string strRight)
    {
        if (s_mreBoolean == null)
        {
            MRegEx mre = new MRegEx();

            mre.AddState(); // Looking for left operand
            {
                mre.AddTransition(MRegEx.CharacterClass.Whitespace, 0, 0);

                // no non-trimmed & or |
                mre.AddTransition('&', -1, -2);
                mre.AddTransition('|', -1, -2);

                mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 1);
            }

            mre.AddState(); // Looking for left operand part of operator: ! & | < = >
            {
                mre.AddTransition('&', 1, 2);
                // A first '|' is tagged group 2, so it leaves iChStartOfRight alone, and only the
                // second '|' sets it; a first '&' sets it and the second '&' moves it on.
                mre.AddTransition('|', 2, 3);
                mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 1);
            }

            mre.AddState(); // Finished parsing left operand and first character of operator
                            // Or parsed second operator of || or &&.

            mre.AddTransition('&', 1, 4);
            mre.AddState();
            mre.AddTransition('|', 1, 4);
            mre.AddState();

            // Everything after the operator up to the end, including any further && or ||, is the
            // right operand.
            mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 2, 4);
            mre.AddTransition(MRegEx.CharacterClass.EOF, -1, -1);

            s_mreBoolean = mre;
        }

        strLeft = null;
        strRight = null;
        op = OPERATOR.None;

        int iCh = 0;
        int iChStartOfOp = -1;
        int iChStartOfRight = -1;

        if (s_mreBoolean.FTryMatch(strIn, (char ch, int nGroup) =>
        {
            ++iCh;
            if (nGroup == 0)
            {
                iChStartOfOp = iCh;
            }
            else if (nGroup == 1)
            {
                iChStartOfRight = iCh;
            }
        }))
        {
            if (strIn[iChStartOfOp] == '&')
            {
                op = OPERATOR.And;
            }
            else if (strIn[iChStartOfOp] == '|')
            {
                op = OPERATOR.Or;
            }
            else
            {
                return false;
            }

            strLeft = TrimmedSubstring(strIn, 0, iChStartOfOp);
            strRight = TrimmedSubstring(strIn, iChStartOfRight, strIn.Length - iChStartOfRight);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Splits strIn at one comparison operator made of one or two of the characters = &lt; &gt; !,
    /// and takes the operator's length from iChStartOfRight - iChStartOfOp. Example: for 'hp &gt;=
    /// 10', iChStartOfOp is 3 and iChStartOfRight is 5, giving GreaterEqual, left 'hp' and right
    /// '10'.
    /// </summary>
    private static bool FFindComparator(string strIn, out string strLeft, out OPERATOR op, out string strRight)
    {
        if (s_mreComparator == null)
        {
            MRegEx mre = new MRegEx();

            // Operator characters at the very start, and again after the right operand has begun
            // (state 3 below), take the same -2 transition, so text such as 'a < b < c' is not
            // split here.
            mre.AddState(); // Looking for left operand
            {
                // no non-trimmed = < >
                mre.AddTransition('=', -1, -2);
                mre.AddTransition('<', -1, -2);
                mre.AddTransition('>', -1, -2);
                mre.AddTransition('!', -1, -2);

                mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 1);
            }

            mre.AddState(); // Looking for left operand part of operator: ! = < >
                            // Also could be whitespace.
            {
                mre.AddTransition('=', 1, 2);
                mre.AddTransition('<', 1, 2);
                mre.AddTransition('>', 1, 2);
                mre.AddTransition('!', 1, 2);
                mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 1);
            }

            mre.AddState(); // Looking for left operand part of operator: ! = < >
                            // Or could already be looking for right operand (skip back to 2)
                            // Or could be spaces.
            {
                mre.AddTransition('=', 1, 2);
                mre.AddTransition('<', 1, 2);
                mre.AddTransition('>', 1, 2);
                mre.AddTransition('!', 1, 2);
                // The first character after the operator, even a space, starts the right operand.
                // An operator written with a space inside it, as in '< =', therefore leaves '=' in
                // the right operand, and state 3 turns it away.
                mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 2, 3);
            }

            mre.AddState(); // Finished parsing left operand and first character of operator

            {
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

        if (s_mreComparator.FTryMatch(strIn, (char ch, int nGroup) =>
        {
            ++iCh;
            if (nGroup == 0)
            {
                iChStartOfOp = iCh;
            }
            else if (nGroup == 1)
            {
                iChStartOfRight = iCh;
            }
        }))
        {
            // Only one or two operator characters are accepted; a run such as '<<=' or '===' is
            // rejected.
            int cCh = iChStartOfRight - iChStartOfOp;
            if (cCh < 1 || cCh > 2)
            {
                return false;
            }

            char ch0 = strIn[iChStartOfOp];

            // A lone '=' means Equal, just as '==' does, and a lone '!' is rejected.
            if (cCh == 1)
            {
                switch (ch0)
                {
                    case '=': op = OPERATOR.Equal; break;
                    case '<': op = OPERATOR.Less; break;
                    case '>': op = OPERATOR.Greater; break;
                    default: return false;
                }
            }
            else
            {
                // Two-character forms: '==' is Equal; '<=' and '!>' are LessEqual; '>=' and '!<'
                // are GreaterEqual; '<>', '><' and '!=' are NotEqual. Every other pair is
                // rejected.
                char ch1 = strIn[iChStartOfOp + 1];

                switch (ch0)
                {
                    case '=':
                        if (ch1 != '=')
                        {
                            return false;
                        }
                        op = OPERATOR.Equal;
                        break;
                    case '<':
                        if (ch1 == '=')
                        {
                            op = OPERATOR.LessEqual;
                        }
                        else if (ch1 == '>')
                        {
                            op = OPERATOR.NotEqual;
                        }
                        else
                        {
                            return false;
                        }
                        break;
                    case '>':
                        if (ch1 == '=')
                        {
                            op = OPERATOR.GreaterEqual;
                        }
                        else if (ch1 == '<')
                        {
                            op = OPERATOR.NotEqual;
                        }
                        else
                        {
                            return false;
                        }
                        break;
                    case '!':
                        if (ch1 == '=')
                        {
                            op = OPERATOR.NotEqual;
                        }
                        else if (ch1 == '<')
                        {
                            op = OPERATOR.GreaterEqual;
                        }
                        else if (ch1 == '>')
                        {
                            op = OPERATOR.LessEqual;
                        }
                        else
                        {
                            return false;
                        }
                        break;

                    default: return false;
                }
            }

            strLeft = TrimmedSubstring(strIn, 0, iChStartOfOp);
            strRight = TrimmedSubstring(strIn, iChStartOfRight, strIn.Length - iChStartOfRight);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Splits strIn at its last binary +, -, *, / or % into trimmed left and right texts, so a
    /// chain is evaluated left to right with no precedence among these operators. Example: '2 + 3 *
    /// 4' splits at '*' and gives (2 + 3) * 4 = 20, and '10 - 3 - 2' gives (10 - 3) - 2 = 5.
    /// Boolean and comparator splits are tried first, so arithmetic binds tighter than both.
    /// </summary>
    private static bool FFindArithmetic(string strIn, out string strLeft, out OPERATOR op, out string strRight)
    {
        if (s_mreArithmetic == null)
        {
            MRegEx mre = new MRegEx();

            // presently doesn't support unary with precedence like "rand(1d10 +- 1)".

            mre.AddState(); // Looking for left operand
            {
                // no unparenthesized +, -, *, / or %.  Double "--" is ignored.

                mre.AddTransition('+', -1, -2);
                // A leading '-' stays in the first state as part of the left operand, so '-5 - 2'
                // splits at the second '-' into '-5' and '2'.
                mre.AddTransition('-', 0, 0);
                mre.AddTransition('*', -1, -2);
                mre.AddTransition('/', -1, -2);
                mre.AddTransition('%', -1, -2);

                mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 1);
            }

            mre.AddState(); // Looking for left operand
            {
                mre.AddTransition('+', 5, 2);
                mre.AddTransition('-', 4, 2);
                mre.AddTransition('*', 3, 2);
                mre.AddTransition('/', 2, 2);
                mre.AddTransition('%', 1, 2);

                mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 1);
            }

            mre.AddState(); // Finished parsing left operand
            {
                mre.AddTransition('+', 5, 2);
                mre.AddTransition('-', 4, 2);
                mre.AddTransition('*', 3, 2);
                mre.AddTransition('/', 2, 2);
                mre.AddTransition('%', 1, 2);

                mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 3);
            }

            mre.AddState(); // Finished parsing left operand and parsing second and later left operand

            mre.AddTransition('+', 5, 2);
            mre.AddTransition('-', 4, 2);
            mre.AddTransition('*', 3, 2);
            mre.AddTransition('/', 2, 2);
            mre.AddTransition('%', 1, 2);

            mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 0, 3);
            mre.AddTransition(MRegEx.CharacterClass.EOF, -1, -1);

            s_mreArithmetic = mre;
        }

        int iCh = 0;
        int iChOperatorLast = -1;
        int nGroupOperatorLast = -1;
        // True when the last non-space character was an operator; this is how a unary minus is
        // recognised.
        bool fPrevOperator = false;

        if (s_mreArithmetic.FTryMatch(strIn,
            (char ch, int nGroup) =>
            {
            // Records only operator characters. A '-' after another operator, with only whitespace
            // between, is a unary sign, so in "5 * -3" the split stays at '*'. The position is read before iCh is
            // incremented, so iChOperatorLast is the operator's own index.
            if (nGroup != 0)
                {
                // Treat unary "-" like a number in the last example
                if (!(fPrevOperator && nGroup == 4))
                    {
                    nGroupOperatorLast = nGroup;
                    iChOperatorLast = iCh;
                    }
                }

            if (!char.IsWhiteSpace(ch))
                {
                fPrevOperator = nGroup != 0;
                }

            ++iCh;
            })
            )
            {
            // Example: '5 - -3' records the '-' at index 2 and skips the one at index 4, giving
            // Subtract, '5' and '-3', so the result is 8. A negative value spliced in from
            // parentheses, as in '5 - (0 - 3)', is read the same way.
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
    /// Reads an integer literal that may have any mix of leading '-' and '!' signs, each sign
    /// toggling its own flag. The callback treats every character it gets other than '-' and '!' as
    /// a decimal digit and accumulates nOut * 10 + digit, with no limit on the number of digits.
    /// Negation is applied before logical not: '-!0' gives 0, then 1; '!-5' gives -5, then 0; '--3'
    /// gives 3.
    /// </summary>
    private static bool FFindNumber(string strIn, out int n)
    {
        //                       1     2
        // [whitespace][- or !]][number]
        if (s_mreNumber == null)
        {
            MRegEx mre = new MRegEx();

            mre.AddState(); // looking for a leader in front of the number. Terminates on number.
            {
                mre.AddTransition(MRegEx.CharacterClass.Whitespace, -1, 0);
                mre.AddTransition('-', 0, 0);
                mre.AddTransition('!', 0, 0);
                mre.AddTransition(MRegEx.CharacterClass.Nothing, -1, 1); // must have a number, otherwise bail
            }

            mre.AddState(); // looking for second and later digits. Terminates on first nondigit.
            {
                mre.AddTransition(MRegEx.CharacterClass.Digit, 0, 2);
            }

            mre.AddState(); // Terminating state.
            {
                mre.AddTransition(MRegEx.CharacterClass.Digit, 0, 2);
                mre.AddTransition(MRegEx.CharacterClass.Nothing, -1, -1); // End states must be final.
            }

            s_mreNumber = mre;
        }

        int nOut = 0;
        bool fNegate = false;
        bool fNot = false;

        if (s_mreNumber.FTryMatch(strIn,
            (char ch, int nGroup) =>
            {
            if (ch == '-')
                {
                fNegate = !fNegate;
                }
            else if (ch == '!')
                {
                fNot = !fNot;
                }
            else
                {
                nOut *= 10;
                nOut += ch - '0';
                }
            })
            )
            {
            n = nOut;
            if (fNegate)
                {
                n = -n;
                }

            if (fNot)
                {
                // Logical not turns any non-zero value into 0 and zero into 1.
                n = (n != 0) ? 0 : 1;
                }

            return true;
        }

        n = 0;
        return false;
    }

    // Returns true and strProperty (a key string) if matched
    // Property can have the form:

    // ! is not, - is unary minus, whitespace is legal.
    //
    // [whitespace][- | !]identifier[:identifier]
    //

    bool FFindProperty(string strIn, out string strProperty, out bool fNegate, out bool fNot)
        {
        if (s_mreProperty == null)
        {
            MRegEx mre = new MRegEx();
            
            mre.AddState();
            mre.AddTransition(MRegEx.CharacterClass.Whitespace, 0, 0);
            mre.AddTransition('!', 0, 0);
            mre.AddTransition('-', 0, 0);
            mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, 1, 1);

            mre.AddState();
            mre.AddTransition(MRegEx.CharacterClass.Identifier, 1, 1);
            mre.AddTransition(':', 1, 1);
            mre.AddTransition(MRegEx.CharacterClass.AnyCharacter, -1, -1);
            mre.AddTransition(MRegEx.CharacterClass.EOF, -1, -1);

            s_mreProperty = mre;
        }

        int iCh = 0;
        int iChPropertyStart = 0;
        int iChPropertyEnd = -1;
        bool fNotMatch = false;
        bool fNegateMatch = false;

        // Leading whitespace, '!' and '-' are tagged group 0: each one moves iChPropertyStart past
        // itself, and '!' or '-' also toggles its flag. Name characters and ':' are tagged group 1
        // and move iChPropertyEnd past themselves. Example: ' !player:gold' gives start 2, end 13,
        // strProperty 'player:gold' and fNot true.
        if (s_mreProperty.FTryMatch(strIn, (char ch, int nGroup) =>
            {
            iCh++;
            if (nGroup == 1)
                {
                iChPropertyEnd = iCh;
                }
            else
                {
                iChPropertyStart = iCh;
                if (ch == '!')
                    {
                    fNotMatch = !fNotMatch;
                    }
                else if (ch == '-')
                    {
                    fNegateMatch = !fNegateMatch;
                    }
                }
            }))
            {
            fNegate = fNegateMatch;
            fNot = fNotMatch;

            // When no prefix was skipped and the name runs to the end, strIn itself is returned
            // instead of a substring.
            if (iChPropertyStart == 0 && iChPropertyEnd == strIn.Length)
                {
                strProperty = strIn;
                }
            else
                {
                strProperty = strIn.Substring(iChPropertyStart, iChPropertyEnd - iChPropertyStart);
                }
            return true;
            }

        strProperty = null;
        fNot = false;
        fNegate = false;
        return false;
    }

    // Parentheses have highest priority

    private int EvaluateInternalParensFirst(string strIn)
    {
        string strCurrent = strIn;

        for (;;)
            {
                bool fFunction;

                // Each pass replaces one innermost pair or call with a number, which contains no
                // parentheses, so the loop runs at most once per ')' before the final evaluation.
                // Calls are replaced here before any operator is looked at, so a call on the false
                // side of an && still runs, rand rolls included.
                Section sectionParen = FindFunctionOrParens(strCurrent, out fFunction);

                // Find a function or parentheses.
                // Evaluate the insides and substitute the result in place.
                // Repeat until all done.

                if (sectionParen.length > 0)
                    {
                    int nResult;

                    if (fFunction)
                        {
                        string strToken = strCurrent.Substring(sectionParen.start, sectionParen.length);
                        nResult = EvaluateFunction(strToken);
                        }
                    else
                        {
                        string strToken = strCurrent.Substring(sectionParen.start + 1, sectionParen.length - 2);
                        nResult = EvaluateInternalOperations(strToken);
                        }

                    // The decimal result replaces the section in place. Example: '!(a && b)'
                    // becomes '!1' or '!0', which FFindNumber then turns into 0 or 1.
                    strCurrent = strCurrent.Substring(0, sectionParen.start) + nResult.ToString() +
                        strCurrent.Substring(sectionParen.start + sectionParen.length);

                    continue;
                    }

            // Sometimes there are pure parentheses - no functions.
            int n = EvaluateInternalOperations(strCurrent);
            // At this point strCurrent contains no closed pair of parentheses.
            return n;
            }
    }

    /// <summary>
    /// Tries the splits from loosest to tightest binding: &amp;&amp; and ||, then comparators, then
    /// arithmetic; only text with none of these is read as a number or a property. Example: 'x + 1
    /// &gt; 5 || y' splits first at '||', then 'x + 1 &gt; 5' splits at '&gt;', then 'x + 1' at
    /// '+'. Text that nothing accepts, such as an empty string, evaluates to 0.
    /// </summary>
    private int EvaluateInternalOperations(string es)
    {
        int n = 0;
        string strLeft, strRight;
        OPERATOR op;
        bool fNot = false;
        bool fNegate = false;

        if (FFindBoolean(es, out strLeft, out op, out strRight))
        {
            n = EvaluateBoolean(strLeft, op, strRight);
        }
        else if (FFindComparator(es, out strLeft, out op, out strRight))
        {
            n = EvaluateComparator(strLeft, op, strRight);
        }
        else if (FFindArithmetic(es, out strLeft, out op, out strRight))
        {
            n = EvaluateArithmetic(strLeft, op, strRight);
        }
        else if (FFindNumber(es, out n))
        {
            // n is set

        }
        else if (FFindProperty(es, out strLeft, out fNegate, out fNot))
        {
            n = EvaluateProperty(strLeft);

            // For a property, logical not is applied before negation, the reverse of FFindNumber's
            // order. So '-!x' with x at 0 gives -1, while the literal '-!0' gives 1.
            if (fNot)
            {
                if (n == 0)
                {
                    n = 1;
                }
                else
                {
                    n = 0;
                }
            }

            if (fNegate)
            {
                n = -n;
            }
        }
        return n;
    }

    /// <summary>
    /// The named value is read through MEvalContext.GetInt; no list of allowed names is checked
    /// here.
    /// </summary>
    private int EvaluateProperty(string strProperty)
    {
        int n = 0;
        n = MEvalContext.GetInt(strProperty, 0, false);
        return n;
    }

    /// <summary>
    /// Splits the text between a call's parentheses at commas that are not inside nested
    /// parentheses. The counter starts at 1 to stand for the call's own '(' and a ')' that brings
    /// it to 0 ends the list. Empty pieces are dropped and pieces are not trimmed: 'a,,b' gives 'a'
    /// and 'b', while 'a, b' gives 'a' and ' b'.
    /// </summary>
    static private List<string> ParseFunctionArgs(string str)
    {
        List<string> lstrArgs = new List<string>();

        if (string.IsNullOrEmpty(str))
        {
            return lstrArgs;
        }

        int iChStart = 0;
        int cParencounter = 1;

        for (int iCh = 0; iCh < str.Length; iCh++)
        {
            switch (str[iCh])
            {
                case '(':
                    ++cParencounter;
                    break;
                case ')':
                    --cParencounter;
                    if (cParencounter == 0)
                    {
                        if (iCh - iChStart > 0)
                        {
                            lstrArgs.Add(str.Substring(iChStart, iCh - iChStart));
                        }
                        return lstrArgs;
                    }
                    break;
                case ',':
                    if (cParencounter == 1)
                    {
                        if (iCh - iChStart > 0)
                        {
                            lstrArgs.Add(str.Substring(iChStart, iCh - iChStart));
                        }
                        iChStart = iCh + 1;
                    }
                    break;
            }
        }

        if (str.Length - iChStart > 0)
        {
            lstrArgs.Add(str.Substring(iChStart, str.Length - iChStart));
        }

        return lstrArgs;
    }

    /// <summary>
    /// Maps each function name to a case number in EvaluateFunction's switch; it is filled on the
    /// first call that reaches it.
    /// </summary>
    static Dictionary<string, int> cm;


    /// <summary>
    /// Evaluates one call written as name(args). It returns 0 when the text is not a call, when the
    /// name is unknown, or, for most functions, when too few arguments are given. rand, itemroll,
    /// hasflag and divisible evaluate their arguments as expressions through EvaluateInternal; the
    /// other functions pass the argument text on as a name or key.
    /// </summary>
    private int EvaluateFunction(string es)
        {
        int n = 0;
        string strIdentStart, strArgumentList;

        if (!FFindFunction(es, out strIdentStart, out strArgumentList))
            {
            return 0;
            }

        List<string> lStrParams = ParseFunctionArgs(strArgumentList);

        if (strIdentStart == null)
            {
            return n;
            }
        
        if (cm == null)
        {
            cm = new Dictionary<string, int>(19);
            cm.Add(FUNCTION_RAND, 0);
            cm.Add(FUNCTION_ITEMROLL, 1);
            cm.Add(FUNCTION_HASFLAG, 2);
            cm.Add(FUNCTION_HASSTATE, 3);
            cm.Add(FUNCTION_HASPROPERTY, 4);
            cm.Add(FUNCTION_ISSET, 4);
            cm.Add(FUNCTION_HASSKILL, 5);
            cm.Add(FUNCTION_HASITEM, 6);
            cm.Add(FUNCTION_HASGEAR, 7);
            cm.Add(FUNCTION_MATCHSTRING, 8);
            cm.Add(FUNCTION_NODEXISTS, 9);
            cm.Add(FUNCTION_DIVISIBLE, 10);
            cm.Add(FUNCTION_EMPTYSPACE, 11);
            cm.Add(FUNCTION_HASNPCSTOREITEM, 12);
            cm.Add(FUNCTION_HASJOURNAL, 13);
            cm.Add(FUNCTION_HASEFFECT, 14);
            cm.Add(FUNCTION_HASACHIEVEMENT, 15);
            cm.Add(FUNCTION_HASDLC, 16);
            cm.Add(FUNCTION_COUNTFLAGS, 17);
        }

        int iFn;
        if (!cm.TryGetValue(strIdentStart, out iFn))
        {
            return n;
        }

        switch (iFn) {
            default:
                // unknown function
                break;
            case 18:
                break;

            case 0: // rand
                if (lStrParams.Count != 2)
                {
                    // The error quotes original, the expression as written before madlib
                    // substitution. With too few arguments the call gives 0; with too many it goes
                    // on and uses the first ones.
                    MEvalContext.LogErrorStatic("in expression [" + original +
                        "], function " + strIdentStart +
                        " expects 2 arguments, not " + lStrParams.Count);
                    if (lStrParams.Count < 2)
                        break;
                }

                // The bounds are inclusive and may come in either order. Unity's integer
                // Random.Range excludes its maximum, which is why 1 is added, so rand(3, 1) and
                // rand(1, 3) both draw from 1, 2 and 3.
                int nLowerBound = EvaluateInternal(lStrParams[0]);
                int nUpperBound = EvaluateInternal(lStrParams[1]);
                if (nUpperBound < nLowerBound)
                {
                    n = Random.Range(nUpperBound, nLowerBound + 1);
                }
                else
                {
                    n = Random.Range(nLowerBound, nUpperBound + 1);
                }
                break;

            case 1: // itemroll
                {
                    if (lStrParams.Count != 1)
                    {
                        MEvalContext.LogErrorStatic("in expression [" + original +
                       "], function " + strIdentStart +
                       " expects 1 argument, not " + lStrParams.Count);
                        if (lStrParams.Count < 1)
                            break;
                    }

                    int pctChance = EvaluateInternal(lStrParams[0]);
                    // The roll runs from 0 to 99, so the argument is a percent chance: 25 gives 1
                    // on 25 rolls in 100, 0 or less never gives 1, and 100 or more always does.
                    int roll = Random.Range(0, 100); // 0 - 99
                    if (roll < pctChance)
                    {
                        n = 1;
                    }
                    else
                    {
                        n = 0;
                    }
                }
                break;

            case 2: // hasflag
                {
                    if (lStrParams.Count != 1)
                    {
                        MEvalContext.LogErrorStatic("in expression [" + original +
                       "], function " + strIdentStart +
                       " expects 1 argument, not " + lStrParams.Count);
                        if (lStrParams.Count < 1)
                            break;
                    }

                    // The argument is evaluated, usually a property name. A positive value is
                    // returned as it is and zero or below gives 0, so hasflag(x) with x at 3
                    // returns 3.
                    int v = EvaluateInternal(lStrParams[0]);
                    n = (v > 0) ? v : 0;
                }
                break;

            case 3: // hasstate
                if (lStrParams.Count != 1)
                {
                    MEvalContext.LogErrorStatic("in expression [" + original +
                   "], function " + strIdentStart +
                   " expects 1 argument, not " + lStrParams.Count);
                    if (lStrParams.Count < 1)
                        break;
                }

                // Checks for the key 'dialog_state.' followed by the argument text exactly as
                // written, spaces included.
                n = MEvalContext.HasKey("dialog_state" + "." +
                    lStrParams[0]) ? 1 : 0;
                break;

            case 4: // hasproperty
                if (lStrParams.Count != 1)
                {
                    MEvalContext.LogErrorStatic("in expression [" + original +
                   "], function " + strIdentStart +
                   " expects 1 argument, not " + lStrParams.Count);
                    if (lStrParams.Count < 1)
                        break;
                }

                // Both hasproperty and isset land here, and give 1 when MEvalContext.FIsSet
                // reports the key as set.
                n = MEvalContext.FIsSet(lStrParams[0]) ? 1 : 0;
                break;

            case 5: // hasskill
                if (lStrParams.Count != 1)
                {
                    MEvalContext.LogErrorStatic("in expression [" + original +
                   "], function " + strIdentStart +
                   " expects 1 argument, not " + lStrParams.Count);
                    if (lStrParams.Count < 1)
                        break;
                }

                // Returns the skill level itself, not 0 or 1.
                n = MPlayer.instance.NSkillLevel(lStrParams[0]);
                break;

            case 6: // hasitem
                if (lStrParams.Count != 1)
                {
                    MEvalContext.LogErrorStatic("in expression [" + original +
                   "], function " + strIdentStart +
                   " expects 1 argument, not " + lStrParams.Count);
                    if (lStrParams.Count < 1)
                        break;
                }

                // Returns the item count itself, not 0 or 1.
                n = MPlayer.instance.CItem(lStrParams[0]);
                break;

            case 7: // hasgear
                {
                    if (lStrParams.Count != 1)
                    {
                        MEvalContext.LogErrorStatic("in expression [" + original +
                       "], function " + strIdentStart +
                       " expects 1 argument, not " + lStrParams.Count);
                        if (lStrParams.Count < 1)
                            break;
                    }

                    n = MPlayer.instance.FHasGear(lStrParams[0]) ? 1 : 0;
                }
                break;

            case 8: // matchstring
                {
                    if (lStrParams.Count != 2)
                    {
                        MEvalContext.LogErrorStatic("in expression [" + original +
                       "], function " + strIdentStart +
                       " expects 2 arguments, not " + lStrParams.Count);

                        if (lStrParams.Count < 2)
                            break;
                    }

                    // Both texts are trimmed and compared ignoring case, and are not evaluated, so
                    // matchstring( Abc , abc) gives 1.
                    string a = MData.TrimMore(lStrParams[0]);
                    string b = MData.TrimMore(lStrParams[1]);
                    
                    n = string.Compare(a, b, true) == 0 ? 1 : 0;
                }
                break;

            case 9: // does a node exist in the current script
                {
                    if (lStrParams.Count != 1)
                    {
                        MEvalContext.LogErrorStatic("in expression [" + original +
                       "], function " + strIdentStart +
                       " expects 1 argument, not " + lStrParams.Count);

                        if (lStrParams.Count < 1)
                            break;
                    }

                    // Only this argument and matchstring's are trimmed before use.
                    string strTrimmed = MData.TrimMore(lStrParams[0]);
                    n = MEvalContext.FDoesScriptNodeExistInCurrentContext(strTrimmed) ? 1 : 0;
                }
                break;

            case 10: // divisible
                {
                    if (lStrParams.Count != 2)
                    {
                        MEvalContext.LogErrorStatic("in expression [" + original +
                       "], function " + strIdentStart +
                       " expects 2 arguments, not " + lStrParams.Count);

                        if (lStrParams.Count < 2)
                            break;
                    }

                    int dividend = EvaluateInternal(lStrParams[0]);
                    int divisor = EvaluateInternal(lStrParams[1]);

                    // 1 when the dividend is an exact multiple of the divisor: divisible(12, 4)
                    // and divisible(-6, 3) both give 1, and divisible(7, 2) gives 0.
                    n = dividend % divisor == 0 ? 1 : 0;
                    break;
                }

            case 11: // empty space (friend's position, enemy's position, default middle)
                {
                    // No count check here: missing arguments default to 'middle', and any beyond
                    // two are ignored.
                    string strFriendPosition = lStrParams.Count > 0 ? lStrParams[0] : "middle";
                    string strEnemyPosition = lStrParams.Count > 1 ? lStrParams[1] : "middle";

                    n = CombatManager.EmptySpace(strFriendPosition, strEnemyPosition);
                    break;
                }

            case 12: // store item
                {
                    if (lStrParams.Count != 2)
                    {
                        MEvalContext.LogErrorStatic("in expression [" + original +
                       "], function " + strIdentStart +
                       " expects 2 arguments, not " + lStrParams.Count);

                        if (lStrParams.Count < 2)
                            break;
                    }

                    // The count returned for this item in this store becomes the result.
                    n = Store.CItem(
                        /* strItem  */ lStrParams[0],
                        /* strStore */ lStrParams[1]);
                    break;
                }

            case 13: // journal
                {
                    if (lStrParams.Count != 1)
                    {
                        MEvalContext.LogErrorStatic("in expression [" + original +
                       "], function " + strIdentStart +
                       " expects 1 argument, not " + lStrParams.Count);

                        if (lStrParams.Count < 1)
                            break;
                    }

                    // Looks for 'journal_' followed by the argument in the player's permaflags.
                    string strKeyJournal = "journal" + "_" + lStrParams[0];
                    n = MPlayer.instance.permaflags.HasKey(strKeyJournal) ? 1 : 0;
                }
                break;

            case 14: // effect
                {
                    if (lStrParams.Count != 1)
                    {
                        MEvalContext.LogErrorStatic("in expression [" + original +
                       "], function " + strIdentStart +
                       " expects 1 argument, not " + lStrParams.Count);

                        if (lStrParams.Count < 1)
                            break;
                    }

                    // Returns the stored effect value, or 0 when the player has no entry under
                    // that name.
                    if (!MPlayer.instance.effects.TryGetValue(lStrParams[0], out n))
                    {
                        n = 0;
                    }
                }
                break;

            case 15: // achievement tfn
                {
                    if (lStrParams.Count != 1)
                    {
                        MEvalContext.LogErrorStatic("in expression [" + original +
                       "], function " + strIdentStart +
                       " expects 1 argument, not " + lStrParams.Count);

                        if (lStrParams.Count < 1)
                            break;
                    }

                    TFN fAchieved = Achievements.HasAchievement(lStrParams[0]);
                    // Only TFN.True counts; every other TFN value gives 0.
                    n = fAchieved == TFN.True ? 1 : 0;
                }
                break;

            case 16: // dlc
                {
                    if (lStrParams.Count != 1)
                    {
                        MEvalContext.LogErrorStatic("in expression [" + original +
                       "], function " + strIdentStart +
                       " expects 1 argument, not " + lStrParams.Count);

                        if (lStrParams.Count < 1)
                            break;
                    }

                    n = DLC.FHasDlc(lStrParams[0]) ? 1 : 0;
                }
                break;

            case 17: // count of all permflags
                {
                    // The argument is optional: with none, null is passed to CstrCountFlags, and
                    // with more than one an error is logged and only the first is used.
                    if (lStrParams.Count > 1)
                    {
                        MEvalContext.LogErrorStatic("in expression [" + original +
                       "], function " + strIdentStart +
                       " expects 1 argument, not " + lStrParams.Count);
                    }

                    n = MPlayer.instance.CstrCountFlags(
                        lStrParams.Count > 0 ? lStrParams[0] : null);
                }
                break;
        }

        return n;
    }

    /// <summary>
    /// Both sides are always evaluated, non-zero counts as true, and the result is 1 or 0. Each
    /// side goes back through EvaluateInternal, so any further &amp;&amp; or || in the right text
    /// is split again there.
    /// </summary>
    private int EvaluateBoolean(string strLeft, OPERATOR op, string strRight)
        {
        int n = EvaluateInternal(strLeft);
        bool fLeft = n != 0;

        int n2 = EvaluateInternal(strRight);
        bool fRight = n2 != 0;

        int nResult = 0;

        if (op == OPERATOR.And)
            {
            nResult = (fLeft && fRight) ? 1 : 0;
            }
        else if (op == OPERATOR.Or)
            {
            nResult = (!fLeft && !fRight) ? 0 : 1;
            }

        return nResult;
        }


    /// <summary>
    /// Returns 1 or 0; an operator outside the six comparison values leaves 0.
    /// </summary>
    private int EvaluateComparator(string strLeft, OPERATOR op, string strRight)
        {
        int nLeft = EvaluateInternal(strLeft);
        int nRight = EvaluateInternal(strRight);
        int nResult = 0;

        switch (op)
            {
            case OPERATOR.Equal:
                nResult = (nLeft == nRight) ? 1 : 0;
                break;
            case OPERATOR.NotEqual:
                nResult = (nLeft != nRight) ? 1 : 0;
                break;
            case OPERATOR.Less:
                nResult = (nLeft < nRight) ? 1 : 0;
                break;
            case OPERATOR.LessEqual:
                nResult = (nLeft <= nRight) ? 1 : 0;
                break;
            case OPERATOR.Greater:
                nResult = (nLeft > nRight) ? 1 : 0;
                break;
            case OPERATOR.GreaterEqual:
                nResult = (nLeft >= nRight) ? 1 : 0;
                break;
            }

        return nResult;
        }

    /// <summary>
    /// C# int arithmetic: division truncates toward zero and a remainder takes the sign of the
    /// dividend, so 7 / -2 is -3 and -7 % 3 is -1.
    /// </summary>
    private int EvaluateArithmetic(string strLeft, OPERATOR op, string strRight)
        {
        int nResult = 0;
        int nLeft = EvaluateInternal(strLeft);
        int nRight = EvaluateInternal(strRight);

        switch (op)
            {
            case OPERATOR.Add:
                nResult = nLeft + nRight;
                break;
            case OPERATOR.Subtract:
                nResult = nLeft - nRight;
                break;
            case OPERATOR.Multiply:
                nResult = nLeft * nRight;
                break;
            case OPERATOR.Divide:
                if (nRight == 0)
                    {
                    // Division by zero returns the left operand unchanged, so 10 / 0 gives 10.
                    nResult = nLeft; // hack
                    }
                else
                    {
                    nResult = nLeft / nRight;
                    }
                break;
            case OPERATOR.Modulo:
                nResult = nLeft % nRight;
                break;
            }

        return nResult;
        }

    /// <summary>
    /// Returns the stored text before substitution; for the shared static instance this is the most
    /// recent expression passed to the static Evaluate.
    /// </summary>
    public override string ToString()
        {
        return original;
        }
    }
