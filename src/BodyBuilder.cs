/*
 * Drives a sprite-built 2D body: named body parts whose sprites can be swapped, attached props,
 * decals and particle emitters, and a small state machine that plays animations and walks or
 * teleports the body. Awake caches the Animator and builds the part maps that every replacement
 * and prop lookup relies on. Animation and move commands are accepted only while the body is idle
 * with empty queues; otherwise a queued script caller is told to delay. Each Update steps the
 * state machine until it settles, and then, only when idle, hands control to the script controller
 * or the user controller. Props are tracked by string key, so a whole group can be removed by key
 * prefix.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BodyBuilder : MonoBehaviour
{
	public IBodyBuilderController bodyctrlUser { get; set; }

	/// <summary>
	/// Script controller; when it and the user controller both want control in Update, this one is
	/// driven and the user controller gets UpdateInactive.
	/// </summary>
	public IBodyBuilderController bodyctrlScript { get; set; }

	/// <summary>
	/// Added to a decal's x offset only when the decal is not attached to a named part.
	/// </summary>
	public float xCenter { get; set; }

	/// <summary>
	/// When true, MoveToPoint never flips the body's facing. ConfigureFromData overwrites it from
	/// "fixeddirection", defaulting to false.
	/// </summary>
	public bool fixedDirection { get; set; }

	/// <summary>
	/// Uses the animator's "move_speed" int when it is positive, otherwise the serialized default
	/// (256 unless changed). MoveTo falls back to this when it is given a speed of zero or less.
	/// </summary>
	public int moveSpeed
	{
		get
		{
			int nMoveSpeed = this.NAnimatorInt("move_speed", 0);
			if (nMoveSpeed > 0)
			{
				return nMoveSpeed;
			}
			return this.defaultMoveSpeed;
		}
	}

	/// <summary>
	/// An explicit target transform wins. Otherwise this averages the positions of parts that
	/// currently show a sprite, so parts at x=0 and x=2 give x=1. Parts with no sprite are ignored.
	/// </summary>
	public Vector3 PosProjectileTarget()
	{
		if (this.projectileTarget != null)
		{
			return this.projectileTarget.position;
		}
		Vector3 posSum = Vector3.zero;
		int cPartShown = 0;
		if (this.bodyParts != null)
		{
			for (int i = 0; i < this.bodyParts.Length; i++)
			{
				SpriteRenderer spriteRenderer = this.bodyParts[i].spriteRenderer;
				if (spriteRenderer != null && spriteRenderer.sprite != null)
				{
					cPartShown++;
					posSum += spriteRenderer.transform.position;
				}
			}
		}
		// No visible part, so there is nothing to average; this also avoids a divide by zero.
		if (cPartShown == 0)
		{
			return base.transform.position;
		}
		return posSum / cPartShown;
	}

	/// <summary>
	/// Only null becomes "fronthand". An empty name passes through, and XfmFromPart then falls back
	/// to this object's transform.
	/// </summary>
	public Vector3 PosProjectileSource(string strSprite, Vector3 dPos)
	{
		if (strSprite == null)
		{
			strSprite = "fronthand";
		}
		return this.PosFromSpriteAndOffset(strSprite, dPos);
	}

	/// <summary>
	/// dPos is in the part's local space, so the part's position, rotation and scale (including any
	/// flip) all apply.
	/// </summary>
	public Vector3 PosFromSpriteAndOffset(string strSprite, Vector3 dPos)
	{
		return this.XfmFromPart(strSprite).TransformPoint(dPos);
	}

	/// <summary>
	/// Null, empty or "root" gives this object's transform, not rootTransform. An unknown part, or
	/// a part whose renderer is missing, logs an error and falls back the same way.
	/// </summary>
	private Transform XfmFromPart(string strPart)
	{
		if (!string.IsNullOrEmpty(strPart) && strPart != "root")
		{
			BodyBuilder.PartData partData;
			if (!this.m_mpStrNamePd.TryGetValue(strPart, out partData))
			{
				MEvalContext.LogErrorStatic(string.Concat(new string[]
				{
					"bodybuilder [",
					base.gameObject.name,
					"] doesn't have a part named [",
					strPart,
					"]."
				}));
			}
			else
			{
				if (!(partData.sprend == null))
				{
					return partData.sprend.transform;
				}
				MEvalContext.LogErrorStatic(string.Concat(new string[]
				{
					"bodybuilder [",
					base.gameObject.name,
					"] has the part name [",
					strPart,
					"] listed, but the sprite renderer is missing."
				}));
			}
		}
		return base.transform;
	}

	/// <summary>
	/// Must run before any part replacement or prop parsing, because it fills the name-to-part map
	/// those lookups use.
	/// </summary>
	protected virtual void Awake()
	{
		this.m_ator = base.GetComponentInChildren<Animator>();
		if (this.m_ator != null)
		{
			// A zero-time update makes the parameter list and current state info valid before they
			// are read. That first state's hash becomes the idle fallback when no idle animation
			// name is set.
			this.m_ator.Update(0f);
			this.m_aAp = this.m_ator.parameters;
			this.m_hvAnimatorDefaultState = this.m_ator.GetCurrentAnimatorStateInfo(0).shortNameHash;
		}
		// m_state starts at its default, Nil, so this call enters Idle right away. It runs before
		// the part maps are filled.
		this.UpdateState(0f);
		if (this.bodyParts != null)
		{
			for (int i = 0; i < this.bodyParts.Length; i++)
			{
				BodyBuilder.BodyPart bodyPart = this.bodyParts[i];
				// A part with no renderer is left out of both maps, so later lookups of its name
				// fail as unknown.
				if (bodyPart.spriteRenderer == null)
				{
					Debug.LogWarning(string.Concat(new string[]
					{
						"BodyBuilder [",
						base.gameObject.name,
						"] has a part definition for [",
						bodyPart.name,
						"], but no sprite renderer for it!"
					}));
				}
				else
				{
					this.m_mpRendStrName[bodyPart.spriteRenderer] = bodyPart.name;
					BodyBuilder.PartData pd;
					pd.sprend = bodyPart.spriteRenderer;
					pd.type = bodyPart.type;
					pd.strItem = null;
					Sprite sprite = pd.sprend.sprite;
					pd.strSprite = ((sprite == null) ? null : sprite.name);
					pd.gAlpha = 1f;
					// If two parts share a name, the later entry overwrites the earlier one.
					this.m_mpStrNamePd[bodyPart.name] = pd;
				}
			}
		}
	}

	/// <summary>
	/// Calling it with the current state does nothing. The old state's exit actions run first, then
	/// the state time is recorded, then the new state's entry actions run. To rerun an entry,
	/// callers pass through Nil first.
	/// </summary>
	private void SetState(BodyBuilder.State state)
	{
		if (state == this.m_state)
		{
			return;
		}
		switch (this.m_state)
		{
		case BodyBuilder.State.Animate:
			// Fires the end hook of the finished animation's script event so a waiting script can
			// continue.
			this.EndCurrentAnimEvent();
			this.m_areqCur = BodyBuilder.AnimRequest.None;
			break;
		case BodyBuilder.State.MoveToPoint:
			this.EndCurrentMoveEvent();
			this.SetAnimatorBool("walk", false);
			break;
		}
		this.m_state = state;
		// World time of entering this state; the Animate timeout is measured from it.
		this.m_tState = ClockState.T(ClockState.Clock.World);
		switch (this.m_state)
		{
		// The idle animation starts only if the animator reports "is_idle" or still sits in its
		// default state. Any other animation that is already playing is left alone.
		case BodyBuilder.State.Idle:
			if (this.m_ator != null)
			{
				string strAnimIdle = this.StrAnimIdle();
				bool fIsIdle = false;
				if (!string.IsNullOrEmpty(strAnimIdle))
				{
					fIsIdle = (this.NAnimatorInt("is_idle", 0) > 0);
					if (!fIsIdle && this.m_ator.GetCurrentAnimatorStateInfo(0).shortNameHash == this.m_hvAnimatorDefaultState)
					{
						fIsIdle = true;
					}
					if (fIsIdle)
					{
						this.StartIdleAnimation(strAnimIdle);
					}
				}
				// Covers no idle name as well as a non-idle state. A pending offset (-1 means
				// none) replays layer 0 at that normalized time once, then is cleared.
				if (!fIsIdle && this.m_gIdleOffset >= 0f)
				{
					if (this.m_ator != null)
					{
						this.m_ator.Play(0, 0, this.m_gIdleOffset);
					}
					this.m_gIdleOffset = -1f;
				}
			}
			break;
		case BodyBuilder.State.ForcedIdle:
			this.StartIdleAnimation(this.StrAnimIdle());
			break;
		// Resets the start-wait counter for the timeout in UpdateState before the queued request
		// becomes current.
		case BodyBuilder.State.Animate:
			this.m_cFrameWaitForAnimToStart = 0;
			this.m_fAnimStarted = false;
			this.TriggerQueuedAnimation();
			break;
		// Sets "walk" for the whole move. The exit case clears it. An empty animation name means
		// the move keeps whatever is playing.
		case BodyBuilder.State.MoveToPoint:
			this.TriggerQueuedMove();
			this.SetAnimatorBool("walk", true);
			if (!string.IsNullOrEmpty(this.m_mreqCur.strAnim))
			{
				this.StartAnimation(this.m_mreqCur.strAnim, false);
			}
			break;
		}
	}

	/// <summary>
	/// Makes at most one transition per call; Update loops until the state stops changing.
	/// </summary>
	private void UpdateState(float dT)
	{
		switch (this.m_state)
		{
		case BodyBuilder.State.Nil:
			this.SetState(BodyBuilder.State.Idle);
			break;
		case BodyBuilder.State.Idle:
			// A queued animation takes priority over a queued move.
			if (!this.m_areqQueued.isNull)
			{
				this.SetState(BodyBuilder.State.Animate);
			}
			else if (!this.m_mreqQueued.isNull)
			{
				this.SetState(BodyBuilder.State.MoveToPoint);
			}
			break;
		case BodyBuilder.State.ForcedIdle:
			this.SetState(BodyBuilder.State.Idle);
			break;
		case BodyBuilder.State.Animate:
			// Without an animator, an animation request drops straight back to Idle.
			if (this.m_areqCur.isNull || this.m_ator == null)
			{
				this.SetState(BodyBuilder.State.Idle);
			}
			else
			{
				this.m_cFrameWaitForAnimToStart++;
				bool fAnimPlaying = false;
				// Counts as playing if the requested state is current or is the target of a
				// transition on layer 0.
				int hvAnim = Animator.StringToHash(this.m_areqCur.strAnim);
				if (this.m_ator.GetCurrentAnimatorStateInfo(0).shortNameHash == hvAnim)
				{
					fAnimPlaying = true;
				}
				else if (this.m_ator.GetNextAnimatorStateInfo(0).shortNameHash == hvAnim)
				{
					fAnimPlaying = true;
				}
				// The counter rises on every call in Animate, including zero-time ones. If the
				// animation never starts, the body returns to Idle after 10 calls. If it plays for
				// longer, the body returns to Idle on the first call after the animator leaves it.
				if (!fAnimPlaying && (this.m_fAnimStarted || this.m_cFrameWaitForAnimToStart >= BodyBuilder.MAX_WAIT_FOR_ANIM_FRAMES))
				{
					this.SetState(BodyBuilder.State.Idle);
				}
				else if (this.m_areqCur.isBlockingQueue && ClockState.T(ClockState.Clock.World) - this.m_tState > BodyBuilder.MAX_QUEUED_ANIM_TIME)
				{
					this.SetState(BodyBuilder.State.Idle);
				}
			}
			break;
		case BodyBuilder.State.MoveToPoint:
		{
			// Moves rootTransform toward the goal by speed × dT. For example, at a distance of
			// 100, speed 256 and dT 0.1, the step is 25.6. The final step snaps to the goal and
			// returns to Idle. A teleport's step is MaxValue, so it always arrives in one call.
			Vector3 posCur = this.rootTransform.position;
			Vector3 dPos = this.m_mreqCur.posGoal - posCur;
			float sDist = dPos.magnitude;
			bool isTeleport = this.m_mreqCur.isTeleport;
			float sStep = (!isTeleport) ? (this.m_mreqCur.speed * dT) : float.MaxValue;
			if (sDist <= sStep)
			{
				this.rootTransform.position = this.m_mreqCur.posGoal;
				this.SetState(BodyBuilder.State.Idle);
			}
			else if (sDist > 0.0001f)
			{
				this.rootTransform.position = posCur + dPos * sStep / sDist;
			}
			// Facing follows the sign of the x displacement. The flip is applied through the first
			// component found on the root: Element, then Actor, then PlayerController.
			if (!this.fixedDirection && !isTeleport && dPos.x != 0f)
			{
				bool fFaceLeft = dPos.x < 0f;
				Element element = this.rootTransform.GetComponent<Element>();
				if (element != null)
				{
					element.SetFlipped(fFaceLeft);
				}
				else
				{
					Actor actor = this.rootTransform.GetComponent<Actor>();
					if (actor != null)
					{
						actor.SetFlipped(fFaceLeft);
					}
					else
					{
						PlayerController player = this.rootTransform.GetComponent<PlayerController>();
						if (player != null)
						{
							if (fFaceLeft)
							{
								player.FaceLeft();
							}
							else
							{
								player.FaceRight();
							}
						}
					}
				}
			}
			break;
		}
		}
	}

	/// <summary>
	/// Only the first UpdateState gets the real frame time, so a state reached mid-loop (such as a
	/// new move) does not advance twice in one frame.
	/// </summary>
	protected virtual void Update()
	{
		float dT = ClockState.Dt(ClockState.Clock.World);
		for (;;)
		{
			BodyBuilder.State statePrev = this.m_state;
			this.UpdateState(dT);
			dT = 0f;
			if (statePrev == this.m_state)
			{
				break;
			}
		}
		// Controllers act only in Idle. The chosen controller may issue commands, and the extra
		// zero-time update lets any resulting transition settle this frame.
		if (this.m_state == BodyBuilder.State.Idle)
		{
			if (this.bodyctrlScript != null && this.bodyctrlScript.FWantsActive(this))
			{
				if (this.bodyctrlUser != null)
				{
					this.bodyctrlUser.UpdateInactive(this);
				}
				this.bodyctrlScript.UpdateActive(this);
				this.UpdateState(0f);
			}
			else if (this.bodyctrlUser != null && this.bodyctrlUser.FWantsActive(this))
			{
				if (this.bodyctrlScript != null)
				{
					this.bodyctrlScript.UpdateInactive(this);
				}
				this.bodyctrlUser.UpdateActive(this);
				this.UpdateState(0f);
			}
			else
			{
				if (this.bodyctrlUser != null)
				{
					this.bodyctrlUser.UpdateInactive(this);
				}
				if (this.bodyctrlScript != null)
				{
					this.bodyctrlScript.UpdateInactive(this);
				}
			}
		}
		else
		{
			if (this.bodyctrlUser != null)
			{
				this.bodyctrlUser.UpdateInactive(this);
			}
			if (this.bodyctrlScript != null)
			{
				this.bodyctrlScript.UpdateInactive(this);
			}
		}
	}

	/// <summary>
	/// An idle set by script overrides the one from configuration data.
	/// </summary>
	private string StrAnimIdle()
	{
		if (!string.IsNullOrEmpty(this.m_strAnimIdleScript))
		{
			return this.m_strAnimIdleScript;
		}
		return this.m_strAnimIdleData;
	}

	/// <summary>
	/// With no idle name, the animator's initial state hash from Awake stands in.
	/// </summary>
	private int HvAnimIdle()
	{
		string strAnimIdle = this.StrAnimIdle();
		if (string.IsNullOrEmpty(strAnimIdle))
		{
			return this.m_hvAnimatorDefaultState;
		}
		return Animator.StringToHash(strAnimIdle);
	}

	/// <summary>
	/// Linear search over the serialized array; the first match wins. It returns null both for an
	/// unknown name and for a part without a renderer.
	/// </summary>
	private SpriteRenderer SprGetPart(string strName)
	{
		if (this.bodyParts != null)
		{
			for (int i = 0; i < this.bodyParts.Length; i++)
			{
				BodyBuilder.BodyPart bodyPart = this.bodyParts[i];
				if (bodyPart.name == strName)
				{
					return bodyPart.spriteRenderer;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Applies to every renderer under this object, props included, and multiplies in the part's
	/// own alpha where the renderer is a known part. For example, 0.5 × a part alpha of 0.8 gives
	/// 0.4. Reading renderer.material gives each renderer its own material instance.
	/// </summary>
	public void SetAlpha(float uAlpha)
	{
		if (uAlpha == this.m_uAlpha)
		{
			return;
		}
		this.m_uAlpha = uAlpha;
		foreach (Renderer renderer in base.GetComponentsInChildren<Renderer>())
		{
			float uAlphaRend = this.m_uAlpha;
			string strName;
			BodyBuilder.PartData partData;
			if (this.m_mpRendStrName.TryGetValue(renderer, out strName) && this.m_mpStrNamePd.TryGetValue(strName, out partData))
			{
				uAlphaRend *= partData.gAlpha;
			}
			renderer.material.color = renderer.material.color.WithAlpha(uAlphaRend);
		}
	}

	/// <summary>
	/// Does nothing unless enabled by configuration. Sprite renderers with no sprite, on the
	/// "controls" or "bones" sorting layers, or carrying Puppet2D helper components keep their
	/// material.
	/// </summary>
	private void UpdateElvib(GameObject gobjRoot = null)
	{
		if (!this.m_fElvib)
		{
			return;
		}
		if (gobjRoot == null)
		{
			gobjRoot = this.rootTransform.gameObject;
		}
		Material elVibratoMaterial = WestOfLoathing.instance.elVibratoMaterial;
		foreach (SpriteRenderer spriteRenderer in gobjRoot.GetComponentsInChildren<SpriteRenderer>())
		{
			if (!(spriteRenderer.sprite == null) && !(spriteRenderer.sortingLayerName == "controls") && !(spriteRenderer.sortingLayerName == "bones") && spriteRenderer.GetComponent<Puppet2D_HiddenBone>() == null && spriteRenderer.GetComponent<Puppet2D_SplineControl>() == null && spriteRenderer.GetComponent<Puppet2D_ParentControl>() == null)
			{
				spriteRenderer.material = elVibratoMaterial;
			}
		}
	}

	/// <summary>
	/// Renderer transform of the part named "head", or null if there is no such part or it has no
	/// renderer.
	/// </summary>
	public Transform headTransform
	{
		get
		{
			SpriteRenderer spriteRenderer = this.SprGetPart("head");
			if (spriteRenderer != null)
			{
				return spriteRenderer.transform;
			}
			return null;
		}
	}

	/// <summary>
	/// Optional override for the transform that moves, flips and gets the elvibrato material; null
	/// falls back to this object.
	/// </summary>
	public Transform rootTransform
	{
		get
		{
			if (this.m_xfmRoot != null)
			{
				return this.m_xfmRoot;
			}
			return base.transform;
		}
		set
		{
			this.m_xfmRoot = value;
		}
	}

	/// <summary>
	/// Returns false for an unknown part or when item, sprite and alpha are all unchanged. Callers
	/// use that to skip rebuilding props. An empty sprite name clears the sprite. A sprite is
	/// reloaded only when its name differs, and the color alpha is set only when a new sprite
	/// loads.
	/// </summary>
	private bool FTryReplaceBodyPartInternal(string strName, string strItem, string strSprite, float gAlpha, bool fElvibrato)
	{
		BodyBuilder.PartData partData;
		if (!this.m_mpStrNamePd.TryGetValue(strName, out partData))
		{
			MEvalContext.LogErrorStatic(string.Concat(new string[]
			{
				"Tried to replace part [",
				strName,
				"] on body [",
				base.gameObject.name,
				"] with sprite [",
				strSprite,
				"], but that body doesn't have that part!"
			}));
			return false;
		}
		if (partData.strItem == strItem && partData.strSprite == strSprite && partData.gAlpha == gAlpha)
		{
			return false;
		}
		partData.strItem = strItem;
		partData.strSprite = strSprite;
		partData.gAlpha = gAlpha;
		if (string.IsNullOrEmpty(strSprite))
		{
			partData.sprend.sprite = null;
		}
		else if (partData.sprend.sprite == null || partData.sprend.sprite.name != strSprite)
		{
			Sprite sprite = this.SprLoad(strSprite, partData.type);
			if (sprite != null)
			{
				// Renaming the loaded sprite lets the next call's name comparison detect that it
				// is already shown.
				sprite.name = strSprite;
				partData.sprend.sprite = sprite;
				partData.sprend.color = partData.sprend.color.WithAlpha(gAlpha * this.m_uAlpha);
				if (fElvibrato)
				{
					Material elVibratoMaterial = WestOfLoathing.instance.elVibratoMaterial;
					if (elVibratoMaterial != null)
					{
						partData.sprend.material = elVibratoMaterial;
					}
				}
			}
			else
			{
				partData.sprend.sprite = null;
			}
		}
		// PartData is a struct, so the modified copy must be written back or the changes are lost.
		this.m_mpStrNamePd[strName] = partData;
		return true;
	}

	public void ReplaceBodyPartWithSprite(string strName, string strSprite, float gAlpha = 1f, bool fElvibrato = false)
	{
		this.FTryReplaceBodyPartInternal(strName, null, strSprite, gAlpha, fElvibrato);
	}

	/// <summary>
	/// A null or empty item name becomes a null item, which clears the part.
	/// </summary>
	public void ReplaceBodyPartWithItem(string strName, string strItem)
	{
		MItem item = null;
		if (!string.IsNullOrEmpty(strItem))
		{
			item = ModelManager.GetItem(strItem);
		}
		this.ReplaceBodyPartWithItem(strName, item);
	}

	/// <summary>
	/// Props are rebuilt only when the part actually changed. The props, decals and emitters
	/// described on the item are keyed with the part name as prefix and parented to the part's
	/// renderer.
	/// </summary>
	public void ReplaceBodyPartWithItem(string strPart, MItem item)
	{
		if (string.IsNullOrEmpty(strPart))
		{
			return;
		}
		if (item == null)
		{
			if (!this.FTryReplaceBodyPartInternal(strPart, null, null, 1f, false))
			{
				return;
			}
		}
		else
		{
			string strSprite = item.GetString("sprite", null, false);
			float gAlpha = item.GetFloat("alpha", 1f, false);
			bool fElvibrato = item.GetBool("elvibrato", false, false);
			if (!this.FTryReplaceBodyPartInternal(strPart, item.id, strSprite, gAlpha, fElvibrato))
			{
				return;
			}
		}
		BodyBuilder.PartData partData;
		if (!this.m_mpStrNamePd.TryGetValue(strPart, out partData))
		{
			return;
		}
		this.RemoveProps(strPart);
		this.AddPropsFromData(item, partData.sprend.transform, strPart);
	}

	/// <summary>
	/// Reads ten keys of each kind: "emitter" then "emitter1" through "emitter9", and likewise for
	/// "prop" and "decal". Keys that are absent read as null and add nothing.
	/// </summary>
	private void AddPropsFromData(MData data, Transform xfmParentDefault, string strPrefix)
	{
		if (data == null)
		{
			return;
		}
		for (int i = 0; i < 10; i++)
		{
			string strKey = (i <= 0) ? "emitter" : ("emitter" + i);
			this.AddEmitter(data, strKey, xfmParentDefault, strPrefix);
		}
		for (int j = 0; j < 10; j++)
		{
			string strKey = (j <= 0) ? "prop" : ("prop" + j);
			this.AddProp(data, strKey, xfmParentDefault, strPrefix);
		}
		for (int k = 0; k < 10; k++)
		{
			string strKey = (k == 0) ? "decal" : ("decal" + k);
			this.AddDecal(data, strKey, xfmParentDefault, strPrefix);
		}
	}

	/// <summary>
	/// The timestamp is set even for null data, so the next idle start within 0.05 s snaps instead
	/// of crossfading.
	/// </summary>
	public void ConfigureFromData(MData data)
	{
		this.m_tConfigured = ClockState.T(ClockState.Clock.World);
		if (data == null)
		{
			return;
		}
		this.keepDefaultSprites = data.GetBool("defaultsprites", this.keepDefaultSprites, false);
		if (this.bodyParts != null)
		{
			for (int i = 0; i < this.bodyParts.Length; i++)
			{
				BodyBuilder.BodyPart bodyPart = this.bodyParts[i];
				string strSprite = data.GetString(bodyPart.name, null, false);
				// With keepDefaultSprites, parts with no key keep their sprite. Without it, a
				// missing key clears the part's sprite.
				if (!this.keepDefaultSprites || !string.IsNullOrEmpty(strSprite))
				{
					this.FTryReplaceBodyPartInternal(bodyPart.name, null, strSprite, 1f, false);
				}
			}
		}
		if (this.optionalParts != null)
		{
			for (int j = 0; j < this.optionalParts.Length; j++)
			{
				Transform xfm = this.optionalParts[j];
				if (!(xfm == null))
				{
					// An optional part not named in the data defaults to false and is deactivated.
					bool fActive = data.GetBool(xfm.name, false, false);
					xfm.gameObject.SetActive(fActive);
				}
			}
		}
		this.RemoveProps("config_");
		this.AddPropsFromData(data, base.transform, "config_");
		this.m_gIdleOffset = data.GetFloat("animoffset", -1f, false);
		// The value is a normalized animation time, so anything above 1 is treated as no offset.
		if (this.m_gIdleOffset > 1f)
		{
			this.m_gIdleOffset = -1f;
		}
		this.m_strAnimIdleData = data.GetString("idle", null, false);
		this.m_strAnimMove = data.GetString("move", null, false);
		this.defaultMoveSpeed = data.GetInt("movespeed", this.defaultMoveSpeed, false);
		this.fixedDirection = data.GetBool("fixeddirection", false, false);
		this.m_fElvib = false;
		if (data.GetBool("elvibrato", false, false) && WestOfLoathing.instance.elVibratoMaterial != null)
		{
			this.m_fElvib = true;
		}
		this.UpdateElvib(null);
		// Going through Nil forces the Idle entry to rerun with the new idle name and offset.
		// Leaving Animate or MoveToPoint this way also fires their end events.
		this.SetState(BodyBuilder.State.Nil);
		this.UpdateState(0f);
	}

	/// <summary>
	/// Commands need Idle and both queues empty, so at most one request is ever pending.
	/// </summary>
	private bool FIsReadyForCommand()
	{
		return this.m_state == BodyBuilder.State.Idle && this.m_areqQueued.isNull && this.m_mreqQueued.isNull;
	}

	/// <summary>
	/// Rebind resets the animator. Refreshing the timestamp makes the idle restart snap. ForcedIdle
	/// starts the idle animation, and the following update moves on to Idle.
	/// </summary>
	public void ResetAnimationState(bool fIsQueued)
	{
		if (fIsQueued && !this.FIsReadyForCommand())
		{
			ScriptQueue.HandleDelayExecution();
			return;
		}
		this.SetState(BodyBuilder.State.Nil);
		if (this.m_ator != null)
		{
			this.m_ator.Rebind();
		}
		this.m_tConfigured = ClockState.T(ClockState.Clock.World);
		this.SetState(BodyBuilder.State.ForcedIdle);
		this.UpdateState(0f);
	}

	/// <summary>
	/// Null clears the script idle, falling back to the data idle. A name is kept only if layer 0
	/// has that state. Any pending animation or move request is discarded.
	/// </summary>
	public bool FTryIdle(string strAnim)
	{
		if (this.m_strAnimIdleScript != strAnim)
		{
			if (strAnim != null)
			{
				if (this.m_ator == null)
				{
					MEvalContext.LogErrorStatic(string.Concat(new string[]
					{
						"can't trigger idle animation [",
						strAnim,
						"] on [",
						base.gameObject.name,
						"], there's no animator here!"
					}));
					return false;
				}
				if (!this.m_ator.HasState(0, Animator.StringToHash(strAnim)))
				{
					MEvalContext.LogErrorStatic(string.Concat(new string[]
					{
						"can't find idle animation [",
						strAnim,
						"] on [",
						base.gameObject.name,
						"]"
					}));
					return false;
				}
			}
			this.m_strAnimIdleScript = strAnim;
		}
		this.m_areqQueued = BodyBuilder.AnimRequest.None;
		this.m_mreqQueued = BodyBuilder.MoveRequest.None;
		// Already idle and showing the right idle state, so nothing restarts.
		if (this.m_state == BodyBuilder.State.Idle && this.m_ator != null)
		{
			AnimatorStateInfo stateInfo = this.m_ator.GetCurrentAnimatorStateInfo(0);
			int hvAnimIdle = this.HvAnimIdle();
			if (stateInfo.shortNameHash == hvAnimIdle)
			{
				return true;
			}
		}
		this.SetState(BodyBuilder.State.Nil);
		this.SetState(BodyBuilder.State.ForcedIdle);
		return true;
	}

	/// <summary>
	/// Returns false only with no animator or no such state on layer 0. While busy it returns true
	/// without queuing anything; if an event name was given, the script queue is told to delay.
	/// </summary>
	public bool FTryTriggerAnimation(string strAnim, string strQueueEvent, bool fSnap)
	{
		if (this.m_ator == null)
		{
			return false;
		}
		int hvAnim = Animator.StringToHash(strAnim);
		if (!this.m_ator.HasState(0, hvAnim))
		{
			return false;
		}
		if (!this.FIsReadyForCommand())
		{
			if (!string.IsNullOrEmpty(strQueueEvent))
			{
				ScriptQueue.HandleDelayExecution();
			}
			return true;
		}
		this.m_areqQueued.strAnim = strAnim;
		this.m_areqQueued.strEvent = strQueueEvent;
		this.m_areqQueued.fSnap = fSnap;
		// From Idle, this update moves to Animate at once and starts the request.
		this.UpdateState(0f);
		if (!this.m_mreqQueued.isNull)
		{
			Debug.LogError("FTryTriggerAnimation should have started a new animation to (" + strAnim + "), but failed. Current state: " + this.m_state);
		}
		return true;
	}

	/// <summary>
	/// The safe wrappers get the parameter list cached in Awake. Without an animator, setters do
	/// nothing and getters return the default.
	/// </summary>
	public void SetAnimatorBool(string strName, bool f)
	{
		if (this.m_ator != null)
		{
			this.m_ator.SetBoolSafe(strName, f, this.m_aAp);
		}
	}

	public bool FAnimatorBool(string strName, bool fDefault)
	{
		if (this.m_ator != null)
		{
			return this.m_ator.GetBoolSafe(strName, fDefault, this.m_aAp);
		}
		return fDefault;
	}

	public void SetAnimatorInt(string strName, int n)
	{
		if (this.m_ator != null)
		{
			this.m_ator.SetIntegerSafe(strName, n, this.m_aAp);
		}
	}

	public int NAnimatorInt(string strName, int nDefault)
	{
		if (this.m_ator != null)
		{
			return this.m_ator.GetIntegerSafe(strName, nDefault, this.m_aAp);
		}
		return nDefault;
	}

	public void SetAnimatorTrigger(string strName)
	{
		if (this.m_ator != null)
		{
			this.m_ator.SetTriggerSafe(strName, this.m_aAp);
		}
	}

	/// <summary>
	/// Ends the previous request's event before the new request becomes current, then fires the new
	/// start event after the animation starts.
	/// </summary>
	private void TriggerQueuedAnimation()
	{
		if (this.m_areqQueued.isNull)
		{
			return;
		}
		this.EndCurrentAnimEvent();
		this.m_areqCur = this.m_areqQueued;
		this.m_areqQueued = BodyBuilder.AnimRequest.None;
		this.StartAnimation(this.m_areqCur.strAnim, this.m_areqCur.fSnap);
		if (!string.IsNullOrEmpty(this.m_areqCur.strEvent))
		{
			ScriptQueue.HandleStartEvent(this.m_areqCur.strEvent);
		}
	}

	/// <summary>
	/// Crossfades over 0.1 s of fixed time, or cuts instantly when snapping. An unknown state plays
	/// nothing, and Animate then falls back to Idle after its frame limit.
	/// </summary>
	private void StartAnimation(string strAnim, bool fSnap = false)
	{
		if (this.m_ator == null)
		{
			return;
		}
		int hvAnim = Animator.StringToHash(strAnim);
		if (!this.m_ator.HasState(0, hvAnim))
		{
			return;
		}
		this.m_ator.CrossFadeInFixedTime(hvAnim, (!fSnap) ? 0.1f : 0f, 0);
	}

	/// <summary>
	/// Unlike the string overload this skips the null check; its only caller, StartIdleAnimation,
	/// checks the animator first.
	/// </summary>
	private void StartAnimation(int hvAnim, bool fSnap = false)
	{
		if (!this.m_ator.HasState(0, hvAnim))
		{
			return;
		}
		this.m_ator.CrossFadeInFixedTime(hvAnim, (!fSnap) ? 0.1f : 0f, 0);
	}

	private void StartAnimationWithOffset(string strAnim, float gOffset)
	{
		if (this.m_ator == null)
		{
			return;
		}
		int hvAnim = Animator.StringToHash(strAnim);
		if (!this.m_ator.HasState(0, hvAnim))
		{
			return;
		}
		this.m_ator.Play(hvAnim, 0, gOffset);
	}

	private void StartAnimationWithOffset(int hvAnim, float gOffset)
	{
		if (!this.m_ator.HasState(0, hvAnim))
		{
			return;
		}
		this.m_ator.Play(hvAnim, 0, gOffset);
	}

	private void StartIdleAnimation(string strAnimIdle)
	{
		if (this.m_ator == null)
		{
			return;
		}
		// Only a positive offset counts, so an offset of 0 takes the crossfade path. The offset is
		// consumed after one use.
		if (this.m_gIdleOffset > 0f)
		{
			if (!string.IsNullOrEmpty(strAnimIdle))
			{
				this.StartAnimationWithOffset(strAnimIdle, this.m_gIdleOffset);
			}
			else
			{
				this.StartAnimationWithOffset(this.m_hvAnimatorDefaultState, this.m_gIdleOffset);
			}
			this.m_gIdleOffset = -1f;
		}
		else
		{
			// Within 0.05 s of configure or reset, the idle cuts in instead of crossfading.
			bool fSnap = ClockState.T(ClockState.Clock.World) - this.m_tConfigured < 0.05000000074505806;
			if (!string.IsNullOrEmpty(strAnimIdle))
			{
				this.StartAnimation(strAnimIdle, fSnap);
			}
			else
			{
				this.StartAnimation(this.m_hvAnimatorDefaultState, fSnap);
			}
		}
	}

	/// <summary>
	/// Leaves the current request in place; only the script end hook is fired.
	/// </summary>
	private void EndCurrentAnimEvent()
	{
		if (this.m_areqCur.isNull)
		{
			return;
		}
		if (!string.IsNullOrEmpty(this.m_areqCur.strEvent))
		{
			ScriptQueue.HandleEndEvent(this.m_areqCur.strEvent);
		}
	}

	/// <summary>
	/// Lets an animation marker release the waiting script before the clip finishes. It acts only
	/// while the requested state is the current one.
	/// </summary>
	public void OnAnimationMarker()
	{
		if (this.m_state != BodyBuilder.State.Animate)
		{
			return;
		}
		if (this.m_ator == null)
		{
			return;
		}
		int hvAnim = Animator.StringToHash(this.m_areqCur.strAnim);
		if (this.m_ator.GetCurrentAnimatorStateInfo(0).shortNameHash == hvAnim)
		{
			this.EndCurrentAnimEvent();
		}
	}

	/// <summary>
	/// A null animation uses the configured move animation, while an empty string means none. While
	/// busy the call is dropped, and the caller is delayed only if it passed an event.
	/// </summary>
	public void MoveTo(Vector3 posGoal, float sv, string strAnim, string strQueueEvent)
	{
		if (!this.FIsReadyForCommand())
		{
			if (!string.IsNullOrEmpty(strQueueEvent))
			{
				ScriptQueue.HandleDelayExecution();
			}
			return;
		}
		if (sv <= 0f)
		{
			sv = this.moveSpeed;
		}
		this.m_mreqQueued.posGoal = posGoal;
		this.m_mreqQueued.strEvent = strQueueEvent;
		this.m_mreqQueued.speed = sv;
		this.m_mreqQueued.isTeleport = false;
		this.m_mreqQueued.strAnim = ((strAnim == null) ? this.m_strAnimMove : strAnim);
		this.UpdateState(0f);
		if (!this.m_mreqQueued.isNull)
		{
			Debug.LogError(string.Concat(new object[]
			{
				"MoveTo should have started a new move to (",
				posGoal.x,
				", ",
				posGoal.z / 1.5f,
				"), but failed. Current state: ",
				this.m_state
			}));
		}
	}

	/// <summary>
	/// isTeleport makes the request non-null even though speed keeps the None sentinel. The move
	/// then snaps in one step and leaves facing unchanged.
	/// </summary>
	public void TeleportTo(Vector3 posGoal, bool fIsQueued)
	{
		if (!this.FIsReadyForCommand())
		{
			if (fIsQueued)
			{
				ScriptQueue.HandleDelayExecution();
			}
			return;
		}
		this.m_mreqQueued.posGoal = posGoal;
		this.m_mreqQueued.isTeleport = true;
		this.UpdateState(0f);
		if (!this.m_mreqQueued.isNull)
		{
			Debug.LogError(string.Concat(new object[]
			{
				"TeleportTo should have teleported to (",
				posGoal.x,
				", ",
				posGoal.z / 1.5f,
				"), but failed. Current state: ",
				this.m_state
			}));
		}
	}

	/// <summary>
	/// Ends the old move's event before the queued move becomes current, so start and end hooks
	/// stay paired.
	/// </summary>
	private void TriggerQueuedMove()
	{
		if (this.m_mreqQueued.isNull)
		{
			return;
		}
		this.EndCurrentMoveEvent();
		this.m_mreqCur = this.m_mreqQueued;
		this.m_mreqQueued = BodyBuilder.MoveRequest.None;
		if (!string.IsNullOrEmpty(this.m_mreqCur.strEvent))
		{
			ScriptQueue.HandleStartEvent(this.m_mreqCur.strEvent);
		}
	}

	/// <summary>
	/// Also clears the current move, so its end hook fires only once.
	/// </summary>
	private void EndCurrentMoveEvent()
	{
		if (this.m_mreqCur.isNull)
		{
			return;
		}
		if (!string.IsNullOrEmpty(this.m_mreqCur.strEvent))
		{
			ScriptQueue.HandleEndEvent(this.m_mreqCur.strEvent);
		}
		this.m_mreqCur = BodyBuilder.MoveRequest.None;
	}

	/// <summary>
	/// Only MeleeWeapon parts use a different loader; every other type loads centered.
	/// </summary>
	private Sprite SprLoad(string strSprite, BodyBuilder.PartType type)
	{
		switch (type)
		{
		case BodyBuilder.PartType.Centered:
			return SpriteLoader.SpriteCenteredForName(strSprite, -1f);
		case BodyBuilder.PartType.MeleeWeapon:
			return SpriteLoader.SpriteMeleeWeaponForName(strSprite, -1f);
		default:
			return SpriteLoader.SpriteCenteredForName(strSprite, -1f);
		}
	}

	/// <summary>
	/// Parented to this transform with no key prefix, so strKey alone identifies it for RemoveProp.
	/// </summary>
	public void AddProp(string strKey, string strProp)
	{
		this.AddProp(null, strKey, strProp, base.transform, null);
	}

	private void AddProp(MData data, string strKey, Transform xfmParentDefault, string strNamePrefix)
	{
		if (data == null)
		{
			return;
		}
		string strProp = data.GetString(strKey, null, false);
		this.AddProp(data, strKey, strProp, xfmParentDefault, strNamePrefix);
	}

	/// <summary>
	/// The format is "asset[,part][,x[,y[,z]]][,rotation]". For example, "lamp,head,1,2" gives part
	/// head and position (1, 2, zDefault), and "lamp,1,2,3,45" gives position (1, 2, 3) and
	/// rotation 45. A field that is not a number is evaluated as an expression.
	/// </summary>
	private BodyBuilder.PropInfo ParsePropInfo(MData data, string strKey, string strProp, float zDefault = 0f)
	{
		BodyBuilder.PropInfo propInfo = default(BodyBuilder.PropInfo);
		propInfo.asset = null;
		propInfo.part = null;
		propInfo.xfmPart = null;
		propInfo.pos.x = 0f;
		propInfo.pos.y = 0f;
		propInfo.pos.z = zDefault;
		propInfo.rotation = 0f;
		if (string.IsNullOrEmpty(strProp))
		{
			return propInfo;
		}
		string[] aStrField = strProp.Split(new char[]
		{
			','
		});
		propInfo.asset = aStrField[0];
		if (string.IsNullOrEmpty(propInfo.asset))
		{
			return propInfo;
		}
		int iFieldFirst = 1;
		int iFieldPos = iFieldFirst;
		int i;
		for (i = iFieldFirst; i < aStrField.Length && i < iFieldPos + 3; i++)
		{
			string strField = aStrField[i];
			float gPos;
			if (float.TryParse(strField, out gPos))
			{
				propInfo.pos[i - iFieldPos] = gPos;
			}
			else if (i == iFieldFirst && this.m_mpStrNamePd.ContainsKey(strField))
			{
				propInfo.part = strField;
				iFieldPos++;
			}
			else
			{
				gPos = MExpression.Evaluate(strField);
				propInfo.pos[i - iFieldPos] = gPos;
			}
		}
		if (i < aStrField.Length)
		{
			propInfo.rotation = MExpression.Evaluate(aStrField[i]);
		}
		propInfo.xfmPart = ((!string.IsNullOrEmpty(propInfo.part)) ? this.XfmFromPart(propInfo.part) : null);
		return propInfo;
	}

	/// <summary>
	/// The prefab is loaded from "prefabs/&lt;asset&gt;"; a missing asset adds nothing. The prop is
	/// parented to the named part if one was given, otherwise to the default parent.
	/// </summary>
	private void AddProp(MData data, string strKey, string strProp, Transform xfmParentDefault, string strNamePrefix)
	{
		BodyBuilder.PropInfo propInfo = this.ParsePropInfo(data, strKey, strProp, 0f);
		if (string.IsNullOrEmpty(propInfo.asset))
		{
			return;
		}
		GameObject gobjPrefab = Resources.Load<GameObject>("prefabs/" + propInfo.asset);
		if (gobjPrefab == null)
		{
			return;
		}
		string strKeyFull;
		if (!string.IsNullOrEmpty(strNamePrefix))
		{
			strKeyFull = strNamePrefix + strKey;
		}
		else
		{
			strKeyFull = strKey;
		}
		GameObject gobj = UnityEngine.Object.Instantiate<GameObject>(gobjPrefab);
		gobj.name = strKeyFull;
		this.UpdateElvib(gobj);
		Transform xfmParent = (!(propInfo.xfmPart != null)) ? xfmParentDefault : propInfo.xfmPart;
		this.AddPropToObject(strKeyFull, gobj, xfmParent, propInfo.pos, propInfo.rotation);
	}

	/// <summary>
	/// Any prop already registered under this key is destroyed first. The rotation is added to the
	/// prefab's own z angle. A DepthSortingElement is added only when none exists in the hierarchy.
	/// </summary>
	private void AddPropToObject(string strKey, GameObject gobj, Transform xfmParent, Vector3 dPosOffset, float degRotation)
	{
		this.RemoveProp(strKey);
		if (gobj == null)
		{
			return;
		}
		Transform xfm = gobj.transform;
		xfm.SetParent(xfmParent, false);
		xfm.localPosition = dPosOffset;
		Vector3 localEulerAngles = xfm.localEulerAngles;
		localEulerAngles.z += degRotation;
		xfm.localEulerAngles = localEulerAngles;
		DepthSortingElement depthSortingElement = gobj.GetComponentInChildren<DepthSortingElement>();
		if (depthSortingElement == null)
		{
			depthSortingElement = gobj.AddComponent<DepthSortingElement>();
			depthSortingElement.depthGroup = DepthSortingElement.DepthGroup.Elements;
		}
		this.RememberProp(strKey, gobj);
		gobj.SetAlpha(this.m_uAlpha);
	}

	public void AddDecal(string strKey, string strDecal)
	{
		this.AddDecal(null, strKey, strDecal, base.transform, null);
	}

	private void AddDecal(MData data, string strKey, Transform xfmParentDefault, string strNamePrefix)
	{
		if (data == null)
		{
			return;
		}
		string strDecal = data.GetString(strKey, null, false);
		this.AddDecal(data, strKey, strDecal, xfmParentDefault, strNamePrefix);
	}

	/// <summary>
	/// Decals default to z = -0.1 and use a center-bottom sprite. The GameObject is named with the
	/// bare key, while the registry uses the prefixed key.
	/// </summary>
	private void AddDecal(MData data, string strKey, string strDecal, Transform xfmParentDefault, string strNamePrefix)
	{
		BodyBuilder.PropInfo propInfo = this.ParsePropInfo(data, strKey, strDecal, BodyBuilder.DEFAULT_FLATSTUFF_Z_OFFSET);
		if (string.IsNullOrEmpty(propInfo.asset))
		{
			return;
		}
		Sprite sprite = SpriteLoader.SpriteCenterBottomForName(propInfo.asset, -1f);
		if (sprite == null)
		{
			return;
		}
		GameObject gobj = new GameObject(strKey, new Type[]
		{
			typeof(SpriteRenderer)
		});
		SpriteRenderer sprend = gobj.GetComponent<SpriteRenderer>();
		sprend.sprite = sprite;
		if (this.m_fElvib)
		{
			sprend.material = WestOfLoathing.instance.elVibratoMaterial;
		}
		string strKeyFull;
		if (!string.IsNullOrEmpty(strNamePrefix))
		{
			strKeyFull = strNamePrefix + strKey;
		}
		else
		{
			strKeyFull = strKey;
		}
		if (string.IsNullOrEmpty(propInfo.part))
		{
			propInfo.pos.x += this.xCenter;
		}
		Transform xfmParent = (!(propInfo.xfmPart != null)) ? xfmParentDefault : propInfo.xfmPart;
		this.AddPropToObject(strKeyFull, gobj, xfmParent, propInfo.pos, propInfo.rotation);
	}

	/// <summary>
	/// The map is created lazily; overwriting a key here does not destroy the old object.
	/// </summary>
	private void RememberProp(string strKey, GameObject gobj)
	{
		if (this.m_mpStrGobjProp == null)
		{
			this.m_mpStrGobjProp = new Dictionary<string, GameObject>();
		}
		this.m_mpStrGobjProp[strKey] = gobj;
	}

	public void RemoveProp(string strKey)
	{
		if (this.m_mpStrGobjProp == null)
		{
			return;
		}
		GameObject gobj;
		if (this.m_mpStrGobjProp.TryGetValue(strKey, out gobj))
		{
			// Unity destroys objects at the end of the frame, so the object still exists for the
			// rest of this one.
			UnityEngine.Object.Destroy(gobj);
			this.m_mpStrGobjProp.Remove(strKey);
		}
	}

	private void RemoveProps(string strPrefix)
	{
		if (this.m_mpStrGobjProp == null || this.m_mpStrGobjProp.Count == 0)
		{
			return;
		}
		// Keys are collected first because the dictionary cannot change while it is being
		// enumerated.
		List<string> aryStrKey = null;
		foreach (string strKey in this.m_mpStrGobjProp.Keys)
		{
			if (strKey.StartsWith(strPrefix))
			{
				if (aryStrKey == null)
				{
					aryStrKey = new List<string>();
				}
				aryStrKey.Add(strKey);
			}
		}
		if (aryStrKey == null)
		{
			return;
		}
		for (int i = 0; i < aryStrKey.Count; i++)
		{
			this.RemoveProp(aryStrKey[i]);
		}
	}

	/// <summary>
	/// A looping positional sound parented to this body. It is not registered as a prop, so
	/// RemoveProp and RemoveProps never stop it.
	/// </summary>
	public void AddSound(string strSound, Vector3 posCenter, float sRange, float uVolume)
	{
		AudioSource asrc = SoundPlayer.instance.AsrcGetPositional(strSound, sRange);
		if (asrc == null)
		{
			return;
		}
		Transform xfm = asrc.transform;
		xfm.SetParent(base.transform, false);
		xfm.position = posCenter;
		asrc.volume = uVolume;
		asrc.loop = true;
		asrc.Play();
	}

	/// <summary>
	/// With no parent, the emitter is placed in world space relative to this body, is not
	/// registered, and is left to clean itself up.
	/// </summary>
	public void AddParticleEmitter(string strName, string strEmitter, bool fUnspawnOnUntrigger)
	{
		this.AddEmitter(null, strName, strEmitter, null, null, fUnspawnOnUntrigger);
	}

	private void AddEmitter(MData data, string strKey, Transform xfmParentDefault, string strNamePrefix)
	{
		if (data == null)
		{
			return;
		}
		string strEmitter = data.GetString(strKey, null, false);
		this.AddEmitter(data, strKey, strEmitter, xfmParentDefault, strNamePrefix, false);
	}

	private void AddEmitter(MData data, string strKey, string strEmitter, Transform xfmParentDefault, string strNamePrefix, bool fUnspawnOnUntrigger)
	{
		BodyBuilder.PropInfo propInfo = this.ParsePropInfo(data, strKey, strEmitter, BodyBuilder.DEFAULT_FLATSTUFF_Z_OFFSET);
		if (string.IsNullOrEmpty(propInfo.asset))
		{
			return;
		}
		GameObject gobj = this.GobjCreateEmitter(data, propInfo.asset);
		if (gobj == null)
		{
			return;
		}
		SpriteParticle spart = gobj.GetComponent<SpriteParticle>();
		ParticleSystem psys = gobj.GetComponent<ParticleSystem>();
		string strKeyFull;
		if (!string.IsNullOrEmpty(strNamePrefix))
		{
			strKeyFull = strNamePrefix + strKey;
		}
		else
		{
			strKeyFull = strKey;
		}
		gobj.name = strKeyFull;
		Transform xfm = gobj.transform;
		Vector3 localScale = xfm.localScale;
		Transform xfmParent = (!(propInfo.xfmPart != null)) ? xfmParentDefault : propInfo.xfmPart;
		// Reparenting keeps the world transform, and the resulting local x sign shows whether the
		// parent mirrors it.
		xfm.SetParent(xfmParent, true);
		xfm.localEulerAngles = new Vector3(0f, 0f, propInfo.rotation);
		Vector3 localScaleReparented = xfm.localScale;
		float gSign = Mathf.Sign(localScaleReparented.x);
		// Under a mirrored parent, the spawn box x range is mirrored as well: [-1, 3] becomes [-3,
		// 1].
		if (gSign < 0f && spart != null)
		{
			float xMinNew = -spart.spawnBoxMax.x;
			spart.spawnBoxMax.x = -spart.spawnBoxMin.x;
			spart.spawnBoxMin.x = xMinNew;
		}
		// Restores the emitter's original local scale, carrying only the x sign taken on from the
		// parent.
		localScale.x *= gSign;
		xfm.localScale = localScale;
		if (xfmParent == null)
		{
			xfm.position = base.transform.position + propInfo.pos;
		}
		else
		{
			xfm.localPosition = propInfo.pos;
		}
		DepthSortingElement depthSortingElement = gobj.AddComponent<DepthSortingElement>();
		depthSortingElement.depthGroup = DepthSortingElement.DepthGroup.Elements;
		// Emitters attached to a parent persist as props. Unparented or unspawn-on-untrigger
		// emitters instead clean themselves up.
		if (xfmParent != null && !fUnspawnOnUntrigger)
		{
			this.RemoveProp(strKeyFull);
			this.RememberProp(strKeyFull, gobj);
		}
		else
		{
			if (spart != null)
			{
				spart.unspawnOnUntrigger = true;
			}
			if (psys != null)
			{
				DestroyParticleSystemWhenEnded destroyParticleSystemWhenEnded = psys.gameObject.AddComponent<DestroyParticleSystemWhenEnded>();
				destroyParticleSystemWhenEnded.particleSystemToDestroy = psys;
			}
		}
		if (spart != null)
		{
			spart.Trigger();
		}
		if (psys != null)
		{
			psys.Play();
		}
	}

	/// <summary>
	/// A particle-system definition in the model takes precedence, but beam systems produce
	/// nothing. Otherwise a prefab named by the asset is instantiated.
	/// </summary>
	private GameObject GobjCreateEmitter(MData data, string strAsset)
	{
		MParticleSystem psys = ModelManager.GetPsys(strAsset);
		if (psys != null)
		{
			if (psys.isBeam)
			{
				return null;
			}
			GameObject gobj = new GameObject(string.Empty, new Type[]
			{
				typeof(SpriteParticle)
			});
			gobj.GetComponent<SpriteParticle>().Init(psys, null);
			return gobj;
		}
		else
		{
			GameObject gobjPrefab = Resources.Load<GameObject>("prefabs/" + strAsset);
			if (gobjPrefab != null)
			{
				return UnityEngine.Object.Instantiate<GameObject>(gobjPrefab);
			}
			return null;
		}
	}

	/// <summary>
	/// Compared against the per-call counter in Animate.
	/// </summary>
	private const float MAX_WAIT_FOR_ANIM_FRAMES = 10f;

	/// <summary>
	/// Seconds of world time before an event-blocking animation is abandoned.
	/// </summary>
	private const float MAX_QUEUED_ANIM_TIME = 15f;

	private const float DEFAULT_FLATSTUFF_Z_OFFSET = -0.1f;

	private const string CONFIG_PROP_PREFIX = "config_";

	[SerializeField]
	private BodyBuilder.BodyPart[] bodyParts;

	[SerializeField]
	private Transform[] optionalParts;

	[SerializeField]
	private Transform projectileTarget;

	[SerializeField]
	protected bool keepDefaultSprites;

	[SerializeField]
	private int defaultMoveSpeed = 256;

	/// <summary>
	/// Holds only parts that had a renderer in Awake. Entries are struct copies and must be written
	/// back after changes.
	/// </summary>
	private Dictionary<string, BodyBuilder.PartData> m_mpStrNamePd = new Dictionary<string, BodyBuilder.PartData>();

	/// <summary>
	/// Lets SetAlpha find a renderer's part so it can apply that part's own alpha.
	/// </summary>
	private Dictionary<Renderer, string> m_mpRendStrName = new Dictionary<Renderer, string>();

	private float m_uAlpha = 1f;

	private Dictionary<string, GameObject> m_mpStrGobjProp;

	private Animator m_ator;

	private AnimatorControllerParameter[] m_aAp;

	private int m_hvAnimatorDefaultState;

	/// <summary>
	/// Starts at -1 so idle starts before any configuration do not snap.
	/// </summary>
	private double m_tConfigured = -1.0;

	private string m_strAnimIdleData;

	private string m_strAnimIdleScript;

	private string m_strAnimMove;

	private bool m_fElvib;

	/// <summary>
	/// A normalized time applied once on the next idle start; -1 means none.
	/// </summary>
	private float m_gIdleOffset = -1f;

	/// <summary>
	/// The default value is Nil, which Awake's first update turns into Idle.
	/// </summary>
	private BodyBuilder.State m_state;

	private double m_tState;

	/// <summary>
	/// At most one request is pending; it becomes current when its state is entered.
	/// </summary>
	private BodyBuilder.AnimRequest m_areqQueued = BodyBuilder.AnimRequest.None;

	private BodyBuilder.AnimRequest m_areqCur = BodyBuilder.AnimRequest.None;

	private BodyBuilder.MoveRequest m_mreqQueued = BodyBuilder.MoveRequest.None;

	private BodyBuilder.MoveRequest m_mreqCur = BodyBuilder.MoveRequest.None;

	private int m_cFrameWaitForAnimToStart;

	private bool m_fAnimStarted;

	private Transform m_xfmRoot;

	/// <summary>
	/// Names of animator parameters this class reads or writes; the methods above pass the same
	/// strings directly.
	/// </summary>
	public static class AnimatorParams
	{
		public const string IS_IDLE = "is_idle";

		public const string MOVE_SPEED = "move_speed";

		public const string WALK = "walk";
	}

	[Serializable]
	public struct BodyPart
	{
		public string name;

		public SpriteRenderer spriteRenderer;

		public BodyBuilder.PartType type;
	}

	public enum PartType
	{
		Centered,
		MeleeWeapon
	}

	private enum State
	{
		Nil,
		Idle,
		ForcedIdle,
		Animate,
		MoveToPoint
	}

	private struct PartData
	{
		public SpriteRenderer sprend;

		public BodyBuilder.PartType type;

		public string strItem;

		public string strSprite;

		public float gAlpha;
	}

	/// <summary>
	/// A request is empty when it has no animation name. It blocks the script queue while it
	/// carries an event name.
	/// </summary>
	private struct AnimRequest
	{
		static AnimRequest()
		{
			BodyBuilder.AnimRequest.None.strAnim = null;
			BodyBuilder.AnimRequest.None.strEvent = null;
			BodyBuilder.AnimRequest.None.fSnap = false;
		}

		public bool isNull
		{
			get
			{
				return string.IsNullOrEmpty(this.strAnim);
			}
		}

		public bool isBlockingQueue
		{
			get
			{
				return !string.IsNullOrEmpty(this.strEvent);
			}
		}

		public static BodyBuilder.AnimRequest None;

		public string strAnim;

		public string strEvent;

		public bool fSnap;
	}

	/// <summary>
	/// An empty request is marked by the speed sentinel float.MinValue, unless it is a teleport.
	/// </summary>
	private struct MoveRequest
	{
		static MoveRequest()
		{
			BodyBuilder.MoveRequest.None.posGoal = Vector3.zero;
			BodyBuilder.MoveRequest.None.speed = float.MinValue;
			BodyBuilder.MoveRequest.None.strEvent = null;
			BodyBuilder.MoveRequest.None.isTeleport = false;
			BodyBuilder.MoveRequest.None.strAnim = null;
		}

		public bool isNull
		{
			get
			{
				return !this.isTeleport && this.speed == float.MinValue;
			}
		}

		public static BodyBuilder.MoveRequest None;

		public Vector3 posGoal;

		public string strEvent;

		public float speed;

		public bool isTeleport;

		public string strAnim;
	}

	/// <summary>
	/// Parsed form of a prop, decal or emitter string. xfmPart is resolved from part, and pos is
	/// local to the chosen parent.
	/// </summary>
	private struct PropInfo
	{
		public string asset;

		public string part;

		public Transform xfmPart;

		public Vector3 pos;

		public float rotation;
	}
}
