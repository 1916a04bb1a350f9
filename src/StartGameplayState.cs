/*
 * Calls StartGameplay with the stored save name on every update while this state is running.
 */
using UnityEngine;

public class StartGameplayState : GameState
{
	public const string NAME = "start_gameplay";

	string m_strGame;

	public StartGameplayState(string strLoad) : base("start_gameplay", GameStateFlags.AllowDebugOverlay)
	{
		m_strGame = strLoad;
	}

	public override void OnUpdate()
	{
		WestOfLoathing.instance.StartGameplay(m_strGame);
	}
}
