/*
 * Dresses the player's body from player data. Awake enables only the body parts for MPlayer's
 * gender and caches that gender's "normal" face as the default. Every frame, UpdateAppearance
 * swaps in gear sprites and copies integer flags from data buckets into the animator. On each
 * unpaused frame, UpdateFace picks one face: an animation-set face first, then a timed face from
 * RequestFace until its world-clock expiry, then the default.
 */
using System;
using UnityEngine;

public class BodyBuilderPlayer : BodyBuilder
{
	public Transform leftHandParent;
	public Transform rightHandParent;
	public GameObject[] cowboyParts;
	public GameObject[] cowgirlParts;
	public SpriteRenderer faceRenderer;
	public EquippedItem[] equipment;
	public string faceSpriteNameTemplateCowgirl = "PC_headFace_{0}_f";
	public string faceSpriteNameTemplateCowboy = "PC_headFace_{0}";

	/// <summary>
	/// World-clock time at which the timed face stops showing; -1 while none is pending.
	/// </summary>
	double m_tExpireFaceTimed = -1d;
	Sprite m_sprFaceTimed;
	float m_tFaceCur;
	Sprite m_sprFaceDefault;
	string m_strExpressionAnim;
	Sprite m_sprFaceAnim;

	public Gender gender
	{
		get
		{
			return MPlayer.instance.gender;
		}
	}

	protected override void Awake()
	{
		base.Awake();
		// Must run before UpdateFace, because it fills the default face that UpdateFace falls back
		// to.
		EnsureGender();
		UpdateFace();
		UpdateAppearance();
	}

	Sprite SprFace(string strExpression)
	{
		return SprFaceWithGender(strExpression, gender);
	}

	/// <summary>
	/// Returns null when gender is Dunno, and callers then fall back to the default face.
	/// </summary>
	Sprite SprFaceWithGender(string strExpression, Gender gender)
	{
		if (gender == Gender.Dunno)
			return null;

		string strSpriteNameTemplate = gender == Gender.Cowgirl ? faceSpriteNameTemplateCowgirl : faceSpriteNameTemplateCowboy;
		// The template's {0} takes the expression after MData.TrimMore, and the cowgirl template
		// adds the _f suffix.
		string strSpriteName = string.Format(strSpriteNameTemplate, MData.TrimMore(strExpression));

		return SpriteLoader.SpriteLocalForName(strSpriteName,-1f);
	}

	public void RequestFace(string strExpression, float dT)
	{
		Sprite spr = SprFace(strExpression);
		m_sprFaceTimed = spr;
		// A new request replaces any earlier one, and UpdateFace skips a null sprite (Dunno gender
		// or unknown name).
		m_tExpireFaceTimed = ClockState.T(ClockState.Clock.World) + dT;
	}

	void UpdateAppearance()
	{
		if ((MPlayer.instance != null) && (equipment != null))
		{
			//	Gear

			bool fCombat = FAnimatorBool("combat", false);

			for(int i = 0; i < equipment.Length; i++)
			{
				EquippedItem item = equipment[i];
				// Combat-only items are skipped unless the animator's combat bool is set, so their
				// body parts are left as they are.
				if ((item.combatOnly) && (!fCombat))
				{
					continue;
				}

				MItem mitemGear = MPlayer.instance.ItemGetGear(item.name);
				// With keepDefaultSprites set, empty gear slots keep the authored sprite;
				// otherwise a null item is passed on as well.
				if ((!keepDefaultSprites) || (mitemGear != null))
				{
					ReplaceBodyPartWithItem(item.bodyPart, mitemGear);
				}
			}
		}

		if (MPlayer.instance != null)
		{
			//	Load player animator flags
			MBucket bkt = ModelManager.GetBucket("player_anim_flags");
			if (bkt != null)
			{
				// Each bucket line names a flag, and the player's stored int (0 if absent) goes to
				// the animator int of the same name.
				foreach(string strFlag in bkt.lines)
				{
					int f = MPlayer.instance.GetInt(strFlag, 0);
					SetAnimatorInt(strFlag,f);
				}
			}
		}

		if (Waa.instance != null && Waa.instance.waa != null)
		{
			//	Load player animator flags
			MBucket bktWaa = ModelManager.GetBucket("player_anim_flags_waa");
			if (bktWaa != null)
			{
				foreach(string strFlag in bktWaa.lines)
				{
					int f = Waa.instance.waa.GetInt(strFlag, 0);
					SetAnimatorInt(strFlag,f);
				}
			}
		}

		SetAnimatorBool("interior", Waa.instance != null && Waa.instance.isInterior);
	}

	protected override void Update()
	{
		// Appearance refreshes even while paused; only the face update below waits for the world
		// clock.
		UpdateAppearance();

		base.Update();

		if (ClockState.IsPaused(ClockState.Clock.World))
			return;

		UpdateFace();
	}

	void UpdateFace()
	{
		// The default goes on first, so it shows when no override applies or the timed face has
		// just expired.
		SetFace(m_sprFaceDefault);

		// The animation face wins without touching the timed face, so an unexpired timed face
		// reappears after ClearAnimFace.
		if (m_sprFaceAnim != null)
		{
			SetFace(m_sprFaceAnim);
		}
		else if (m_sprFaceTimed != null)
		{
			//	Set timed face
			if (ClockState.T(ClockState.Clock.World) < m_tExpireFaceTimed)
			{
				SetFace(m_sprFaceTimed);
			}
			else
			{
				m_sprFaceTimed = null;
				m_tExpireFaceTimed = -1;
			}
		}
	}

	void SetFace(Sprite spr)
	{
		if (faceRenderer != null)
			faceRenderer.sprite = (spr != null) ? spr : m_sprFaceDefault;
	}

	public void SetAnimFace(string strExpression)
	{
		m_strExpressionAnim = strExpression;
		m_sprFaceAnim = SprFace(m_strExpressionAnim);
	}

	public void ClearAnimFace()
	{
		m_strExpressionAnim = null;
		m_sprFaceAnim = null;
	}

	void EnsureGender()
	{
		//	Set up bodyparts for gender
		bool fCowboy = (gender == Gender.Cowboy);
		
		foreach(GameObject partCowboy in cowboyParts)
			partCowboy.SetActive(fCowboy);

		bool fCowgirl = (gender == Gender.Cowgirl);

		foreach(GameObject partCowgirl in cowgirlParts)
			partCowgirl.SetActive(fCowgirl);

		m_sprFaceDefault = SprFace("normal");
	}

	[Serializable] public struct EquippedItem
	{
		public string name;
		public string bodyPart;
		public bool combatOnly;
	}
}
