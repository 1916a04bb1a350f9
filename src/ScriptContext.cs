/*
 * Runs a script's states against an evaluation context and picks which UI window handles its
 * commands from the entry state's name. Constructors build or take an MEvalContext, add the
 * standard namespaces, load the script and attach a window handler. RunState picks the state to
 * start from. RunStateInternal then loops through states, following goto and script-redirect
 * requests that commands leave under "__command_args". Afterwards the owning window's
 * PostRunScript runs, or else the context exits. A static linked stack (current and m_scrctxNext)
 * tracks the running context, and ExitScript drops the evaluation context.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

public class ScriptContext :
	IDisposable
{
	/// <summary>
	/// Incremented in RunStateInternal's finally block, so runs that failed or threw are counted
	/// too.
	/// </summary>
	public static int HOW_MANY_SCRIPTS_HAVE_RUN_LIKE_EVER = 0;

	public static readonly string KEY_SCRIPT_CONTEXT_DATA = "script_context_data";
	public static readonly string KEY_SCRIPT_CONTEXT_WAA = "script_context_waa";

	/// <summary>
	/// Upper bound on passes (initial state plus gotos and redirects) in one RunStateInternal call;
	/// reaching it flags an error and stops the loop.
	/// </summary>
	private const int MAX_SCRIPT_LOOPS = 1000;

	private string m_strScript;
	private MEvalContext m_ectx;
	/// <summary>
	/// The context that was current when this one was pushed, forming the static stack that Pop
	/// walks.
	/// </summary>
	private ScriptContext m_scrctxNext;
	/// <summary>
	/// Guards Push and Pop against being called twice in a row.
	/// </summary>
	private bool m_fPushed;
	/// <summary>
	/// Explicit entry state; null or empty means the script's first state (see entryPoint).
	/// </summary>
	private string m_strStateEntryPoint;

	/// <summary>
	/// Takes an already loaded MScript, so SetupScript(MScript) is called directly and no lookup by
	/// id happens; used by DebugRunOneCommand.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	private ScriptContext( MScript script, MData dataContext, MWaa waaContext, MData objContext )
	{
		m_ectx = new MEvalContext( dataContext );
		m_strScript = script.id;
		m_strStateEntryPoint = null;

		// base context ref
		m_ectx.strScriptContext = m_strScript;

		// setup namespaces
		EnsureContextNamespaces( m_ectx, waaContext, objContext );

		// specific setup
		this.SetupScript( script, null );

		DebugConstruct();
	}
	/// <summary>
	/// Reuses the caller's evaluation context, adds no waa or object namespaces and leaves its
	/// reloadWaaAfter flag as it was.
	/// </summary>
	public ScriptContext( string strScript, MEvalContext ectx )
	{
		m_ectx = ectx;

		// setup namespaces
		EnsureContextNamespaces( m_ectx, null, null );

		// specific setup
		this.SetupScript( strScript, null );

		DebugConstruct();
	}
	public ScriptContext( string strScript, string strState,
		MData dataContext, MWaa waa, MData obj,	bool fReloadWaaAfter )
	{
		this.Init( strScript, strState, dataContext, waa, obj, fReloadWaaAfter );

		DebugConstruct();
	}
	public ScriptContext( string strScript, MData dataContext,
		MWaa waa, MData obj, bool fReloadWaaAfter )
	{
		this.Init( strScript, null, dataContext, waa, obj, fReloadWaaAfter );

		DebugConstruct();
	}
	public MEvalContext evalContext // context; handles local, instance, and parent namespaces
	{
		get { return m_ectx; }	
	}
	public bool isError { get; private set; } // an error happened
	public bool isExited { get; private set; } // script has exited
	public bool hasRun { get; private set; }
	public ScriptType type { get; private set; } // dialog, popup, etc.
	public string scriptID { get { return m_strScript; } } // name/id of script we're executing
	public static ScriptContext current { get; private set; }
	/// <summary>
	/// Once ExitScript has cleared the context, the getter returns null and sets are ignored.
	/// </summary>
	public MEvalContext.HandleCommand handleCommand // custom command handler for this script context (allows interleaved script execution)
	{
		get
		{
			if( m_ectx == null )
			{
				return null;
			}
			return m_ectx.handleCommand;
		}
		set
		{
			if( m_ectx == null )
			{
				return;
			}
			m_ectx.handleCommand = value;
		}
	}
	/// <summary>
	/// Wraps one command in a throwaway single-state script and runs it against the player data and
	/// the current waa.
	/// </summary>
	public static void DebugRunOneCommand( MCommand cmd )
	{
		MScript script = new MScript( "<Debug console command>", new Dictionary<string, string>() );
		MScript.State state = new MScript.State( "<single command>" );
		state.AddCommand( cmd );
		script.states.Add( state.id, state );
		
		ScriptContext sc = new ScriptContext( script, MPlayer.instance, Waa.instance.waa, null );
		sc.RunState( state.id );
	}
	bool IgnoreCommand( MEvalContext scrctx, MCommand cmd ) // debug to once/twice-execute single lines of a big state
	{
		return false;
	}

	void DebugConstruct()
	{
	}

	/// <summary>
	/// Shared by the public constructors that take a script id; the reload flag is read back by
	/// RunState after running.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	void Init( string strScript, string strState, MData dataContext, MWaa waa, MData obj, bool fReloadWaaAfter )
	{
		m_ectx = new MEvalContext( dataContext );
		m_ectx.reloadWaaAfter = fReloadWaaAfter;

		// setup namespaces
		EnsureContextNamespaces( m_ectx, waa, obj );

		// specific setup
		this.SetupScript( strScript, strState );
	}
	/// <summary>
	/// The two dialog_state counters are reset to zero on every call, even if the namespace already
	/// existed; obj and waa are added under the KEY_SCRIPT_CONTEXT_* names only when non-null.
	/// </summary>
	public static void EnsureContextNamespaces( MEvalContext ectx, MWaa waa, MData obj )
	{
		// always want these
		ectx.EnsureNamespace( "dialog_state" );
		ectx.GetNamespace( "dialog_state" ).SetInt( "numoptions", 0 );
		ectx.GetNamespace( "dialog_state" ).SetInt( "sizeofrandom", 0 );
		ectx.EnsureNamespace( "__command_args" );

		// maybe these
		if( obj != null )
		{ 
			ectx.AddNamespace( KEY_SCRIPT_CONTEXT_DATA, obj ); 
		}
		if( waa != null )
		{ 
			ectx.AddNamespace( KEY_SCRIPT_CONTEXT_WAA, waa ); 
		}
	}
	/// <summary>
	/// The id and entry state are stored before the lookup, so ToString and error messages still
	/// name the script if ModelManager returns nothing.
	/// </summary>
	private void SetupScript( string strScript, string strState )
	{
		// remember script id
		m_strScript = strScript;
		m_strStateEntryPoint = strState;
		// update anything that might care about the current [[on the stack]] script
		m_ectx.strScriptContext = strScript;

		// try to load the script
		MScript script = ModelManager.GetScript( strScript );
		// and set it up
		this.SetupScript( script, strState );
	}
	/// <summary>
	/// A missing script sets isError but setup continues: entryPoint then yields null, the type
	/// stays Dialog and the dialog handler is still attached.
	/// </summary>
	private void SetupScript( MScript script, string strState )
	{
		if( script == null )
		{
			m_ectx.LogError( "The script was not found." );
			isError = true;
		}

		m_ectx.scriptContext = script;

		string name = this.entryPoint; // state we want to first run
		// default to a dialog
		this.type = ScriptType.Dialog;

		if( name != null )
		{
			// change type of window based on state name
			if( name.Contains( "invpopup" ) )
			{
				this.type = ScriptType.InventoryPopup;
			}
			else if( name.Contains( "popup" ) )
			{
				this.type = ScriptType.Popup;
			}
			else if( name.Contains( "silentmovie" ) )
			{
				this.type = ScriptType.SilentMovie;
			}
			else if( name.Contains( "toptitle" ) )
			{
				this.type = ScriptType.TopTitlePopup;
			}
		}

		// A handler already on the context (for example one passed in with a reused MEvalContext)
		// is kept, and no window handler is added.
		if( m_ectx.handleCommand == null ) // like, we don't do player choice
		{
			switch( this.type )
			{
			case ScriptType.Popup:
				handleCommand += Popup.instance.HandleCommand;
				break;
			case ScriptType.InventoryPopup:
				handleCommand += InventoryPopup.instance.HandleCommand;
				break;
			case ScriptType.SilentMovie:
				handleCommand += SilentMovieDialog.instance.HandleCommand;
				break;
			case ScriptType.TopTitlePopup:
				handleCommand += TopTitlePopup.instance.HandleCommand;
				break;
			default:
				handleCommand += Dialog.instance.HandleCommand;
				break;
			}
		}
	}
	public override string ToString()
	{
		if( !string.IsNullOrEmpty( m_strScript ) )
		{
			return "SC:" + m_strScript;
		}
		return "SC:" + this.GetHashCode();
	}
	public void Dispose()
	{
		ExitScript();
	}
	public void ForceExitScript()
	{
		ExitScript();
	}
	/// <summary>
	/// Runs its body once. If any state ran, it clears the pending random queue and exit flag and
	/// pushes the game state named by an exit argument, if one was set. The context is dropped
	/// afterwards.
	/// </summary>
	void ExitScript()
	{
		if( this.isExited )
			return;
		this.isExited = true; // can't reenter

		if( this.hasRun && m_ectx != null )
		{
			// Pushes this context around the static key calls so they apply while it is active.
			using( new MEvalContextPusher( m_ectx ) )
			{
				MEvalContext.RemoveKey( "__command_args.__PUSHRANDOM_QUEUE" );
				MEvalContext.RemoveKey( "__command_args.__EXIT" );

				string str = MEvalContext.GetAndRemoveString( "__command_args.__EXIT_ARG", null );
				if( !string.IsNullOrEmpty( str ) )
				{
					WestOfLoathing.instance.PushStateByName( str );
				}
			}
		}
		m_ectx = null;
	}
	/// <summary>
	/// Null when there is no script or the script has no first state, even if an explicit entry
	/// state was given.
	/// </summary>
	public string entryPoint
	{
		get
		{
			if( m_ectx.scriptContext == null || m_ectx.scriptContext.firstState == null )
			{
				return null;
			}
			if( !string.IsNullOrEmpty( m_strStateEntryPoint ) )
			{
				return m_strStateEntryPoint;
			}
			return m_ectx.scriptContext.firstState.id;
		}
	}
	private void Push()
	{
		if( this.m_fPushed )
		{
			Debug.LogError( "Tried to Push() script context [" + this + "] while it's already pushed!" );
			return;
		}
		this.m_fPushed = true;

		m_scrctxNext = current;
		current = this;
	}
	/// <summary>
	/// If a later context is still current, this one is unlinked from the middle of the chain
	/// instead; with current C→B→A, popping B leaves C→A.
	/// </summary>
	private void Pop()
	{
		if( !this.m_fPushed )
		{
			Debug.LogError( "Tried to Pop() script context [" + this + "] while it's not pushed!" );
			return;
		}
		this.m_fPushed = false;

		if( current != this )
		{
			for( ScriptContext scrctx = current; scrctx != null; scrctx = scrctx.m_scrctxNext )
			{
				if( scrctx.m_scrctxNext == this )
				{
					scrctx.m_scrctxNext = this.m_scrctxNext;
					this.m_scrctxNext = null;
					break;
				}
			}
		}
		else
		{
			current = m_scrctxNext;
		}
	}
	public void Run()
	{
		RunState( null );
	}
	/// <summary>
	/// The checks run twice: the first pass can set isError for a missing script, and the second
	/// then refuses to run. Whatever the outcome, the waa may be refreshed. Then PostRunScript is
	/// called on the window of this context's type if that window owns it, otherwise on Dialog if
	/// Dialog owns it. A context no window owns is exited after this one run.
	/// </summary>
	public void RunState( string strState )
	{
		if( this.isError )
		{
			m_ectx.LogError( "Can't run because of a previous error!" );
		}
		else if( this.isExited )
		{
			MEvalContext.LogErrorStatic( "ScriptContext " + this.GetHashCode() + " exited, but is being asked to run again!" );
		}
		else if( m_ectx.scriptContext == null )
		{
			this.isError = true;
			m_ectx.LogError( "A missing script tried to run! There's probably a prior error message about this." );
		}

		// remember if we should reload the waa after
		bool fReloadWaa = ( m_ectx != null && m_ectx.reloadWaaAfter );

		if( this.isError )
		{
			m_ectx.LogError( "Can't run because of a previous error!" );
		}
		else if( this.isExited )
		{
			MEvalContext.LogErrorStatic( "ScriptContext " + this.GetHashCode() + " exited, but is being asked to run again!" );
		}
		else
		{
			if( string.IsNullOrEmpty( strState ) )
			{
				strState = this.entryPoint;
			}
			MScript.State state = m_ectx.scriptContext.StateForName( strState );
			if( state == null )
			{
				m_ectx.LogError( "Tried to run state [" + strState + "], but that state wasn't found in the script." );
				this.isError = true;
			}
			else
			{
				RunStateInternal( state );
			}
		}

		if( fReloadWaa && Waa.instance != null)
		{
			Waa.instance.UpdateElementsAfterScript();
		}
		if( this.type == ScriptType.Popup && Popup.instance.scriptContext == this )
		{
			Popup.instance.PostRunScript();
		}
		else if( this.type == ScriptType.InventoryPopup && InventoryPopup.instance.scriptContext == this )
		{
			InventoryPopup.instance.PostRunScript();
		}
		else if( this.type == ScriptType.SilentMovie && SilentMovieDialog.instance.scriptContext == this )
		{
			SilentMovieDialog.instance.PostRunScript();
		}
		else if( this.type == ScriptType.TopTitlePopup && TopTitlePopup.instance.scriptContext == this )
		{
			TopTitlePopup.instance.PostRunScript();
		}
		else
		{
			if( Dialog.instance.scriptContext == this )
			{
				Dialog.instance.PostRunScript();
			}
			else
			{
				ExitScript();
			}
		}
	}
	/// <summary>
	/// Pushes this context onto the static stack and pushes its evaluation context for the whole
	/// loop. The finally block pops it again even after an error.
	/// </summary>
	void RunStateInternal( MScript.State state )
	{
		if( state == null )
		{
			m_ectx.LogError( "Tried to run a missing state." );
			return;
		}

		try
		{
			Push();

			MEvalContext ectx = m_ectx;
			using( new MEvalContextPusher( ectx ) )
			{
				// Each pass executes one state. A __GOTO key moves to another state of the same
				// script, and a __RUNSCRIPT key switches to another script's first state. Both
				// keys are removed when read, so each request fires only once.
				for( int numLoops = 0; ; ++numLoops )
				{
					if( numLoops >= MAX_SCRIPT_LOOPS )
					{
						ectx.LogError( "looped " + MAX_SCRIPT_LOOPS + " times, is there an infinite loop somewhere?" );
						this.isError = true;
						break;
					}

					this.hasRun = true;
					ectx.stateContext = state;
					state.Execute( ectx.CommandCallback );
					ectx.stateContext = null;

					string gotoState = MEvalContext.GetAndRemoveString( "__command_args.__GOTO", null );
					if( gotoState != null )
					{
						MScript.State stateNext = ectx.scriptContext.StateForName( gotoState );
						if( stateNext == null )
						{
							this.isError = true;
							ectx.LogError( "References non-existent state [" + gotoState + "]" );
							break;
						}
						state = stateNext;
						continue;
					}

					string strScriptRedirect = MEvalContext.GetAndRemoveString( "__command_args.__RUNSCRIPT", null );
					if( strScriptRedirect != null )
					{
						// A pending exit is discarded on redirect, so the new script is not exited
						// when the loop ends.
						MEvalContext.GetAndRemoveString( "__command_args.__EXIT", null );

						MScript scriptRedirect = ModelManager.GetScript( strScriptRedirect );
						if( scriptRedirect == null )
						{
							this.isError = true;
							ectx.LogError( "Tried to jump to script [" + strScriptRedirect + "], which wasn't found." );
							break;
						}
						MScript.State stateRedirect = scriptRedirect.firstState;
						if( stateRedirect == null )
						{
							this.isError = true;
							ectx.LogError( "Jumped to script [" + strScriptRedirect + "], which has no obvious first state." );
							break;
						}
						
						// Updating the id makes scriptID and ToString report the redirected
						// script.
						this.m_strScript = strScriptRedirect;
						ectx.strScriptContext = strScriptRedirect;
						ectx.scriptContext = scriptRedirect;
						state = stateRedirect;
						continue;
					}

					break;
				}

				// For popups the exit request is only cleared and the context stays alive; any
				// other type exits here.
				if( MEvalContext.HasKey( "__command_args.__EXIT" ) )
				{
					if( this.type == ScriptType.Popup )
					{
						MEvalContext.RemoveKey( "__command_args.__EXIT" );
					}
					else
					{
						ExitScript();
					}
				}
			}
		}
		catch( Exception ex )
		{
			// Exceptions are logged but not rethrown; the finally block still pops the context and
			// counts the run.
			Debug.LogError( "Script stopped due to exception:\n" + ex );
		}
		finally
		{
			Pop();
			HOW_MANY_SCRIPTS_HAVE_RUN_LIKE_EVER++;
		}
	}


}
