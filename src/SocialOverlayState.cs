/*
 * Pauses dialog while the platform's social overlay is open and pops once it closes.
 */
using UnityEngine;

public class SocialOverlayState : GameState
{
	public const string NAME = "steam_overlay";
	
	public SocialOverlayState() : base("steam_overlay", GameStateFlags.PauseDialog)
	{
	}

	public override void OnUpdate()
	{
		if (!SocialOverlay.isOverlayActive) {
			PopSelf();
		}
	}
}
