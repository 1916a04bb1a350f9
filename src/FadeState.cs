using UnityEngine;

///////////////////////////////////////////////////////////////////////////////////////////////////
//
// FadeState.cs
//
// Implementation of the FadeState game state machine.
//
// Usage:
//
//	FadeState.HideWorldImmediately, FadeState.ShowWorldImmediately:
//		Either show or hide the world instantly.
//
//	FadeState.PushFadeWorld, FadeState.PopFadeWorld:
//		Fade the world in or out in a balanced way.
//
//	FadeState.FadeWorldForTicks:
//		Fade the world in or out until a certain time has elapsed.
//

public class FadeState : MonoBehaviour
{
	/// <summary>
	/// Both faders may be left unassigned; the isWorldVisible and isFading checks skip a null
	/// fader, but the static fade calls below do not.
	/// </summary>
	public Fader worldFader;	// fader used to fade in/out the world clock
	public Fader uiFader;		// fader used to fade in/out the ui clock

	/// <summary>
	/// Set by the most recent Awake and cleared by OnDestroy, so it is null before any instance
	/// wakes and after the last one goes.
	/// </summary>
	private static FadeState s_fs;


	// semi-singleton
	//
	public static FadeState instance
	{
		get { return s_fs; }
	}


	private void Awake()
	{
		// A second FadeState replaces the first here; only destroying the current one clears the
		// shared reference.
		FadeState.s_fs = this;
	}


	private void OnDestroy()
	{
		if (FadeState.s_fs == this)
			FadeState.s_fs = null;
	}


	// UI fader functions
	//
	public static void HideUIImmediately()
	{
		// Every static call below goes through instance with no null check, so it must only run
		// while a FadeState exists.
		FadeState.instance.uiFader.HideImmediately();
	}

	public static void ShowUIImmediately()
	{
		FadeState.instance.uiFader.ShowImmediately();
	}

	public static void PushFadeUI()
	{
		FadeState.instance.uiFader.Push();
	}

	public static void PopFadeUI()
	{
		FadeState.instance.uiFader.Pop();
	}

	public static void FadeUIForTicks(int n)
	{
		FadeState.instance.uiFader.FadeForTicks(n);
	}

	
	// World Fader functions
	//
	public static void HideWorldImmediately()
	{
		FadeState.instance.worldFader.HideImmediately();
	}

	public static void ShowWorldImmediately()
	{
		FadeState.instance.worldFader.ShowImmediately();
	}

	public static void PushFadeWorld()
	{
		FadeState.instance.worldFader.Push();
	}

	public static void PopFadeWorld()
	{
		FadeState.instance.worldFader.Pop();
	}

	public static void FadeWorldForTicks(int n)
	{
		FadeState.instance.worldFader.FadeForTicks(n);
	}


	// Return true if everything should be rendered like normal (fully in or fully out).
	//
	public static bool isWorldVisible
	{
		get
		{
			// A fader that is not off means a fade or hide is in effect, so the scene is not
			// rendering normally.
			if (FadeState.instance.uiFader != null && !FadeState.instance.uiFader.isOff)
				return false;
			if (FadeState.instance.worldFader != null && !FadeState.instance.worldFader.isOff)
				return false;
			return true;
		}
	}

	// Return true if some fade is in progress (like during level transition)
	//
	public static bool isFading
	{
		get
		{
			// This reads exactly the negation of isWorldVisible; only the order of the two checks
			// differs.
			if (FadeState.instance.worldFader != null && !FadeState.instance.worldFader.isOff)
				return true;
			if (FadeState.instance.uiFader != null && !FadeState.instance.uiFader.isOff)
				return true;
			return false;
		}
	}
	
}
