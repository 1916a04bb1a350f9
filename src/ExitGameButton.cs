/*
 * Gives a UI button a method that asks the game instance to quit.
 */
using UnityEngine;

public class ExitGameButton : MonoBehaviour
{
	public void ExitGame()
	{
		WestOfLoathing.instance.QuitGame();
	}
}
