/*
 * Steps a breakable prop through a list of damage sprites, with the last sprite treated as the
 * destroyed look. Start loads the sprites and shows the first. Each shot that lands while the
 * animator is in its starting state advances one step.
 */
using UnityEngine;

public class Breakable : MonoBehaviour
{
	public string[] stateSpriteNames;
	public Transform spritePositionTransform;
	public GameObject removeAfterLastState;
	public SpriteParticle destroyedParticles;
	public string hitSound;
	public string destroyedSound;

	Sprite[] m_aSpriteState;
	/// <summary>
	/// Starts at -1 so the NextState call in Start lands on sprite 0.
	/// </summary>
	int m_iSpriteState = -1;
	Animator m_ator;
	int m_hvStateRest;

	void Start()
	{
		if (stateSpriteNames != null)
		{
			m_aSpriteState = new Sprite[stateSpriteNames.Length];
			for (int i = 0; i < stateSpriteNames.Length; ++i)
			{
				string strSpriteName = stateSpriteNames[i];
				if (!string.IsNullOrEmpty(strSpriteName))
				{
					m_aSpriteState[i] = SpriteLoader.SpriteParticleForName(strSpriteName, -1f);
				}
			}

			NextState();
		}

		Shootable shootable = GetComponentInChildren<Shootable>();
		if (shootable != null)
		{
			shootable.onShoot += OnShoot;
		}

		m_ator = GetComponentInChildren<Animator>();
		if (m_ator != null)
		{
			m_hvStateRest = m_ator.GetCurrentAnimatorStateInfo(0).shortNameHash;
		}
	}

	void NextState()
	{
		if (m_aSpriteState == null || m_iSpriteState >= m_aSpriteState.Length)
			return;

		++m_iSpriteState;

		// Reaching the final index hides removeAfterLastState, plays the destroyed sound and fires
		// particles. With three names, Start shows 0, the first hit shows 1, and the second hit
		// shows 2 and triggers these.
		if (m_iSpriteState >= m_aSpriteState.Length-1)
		{
			if (removeAfterLastState != null)
				removeAfterLastState.SetActive(false);

			SoundPlayer.instance.PlaySound(destroyedSound);

			if (destroyedParticles != null)
				destroyedParticles.TriggerTimed(0.2f);

			if (m_iSpriteState >= m_aSpriteState.Length)
				return;
		}

		SpriteRenderer sprend = GetComponentInChildren<SpriteRenderer>();
		if (sprend != null)
		{
			Sprite spr = (m_aSpriteState[m_iSpriteState]);
			sprend.sprite = spr;
			if (spr != null)
			{
				Bounds boundsSprite = spr.bounds;
				// Half the sprite's height above the object's origin, converted to world space, so
				// the sprite is lifted by that amount.
				Vector3 posTop = new Vector3(0f, boundsSprite.size.y * 0.5f, 0f);
				Vector3 posSpritePos = transform.TransformPoint(posTop);

				if (spritePositionTransform != null)
					spritePositionTransform.position = posSpritePos;
				else
					sprend.transform.position =  posSpritePos;
			}
		}
	}

	void OnShoot(Vector3 pos)
	{
		SoundPlayer.instance.PlaySound(hitSound);

		if (m_ator != null)
		{
			int hvState = m_ator.GetCurrentAnimatorStateInfo(0).shortNameHash;
			// Shots during any other animator state play the hit sound but do not advance the
			// damage.
			if (hvState != m_hvStateRest)
				return;
		}

		NextState();
	}
}
