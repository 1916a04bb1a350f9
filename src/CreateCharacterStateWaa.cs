/*
 * Drives the character-creator shooting gallery found under the Waa instance. When the gallery
 * finishes and was accepted, it creates a saved game from the gallery's choices and pushes a
 * half-second DelayState, which then pushes StartGameplayState with the new game id. The pop
 * itself waits for the next OnUpdate, which checks m_fDone.
 */
using UnityEngine;

public class CreateCharacterStateWaa : GameState {
	private const string NAME = "create_character_waa";

	public CreateCharacterStateWaa() : base( NAME, GameStateFlags.AllowDebugOverlay ) {
	}

	private CharacterCreatorShootingGallery m_ccsg;

	private bool m_fDone;

	public override void OnPush() {
		this.m_ccsg = Waa.instance.GetComponentInChildren<CharacterCreatorShootingGallery>();
		this.m_ccsg.onFinished += this.OnFinished;
		this.m_ccsg.Activate();
	}

	public override void OnUpdate() {
		if ( this.m_fDone ) {
			this.PopSelf();
		}
	}

	public override void OnPop() {
		this.m_ccsg.onFinished -= this.OnFinished;
	}

	private void OnFinished( bool fAccepted ) {
		// Finish events after the first are ignored, so at most one new game is created.
		if ( this.m_fDone ) {
			return;
		}

		if ( fAccepted ) {
			string strGameId = SavedGame.NewGame(
				this.m_ccsg.firstName,
				this.m_ccsg.lastName,
				this.m_ccsg.fullName,
				this.m_ccsg.isCowgirl,
				this.m_ccsg.meatReward,
				this.m_ccsg.animal
			);

			WestOfLoathing.instance.state_machine.Push(
				new DelayState(
					new StartGameplayState( strGameId ),
					0.5f,
					false
				)
			);
		}

		this.m_fDone = true;
	}

}
