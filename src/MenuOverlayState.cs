using UnityEngine;

/// <summary>
/// A menu shown over play: the menu keys switch to another menu or close this one.
/// </summary>
public class MenuOverlayState : GameState
{
	public MenuOverlayState(string name, GameStateFlags flags) : base(name, flags)
	{
	}

	public override void OnUpdate()
	{
		WestOfLoathing.HandleMenuKeys();
	}
}
