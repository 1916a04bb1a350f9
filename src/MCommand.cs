/*
 * Represents one script command: an opcode plus raw argument text. The command splits its
 * arguments, resolves them lazily and caches them, then executes either by changing player and
 * eval-context state directly or by passing itself to a caller-supplied callback. Argument text
 * goes first through the whole-string functions pickone, poprandom and translate, then through
 * "madlib" expansion of %bucket%, @property@, $state$ and ^text^modifiers^ tags. IF commands hold
 * then/else child lists that Execute runs recursively, and a false return stops the enclosing
 * list. CmdQueuify builds a copy whose arguments are pre-resolved from a per-op mode string, and
 * each Execute drops the caches so the next run reads fresh state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MCommand
{
	const bool LEVEL_ONE_SKILL_PER_ADDXP = true;
	
	/// <summary>
	/// Static and shared by all commands; in the shown code it is read only by StrArgInfo, where it
	/// selects the argument modes for SPEECHBUBBLE and THOUGHTBUBBLE.
	/// </summary>
	public static bool isCombatGoingOn;

	/// <summary>
	/// Keys under this prefix are written into MEvalContext by Execute. GOTO, RUNSCRIPT and EXIT
	/// store their payload there and return false, so the code running the list stops and can read
	/// the buffer.
	/// </summary>
	public const string KEY_COMMAND_ARGUMENT_NAMESPACE = "__command_args";
	public const string KEY_GOTO_BUFFER = KEY_COMMAND_ARGUMENT_NAMESPACE + ".__GOTO";
	public const string KEY_RUNSCRIPT_BUFFER = KEY_COMMAND_ARGUMENT_NAMESPACE + ".__RUNSCRIPT";
	public const string KEY_EXIT_FLAG = KEY_COMMAND_ARGUMENT_NAMESPACE + ".__EXIT";
    public const string KEY_EXIT_ARGUMENT = KEY_COMMAND_ARGUMENT_NAMESPACE + ".__EXIT_ARG";
	/// <summary>
	/// Holds the string array that PUSHRANDOM appends to and poprandom removes from; its length is
	/// copied into KEY_SIZEOFRANDOM_FULL after each change so scripts can read the size.
	/// </summary>
	public const string KEY_PUSHRANDOM_QUEUE = KEY_COMMAND_ARGUMENT_NAMESPACE + ".__PUSHRANDOM_QUEUE";
	/// <summary>
	/// The short names are relative to dialog_state; the _FULL forms add that prefix for direct
	/// MEvalContext access, which is how the random-queue size is written.
	/// </summary>
	public const string KEY_SIZEOFRANDOM = "sizeofrandom";
	public const string KEY_SIZEOFRANDOM_FULL = "dialog_state." + KEY_SIZEOFRANDOM;
	public const string KEY_NUM_OPTIONS = "numoptions";
	public const string KEY_NUM_OPTIONS_FULL = "dialog_state." + KEY_NUM_OPTIONS;
	public const string KEY_LAST_OPTION = "lastoption";
	public const string KEY_PROMPT_RESPONSE = "promptvalue";
	
	/// <summary>
	/// StringToOp maps script keywords to these names with Enum.Parse on the upper-cased text, so
	/// renaming an entry changes its keyword. Values follow declaration order, so inserting an
	/// entry renumbers every entry after it.
	/// </summary>
	public enum Op : byte
	{
		NOP,
		/// <summary>
		/// StringToOp returns this for an unknown name; Execute then treats it like NOP through the
		/// default case.
		/// </summary>
		INVALID,
		LOG,
        TRACKING,
		STOP,
        EXIT,
		GOTO,
        RUNSCRIPT,
		
		IF,	// control flow, needs to be tracked in the processing code!
		NOGUTTERS,	// control flow, needs to be tracked in the processing code!
		ELSE,	// control flow, needs to be tracked in the processing code!
		
		CLOSEPOPUP,
		OPTION,
		SAYOPTION,
        GREYOPTION,
        GRAYOPTION,
        GREYSAYOPTION,
        GRAYSAYOPTION,
        ANYKEYOPTION,
		
		SAY,
		SAYCENTER,
        SAYCENTERED,
		SAYCOLUMN,
		SAYCOLUMNS,
		LEFTSAY,
		RIGHTSAY,
		SAYLEFT,
		SAYRIGHT,
		LEFTSPEAK,
		RIGHTSPEAK,
		SPEAKLEFT,
		SPEAKRIGHT,
		
		PICTURE,
		LEFTPICTURE,
		RIGHTPICTURE,
		PICTURELEFT,
		PICTURERIGHT,
		LEFTPORTRAIT,
		RIGHTPORTRAIT,
        CLEAR,
        CLS,
		
		PROMPT,
		
		DELFLAG,
		ADDFLAG,
		INCFLAG,
		DELDAILYFLAG,
		ADDDAILYFLAG,
		INCDAILYFLAG,
        DELPERMAFLAG,
        ADDPERMAFLAG,
        INCPERMAFLAG,
		GIVEACHIEVEMENT,
		ADDEFFECT,
		REMOVEEFFECT,
		REMOVEDAILYFLAGS,
		REMOVEALLEFFECTS,
		ADDSTATE,
		INCSTATE,
		
		ADDITEM,
		REMOVEITEM,
		ADDPROPERTY,
		ADDSKILL,
        /// <summary>
        /// AutoLevel builds commands with LEVELSKILL and PROGRESSSKILL to report to the callback;
        /// Execute has no case for either, so they fall into the default and do nothing.
        /// </summary>
        LEVELSKILL,
        PROGRESSSKILL,
		REMOVESKILL,
		ADDXP,
		ADDMUSXP,
		ADDMYSXP,
		ADDMYSTXP,
		ADDMOXXP,
		ADDMEAT,
		CONSUME,
		MARKUSED,
		
		ANIMATE,
		ANIMATESNAP,
        IDLE,
        RESETANIMATION,
        RESETANIMATIONS,
		SOUND,
		PLAYSOUND,
		PLAYSOUNDLOCAL,
		PLAYSOUNDS,
		PLAYEREXPRESSION,
		SCREENSHAKE,
		DISABLEPLAYERINPUT,
		
		REFRESHWAA,
		CHANGEWAAPROPERTY,
		CHANGEELEMENTPROPERTY,
		REMOVEELEMENTPROPERTY,
		PUSHRANDOM,
		POPRANDOM,
		CLEARRANDOM,
		MOVEELEMENT,
		TELEPORTELEMENT,
		
		INITFIGHT,
		WINFIGHT,
		LOSEFIGHT,
		RUNAWAYFIGHT,
		ADDCOMBATANT,
		ADDCOMBATANTPROPERTY,
		REMOVECOMBATANTPROPERTY,
		REMOVECOMBATANT,
		STARTFIGHT,
		CONTINUETURN,
		ENDTURN,
		DISABLESKILL,
        SUPERDISABLESKILL,
		TARGET,
		TARGETFRIENDLY,
		DAMAGETARGET,
		DAMAGESELF,
		ADDACTOR,
		REPLACEME,
		POPTEXT,
        SPEECHBUBBLE,
        THOUGHTBUBBLE,
		WAA,
		WAAFORCE,
		
		SHOWCLASSCHOOSER,
		MAPUNLOCK,
		ADDJOURNAL,
		NPCSTORE,
		ADDNPCSTOREITEM,
		REMOVENPCSTOREITEM,
		
		TELEPORTPLAYER,
		
		QUEUE,
		DELAY,
		ASIDE,
		FIREPROJECTILE,
		MOVETO,
		MOVETOTARGET,
		MOVETOSPACE,
		MOVEHOME,
		TELEPORTTO,
		TELEPORTTOTARGET,
		TELEPORTTOSPACE,
		TELEPORTHOME,
		LOOPOVERTARGETS,
		PARTICLEBURST,
		PARTICLEBURSTWAA,
		SWAPSPRITE,
		SWAMPSPRITE,
		ADDACTORPROP,
		REMOVEACTORPROP,
		ADDELEMENTPROP,
		ADDELEMENTDECAL,
		REMOVEELEMENTPROP,
		REMOVEELEMENTDECAL,
		WINSOUND,
		LOSESOUND,
		TELEPORTPIECES,
	};
	
	/// <summary>
	/// Raw argument chunks, each trimmed by AddArg. Chunk 0 is the comma-separated argument list
	/// and chunk 1, when present, is the say text (see ResolveArgs); later chunks are only printed
	/// and queuified.
	/// </summary>
	List<string> m_aryStrArg = new List<string>();
	/// <summary>
	/// Set by ADDITEM to whatever MPlayer.AddItem returns. It is static, so it reflects the latest
	/// ADDITEM run by any command.
	/// </summary>
	public static int invidLastAdded {get; private set;}
	public Op op {get; private set;}
	/// <summary>
	/// True only on copies produced by CmdQueuify.
	/// </summary>
	public bool isQueuified {get; private set;}
	
	/// <summary>
	/// Then-block and else-block children of an IF; each stays null until its first AddCommand or
	/// AddCommandElse.
	/// </summary>
	List<MCommand> m_aryCmdBlock;
	List<MCommand> m_aryCmdElseBlock;
	/// <summary>
	/// Lazy caches filled by ResolveArgs: the split arguments, the say text, and per-argument
	/// caches of the madlibbed string (null means not yet built) and of the evaluated integer
	/// (int.MaxValue means not yet built). UnresolveArgs clears all four together.
	/// </summary>
	string[] m_aStrArgSplit;
	string m_strSayArg;
	string[] m_aStrArgResolved;
	int[] m_aNArgResolved;
	
	public MCommand( Op o )
	{
		op = o;
	}
	
	/// <summary>
	/// Each string becomes its own chunk through AddArg and is trimmed on the way in.
	/// </summary>
	public MCommand( Op o, string[] aStr )
	{
		op = o;
		for ( int i = 0; i < aStr.Length; i++ )
		{
			AddArg( aStr[i] );
		}
	}
	
	/// <summary>
	/// An unknown name gives an INVALID command and throws nothing, because StringToOp catches the
	/// parse failure.
	/// </summary>
	public MCommand( string o )
		: this( StringToOp( o ) )
	{
	}
	
	public MCommand( string o, string[] inargs )
		: this( StringToOp( o ), inargs )
	{
	}
	
	/// <summary>
	/// Resets to an argument-less NOP with no blocks and clears isQueuified, so the instance can be
	/// reused.
	/// </summary>
	public void Clear()
	{
		op = Op.NOP;
		m_aryCmdBlock = null;
		m_aryCmdElseBlock = null;
		isQueuified = false;
		ClearArgs();
	}
	
	/// <summary>
	/// Caches are not cleared here. Add every chunk before any argument is read; otherwise later
	/// chunks are ignored until ClearArgs or the end of Execute drops the caches.
	/// </summary>
	public void AddArg( string a )
	{
		string aTrim = MData.TrimMore( a );
		m_aryStrArg.Add( aTrim );
	}
	
	public void ClearArgs()
	{
		m_aryStrArg.Clear();
		UnresolveArgs();
	}
	
	/// <summary>
	/// The early return means the split happens once per cache lifetime. With two or more chunks,
	/// chunk 0 is split and chunk 1 becomes say text. With one chunk, say-style ops use the whole
	/// chunk as say text and have argCount 0, and every other op splits it. Example: SAY with the
	/// single chunk "Hello, world" gives sayArg "Hello, world"; ADDITEM with "sword,2" gives two
	/// arguments.
	/// </summary>
	void ResolveArgs()
	{
		if ( m_aStrArgSplit != null || m_strSayArg != null || m_aryStrArg.Count == 0 )
			return;
		
		if ( m_aryStrArg.Count >= 2 )
		{
			m_aStrArgSplit = SplitArgs( m_aryStrArg[0] );
			// StrSay already madlibs this text, so sayArg holds finished text.
			m_strSayArg = StrSay( m_aryStrArg[1] );
		}
		else
		{
			switch ( op )
			{
			case MCommand.Op.SAY:
			case MCommand.Op.SAYCENTER:
            case MCommand.Op.SAYCENTERED:
			case MCommand.Op.SAYCOLUMN:
			case MCommand.Op.SAYCOLUMNS:
			case MCommand.Op.LEFTSAY:
			case MCommand.Op.RIGHTSAY:
			case MCommand.Op.SAYLEFT:
			case MCommand.Op.SAYRIGHT:
			case MCommand.Op.LEFTSPEAK:
			case MCommand.Op.RIGHTSPEAK:
			case MCommand.Op.SPEAKLEFT:
			case MCommand.Op.SPEAKRIGHT:
			case MCommand.Op.DISABLESKILL:
            case MCommand.Op.SUPERDISABLESKILL:
            case MCommand.Op.SPEECHBUBBLE:
            case MCommand.Op.THOUGHTBUBBLE:
			case MCommand.Op.LOG:
				m_strSayArg = StrSay( m_aryStrArg[0] );
				break;
			default:
				m_aStrArgSplit = SplitArgs( m_aryStrArg[0] );
				break;
			}
		}
		
		// An empty chunk splits to an empty array, so the per-argument caches stay null; argCount
		// is then 0 and the bounds checks in StrArg and NArg stop any index into them.
		if ( m_aStrArgSplit != null && m_aStrArgSplit.Length > 0 )
		{
			m_aStrArgResolved = new string[m_aStrArgSplit.Length];
			m_aNArgResolved = new int[m_aStrArgSplit.Length];
			for ( int i = 0; i < m_aStrArgSplit.Length; i++ )
			{
				m_aStrArgResolved[i] = null;
				// Because int.MaxValue is the not-yet-evaluated marker, an argument whose value
				// really is int.MaxValue is re-evaluated on each NArg call.
				m_aNArgResolved[i] = int.MaxValue;
			}
		}
	}
	
	/// <summary>
	/// After this, the next argument read splits and madlibs again, which re-reads current state
	/// and makes new pickone, poprandom and bucket choices.
	/// </summary>
	void UnresolveArgs()
	{
		m_aStrArgSplit = null;
		m_strSayArg = null;
		m_aNArgResolved = null;
		m_aStrArgResolved = null;
	}
	
	/// <summary>
	/// Null when there are no chunks, or for a say-style op that has a single chunk.
	/// </summary>
	string[] argsSplit
	{
		get
		{
			ResolveArgs();
			return m_aStrArgSplit;
		}
	}
	
	string sayArg
	{
		get
		{
			ResolveArgs();
			return m_strSayArg;
		}
	}
	
	public int argCount
	{
		get
		{
			if ( argsSplit == null )
				return 0;
			
			return argsSplit.Length;
		}
	}
	
	/// <summary>
	/// Returns the first chunk exactly as added: unsplit, unmadlibbed and unevaluated. Error
	/// messages and StrArgRestSay rely on it.
	/// </summary>
	public string argChunk
	{
		get
		{
			if ( m_aryStrArg.Count > 0 )
				return m_aryStrArg[0];
			
			return null;
		}
	}
	
	/// <summary>
	/// An out-of-range index logs an error and returns null. Otherwise the split text goes through
	/// StrProcessArgFunctions again and then MadlibString, and the result is cached until
	/// UnresolveArgs.
	/// </summary>
	public string StrArg( int iStr )
	{
		if ( iStr < 0 || iStr >= argCount )
		{
			LogError( "tried to get argument " + iStr + " from [" + this + "], which has " + argCount + " arguments" );
			return null;
		}
		
		string strResolved = m_aStrArgResolved[iStr];
		if ( strResolved == null )
		{
			strResolved = MadlibString( StrProcessArgFunctions( argsSplit[iStr] ) );
			m_aStrArgResolved[iStr] = strResolved;
		}
		return strResolved;
	}
	
	/// <summary>
	/// Skips the per-read madlib step but not the argument functions, which SplitArgs already
	/// applied while splitting.
	/// </summary>
	public string StrArgRaw( int iStr )
	{
		if ( iStr < 0 || iStr >= argCount )
		{
			LogError( "tried to get argument " + iStr + " from [" + this + "], which has " + argCount + " arguments" );
			return null;
		}
		
		return argsSplit[iStr];
	}
	
	/// <summary>
	/// Joins resolved arguments from iStrFirst to the end with commas, so a value that was split
	/// can be rebuilt. Example: arguments a, b, c give "b,c" for StrArgRest(1). A first index past
	/// the end logs an error and returns null.
	/// </summary>
	public string StrArgRest( int iStrFirst )
	{
		string strResolved = StrArg( iStrFirst );
		for ( int i = iStrFirst+1; i < argCount; i++ )
		{
			strResolved = strResolved + "," + StrArg(i);
		}
		return strResolved;
	}
	
	/// <summary>
	/// Same join as StrArgRest but from StrArgRaw, so the pieces are not madlibbed.
	/// SetPropertyFromArgs uses this so it can madlib the joined value once.
	/// </summary>
	public string StrArgRestRaw( int iStrFirst )
	{
		string str = StrArgRaw( iStrFirst );
		for ( int i = iStrFirst+1; i < argCount; i++ )
		{
			str = str + "," + StrArgRaw(i);
		}
		return str;
	}
	
	/// <summary>
	/// Works on the unsplit first chunk by counting commas: every comma counts, including ones
	/// inside parentheses or quotes. The text after the iStrFirst-th comma is kept verbatim, commas
	/// included, and is then processed. Example: chunk "bob,Hello, there" with iStrFirst 1 gives
	/// "Hello, there". With fewer commas the result is empty; with iStrFirst below 1 the whole
	/// chunk is used.
	/// </summary>
	public string StrArgRestSay( int iStrFirst )
	{
		char chComma = ',';
		char chQuote = '"';
		string str = argChunk;
		if ( str == null )
			return string.Empty;
		
		if ( iStrFirst < 1 )
			return MadlibString( StrProcessArgFunctions( str ) );
		
		bool fInsideString = false;
		int iArgCur = 0;
		for ( int i = 0; i < str.Length; i++ )
		{
			char ch = str[i];
			if ( ch == chQuote )
			{
				fInsideString = !fInsideString;
			}
			else if ( ch == chComma )
			{
				iArgCur++;
				if ( iArgCur == iStrFirst )
					return MadlibString( StrProcessArgFunctions( str.Substring( i+1 ) ) );
			}
		}
		
		return string.Empty;
	}
	
	/// <summary>
	/// Evaluates with MExpression after the argument functions but without madlib expansion, and
	/// caches the result. An out-of-range index logs an error and returns 0.
	/// </summary>
	public int NArg( int iStr )
	{
		if ( iStr < 0 || iStr >= argCount )
		{
			LogError( "tried to get argument " + iStr + " from [" + this + "], which has " + argCount + " arguments" );
			return 0;
		}
		
		int nResolved = m_aNArgResolved[iStr];
		if ( nResolved == int.MaxValue )
		{
			nResolved = MExpression.Evaluate( StrProcessArgFunctions( argsSplit[iStr] ) );
			m_aNArgResolved[iStr] = nResolved;
		}
		return nResolved;
	}
	
	/// <summary>
	/// Any nonzero value is true; an out-of-range index gives false because NArg returns 0.
	/// </summary>
	public bool FArg( int iStr )
	{
		int nResult = NArg( iStr );
		return ( nResult != 0 );
	}
	
	/// <summary>
	/// Text containing a '.' that parses as a float is taken as seconds. Anything else is evaluated
	/// as an integer count of milliseconds. Example: "1.5" gives 1.5, and "250" gives 250 * 0.001 =
	/// 0.25.
	/// </summary>
	public float DtArg( int iStr )
	{
		string strArg = StrArg( iStr );
		if ( strArg == null )
			return 0.0f;
		
		float dt = 0.0f;
		if ( strArg.IndexOf('.') >= 0
			&& float.TryParse( strArg, out dt ) )
		{
			return dt;
		}
		
		int nArg = NArg( iStr );
		return ( nArg * 0.001f ); // convert milliseconds to seconds
	}
	
	/// <summary>
	/// Parses the madlibbed text as a float with no expression evaluation; text that is not a
	/// number logs an error and gives 0.
	/// </summary>
	public float GArg( int iStr )
	{
		string strArg = StrArg( iStr );
		if ( strArg == null )
			return 0.0f;
		
		float g = 0.0f;
		if ( float.TryParse( strArg, out g ) )
			return g;
		
		LogError( "tried to read argument ["+  strArg + "] as a number, didn't work" );
		return 0.0f;
	}
	
	/// <summary>
	/// The say text exists only with two chunks, or with one chunk for a say-style op. Otherwise,
	/// and when the text is empty, strDef is returned (a single space by default).
	/// </summary>
	public string StrArgSay( string strDef = " " )
	{
		string arg = sayArg;
		if ( string.IsNullOrEmpty( arg ) )
			return strDef;
		else
			return arg;
	}
	
	/// <summary>
	/// Reads up to three integers into dPos.x, y and z, starting at iStr0. If the first argument is
	/// not an integer it becomes strPart and the integers start one later. Example: ("head",1,2)
	/// gives strPart "head" and dPos (1,2,0); (4,5,6,7) gives (4,5,6) and ignores 7. It returns
	/// false only when iStr0 is past the last argument.
	/// </summary>
	public bool FTryParsePartAndOffset( int iStr0, out string strPart, out Vector3 dPos )
	{
		strPart = null;
		dPos = Vector3.zero;
		if ( iStr0 >= argCount )
			return false;
		
		int iArg_offset = iStr0;
		for ( int i = iStr0; i < argCount && i - iArg_offset < 3; i++ )
		{
			int n = 0;
			string strArg = StrArg( i );
			if ( !int.TryParse( strArg, out n ) )
			{
				if ( i == iStr0 )
				{
					strPart = strArg;
					iArg_offset++;
				}
				else
				{
					// A non-integer after the first position logs an error but still returns true,
					// keeping the components read so far.
					MEvalContext.LogErrorStatic( "Command [" + this + "]: parameter " + i + " should be an integer, but is [" + strArg + "]." );
					return true;
				}
			}
			else
			{
				// i - iArg_offset runs from 0 to 2 and selects x, y or z through the Vector3
				// indexer.
				dPos[i - iArg_offset] = n;
			}
		}
		return true;
	}
	
	/// <summary>
	/// Appends to the then-block, creating it on first use; CmdQueuify uses this to rebuild copies
	/// of children.
	/// </summary>
	public void AddCommand( MCommand c )
	{
		if ( m_aryCmdBlock == null )
			m_aryCmdBlock = new List<MCommand>();
		
		m_aryCmdBlock.Add( c );
	}
	
	public void AddCommandElse( MCommand c )
	{
		if ( m_aryCmdElseBlock == null )
			m_aryCmdElseBlock = new List<MCommand>();
		
		m_aryCmdElseBlock.Add( c );
	}
	
	/// <summary>
	/// Counts then-block children only; else-block children are not included.
	/// </summary>
	public int blockSize
	{
		get
		{
			if ( m_aryCmdBlock == null )
				return 0;
			
			return m_aryCmdBlock.Count;
		}
	}
	
	/// <summary>
	/// An out-of-range index logs an error and returns null.
	/// </summary>
	public MCommand CmdBlock( int iCmd )
	{
		if ( iCmd < 0 || iCmd >= blockSize )
		{
			LogError( "tried to get block-command " + iCmd + ", this command has " + blockSize );
			return null;
		}
		return m_aryCmdBlock[iCmd];
	}
	
	/// <summary>
	/// Picks one top-level comma-separated choice uniformly by reservoir sampling: the k-th choice
	/// replaces the current pick when Random.Range(0,k) returns 0, which has chance 1/k. Commas
	/// inside nested parentheses do not split choices, and the scan stops at the ')' that takes
	/// depth below zero; anything after it is dropped. Example: from just after "pickone(" in
	/// "pickone(a,b(c,d),e)", each of "a", "b(c,d)" and "e" has chance 1/3. Spaces around a choice
	/// are kept.
	/// </summary>
	static string StrPickOne( string strIn, int iChStart )
	{
		char chC = ',';
		char chParenOpen = '(';
		char chParenClose = ')';
		int cCh = 0;
		int iChChoice = iChStart;
		int cChoice = 0;
		int iChChoiceStart = iChStart;
		int iChParen = 0;
		int iCh;
		for ( iCh = iChStart; iCh < strIn.Length; iCh++ )
		{
			char ch = strIn[iCh];
			if ( ch == chParenOpen )
			{
				iChParen++;
			}
			else if ( ch == chParenClose )
			{
				iChParen--;
			}
			else if ( ch == chC && iChParen <= 0 )
			{
				cChoice++;
				// The integer overload excludes the upper bound, so the first choice is always
				// taken (Range(0,1) is 0) until a later one replaces it.
				if ( UnityEngine.Random.Range( 0, cChoice ) == 0 )
				{
					iChChoice = iChChoiceStart;
					cCh = iCh - iChChoice;
				}
				iChChoiceStart = iCh+1;
			}
			if ( iChParen < 0 )
				break;
		}
		// Counts the last choice, which ends at the closing paren or at the end of the string. An
		// empty last choice, as in "a,)", is not counted.
		if ( iCh > iChChoiceStart )
		{
			cChoice++;
			if ( UnityEngine.Random.Range( 0, cChoice ) == 0 )
			{
				iChChoice = iChChoiceStart;
				cCh = iCh - iChChoice;
			}
		}
		return strIn.Substring( iChChoice, cCh );
	}
	
	static string s_strPickOne = "pickone";
	/// <summary>
	/// Acts only when the text, after leading whitespace, starts with the case-sensitive word
	/// "pickone" followed by optional whitespace and '('. The whole string is then replaced by the
	/// chosen choice; anything else comes back unchanged.
	/// </summary>
	static string StrProcessPickOne( string strIn )
	{
		char chParenOpen = '(';
		int iChPick = 0;
		while ( iChPick < strIn.Length && char.IsWhiteSpace( strIn[iChPick] ) )
			iChPick++;
		for ( int iChPickWord = 0; iChPickWord < s_strPickOne.Length; iChPickWord++ )
		{
			if ( iChPick >= strIn.Length )
				return strIn;
			
			if ( strIn[iChPick] != s_strPickOne[iChPickWord] )
				return strIn;
			
			iChPick++;
		}
		while ( iChPick < strIn.Length && char.IsWhiteSpace( strIn[iChPick] ) )
			iChPick++;
		if ( strIn[iChPick] != chParenOpen )
			return strIn;
		
		return StrPickOne( strIn, iChPick + 1 );
	}
	
	/// <summary>
	/// Returns the index of the first non-whitespace character at or after iChStart, or str.Length
	/// when none remains.
	/// </summary>
	static int IchSkipWhitespace( string str, int iChStart )
	{
		for ( int iCh = iChStart; iCh < str.Length; iCh++ )
		{
			if ( !char.IsWhiteSpace( str[iCh] ) )
				return iCh;
		}
		return str.Length;
	}
	
	/// <summary>
	/// Case-sensitive match of strWord at iChStart with no word-boundary check. On success iChAfter
	/// is just past the word; on failure it is iChStart.
	/// </summary>
	static bool FTrySkipWord( string str, string strWord, int iChStart, out int iChAfter )
	{
		int iChCur = iChStart;
		int iChWord = 0;
		for (;;)
		{
			if ( iChWord == strWord.Length )
			{
				iChAfter = iChCur;
				return true;
			}
			if ( iChCur >= str.Length )
				break;
			
			if ( str[iChCur] != strWord[iChWord] )
				break;
			
			iChWord++;
			iChCur++;
		}
		iChAfter = iChStart;
		return false;
	}
	
	static string s_strPopRandom = "poprandom";
	/// <summary>
	/// Accepts "poprandom" or "poprandom()", with optional whitespace and nothing else. It removes
	/// a random entry by moving the last entry into its slot and truncating, so the order is not
	/// preserved, and then writes back the array and size. Example: queue [a,b,c] with index 0
	/// picked returns "a" and leaves [c,b] with size 2.
	/// </summary>
	public static string StrProcessPopRandom( string strIn )
	{
		int iChStart = IchSkipWhitespace( strIn, 0 );
		if ( !FTrySkipWord( strIn, s_strPopRandom, iChStart, out iChStart ) )
			return strIn; // not a poprandom match for this string.
		
		// There can be "poprandom()", or just "poprandom", but there shouldn't be any other arguments.
		iChStart = IchSkipWhitespace( strIn, iChStart );
		if ( iChStart < strIn.Length )
		{
			if ( strIn[iChStart] != '(' )
				return strIn; // not a good popup format
			
			iChStart = IchSkipWhitespace( strIn, iChStart + 1 );
			if ( iChStart == strIn.Length || strIn[iChStart] != ')' )
				return strIn; // not a good popup format
			
			iChStart = IchSkipWhitespace( strIn, iChStart + 1 );
			if ( iChStart < strIn.Length )
				return strIn; // there's more after the end - not a valid poprandom statement!
		}
		
		// OK, we believe it's a poprandom statement.
		// Lay a penny in the fountain.
		List<string> aArray = MEvalContext.GetArray( KEY_PUSHRANDOM_QUEUE );
		if ( aArray == null || aArray.Count == 0 )
			return "none"; // empty queue returns the string "none".
		
		// Every index from 0 to Count-1 is equally likely.
		int iChoice = UnityEngine.Random.Range( 0, aArray.Count );
		string strChoice = aArray[iChoice];
		aArray[iChoice] = aArray[aArray.Count-1];
		aArray.RemoveAt( aArray.Count-1 );
		
		MEvalContext.SetArray( KEY_PUSHRANDOM_QUEUE, aArray );
		MEvalContext.SetInt( KEY_SIZEOFRANDOM_FULL, aArray.Count );
		return strChoice;
	}
	
	static string s_strTranslate = "translate(";
	/// <summary>
	/// Matches "translate(" exactly, so "translate (" with a space is not recognised. The id runs
	/// to the first comma and is trimmed; the text runs from that comma to the first ')' and is not
	/// trimmed; anything after ')' is dropped. Example: "translate(greet, Hello)" calls
	/// TranslateString("greet", " Hello").
	/// </summary>
	public static string StrProcessTranslate( string strIn )
	{
		int iChStart = IchSkipWhitespace( strIn, 0 );
		if ( !FTrySkipWord( strIn, s_strTranslate, iChStart, out iChStart ) )
			return strIn; // not a translate match for this string.
		
		// "translate(id,string)" needs two arguments.
		int iChStrId = IchSkipWhitespace( strIn, iChStart );
		int iChComma = strIn.IndexOf( ',', iChStrId );
		if ( iChComma < 0 )
			return strIn; // not a good translate format
		
		int iChEnd = strIn.IndexOf( ')', iChComma );
		if ( iChEnd < 0 )
			return strIn; // no matching close paren...
		
		string strId = strIn.Substring( iChStrId, iChComma - iChStrId ).Trim();
		string strString = strIn.Substring( iChComma + 1, iChEnd - (iChComma + 1) );
		return MLanguage.TranslateString( strId, strString );
	}
	
	/// <summary>
	/// Splits on commas at paren depth zero or below, without trimming or quote handling, and runs
	/// each piece through the argument functions. A trailing empty piece is dropped but others are
	/// kept: "a,b," gives [a,b], "a,,b" gives [a,"",b], and "" gives an empty array.
	/// </summary>
	public static string[] SplitArgs( string strIn )
	{
		char cComma = ',';
		char cOpenParen = '(';
		char cCloseParen = ')';
		List<string> aryStr = new List<string>();
		int iChArgStart = 0;
		int iParen = 0;
		int i = 0;
		for ( i = 0; i < strIn.Length; i++ )
		{
			char c = strIn[i];
			if ( c == cOpenParen )
			{
				iParen++;
			}
			else if ( c == cCloseParen )
			{
				iParen--;
			}
			else if ( c == cComma )
			{
				// An unmatched ')' takes depth below zero, and commas after it still split.
				if ( iParen <= 0 )
				{
					aryStr.Add( strIn.Substring( iChArgStart, i - iChArgStart ) );
					iChArgStart = i+1;
				}
			}
		}
		if ( iChArgStart < i )
		{
			aryStr.Add( strIn.Substring( iChArgStart, i - iChArgStart ) );
		}
		
		for ( int iStr = 0; iStr < aryStr.Count; iStr++ )
		{
			aryStr[iStr] = StrProcessArgFunctions( aryStr[iStr] );
		}
		return aryStr.ToArray();
	}
	
	/// <summary>
	/// The order matters because each step sees the previous result, and each acts only when the
	/// whole string starts with its name. Example: "pickone(poprandom,translate(x,y))" may yield
	/// "poprandom", which the next step then pops from the queue.
	/// </summary>
	static string StrProcessArgFunctions( string str )
	{
		str = StrProcessPickOne( str );
		str = StrProcessPopRandom( str );
		str = StrProcessTranslate( str );
		return str;
	}

	/// <summary>
	/// The prefix uses ToString, so the message includes the command's nested blocks.
	/// </summary>
	public void LogError( string str )
	{
		MEvalContext.LogErrorStatic( "Command [" + this + "] " + str );
	}

	/// <summary>
	/// Returns false to stop the list being run: STOP, EXIT, GOTO and RUNSCRIPT always do, and so
	/// does an IF whose executed child returned false. Most presentation ops only hand themselves
	/// to the callback, so with a null callback they have no effect. State-changing ops (items, XP,
	/// meat, skills, flags, properties, effects, random queue, stores, journal) act directly on
	/// MPlayer, MEvalContext or Store.
	/// </summary>
	public bool Execute( Action<MCommand> callback = null )
	{
		bool fContinue = true;
		switch ( op )
		{
		case Op.NOP:
		default:
			break;
			
		case Op.LOG:
			// LOG has no meaningful effects - it just displays a warning to the log.
			// Still, it can be useful for debugging.
			break;
			
		case Op.TRACKING:
			// A wrong count logs an error but still proceeds when at least one argument exists.
			// The count defaults to 1, and arguments after the second are ignored.
			if ( argCount != 1 && argCount != 2 )
			{
				LogError( "expects 1 or 2 arguments, got [" + argChunk + "]" );
				if ( argCount < 1 )
					break;
			}
			string strTrack = StrArg( 0 );
			int nTracks = argCount <= 1 ? 1 : NArg( 1 );
			Tracking.Log( strTrack, nTracks );
			break;
			
		case Op.STOP:
			fContinue = false;
			break;
        
        case Op.EXIT:
            // The flag is set whether or not an argument is given; the argument is stored only
            // when present.
            MEvalContext.SetString( KEY_EXIT_FLAG, "1" );
            if ( argCount > 0 )
                MEvalContext.SetString( KEY_EXIT_ARGUMENT, StrArg( 0 ) );
            fContinue = false;
            break;

        case Op.GOTO:
			{
				// A missing target also returns false, so the list stops even though no goto was
				// recorded.
				if ( argCount == 0 )
				{
					LogError( "requires 1 argument (the state to goto to), but didn't get it!" );
					fContinue = false;
					break;
				}
				
				string strGoto = StrArg( 0 );
				MEvalContext.SetString( KEY_GOTO_BUFFER, strGoto );
				fContinue = false;
			}
			break;
			
		case Op.RUNSCRIPT:
			{
				if ( argCount == 0 )
				{
					LogError( "requires arguments (the script to run), didn't get any." );
					fContinue = false;
					break;
				}
				
				string strgoto = StrArg( 0 );
				MEvalContext.SetString( KEY_RUNSCRIPT_BUFFER, strgoto );
				fContinue = false;
			}
			break;
			
		// The condition is argument 0 evaluated as an integer; nonzero runs the then-block,
		// otherwise the else-block. Children run in order with the same callback, and the first
		// one returning false ends the block and makes the IF return false. Without a condition
		// the IF logs an error, runs neither block and lets the list continue.
		case Op.IF:
			if ( argCount == 0 )
			{
				LogError( "requires a condition, for checking." );
				break;
			}
			
			if ( FArg( 0 ) )
			{
				if ( m_aryCmdBlock != null )
				{
					for ( int i = 0; i < m_aryCmdBlock.Count; i++ )
					{
						MCommand c = m_aryCmdBlock[i];
						if ( !c.Execute( callback ) )
						{
							fContinue = false;
							break;
						}
					}
				}
			}
			else if ( m_aryCmdElseBlock != null )
			{
				for ( int i = 0; i < m_aryCmdElseBlock.Count; i++ )
				{
					MCommand c = m_aryCmdElseBlock[i];
					if ( !c.Execute( callback ) )
					{
						fContinue = false;
						break;
					}
				}
			}
			break;
			
		// Although the enum marks it as control flow, here it only reaches the callback.
		case Op.NOGUTTERS:
			if ( callback != null )
				callback( this );
			break;
			
		// ELSE commands are attached to an IF through AddCommandElse instead of being run; one
		// that reaches Execute only logs an error.
		case Op.ELSE:
			LogError( "should not have reached Execute, this is an internal error!" );
			break;
			
		// From here on, many ops do nothing themselves beyond calling the callback with this
		// command. The callback reads arguments while they are still cached, because UnresolveArgs
		// runs only after the switch.
		case Op.CLOSEPOPUP:
			if ( callback != null )
				callback( this );
			break;
			
		case Op.OPTION:
		case Op.SAYOPTION:
        case Op.GREYOPTION:
        case Op.GRAYOPTION:
        case Op.GREYSAYOPTION:
        case Op.GRAYSAYOPTION:
        case Op.ANYKEYOPTION:
			if ( callback != null )
				callback( this );
			break;
			
		case Op.SAY:
		case Op.SAYCENTER:
        case Op.SAYCENTERED:
		case Op.SAYCOLUMN:
		case Op.SAYCOLUMNS:
			if ( callback != null )
				callback( this );
			break;
			
		case Op.LEFTSAY:
		case Op.RIGHTSAY:
		case Op.SAYLEFT:
		case Op.SAYRIGHT:
		case Op.LEFTSPEAK:
		case Op.RIGHTSPEAK:
		case Op.SPEAKLEFT:
		case Op.SPEAKRIGHT:
			if ( callback != null )
				callback( this );
			break;
			
		case Op.PICTURE:
		case Op.LEFTPICTURE:
		case Op.RIGHTPICTURE:
		case Op.PICTURELEFT:
		case Op.PICTURERIGHT:
			if ( callback != null )
				callback( this );
			break;
		
		case Op.LEFTPORTRAIT:
		case Op.RIGHTPORTRAIT:
			if ( callback != null )
				callback( this );
			break;

		case Op.CLEAR:
        case Op.CLS:
			if ( callback != null )
				callback( this );
			break;
			
		case Op.PROMPT:
			if ( callback != null )
				callback( this );
			break;
			
		// The count defaults to 1 and must be positive, and the item must exist in ModelManager.
		// The callback runs only after an item was actually added.
		case Op.ADDITEM:
			{
				if ( argCount == 0 )
				{
					LogError( "needs at least an item ID, got no arguments." );
					break;
				}
				
				string strId = StrArg( 0 );
				int countItem = ( argCount <= 1 ) ? 1 : NArg( 1 );
				
				// The count check comes before the item lookup, so a zero or negative count is
				// reported with its raw argument text.
				if ( countItem <= 0 )
				{
					LogError( "needs a positive 'count' argument, got " + countItem + " ["+ StrArgRaw( 1 ) + "]" );
					break;
				}
				
				// TFN.Nil means no third argument was given, which is distinct from an explicit
				// false.
				TFN forceNew = ( argCount <= 2 ) ? TFN.Nil : ( FArg( 2 ) ? TFN.True : TFN.False );
				if ( ModelManager.IsItem( strId ) )
				{
					invidLastAdded = MPlayer.instance.AddItem( strId, countItem, forceNew );
					if ( callback != null )
						callback( this );
				}
				else
				{
					LogError( "got [" + strId + "] for an item name, but that item isn't in the data." );
				}
			}
			break;
			
		// Unlike ADDITEM, the id is not checked against the data and no callback is made.
		case Op.REMOVEITEM:
			{
				if ( argCount == 0 )
				{
					LogError( "requires arguments, such as [removeitem(item)] or [removeitem(item,count)]" );
					break;
				}
				
				string strId = StrArg( 0 );
				int countItem = ( argCount <= 1 ) ? 1 : NArg( 1 );
				
				if ( countItem <= 0 )
				{
					LogError( "needs a positive 'count' argument, got " + countItem + " ["+ StrArgRaw( 1 ) + "]" );
					break;
				}
				
				MPlayer.instance.RemoveItem( strId, countItem );
			}
			break;
			
		// All five ops behave the same way: arg 0 is added as XP, then the callback runs, then
		// AutoLevel runs if enabled. This order lets the receiver see the XP gain before any
		// level-up report.
		case Op.ADDXP:
		case Op.ADDMUSXP:
		case Op.ADDMYSXP:
		case Op.ADDMYSTXP:
		case Op.ADDMOXXP:
			{
				if ( argCount == 0 )
				{
					LogError( "requires one argument, the amount of XP to give." );
					break;
				}
				
				int addxp = NArg( 0 );
				MPlayer.instance.AddXP( addxp );
				if ( callback != null )
					callback( this );
				if ( MPlayer.instance.autoLevel )
					AutoLevel( callback );
			}
			break;
			
		// The bonus applies only when the amount is positive and the optional second argument is
		// nonzero, so removals are never boosted.
		case Op.ADDMEAT:
			{
				if ( argCount == 0 )
				{
					LogError( "requires one or two arguments, the amount of meat to add/remove and a flag to indicate whether the player's \"meatbonus\" should be applied." );
					break;
				}
				
				int addMeat = NArg( 0 );
				if ( addMeat > 0 && argCount > 1 && FArg( 1 ) )
				{
					int mb = MPlayer.instance.meatbonus;
					// Integer division with +99 rounds up for positive products. Example: 15 meat
					// with a 10 bonus gives (150+99)/100 = 2, so 17 is added; a bonus of 0 adds
					// (0+99)/100 = 0.
					addMeat += ( mb * addMeat + 99) / 100; // percentage bonus, rounded up
				}
				MPlayer.instance.AddMeat( addMeat );
				if ( callback != null )
					callback( this );
			}
			break;
			
		// The level defaults to 1, and the skill id is not checked against the data here.
		case Op.ADDSKILL:
            if ( argCount == 0 )
            {
                LogError( "requires arguments, either [addskill(skill)] or [addskill(skill,level)]." );
                break;
            }
			if ( argCount > 1 )
				MPlayer.instance.AddSkill( StrArg( 0 ), NArg( 1 ) );
			else
				MPlayer.instance.AddSkill( StrArg( 0 ), 1 );
			if ( callback != null )
				callback( this );
			break;
			
		// Extra arguments log an error but the command still proceeds. The callback runs before
		// RemoveSkill, so the receiver can still see the skill.
		case Op.REMOVESKILL:
			if ( argCount != 1 )
			{
				LogError( "requires one argument, the skill ID to remove, got [" + argChunk + "]" );
				if ( argCount < 1 )
					break;
			}
			if ( callback != null )
				callback( this );
			MPlayer.instance.RemoveSkill( StrArg( 0 ) );
			break;
			
		// DEL removes the key, ADD stores the value (default 1) and INC adds it to the current
		// value. The DAILY and PERMA variants below do the same under a "dailyflags." or
		// "permaflags." prefix.
		case Op.DELFLAG:
			if ( argCount == 0 )
			{
				LogError( "requires a flag name, for deleting" );
				break;
			}
			
			DeleteFlag( StrArg( 0 ) );
			break;
			
		case Op.ADDFLAG:
			if ( argCount == 0 )
			{
				LogError( "requires a flag name, and optionally a value (defaults to '1')." );
				break;
			}
			
			SetFlagFromArgs( 0, false );
			break;
			
		case Op.INCFLAG:
			if ( argCount == 0 )
			{
				LogError( "requires a flag name, and optionally a value (defaults to '1')." );
				break;
			}
			
			SetFlagFromArgs( 0, true );
			break;

		case Op.DELDAILYFLAG:
			if ( argCount == 0 )
			{
				LogError( "requires a flag name, for deleting" );
				break;
			}
			
			DeleteFlag( StrArg( 0 ), "dailyflags" );
			break;
			
		case Op.ADDDAILYFLAG:
			if ( argCount == 0 )
			{
				LogError( "requires a flag name, and optionally a value (defaults to '1')." );
				break;
			}
			
			SetFlagFromArgs( 0, false, "dailyflags" );
			break;
			
		case Op.INCDAILYFLAG:
			if ( argCount == 0 )
			{
				LogError( "requires a flag name, and optionally a value (defaults to '1')." );
				break;
			}
			
			SetFlagFromArgs( 0, true, "dailyflags" );
			break;

		case Op.REMOVEDAILYFLAGS:
			MPlayer.instance.RemoveDailyFlags();
			break;
		
		case Op.DELPERMAFLAG:
			if ( argCount == 0 )
			{
				LogError( "requires a flag name, for deleting." );
				break;
			}
			
			DeleteFlag( StrArg( 0 ), "permaflags" );
			break;
			
		case Op.ADDPERMAFLAG:
			if ( argCount == 0 )
			{
				LogError( "requires a flag name, and optionally a value (defaults to '1')." );
				break;
			}
			
			SetFlagFromArgs( 0, false, "permaflags" );
			break;
			
		case Op.INCPERMAFLAG:
			if ( argCount == 0 )
			{
				LogError( "requires a flag name, and optionally a value (defaults to '1')." );
				break;
			}
			
			SetFlagFromArgs( 0, true, "permaflags" );
			break;
			
		case Op.ADDPROPERTY:
			if ( argCount == 0 )
			{
				LogError( "requires a property name and optionally a value for it." );
				break;
			}
			
			SetPropertyFromArgs( 0 );
			break;

		// ADDSTATE stores text under dialog_state through SetPropertyFromArgs, whereas INCSTATE
		// treats the state as an integer and adds to it.
		case Op.ADDSTATE:
			if ( argCount == 0 )
			{
				LogError( "requires a state and an optional value." );
				break;
			}
			SetPropertyFromArgs( 0, "dialog_state" );
			break;
			
		case Op.INCSTATE:
			if ( argCount == 0 )
			{
				LogError( "requires a state and an optional value." );
				break;
			}
			SetFlagFromArgs( 0, true, "dialog_state" );
			break;
			
		case Op.GIVEACHIEVEMENT:
			// Extra arguments log an error but argument 0 is still awarded.
			if ( argCount != 1 )
			{
				LogError( "requires an achievement name, got [" + argChunk + "]" );
				if ( argCount < 1 )
					break;
			}
			Achievements.GiveAchievement( StrArg( 0 ) );
			break;
			
		// The effect must exist in ModelManager; the callback runs only after a successful add.
		// REMOVEEFFECT below makes the same check but calls no callback.
		case Op.ADDEFFECT:
			{
				if ( argCount == 0 )
				{
					LogError( "requires an effect name" );
					break;
				}
				
				string strAdd = StrArg( 0 );
				if ( !ModelManager.IsEffect( strAdd ) )
				{
					LogError( "got effect name [" + strAdd + "], which isn't in the data!" );
					break;
				}
				MPlayer.instance.AddEffect( strAdd );
                if ( callback != null )
                    callback( this );
			}
			break;
			
		case Op.REMOVEEFFECT:
			{
				if ( argCount == 0 )
				{
					LogError( "requires an effect name" );
					break;
				}
				
				string strRemove = StrArg( 0 );
				if ( !ModelManager.IsEffect( strRemove ) )
				{
					LogError( "got effect name [" + strRemove + "], which isn't in the data!" );
					break;
				}
				MPlayer.instance.RemoveEffect( strRemove );
			}
			break;

		case Op.REMOVEALLEFFECTS:
			MPlayer.instance.RemoveAllEffects();
			break;
			
		case Op.CONSUME:
            if ( callback != null )
                callback( this );
			break;

        case Op.MARKUSED:
            if ( callback != null )
                callback( this );
            break;
			
		case Op.SOUND:
		case Op.PLAYSOUND:
		case Op.PLAYSOUNDLOCAL:
		case Op.PLAYSOUNDS:
			if ( callback != null )
				callback( this );
			break;
			
		case Op.PLAYEREXPRESSION:
			if ( callback != null )
				callback( this );
			break;
			
		case Op.SCREENSHAKE:
			if ( callback != null )
				callback( this );
			break;
			
		case Op.DISABLEPLAYERINPUT:
			if ( callback != null )
				callback( this );
			break;
			
		case Op.ANIMATE:
		case Op.ANIMATESNAP:
		case Op.IDLE:
		case Op.RESETANIMATION:
		case Op.RESETANIMATIONS:
			if ( callback != null )
				callback( this );
			break;
			
		case Op.REFRESHWAA:
		case Op.CHANGEWAAPROPERTY:
		case Op.CHANGEELEMENTPROPERTY:
		case Op.REMOVEELEMENTPROPERTY:
		case Op.MOVEELEMENT:
		case Op.TELEPORTELEMENT:
			if ( callback != null )
				callback( this );
			break;
			
		// All arguments are joined back with commas into one entry, so pushrandom(a,b) adds the
		// single value "a,b", not two values.
		case Op.PUSHRANDOM:
			{
				if ( argCount == 0 )
				{
					LogError( "requires a value to add to the random queue" );
					break;
				}
				
				List<string> aArray = MEvalContext.GetArray( KEY_PUSHRANDOM_QUEUE );
				aArray.Add( StrArgRest( 0 ) );
				MEvalContext.SetArray( KEY_PUSHRANDOM_QUEUE, aArray );
				MEvalContext.SetInt( KEY_SIZEOFRANDOM_FULL, aArray.Count );
			}
			break;
			
		case Op.CLEARRANDOM:
			// After this, poprandom returns "none" until something is pushed again.
			MEvalContext.RemoveKey( KEY_PUSHRANDOM_QUEUE );
			MEvalContext.SetInt( KEY_SIZEOFRANDOM_FULL, 0 );
			break;
			
		case Op.POPRANDOM:
			// There should no longer be any POPRANDOM commands
            // only POPRANDOM(), which is flagged as a string/expression processor.
			break;
			
		case Op.INITFIGHT:
		case Op.WINFIGHT:
		case Op.LOSEFIGHT:
		case Op.RUNAWAYFIGHT:
		case Op.ADDCOMBATANT:
		case Op.ADDCOMBATANTPROPERTY:
		case Op.REMOVECOMBATANTPROPERTY:
		case Op.REMOVECOMBATANT:
		case Op.STARTFIGHT:
            callback( this ); // fight ops can only occur in the context of a fight!
			break;
			
		case Op.CONTINUETURN:
		case Op.ENDTURN:
		case Op.DISABLESKILL:
        case Op.SUPERDISABLESKILL:
		case Op.TARGET:
		case Op.TARGETFRIENDLY:
		case Op.DAMAGETARGET:
		case Op.DAMAGESELF:
		case Op.ADDACTOR:
		case Op.REPLACEME:
		case Op.POPTEXT:
        case Op.SPEECHBUBBLE:
        case Op.THOUGHTBUBBLE:
			if ( callback != null )
				callback( this );
			break;
			
		case Op.WAA:
		case Op.WAAFORCE:
			if ( callback != null )
				callback( this );
			break;

        case Op.SHOWCLASSCHOOSER:
            if ( callback != null )
                callback( this );
            break;

        case Op.MAPUNLOCK:
            if ( argCount < 1 )
            {
                LogError( "expects a flag name and a location name, but got no arguments!" );
                break;
            }

            // Only argument 0 is used, and the callback runs only when FTryMapUnlock reports
            // success.
            if ( MPlayer.instance.FTryMapUnlock( StrArg( 0 ) ) && callback != null )
                callback( this );
            break;

        case Op.ADDJOURNAL:
            if ( argCount == 0 )
            {
                LogError( "expects a journal entry id, but got nothing!" );
                break;
            }
            // The id is all arguments joined with commas, e.g. addjournal(intro) uses the
            // permaflag key "journal_intro". Only the first time sets it and notifies; later calls
            // do nothing.
            string strJournalFlag = "journal_" + StrArgRest( 0 );
            if (!MPlayer.instance.permaflags.GetBool( strJournalFlag, false, false ) )
            {
                MPlayer.instance.permaflags.SetBool( strJournalFlag, true );
                if ( callback != null )
                    callback( this );
            }
            break;
			
		// The two optional integer arguments default to 0 and are passed to Store.SetCurrent
		// unchanged.
		case Op.NPCSTORE:
			{
				if ( argCount == 0 )
				{
					LogError( "expects a store name as an argument, but got nothing." );
					break;
				}
				
				string strStore = StrArg( 0 );
				int nStoreArg1 = (argCount <= 1) ? 0 : NArg(1);
				int nStoreArg2 = (argCount <= 2) ? 0 : NArg(2);
				Store.SetCurrent( strStore, nStoreArg1, nStoreArg2 );
				if ( callback != null )
					callback( this );
			}
			break;
			
		// The item must exist in the data; the count defaults to 1 and the cost to the item's
		// buyValue.
		case Op.ADDNPCSTOREITEM:
			{
				if ( argCount < 2 )
				{
					LogError( "expects at least a store name and an item name, but got " + argChunk );
					break;
				}
				
				string strStore = StrArg( 0 );
				string strItem = StrArg( 1 );
				MItem item = ModelManager.GetItem( strItem );
				if ( item == null )
				{
					LogError( "refers to item [" + strItem + "], which wasn't found in the data." );
					break;
				}
				
				int count = (argCount <= 2) ? 1 : NArg(2);
				int cost = (argCount <= 3) ? item.buyValue : NArg(3);
				
				Store.AddStockItem( strStore, item, count, cost );
				if ( callback != null )
					callback( this );
			}
			break;
			
		// The item name is passed on without a lookup, and the count defaults to 1.
		case Op.REMOVENPCSTOREITEM:
			{
				if ( argCount < 2 )
				{
					LogError( "expects at least a store name and an item name, but got " + argChunk );
					break;
				}
				
				string strStore = StrArg( 0 );
				string strItem = StrArg( 1 );
				int count = (argCount <= 2) ? 1 : NArg(2);
				Store.RemoveItem( strStore, strItem, count );
			}
			break;
			
		case Op.TELEPORTPLAYER:
			if ( callback != null )
				callback( this );
			break;
			
		case Op.QUEUE:
        case Op.ASIDE:
			if ( callback != null )
				callback( this );
			break;
			
		case Op.FIREPROJECTILE:
		case Op.MOVETO:
		case Op.MOVETOTARGET:
		case Op.MOVETOSPACE:
		case Op.MOVEHOME:
		case Op.TELEPORTTO:
		case Op.TELEPORTTOTARGET:
		case Op.TELEPORTTOSPACE:
		case Op.TELEPORTHOME:
		case Op.LOOPOVERTARGETS:
		case Op.PARTICLEBURST:
		case Op.PARTICLEBURSTWAA:
		case Op.SWAPSPRITE:
		case Op.SWAMPSPRITE:
		case Op.ADDACTORPROP:
		case Op.REMOVEACTORPROP:
		case Op.ADDELEMENTPROP:
		case Op.ADDELEMENTDECAL:
		case Op.REMOVEELEMENTPROP:
		case Op.REMOVEELEMENTDECAL:
		case Op.WINSOUND:
		case Op.LOSESOUND:
			if ( callback != null )
				callback( this );
			break;
		}
		
		// Drops the caches so the next Execute re-runs pickone, poprandom and madlib and
		// re-evaluates expressions against current state.
		UnresolveArgs();
		
		return fContinue;
	}
	
	/// <summary>
	/// Spends XP on at most one skill level per call. The target is the skill saved under
	/// "_autolevelskill_" if the player still owns it below its level count; otherwise it is the
	/// owned skill whose next level costs least. If XP covers the cost, the level is bought,
	/// LEVELSKILL is reported and the saved skill is cleared; otherwise the skill is saved and
	/// PROGRESSSKILL is reported. With no XP, nothing is reported or changed.
	/// </summary>
	void AutoLevel( Action<MCommand> callback = null )
	{
		MCommand cmdLevelUp = null;
		string strLevelupSkill = MPlayer.instance.GetString( "_autolevelskill_" , null, false );
		int nLevelupStatLastXp = MPlayer.instance.GetInt( "_autolevellastxp_", 0, false );
		bool continueLoop = true;
		while ( continueLoop )
		{
			if ( MPlayer.instance.xp <= 0 )
			{
				break; // no more XP
			}
			
			MSkill skillOfInterest = null;
			int levelLevelingUp = 0;
			int xpToLevelUp = int.MaxValue;
			
			if ( !string.IsNullOrEmpty( strLevelupSkill ) )
			{
				// we've been leveling up a skill; is this stat still worth leveling?
				MSkill skillFound = ModelManager.GetSkill( strLevelupSkill );
				int levelFound;
				// levels.Count is the maximum level, so a skill already at that level cannot be
				// the target.
				if ( MPlayer.instance.skills.TryGetValue( strLevelupSkill, out levelFound )
					&& levelFound < skillFound.levels.Count )
				{
					// found it - use this stat to level up
					skillOfInterest = skillFound;
					levelLevelingUp = levelFound + 1;
					xpToLevelUp = skillFound.XpToUpgrade( levelLevelingUp );
				}
			}
			
			if ( skillOfInterest == null )
			{
				// if we aren't currently leveling up a skill, search for the cheapest one 
				// we want to make it so you can't level up the same skill level multiple times,
				// unless it's the skill we were already working on.
				int nCheapestFound = 0;
				bool fCheapestIsCurrentSkill = false;

				foreach ( KeyValuePair<string, int> kvp in MPlayer.instance.skills )
				{
					MSkill skillTest = ModelManager.GetSkill( kvp.Key );
					if ( skillTest == null )
						continue;
					
					int levelTest = kvp.Value;
					if ( levelTest >= skillTest.levels.Count )
						continue;
					
					int levelToLevelUp = levelTest + 1;
					int xpToLevelUpTest = skillTest.XpToUpgrade( levelToLevelUp );
					// xpToLevelUp starts at int.MaxValue, so the first owned skill below its
					// maximum always passes this test.
					if ( xpToLevelUpTest > xpToLevelUp )
						continue;
					
					// binning
					if ( xpToLevelUpTest == xpToLevelUp )
					{
						nCheapestFound++;
						
						if ( fCheapestIsCurrentSkill )
							continue;
						
						if ( skillTest.id == strLevelupSkill )
							fCheapestIsCurrentSkill = true;
						else if ( UnityEngine.Random.Range( 0, nCheapestFound ) != 0 )
							continue;
					}
					else
					{
						nCheapestFound = 1;
						fCheapestIsCurrentSkill = (skillTest.id == strLevelupSkill);
					}
					
					xpToLevelUp = xpToLevelUpTest;
					skillOfInterest = skillTest;
					levelLevelingUp = levelToLevelUp;
				}
			}
			
			if ( skillOfInterest != null )
			{
				MCommand.Op opOfInterest = Op.NOP;
				if ( MPlayer.instance.FTryRemoveXP( xpToLevelUp ) )
				{
					// we currently have enough XP to pay for the level.
					MPlayer.instance.AddSkill( skillOfInterest.id, levelLevelingUp );
					opOfInterest = Op.LEVELSKILL;
					strLevelupSkill = null;
				}
				else
				{
					// we don't have enough XP to pay - remember the skill we're working on.
					strLevelupSkill = skillOfInterest.id;
					MPlayer.instance.SetString( "_autolevelskill_", skillOfInterest.id );
					opOfInterest = Op.PROGRESSSKILL;
					continueLoop = false;
				}
				if ( callback != null && opOfInterest != MCommand.Op.NOP )
				{
					// Report values: id, new level, XP at the previous report, current XP (after
					// payment for LEVELSKILL) and cost. Example: "sword,3,40,10,30" after paying
					// 30 from 40.
					string arg = skillOfInterest.id + "," + levelLevelingUp + "," + nLevelupStatLastXp + "," + MPlayer.instance.xp + "," + xpToLevelUp;
					if ( cmdLevelUp == null )
					{
						cmdLevelUp = new MCommand( opOfInterest );
						cmdLevelUp.AddArg( arg );
					}
					else
					{
						cmdLevelUp.op = opOfInterest;
						cmdLevelUp.ClearArgs();
						cmdLevelUp.AddArg( arg );
					}
					callback( cmdLevelUp );
				}
				// Saved at the end as "_autolevellastxp_", so the next report's third value is the
				// XP seen here.
				nLevelupStatLastXp = MPlayer.instance.xp;
				
				continueLoop = false;			// right now, we only do one skill at a time.
			}
			else
			{
				continueLoop = false;
			}
		}
		// Keeps the unfinished skill for the next call, or removes the key so the next call
		// searches afresh.
		if ( !string.IsNullOrEmpty( strLevelupSkill ) )
		{
			MPlayer.instance.SetString( "_autolevelskill_", strLevelupSkill );
		}
		else
		{
			MPlayer.instance.RemoveKey( "_autolevelskill_" );
		}
		MPlayer.instance.SetInt( "_autolevellastxp_", nLevelupStatLastXp );
	}
	
	/// <summary>
	/// Gives the mode string CmdQueuify uses. Comma-separated groups match argument chunks (group 0
	/// is chunk 0's split arguments, group 1 is the say chunk), and each letter sets how the
	/// matching argument is pre-resolved. 'e' evaluates to integer text, 'c' evaluates to "1" or
	/// "0", 's' madlibs, and 'g' madlibs with the script context prefixed. A trailing '*' repeats
	/// the letter before it. Null leaves every chunk as written, and arguments beyond a group's
	/// length stay unchanged.
	/// </summary>
	string StrArgInfo()
	{
		switch ( op )
		{
		case Op.LOG:						return "s,s";
		case Op.EXIT:						return "s";
		case Op.GOTO:						return "g";
		case Op.RUNSCRIPT:					return "s";
		case Op.IF:							return null;
		case Op.NOGUTTERS:					return "e";
		case Op.OPTION:						return "ss,s";
		case Op.SAYOPTION:					return "ss,s";
		case Op.GREYOPTION:					return "ss,s";
		case Op.GRAYOPTION:					return "ss,s";
        case Op.GREYSAYOPTION:              return "ss,s";
        case Op.GRAYSAYOPTION:              return "ss,s";
        case Op.ANYKEYOPTION:               return "ss,s";
		case Op.SAY:						return "s,s";
		case Op.SAYCENTER:					return "s,s";
        case Op.SAYCENTERED:                return "s,s";
		case Op.SAYCOLUMN:					return "s,s";
		case Op.SAYCOLUMNS:					return "s,s";
		case Op.LEFTSAY:					return "s";
		case Op.RIGHTSAY:					return "s";
		case Op.SAYLEFT:					return "s";
		case Op.SAYRIGHT:					return "s";
		case Op.LEFTSPEAK:					return "s";
		case Op.RIGHTSPEAK:					return "s";
		case Op.SPEAKLEFT:					return "s";
		case Op.SPEAKRIGHT:					return "s";
		case Op.PICTURE:					return "ss";
		case Op.LEFTPICTURE:				return "ss";
		case Op.RIGHTPICTURE:				return "ss";
		case Op.PICTURELEFT:				return "ss";
		case Op.PICTURERIGHT:				return "ss";
		case Op.LEFTPORTRAIT:				return "s";
		case Op.RIGHTPORTRAIT:				return "s";
		case Op.PROMPT:						return "sss,s";
		case Op.ADDITEM:					return "sec";
		case Op.REMOVEITEM:					return "se";
		case Op.ADDPROPERTY:				return "sssssssss";
		case Op.ADDMUSXP:					return "e";
		case Op.ADDMYSXP:					return "e";
		case Op.ADDMYSTXP:					return "e";
		case Op.ADDMOXXP:					return "e";
		case Op.ADDMEAT:					return "e";
		case Op.ADDSKILL:					return "s";
		case Op.DELFLAG:					return "s";
		case Op.ADDFLAG:					return "se";
		case Op.INCFLAG:					return "se";
		case Op.DELDAILYFLAG:				return "s";
		case Op.ADDDAILYFLAG:				return "se";
		case Op.INCDAILYFLAG:				return "se";
		case Op.DELPERMAFLAG:				return "s";
		case Op.ADDPERMAFLAG:				return "se";
		case Op.INCPERMAFLAG:				return "se";
		case Op.ADDSTATE:					return "ss";
		case Op.INCSTATE:					return "se";
		case Op.ADDEFFECT:					return "s";
		case Op.REMOVEEFFECT:				return "s";
        case Op.ANIMATE:                    return "ss";
        case Op.ANIMATESNAP:                return "ss";
        case Op.IDLE:                       return "ss";
        case Op.RESETANIMATION:             return "s";
        case Op.RESETANIMATIONS:            return "s";
		case Op.SOUND:						return "ssse";
		case Op.PLAYSOUND:					return "ssse";
		case Op.PLAYSOUNDLOCAL:				return "ssse";
		case Op.PLAYSOUNDS:					return "s*";
        case Op.PLAYEREXPRESSION:           return "se";
        case Op.SCREENSHAKE:                return "ees";
		case Op.DISABLEPLAYERINPUT:			return "e";
		case Op.CHANGEWAAPROPERTY:			return "sss";
		case Op.CHANGEELEMENTPROPERTY:		return "sss";
		case Op.REMOVEELEMENTPROPERTY:		return "sss";
		case Op.MOVEELEMENT:				return "seees";
		case Op.TELEPORTELEMENT:			return "seees";
		case Op.PUSHRANDOM:					return "s";
		case Op.NPCSTORE:					return "s";
		case Op.ADDNPCSTOREITEM:			return "ssee";
		case Op.REMOVENPCSTOREITEM:			return "sse";
		case Op.TELEPORTPLAYER:				return "eee";
		case Op.WINFIGHT:					return "s";
		case Op.LOSEFIGHT:					return "s";	
		case Op.RUNAWAYFIGHT:				return "s";
		case Op.ADDCOMBATANT:				return "es";
		case Op.ADDCOMBATANTPROPERTY:		return "ess";
		case Op.REMOVECOMBATANTPROPERTY:	return "ess";
		case Op.REMOVECOMBATANT:			return "s";
		case Op.DISABLESKILL:				return "s,s";
        case Op.SUPERDISABLESKILL:          return "s,s";
		case Op.TARGET:						return "s";
		case Op.TARGETFRIENDLY:				return "s";
		case Op.DAMAGETARGET:				return "ess";
		case Op.DAMAGESELF:					return "ess";
		case Op.REPLACEME:					return "s";
		case Op.POPTEXT:					return "ss";
        // The mode is fixed when CmdQueuify runs: in combat two madlibbed strings; otherwise a
        // string, two integers evaluated then, and a string, plus the say group.
        case Op.SPEECHBUBBLE:               return isCombatGoingOn ? "ss,s" : "sees,s";
        case Op.THOUGHTBUBBLE:              return isCombatGoingOn ? "ss,s" : "sees,s";
		case Op.WAA:						return "see";
		case Op.WAAFORCE:					return "see";
		case Op.MOVETOSPACE:				return "e";
		case Op.TELEPORTTOSPACE:			return "e";
		case Op.MOVETO:						return "ee";
		case Op.TELEPORTTO:					return "ee";
		case Op.FIREPROJECTILE:				return "s";
		case Op.LOOPOVERTARGETS:			return "s";
		case Op.PARTICLEBURST:				return "ssseee";
		case Op.PARTICLEBURSTWAA:			return "ssseee";
		case Op.SWAPSPRITE:					return "sssee";
		case Op.SWAMPSPRITE:				return "sssee";
		case Op.ADDACTORPROP:				return "sss";
		case Op.REMOVEACTORPROP:			return "ss";
		case Op.ADDELEMENTPROP:				return "ssseee";
		case Op.ADDELEMENTDECAL:			return "ssseee";
		case Op.REMOVEELEMENTPROP:			return "ss";
		case Op.REMOVEELEMENTDECAL:			return "ss";
		case Op.WINSOUND:					return "s";
		case Op.LOSESOUND:					return "s";
		default:							return null;
		}
	}
	
	/// <summary>
	/// Builds and returns a new command and leaves this one unchanged. Madlib and expressions are
	/// resolved now against current state. Since SplitArgs applies pickone and poprandom to every
	/// chunk covered by a mode group, those choices are fixed in the copy. Children are queuified
	/// recursively, and the copy is marked isQueuified. Example: ADDITEM "sword, 1+1, 0" with mode
	/// "sec" becomes "sword,2,0".
	/// </summary>
	public MCommand CmdQueuify()
	{
		// Some commands evaluate their args differently than normal ops.
		// We separate them out in StrArgInfo.
		string strArgInfo = StrArgInfo();
		string[] aStrActualArgs = m_aryStrArg.ToArray();
		
		if ( strArgInfo != null )
		{
			char[] aChInfo = MData.COMMA_DELIMITER;
			string[] aStrModes = strArgInfo.Split( aChInfo );
			// Only chunks covered by a mode group are rewritten; extra chunks are copied verbatim.
			int cModesMax = Mathf.Min( aStrModes.Length, aStrActualArgs.Length );
			for ( int iMode = 0; iMode < cModesMax; iMode++ )
			{
				string strMode = aStrModes[iMode];
				string[] aStrSplits = SplitArgs( aStrActualArgs[iMode] );
				
				// handle the '*' on the end of the mode
				if ( strMode.Length > 0 && strMode[strMode.Length-1] == '*' )
				{
					// Example: PLAYSOUNDS with "s*" and four arguments pads "s" to "ssss"; a lone
					// "*" repeats 's'. If there are fewer arguments than letters, PadRight changes
					// nothing.
					char chModeCharacter = strMode.Length <= 1 ? 's' : strMode[strMode.Length-2];
					strMode = strMode.Substring( 0, strMode.Length - 1 ).PadRight( aStrSplits.Length, chModeCharacter );
				}
				
				int cSplitsMax = Mathf.Min(aStrSplits.Length, strMode.Length );
				for ( int iSplit = 0; iSplit < cSplitsMax; iSplit++ )
				{
					string strSplit = aStrSplits[iSplit];
					char chModeToken = strMode[iSplit];
					switch ( chModeToken )
					{
					case 'e':
						int nProcessed = MExpression.Evaluate( strSplit );
						strSplit = nProcessed.ToString();
						break;
						
					case 'c':
						if ( MExpression.Evaluate( strSplit ) != 0 )
						{
							strSplit = "1";
						}
						else
						{
							strSplit = "0";
						}
						break;
						
					case 's':
						strSplit = MadlibString( strSplit );
						break;
						
					case 'g': // 'g' is for gotos. We prepend a [scriptname,stateid] to the goto states, so that they go to the correct target.
						// With no eval-context instance the target is only madlibbed and gets no
						// prefix.
						MEvalContext evalContext = MEvalContext.instance;
						if ( evalContext != null )
							strSplit = evalContext.strScriptContext + "," + MadlibString( strSplit );
						else
							strSplit = MadlibString( strSplit );
						break;
					}
					aStrSplits[iSplit] = strSplit;
				}
				
				// Rejoined with bare commas; 'e', 'c' and 's' results carry no surrounding spaces,
				// while an argument past the mode's length keeps whatever spaces it had.
				aStrActualArgs[iMode] = string.Join( ",", aStrSplits );
			}
		}
		
		// The constructor trims each chunk again through AddArg.
		MCommand cmd = new MCommand( op, aStrActualArgs );
		cmd.isQueuified = true;
		
		if ( m_aryCmdBlock != null )
		{
			for ( int i = 0; i < m_aryCmdBlock.Count; i++ )
			{
				MCommand cmdSub = m_aryCmdBlock[i];
				cmd.AddCommand( cmdSub.CmdQueuify() );
			}
		}
		if ( m_aryCmdElseBlock != null )
		{
			for ( int i = 0; i < m_aryCmdElseBlock.Count; i++ )
			{
				MCommand cmdSub = m_aryCmdElseBlock[i];
				cmd.AddCommandElse( cmdSub.CmdQueuify() );
			}
		}
		
		return cmd;
	}
	
	/// <summary>
	/// The name is argument iArg, prefixed with "strPrefix." when given, and the value is the next
	/// argument as an integer, defaulting to 1. With fIncrement the current value is added first.
	/// Example: incdailyflag(visits) when dailyflags.visits is 2 stores 3.
	/// </summary>
	void SetFlagFromArgs( int iArg, bool fIncrement, string strPrefix = null )
	{
		if ( iArg >= argCount )
		{
			LogError( "requires more arguments, a name and an optional value." );
			return;
		}
		
		string strVar = StrArg( iArg );
		if ( strPrefix != null )
			strVar = strPrefix + '.' + strVar;
		
		int nValue = (argCount <= iArg+1) ? 1 : NArg( iArg + 1 );
		if ( fIncrement )
		{
			nValue += MEvalContext.GetInt( strVar );
		}
		
		MEvalContext.SetInt( strVar, nValue );
	}
	
	/// <summary>
	/// The value is all remaining arguments joined by commas and trimmed, so commas survive; no
	/// value gives an empty string. A leading '=' makes the rest an integer expression, e.g.
	/// addproperty(title,=2*3) stores "6"; otherwise the value is madlibbed once. ResolveContext
	/// then picks the target data and the remaining key: player data goes through AddProperty,
	/// anything else through SetString.
	/// </summary>
	void SetPropertyFromArgs( int iArg, string strPrefix = null )
	{
		if ( iArg >= argCount )
		{
			LogError( "requires more arguments, a name and an optional value" );
			return;
		}
		
		string strVar = StrArg( iArg );
		if ( strPrefix != null )
			strVar = strPrefix + '.' + strVar;
		
		string strValue = ( argCount <= iArg + 1 ) ? string.Empty : MData.TrimMore( StrArgRestRaw( iArg + 1 ) );
		if ( strValue.StartsWith( '=' ) )
		{
			int nValue = MExpression.Evaluate( strValue.Substring( 1 ) );
			strValue = nValue.ToString();
		}
		else
		{
			strValue = MadlibString( strValue );
		}
		string strResolved;
		MData mdataContext = MEvalContext.ResolveContext( strVar, out strResolved );
		if ( mdataContext.category == MData.Category.PLAYER )
		{
			MPlayer player = mdataContext as MPlayer;
			player.AddProperty( strResolved, strValue );
		}
		else
		{
			mdataContext.SetString( strResolved, strValue );
		}
	}
	
	/// <summary>
	/// Trims the name and adds the "prefix." form when a prefix is given, matching the key format
	/// SetFlagFromArgs writes.
	/// </summary>
	void DeleteFlag( string arg, string strPrefix = null )
	{
		if ( strPrefix != null )
			MEvalContext.RemoveKey( strPrefix + '.' + MData.TrimMore( arg ) );
		else
			MEvalContext.RemoveKey( MData.TrimMore( arg ) );
	}
	
	/// <summary>
	/// ASCII vowels only; used by the "aan" modifier to choose between "a" and "an".
	/// </summary>
	static readonly string s_strVowels = "AEIOUaeiou";
	static bool FIsVowel( char ch )
	{
		return ( s_strVowels.IndexOf( ch ) >= 0 );
	}

// Meatreach string substitution thingamajig
// Works like this:
// %bucket/index,modifier1,modifier2% gets an entry from the named bucket (the given index, or a random one if no index is given), then applies the modifiers.
// @property/modifier1,modifier2@ replaces the directive with the property (no specified modifiers) or with the property changed by the modifiers, in order. Here are some of the available modifiers:
//      translate_keyword - translate a word
//      eval/evaluate - evaluate the expression (uses the evaluator to convert a string into an int)
// $state$ , $state/modifier1/modifier2$ behaves similarly for dialog states. You can only use the regular generic dialog_state .

	public static string StrModifyText( string strIn )
	{
		// Splits at the first '/' and applies the comma-separated modifiers after it to the text
		// before it. Example: "hello world/titlecase" gives "Hello World". Text without a '/'
		// comes back unchanged.
		char chModifier = '/';
		int iModifierSep = strIn.IndexOf( chModifier );
		if ( iModifierSep < 0 )
			return strIn;
		
		string strKey = strIn.Substring( 0, iModifierSep );
		string[] aModifiers = strIn.Substring(iModifierSep + 1).Split( new char[] {','} );
		
		return StrModify( strIn, strKey, aModifiers, 0 );
	}
	
	/// <summary>
	/// Applies the modifiers to strOut in order, starting at iStrFirstModifier; empty and
	/// unrecognised modifiers are skipped. Order matters: "aan" then "capitalize" turns "apple"
	/// into "an apple" and then "An apple". "translate_&lt;id&gt;" translates the current text
	/// under that id. "aan", "lcfirst" and "capitalize" read the first character, so they need
	/// non-empty text.
	/// </summary>
	static string StrModify( string strKey, string strOut, string[] aStr, int iStrFirstModifier )
	{
		for ( int i = iStrFirstModifier; i < aStr.Length; i++ )
		{
			string strModifier = aStr[i];
			if ( strModifier == string.Empty )
				continue;
			
			if ( strModifier.StartsWith( "translate_" ) )
			{
				string s = strModifier.Substring( "translate_".Length );
				strOut = MLanguage.TranslateString( s, strOut );
			}
			else if ( strModifier == "eval" || strModifier == "evaluate" )
			{
				strOut = MExpression.Evaluate( strOut ).ToString();
			}
			else if ( strModifier == "aan" )
			{
				if ( FIsVowel( strOut[0] ) )
					strOut = "an " + strOut;
				else
					strOut = "a " + strOut;
			}
			else if ( strModifier == "titlecase" )
			{
				char[] ach = strOut.ToCharArray();
				// Capitalises the first non-whitespace character of each run, e.g. "the old  dog"
				// becomes "The Old  Dog"; other letters keep their case.
				bool fCapitalizeNextCharacter = true;
				for ( int i_ch = 0, count_ch = ach.Length; i_ch < count_ch; i_ch++ )
				{
					char ch = ach[i_ch];
					if ( char.IsWhiteSpace( ch ) )
						fCapitalizeNextCharacter = true;
					else if ( fCapitalizeNextCharacter )
					{
						fCapitalizeNextCharacter = false;
						ach[i_ch] = char.ToUpper( ch );
					}
				}
				strOut = new string( ach );
			}
			else if ( strModifier == "uppercase" )
			{
				strOut = strOut.ToUpper();
			}
			else if ( strModifier == "lowercase" )
			{
				strOut = strOut.ToLower();
			}
			else if ( strModifier == "lcfirst" )
			{
				char[] ach = strOut.ToCharArray();
				ach[0] = char.ToLower( ach[0] );
				strOut = new string( ach );
			}
			else if ( strModifier == "capitalize" || strModifier == "capitalze" )
			{
				char[] ach = strOut.ToCharArray();
				ach[0] = char.ToUpper( ach[0] );
				strOut = new string( ach );
			}
		}
		return strOut;
	}

	/// <summary>
	/// A matcher built once on first use and cached in this static field: optional whitespace, an
	/// optional '-', then one or more digits, ending at whitespace or the end of the string.
	/// </summary>
	static MRegEx s_mreBucketIndexing = null;
	static bool FTryParseBucketIndexing( string strIn, out int i )
	{
		if ( s_mreBucketIndexing == null )
		{
			MRegEx mre = new MRegEx();
			mre.AddState(); // expression consists of 0 or more whitespaces, followed by (...)
			mre.AddTransition( MRegEx.CharacterClass.Whitespace, -1, 0 ); // while we see whitespace, stay here.
			mre.AddTransition( '-', 0, 1 ); // if we see a -, accept it and move on!
			mre.AddTransition( MRegEx.CharacterClass.Digit, 0, 2 ); // if we see a digit, also accept it and move on!
			mre.AddState(); // expression consists of a '-', followed by digits.
			mre.AddTransition( MRegEx.CharacterClass.Digit, 0, 2 ); // if we see a digit, continue digiting!
			mre.AddState(); // expression consists of one or more digits, possibly with whitespace on either side.
			mre.AddTransition( MRegEx.CharacterClass.Digit, 0, 2 ); // if we see a digit, continue digiting!
			mre.AddTransition( MRegEx.CharacterClass.Whitespace, -1, -1 ); // if we see whitespace, succeed!
			mre.AddTransition( MRegEx.CharacterClass.EOF, -1, -1 ); // if we see the end of the string, succeed!
			s_mreBucketIndexing = mre;
		}
		
		i = 0;
		if ( string.IsNullOrEmpty( strIn ) )
			return false;
		
		int iParse = 0;
		bool fNegate = false;
		// The delegate rebuilds the number from the accepted characters: '-' flips the sign and
		// each digit is appended in base 10. Example: " -12" yields -12.
		if ( s_mreBucketIndexing.FTryMatch( strIn
				, delegate ( char ch, int nGroup )
				{
					if ( ch == '-' )
						fNegate = !fNegate;
					else
						iParse = iParse * 10 + ( ch - '0' );
				}
			) )
		{
			i = iParse;
			if ( fNegate )
			{
				i = -i;
			}
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// The payload is split on '/' and ','. The first piece names the bucket. If the second piece
	/// parses as an index, that entry is used and modifiers start at piece 2; otherwise a random
	/// entry is used and a second piece is treated as a modifier. Because MtFind ends a tag at a
	/// comma, modifiers in a tag must be separated by '/'. Example: "%names/2/uppercase%"
	/// uppercases entry 2 of names.
	/// </summary>
	static string StrBucket( string strKey )
	{
		string[] aModifiers = strKey.Split( new char[] { '/', ',' } );
		int iStrFirstModifier = 1;
		MBucket bucket = ModelManager.GetBucket( aModifiers[0] );
		string strBucket;
		if ( bucket == null )
		{
			// An unknown bucket gives this visible text in place of the tag, and modifiers are
			// still applied to it.
			strBucket = "Unknown bucket [" + aModifiers[0] + "]";
		}
		else
		{
			int bucketIndex;
			if ( aModifiers.Length > 1 && FTryParseBucketIndexing( aModifiers[1], out bucketIndex ) )
			{
				iStrFirstModifier = 2;
				strBucket = bucket.StrIndex( bucketIndex );
			}
			else
			{
				strBucket = bucket.StrRandom();
			}
		}
		// The chosen entry is expanded too, so buckets can nest tags; nested expansion shares the
		// same substitution budget.
		strBucket = StrMadlibInternal( strBucket );
		return StrModify( strKey, strBucket, aModifiers, iStrFirstModifier );
	}
	
	/// <summary>
	/// Reads dialog_state.&lt;first piece&gt;. A missing state returns "[state payload]" with no
	/// modifiers; a found value is expanded and then modified from piece 1.
	/// </summary>
	static string StrState( string strKey )
	{
		string[] aModifiers = strKey.Split( new char[] { '/', ',' } );
		string strState = MEvalContext.GetString( "dialog_state" + '.' + aModifiers[0] );
		if ( strState == null )
		{
			return "[state " + strKey + "]";
		}
		
		strState = StrMadlibInternal( strState );
		
		return StrModify( strKey, strState, aModifiers, 1 );
	}
	
	/// <summary>
	/// The first piece is a full MEvalContext key, which may include dots. Whitespace and then
	/// quotes are unescaped before expansion. A missing key gives "[property payload]" with no
	/// modifiers.
	/// </summary>
	static string StrProperty( string strKey )
	{
		string[] aModifiers = strKey.Split( new char[] { '/', ',' } );
		string strProperty = MEvalContext.GetString( aModifiers[0] );
		if ( strProperty == null )
		{
			return "[property " + strKey + "]";
		}
		strProperty = StrMadlibInternal( MData.UnescapeQuote( MData.UnescapeWhitespace ( strProperty ) ) );
		
		return StrModify( strKey, strProperty, aModifiers, 1 );
	}
	
	enum MadlibType
	{
		None,
		Bucket,
		Property,
		State,
		PassThrough,
	}

	/// <summary>
	/// The payload of a ^text^modifiers^ tag: the text before the first '^' gets the
	/// comma-separated modifiers after it. Example: "^the dog^titlecase^" gives "The Dog".
	/// </summary>
	static string StrPassThrough( string strIn )
	{
		int iModifierSep = strIn.IndexOf( '^' );
		if ( iModifierSep < 0 )
			return strIn;
		
		string[] aModifiers = strIn.Substring(iModifierSep + 1).Split( new char[] {','} );
		return StrModify( strIn, strIn.Substring( 0, iModifierSep ), aModifiers, 0 );
	}

	/// <summary>
	/// Finds the first complete tag from iCh0 and returns its start and its length including both
	/// delimiters. Inside %, @ and $ tags only letters, digits, '.', '_', '/' and ':' are allowed;
	/// any other character cancels the open tag, so "50% off" forms no tag. A different delimiter
	/// restarts the tag there. A '^' tag allows any character and needs a third '^' to close. A tag
	/// still open at the end logs an error and gives None.
	/// </summary>
	static MadlibType MtFind( string strIn, int iCh0, out int iChStart, out int cCh )
	{
		iChStart = -1;
		cCh = 0;
		
		// Any value other than the four delimiters works as the "no open tag" marker.
		char chMatch = 'X'; // anything but a special character is okay to start with
		int cPassthroughMatches = 0;
		for ( int iCh = iCh0; iCh < strIn.Length; iCh++ )
		{
			char ch = strIn[iCh];
			if ( ch == '%' || ch == '$' || ch == '@' || ch == '^' )
			{
				if ( iChStart >= 0 && chMatch == ch )
				{
					// finish.
					cCh = iCh + 1 - iChStart;
					if ( ch == '%' )
					{
						return MadlibType.Bucket;
					}
					else if ( ch == '@' )
					{
						return MadlibType.Property;
					}
					else if ( ch == '$' )
					{
						return MadlibType.State;
					}
					else if ( ch == '^' ) // for now, special characters ^can't^ be used.
					{
						// The second '^' separates text from modifiers, so only the third '^' ends
						// a pass-through tag.
						cPassthroughMatches++;
						if ( cPassthroughMatches > 1 )
							return MadlibType.PassThrough;
					}
				}
				else
				{
					iChStart = iCh;
					chMatch = ch;
					cPassthroughMatches = 0;
				}
			}
			else if ( chMatch != '^' && !char.IsLetterOrDigit( ch ) && ch != '.' && ch != '_' && ch != '/' && ch != ':' )
			{
				// isn't part of any of our tags! clear out the match so we don't create tags implicitly.
				iChStart = -1;
				chMatch = 'X';
			}
		}
		if ( iChStart >= 0 )
		{
			MEvalContext.LogErrorStatic( "Madlib string [" + strIn + "] doesn't seem to have matching bucket/property/state delimiters!" );
		}
		
		return MadlibType.None;
	}
	
	/// <summary>
	/// Caps the total number of substitutions in one MadlibString call, counting nested expansions,
	/// since s_nMadlibDepth is reset only at the start of MadlibString. This stops self-referencing
	/// buckets or properties from looping forever.
	/// </summary>
	const int MAX_MADLIB_DEPTH = 100;
	static int s_nMadlibDepth;				// for testing only
	static string s_strMadlibOriginal;	// for testing only
	/// <summary>
	/// Unescapes quotes and trims, expands every tag, and only then turns "&lt;pct&gt;" into '%'. A
	/// literal percent sign written as &lt;pct&gt; therefore never reaches MtFind, where it would
	/// start a bucket tag.
	/// </summary>
	public static string MadlibString( string strOriginal )
	{
		s_nMadlibDepth = 0;
		s_strMadlibOriginal = strOriginal;
		
		string strReplaced = MData.TrimMore( MData.UnescapeQuote ( strOriginal ) );
		strReplaced = StrMadlibInternal( strReplaced );
		strReplaced = strReplaced.Replace( "<pct>", "%" ); // Convert percent amounts back here to make life easier on us.
		
		s_strMadlibOriginal = null;
		return strReplaced;
	}
	
	/// <summary>
	/// After each replacement the scan restarts from the start of the whole string, so tags inside
	/// the inserted text are expanded too. A null replacement becomes empty. Going over
	/// MAX_MADLIB_DEPTH replaces the whole result, not just the tag, with the error text; a nested
	/// call entered past the limit returns its input unexpanded.
	/// </summary>
	static string StrMadlibInternal( string strIn )
	{
		if ( s_nMadlibDepth > MAX_MADLIB_DEPTH )
		{
			return strIn;
		}
		
		string strCompletedMadlib = strIn;
		for (;;)
		{
			int iChStart;
			int cCh;
			MadlibType mtMadlibType = MtFind( strCompletedMadlib, 0, out iChStart, out cCh );
			if ( mtMadlibType == MadlibType.None )
				break;
			
			if ( (++s_nMadlibDepth) > MAX_MADLIB_DEPTH )
			{
				strCompletedMadlib = "[MADLIB RECURSION ERROR]";
				break;
			}
			
			string strPayload = strCompletedMadlib.Substring( iChStart+1, cCh-2 );
			
			string strMadlibReplacement;
			if ( mtMadlibType == MadlibType.Bucket )
			{
				strMadlibReplacement = StrBucket( strPayload );
			}
			else if ( mtMadlibType == MadlibType.Property )
			{
				strMadlibReplacement = StrProperty( strPayload );
			}
			else if ( mtMadlibType == MadlibType.State )
			{
				strMadlibReplacement = StrState( strPayload );
			}
			else // pass-through
			{
				strMadlibReplacement = StrPassThrough( strPayload );
			}
			
			if ( strMadlibReplacement == null )
				strMadlibReplacement = string.Empty;
			else
				strMadlibReplacement = MData.UnescapeQuote( strMadlibReplacement );
			
			string strNext = strCompletedMadlib.Substring( 0, iChStart ) + strMadlibReplacement + strCompletedMadlib.Substring( iChStart + cCh );
			strCompletedMadlib = strNext;
		}
		return strCompletedMadlib;
	}
	
	/// <summary>
	/// A leading "&lt;p&gt;" is dropped and every other one becomes a newline before madlib
	/// expansion. Example: "&lt;p&gt;Hi&lt;p&gt;there" gives "Hi\nthere".
	/// </summary>
	public static string StrSay( string strArg )
	{
		string strReplaced = strArg;
		if ( strReplaced.StartsWith( "<p>" ) )
			strReplaced = strReplaced.Substring( 3 );
		strReplaced = strReplaced.Replace( "<p>", "\n" ); // <p> means paragraph break, render as a line break
		
		strReplaced = MadlibString( strReplaced );

		return strReplaced;
	}

	/// <summary>
	/// Prints the op name with the raw chunks: the first in parentheses, the rest after spaces,
	/// e.g. "SAY(bob) Hello".
	/// </summary>
	string OpString()
	{
		string strOut = op.ToString();
		if ( m_aryStrArg.Count > 0 )
		{
			strOut = strOut + "(" + m_aryStrArg[0] + ")";
			for ( int i = 1; i < m_aryStrArg.Count; i++ )
				strOut = strOut + " " + m_aryStrArg[i];
		}
		return strOut;
	}
	
	/// <summary>
	/// Appends the then-block in braces and the else-block after "else", recursively; LogError uses
	/// this text.
	/// </summary>
	public override string ToString()
	{
		string strResult = OpString();
		if ( m_aryCmdBlock != null && m_aryCmdBlock.Count > 0 )
		{
			strResult += "{";
			for ( int i = 0; i < m_aryCmdBlock.Count; i++ )
			{
				strResult = strResult + " " + m_aryCmdBlock[i].ToString();
			}
			strResult += " }";
		}
		if ( m_aryCmdElseBlock != null && m_aryCmdElseBlock.Count > 0 )
		{
			strResult += " else { ";
			for ( int i = 0; i < m_aryCmdElseBlock.Count; i++ )
			{
				strResult = strResult + " " + m_aryCmdElseBlock[i].ToString();
			}
			strResult += " }";
		}
		
		return strResult;
	}
	
	/// <summary>
	/// Puts one command per line, indents children with one extra tab per level, and writes the
	/// "else" line at the parent's indent.
	/// </summary>
	public string DumpIndented( string strIndent = "" )
	{
		string strResult = strIndent + OpString() + '\n';
		if ( m_aryCmdBlock != null && m_aryCmdBlock.Count > 0 )
		{
			string strSubIndent = strIndent + '\t';
			for ( int i = 0; i < m_aryCmdBlock.Count; i++ )
			{
				strResult += m_aryCmdBlock[i].DumpIndented( strSubIndent );
			}
		}
		if ( m_aryCmdElseBlock != null && m_aryCmdElseBlock.Count > 0 )
		{
			strResult += strIndent;
			strResult += "else\n";
			string strSubIndent = strIndent + '\t';
			for ( int i = 0; i < m_aryCmdElseBlock.Count; i++ )
			{
				strResult += m_aryCmdElseBlock[i].DumpIndented( strSubIndent );
			}
		}

		return strResult;
	}
    
	/// <summary>
	/// Trims and upper-cases the text, so " goto " maps to GOTO; text that names no op, including
	/// an empty string, gives INVALID. Enum.Parse also accepts numeric text as the matching value,
	/// e.g. "6" gives GOTO.
	/// </summary>
	public static Op StringToOp( string s )
	{
		Op op = Op.NOP;
		try
		{
			op = (Op)Enum.Parse( typeof( Op ), MData.TrimMore( s ).ToUpper() );
		}
		catch( ArgumentException )
		{
			op = Op.INVALID;
		}
		
		return op;
	}
}
