/*
 * Builds and maintains a scene object from one MWaa.MElement data record. FInit decodes the
 * record's keys into a position, then builds a prefab or sprite visual, an optional light, shadows
 * in dark scenes, a blocking collider, a script trigger, a shootable area and ambient sounds, and
 * links a BodyBuilder to this object. Later FInit calls with an unchanged version, used state and
 * condition only refresh clipping, alpha and flip instead of rebuilding. The BodyBuilder calls
 * back through UpdateActive or UpdateInactive, which write moved positions back into the record
 * and notify PathMesh. Navigation queries (PosApproach, PosNearestWalkable, FIsIntersecting) read
 * the collider and trigger bounds that FInit created.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class Element : MonoBehaviour, IBodyBuilderController
{
	public MWaa.MElement element { get; private set; }
	public float width { get; private set; }
	public float height { get; private set; }

	private int m_version = -1;
	private bool m_fInitted;

	public float widthLeft { get; private set; }
	public string script { get; private set; }

	/// <summary>
	/// Lazily creates the BodyBuilder: with no visual yet it makes a new child object carrying one;
	/// otherwise it reuses one found under the visual or adds one to it. Either way it re-links the
	/// root transform and this controller, so callers can use it before or after FInit. It reads
	/// element.id, so element must already be set.
	/// </summary>
	private BodyBuilder bodybuilderEnsure
	{
		get
		{
			if (m_bodybuilder == null)
			{
				if (m_gobjVisual == null)
				{
					m_gobjVisual = new GameObject(element.id, typeof(BodyBuilder));
					m_gobjVisual.transform.SetParent(transform, false);
					m_bodybuilder = m_gobjVisual.GetComponent<BodyBuilder>();
				}
				else
				{
					m_bodybuilder = m_gobjVisual.GetComponentInChildren<BodyBuilder>();
					if (m_bodybuilder == null)
						m_bodybuilder = m_gobjVisual.AddComponent<BodyBuilder>();
				}
				m_bodybuilder.rootTransform = transform;
				m_bodybuilder.bodyctrlScript = this;
			}
			return m_bodybuilder;
		}
	}
	/// <summary>
	/// Resets the built state so FInit can rebuild from scratch; reached from FInit on a forced
	/// disable, a failed condition or a full rebuild.
	/// </summary>
	private void Destroy()
	{
		m_collider = null;
		m_bodybuilder = null;
		m_gobjVisual = null;
		m_shootableBounds = null;
		m_sndsrc = null;

		// Destroy children objects without knowledge of exactly what's there.
		while (transform.childCount > 0)
		{
			Transform trans = transform.GetChild(0);
			trans.SetParent(null);
			Destroy(trans.gameObject);
		}
		// Runs after the children are gone and the collider and trigger references are cleared, so
		// un-flipping only resets the root scale and flag.
		SetFlipped(false);
	}

	/// <summary>
	/// Result of the record's "condition" expression from the last full build; false means nothing
	/// was built.
	/// </summary>
	private bool m_fCondition;
	public bool condition { get { return m_fCondition; } }

	/// <summary>
	/// Opacity in 0..1 from the record's "alpha" key, applied through UpdateAlpha.
	/// </summary>
	private float m_uAlpha = 1.00f;

	// Get the sprite element's center.
	public Vector3 centerSprite
	{
		get
		{
			Vector3 posCenter = transform.position;
			Vector3 posMin, posMax;
			if (m_collider != null)
			{
				Bounds bounds = m_collider.bounds;
				posMin = bounds.min;
				posMax = bounds.max;
			}
			else if (m_trigger != null)
			{
				Bounds bounds = m_trigger.bounds;
				posMin = bounds.min;
				posMax = bounds.max;
			}
			else
			{
				posMin = posCenter;
				posMax = posCenter;
			}

			return new Vector3((posMin.x + posMax.x) * 0.5f, 0, posCenter.z) - posCenter;
		}
	}

	public BoxCollider trigger { get { return m_trigger; } }

	public BoxCollider coll { get { return m_collider; } }

	// Return this element's front-most, walkable surface near the given reference position.
	//  Doors query position in order to determine front or back side.
	public Vector3 PosApproach(Vector3 posRef, Vector2 offset)
	{
		bool fDoor = isDoor;
		Vector3 posOut;
		if (FTryGetApproach(m_collider, fDoor, posRef, offset, out posOut))
			return posOut;
		Vector3 posTrigger;
		if (FTryGetApproach(m_trigger, fDoor, posRef, -Vector2.one, out posTrigger))
			return posTrigger;

		return posOut;
	}

	private enum Side
	{
		None,
		Front,
		Back,
		Left,
		Right
	}

	private bool m_fExtendBack;
	private bool m_fExtendForward;

	/// <summary>
	/// Candidate sides are ordered by where posRef lies. In front of the bounds (z below min.z), or
	/// whenever fApproachFront is set, Front is tried first. Behind the bounds and within a cone
	/// whose width grows with the distance behind, Back is tried first. Otherwise the horizontally
	/// nearer side is tried first. Each side is tried in turn.
	/// </summary>
	private bool FTryGetApproach(Collider collider, bool fApproachFront, Vector3 posRef, Vector2 offset, out Vector3 posOut)
	{
		if (collider == null)
		{
			posOut = transform.position;
			return false;
		}

		Bounds bounds = collider.bounds;
		Vector3 posPosition = transform.position;
		float dX = posRef.x - bounds.center.x;

		float dZ = posRef.z - posPosition.z;
		Side[] rgSides;
		if (posRef.z < bounds.min.z || fApproachFront)
		{ // Going for the front or back.
		    rgSides = new Side[]
		    {
				Side.Front,
				(dX < 0) ? Side.Left : Side.Right,
				(dX < 0) ? Side.Right : Side.Left, 
				Side.Back,
		    };
		}
		else if (posRef.z >= bounds.max.z && Mathf.Abs(dX) - bounds.extents.x <= Mathf.Abs(posRef.z - bounds.max.z))
		{
			rgSides = new Side[]
			{
				Side.Back,
				(dX < 0) ? Side.Left : Side.Right,
				(dX < 0) ? Side.Right : Side.Left, 
				Side.Front,
			};
		}
		else
		{
			rgSides = new Side[]
			{
				(dX < 0) ? Side.Left : Side.Right,
				(dZ < 0) ? Side.Front : Side.Back,
				(dZ < 0) ? Side.Back : Side.Front, 
				(dX < 0) ? Side.Right : Side.Left,
			};
		}

		// fHors notes that one horizontal side was already tried; the second is skipped only when
		// the element extends both forward and back.
		bool fHors = false;
		bool fDefaultSet = false;
		Vector3 posDefault = posRef;
		for (int iSide = 0; iSide < 4; iSide++)
		{
			Vector3 posSide;
			switch (rgSides[iSide])
			{
			case Side.Front:
				// Sides along which the element extends toward the scene's front or back edge are
				// never offered.
				if (m_fExtendForward)
					continue;
				posSide.x = bounds.center.x;
				posSide.y = posPosition.y;
				posSide.z = bounds.min.z - offset.y;
				break;
			case Side.Back:
				if (m_fExtendBack)
					continue;
				posSide.x = bounds.center.x;
				posSide.y = posPosition.y;
				posSide.z = bounds.max.z + offset.y;
				break;
			default:
				if (fHors && m_fExtendForward && m_fExtendBack)
					continue;
				fHors = true;
				posSide = posPosition;
				posSide.x = (rgSides[iSide] == Side.Left) ? bounds.min.x - offset.x : bounds.max.x + offset.x;
				break;
			}

			// Candidates outside 0..rightEdge in x or 0..384 in z are dropped. The first candidate
			// not overlapping any physics collider within half the smaller offset is returned.
			if (posSide.x < 0 || posSide.x > Waa.instance.rightEdge || posSide.z < 0 || posSide.z > 384f)
				continue; // Can't be a gridless position.
			if (!Physics.CheckSphere(posSide, Mathf.Min(offset.x, offset.y) * 0.5f))
			{
				posOut = posSide;
				return true;
			}

			// The first in-range but blocked candidate is kept as the fallback; posRef is used
			// only when every side was skipped.
			if (!fDefaultSet)
			{
				fDefaultSet = true;
				posDefault = posSide;
			}			
		}
		posOut = fDefaultSet ? posDefault : posRef;
		return false;
	}

	/// <summary>
	/// Pushes a point that lies inside the collider's footprint, grown by half the offset, out
	/// through the nearest usable edge, plus a 1-unit margin. Example: bounds x 10..20 and z
	/// 30..40, pos (12, y, 35) and offset (4,4) give distances x 5/11 and z 8/8 after the margin.
	/// The left x edge wins, so pos.x becomes 7. Points already outside return unchanged.
	/// </summary>
	public Vector3 PosNearestWalkable(Vector3 pos, Vector2 offset)
	{
		if (m_collider == null)
			return pos;

		Bounds bounds = m_collider.bounds;
		Vector3 posSubMin = bounds.min;
		Vector3 posSubMax = bounds.max;
		offset *= 0.5f;

		Vector3 posAddMin = pos - posSubMin;
		posAddMin.x += offset.x;
		posAddMin.z += offset.y;
		Vector3 posAddMax = posSubMax - pos;
		posAddMax.x += offset.x;
		posAddMax.z += offset.y;

		if (posAddMin.x < 0 || posAddMax.x < 0 || posAddMin.z < 0 || posAddMax.z < 0)
			return pos; // Can't be a gridless position.

		posAddMin += Vector3.one;
		posAddMax += Vector3.one;

		// Ignore looking back or forward if we're extending in that direction.
		if (m_fExtendBack || posSubMax.z >= 384f)
			posAddMax.z = float.MaxValue;
		if (m_fExtendForward || posSubMin.z <= 0)
			posAddMin.z = float.MaxValue;

		if (posAddMin.x < posAddMax.x)
		{
			if (posAddMin.x < posAddMin.z)
			{
				if (posAddMin.x < posAddMax.z)
					pos.x -= posAddMin.x;
				else
					pos.z += posAddMax.z;
			}
			else // (posAddMin.z <= posAddMin.x)
			{
				if (posAddMin.z < posAddMax.z)
					pos.z -= posAddMin.z;
				else
					pos.z += posAddMax.z;
			}
		}
		else if (posAddMax.x < posAddMin.z) // (posAddMax.x <= posAddMin.x)
		{
			if (posAddMax.x < posAddMax.z)
				pos.x += posAddMax.x;
			else
				pos.z += posAddMax.z;
		}
		else
		{
			if (posAddMin.z < posAddMax.z)
				pos.z -= posAddMin.z;
			else
				pos.z += posAddMax.z;
		}

		return pos;
	}

	/// <summary>
	/// Axis-aligned overlap test in x and z between the collider bounds and a box of half-size dX
	/// by dZ around pos; y is ignored. It is false when there is no collider.
	/// </summary>
	public bool FIsIntersecting(Vector3 pos, float dX, float dZ)
	{
		if (m_collider == null)
			return false;
		Bounds bounds = m_collider.bounds;
		Vector3 posSubMin = bounds.min;
		Vector3 posSubMax = bounds.max;

		return posSubMin.x < pos.x + dX &&
			posSubMin.z < pos.z + dZ &&
			posSubMax.x > pos.x - dX &&
			posSubMax.z > pos.z - dZ;
	}

	public bool isFloorDecal { get; private set; }
	public bool isDoor { get; private set; }

	public bool isBackWall { get; private set; }

	private const string KEY_ON_CREATE_SCRIPT = "oncreate";
	public string onCreateScript
	{
		get
		{
			if (element == null)
				return null;
			return element.GetString(KEY_ON_CREATE_SCRIPT, null, false);
		}
	}

	private const string KEY_SOUND_NAME_PREFIX = "ambientsound";
	private const string KEY_SOUND_VOLUME_PREFIX = "ambientvolume";

	private const string KEY_SPRITE_CROP = "crop";

	public const string KEY_FORCE_DISABLE = "__forcedisable";
	public const string KEY_NO_SHADOW = "noshadow";

	private bool m_fUsed;
	private bool m_fPlayer;
	/// <summary>
	/// Changing the flag first detaches any linked BodyBuilder, clearing its links only where they
	/// still point here. When set, it adopts the PlayerController's BodyBuilder, so the player's
	/// body drives this element.
	/// </summary>
	public bool isPlayer
	{
		get { return m_fPlayer; }
		set
		{
			if (value == m_fPlayer)
				return;
			m_fPlayer = value;
			if (m_bodybuilder != null)
			{
				if (m_bodybuilder.bodyctrlScript == this)
					m_bodybuilder.bodyctrlScript = null;
				if (m_bodybuilder.rootTransform == transform)
					m_bodybuilder.rootTransform = null;
				m_bodybuilder = null;
			}
			if (!m_fPlayer)
				return;

			PlayerController playerController = PlayerController.instance;
			if (playerController == null)
				return;

			m_bodybuilder = playerController.bodybuilder;
			m_bodybuilder.bodyctrlScript = this;
		}
	}

	/// <summary>
	/// Clearing isPlayer here releases the player's BodyBuilder so it no longer calls back into a
	/// destroyed element.
	/// </summary>
	void OnDestroy()
	{
		isPlayer = false;
	}

	/// <summary>
	/// Recomputes the shootable rectangle from every visible child sprite. Hidden bones are
	/// skipped. The extent starts at the transform position, so the rectangle always contains it.
	/// </summary>
	private void UpdateShootableBounds()
	{
		Vector3 min = transform.position;
		Vector3 max = min;
		foreach (SpriteRenderer sprend in GetComponentsInChildren<SpriteRenderer>())
		{
			if (sprend.sprite == null || sprend.GetComponent<Puppet2D_HiddenBone>() != null)
				continue;
			Sprite sprite = sprend.sprite;
			Rect r = sprite.textureRect;
			Vector2 min2 = (-sprite.pivot + sprite.textureRectOffset) / sprite.pixelsPerUnit;
			Vector2 max2 = min2 + (r.max - r.min) / sprite.pixelsPerUnit;

			Transform trans = sprend.transform;
			// Corners by index: 0 = (min,min), 1 = (max,min), 2 = (max,max), 3 = (min,max); i % 3
			// == 0 selects min x for indices 0 and 3.
			for (int i = 0; i < 4; i++)
			{
				Vector2 v;
				v.x = (i % 3) == 0 ? min2.x : max2.x;
				v.y = (i >= 2) ? max2.y : min2.y;
				Vector3 posWorld = trans.TransformPoint(v);
				min = Vector3.Min(min, posWorld);
				max = Vector3.Max(max, posWorld);
			}
		}

		// World extents are converted into the shootable's local space and stored as a four-point
		// polygon in the same corner order.
		Transform transBounds = m_shootableBounds.transform;
		Vector2 posLocalMin = transBounds.InverseTransformPoint(min);
		Vector2 posLocalMax = transBounds.InverseTransformPoint(max);
		m_shootableBounds.SetPoly(new Vector2[]{ posLocalMin, new Vector2(posLocalMax.x, posLocalMin.y), posLocalMax, new Vector2 (posLocalMin.x, posLocalMax.y) });
	}

	private float m_dTUpdateShootableBounds;
	/// <summary>
	/// Refreshes the shootable rectangle about once per second of world time; the clock skips while
	/// paused. The first delay is randomized in FInit so many elements do not refresh on the same
	/// frame.
	/// </summary>
	public void Update()
	{
		if (ClockState.IsPaused(ClockState.Clock.World))
			return;
		if (m_shootableBounds != null)
		{
			m_dTUpdateShootableBounds -= ClockState.Dt(ClockState.Clock.World);
			if (m_dTUpdateShootableBounds <= 0)
			{
				m_dTUpdateShootableBounds = 1.0f;
				UpdateShootableBounds();
			}
		}
	}

	/// <summary>
	/// Always false, so the BodyBuilder is expected to drive this element through UpdateInactive.
	/// Reaching UpdateActive logs an error before doing the shared work.
	/// </summary>
	public bool FWantsActive(BodyBuilder bb)
	{
		return false;
	}

	public void UpdateActive(BodyBuilder bb)
	{
		Debug.LogError("Element [" + (element == null ? name : element.ToString()) + "] is \"active\" updating its BodyBuilder, but doesn't have anything to do.");
		UpdateAlways(bb);
	}

	public void UpdateInactive(BodyBuilder bb)
	{
		// A player element follows the player's BodyBuilder root, which then feeds the write-back
		// in UpdateAlways.
		if (isPlayer)
			transform.position = bb.rootTransform.position;
		UpdateAlways(bb);
	}

	private Vector3 m_posUpdateLast;
	/// <summary>
	/// Acts only when the position moved more than 0.001 units (squared distance 1e-6) since the
	/// last write. It then writes x back to the record, re-encodes z (see FInit) and, for elements
	/// with a collider, tells PathMesh an obstacle moved.
	/// </summary>
	private void UpdateAlways(BodyBuilder bb)
	{
		bool fChanged = false;

		Vector3 posCurrent = transform.position;
		if ((posCurrent - m_posUpdateLast).sqrMagnitude > 1e-6)
		{
			fChanged = true;
			m_posUpdateLast = posCurrent;
		}

		if (fChanged)
		{
			if (element != null)
			{
				Vector3 pos = transform.position;
				element.SetInt("x", (int)pos.x);
				int iDoor = element.GetInt("z", 0, false);
				// z is re-encoded only when the stored value is a depth row in 0..256;
				// below-ground and back-wall encodings are left as they are.
				if (iDoor >= 0 && iDoor <= 256)
				{
					// Inverse of FInit's z * 1.5. Example: world z 150 stores 100. A row of 0 or
					// less instead stores the negated height, matching FInit's below-zero
					// encoding.
					int iPosition = (int)(pos.z / 1.5f);
					if (iPosition <= 0)
						element.SetInt("z", -(int)pos.y);
					else if (iPosition < 256)
						element.SetInt("z", iPosition);
					else
					{
						element.SetInt("z", iPosition);
					}
				}
			}

			if (m_collider != null)
				PathMesh.OnObstacleMoved();
		}
	}

	/// <summary>
	/// Alpha goes to the BodyBuilder when one is linked, else to the visual object; with neither it
	/// does nothing.
	/// </summary>
	private void UpdateAlpha()
	{
		if (m_bodybuilder != null)
		{
			m_bodybuilder.SetAlpha(m_uAlpha);
			return;
		}
		if (m_gobjVisual != null)
		{
			m_gobjVisual.SetAlpha(m_uAlpha);
			return;
		}
	}

	/// <summary>
	/// Builds or refreshes the element from its record. Returns true only when a full build
	/// completes past the condition and empty-content checks; refreshes, disables and skipped
	/// elements return false. Prefab, asset and script keys switch to their "used" variants once
	/// the player has used this element.
	/// </summary>
	public bool FInit(MWaa.MElement e)
	{
		element = e;
		if (e.GetBool(KEY_FORCE_DISABLE, false))
		{
			Destroy();
			return false;
		}
		
		// Clear out shootable callbacks so prefabs can register new ones.
		foreach (Shootable s in GetComponentsInChildren<Shootable>())
			s.ClearCallbacks();

		int grid = e.GetInt("x", 0, false);

		int z = e.GetInt("z");

		// z selects one of three encodings. Negative z puts the element at depth 0, raised by -z.
		// Values 0..256 are depth rows, each 1.5 world units deep, so 100 gives z 150. Values
		// above 256 sit on the back wall at depth 384, raised by z - 256, so 300 gives height 44.
		// Below-ground and back-wall elements default to no clipping and no shadow and drop the
		// sprite y offset.
		float flGridZ, gridyBonus;
		float h = WorldConstants.ELEMENT_SPRITE_Y_OFFSET;
		bool fNoClipDefault = false;
		bool fNoShadowDefault = false;
		if (z < 0)
		{
			flGridZ = -z;
			gridyBonus = 0;
			h = 0;
			fNoClipDefault = true;
			fNoShadowDefault = true;
		}
		else if (z <= 256)
		{
			flGridZ = 0;
			gridyBonus = z * 1.5f;
		}
		else
		{
			gridyBonus = 384f;
			flGridZ = z - 256;
			h = 0;
			fNoClipDefault = true;
			fNoShadowDefault = true;
		}
		Vector3 pos = new Vector3(grid, 0, gridyBonus);

		// Check if we need to update the element.
		transform.position = pos;
		m_posUpdateLast = transform.position;
		bool fCondition = true;
		string strCondition = e.GetString("condition", null);
		if (!string.IsNullOrEmpty(strCondition))
		{
			int condition = MExpression.Evaluate(strCondition);
			fCondition = (condition != 0);
		}
		bool fFloorDecal = e.GetBool("floordecal", false);
		if (fFloorDecal)
		{
			fNoClipDefault = true;
			fNoShadowDefault = true;
		}
		// Used state is looked up by the record's "waaid.id" key.
		bool fUsed = (MPlayer.instance.IsUsed(e.waaid + "." + e.id));
		bool fClip = e.GetBool("noclip", false);
		// An explicit "noclip" key overrides the default from the z encoding and the floor-decal
		// flag.
		bool fNoClip = e.HasKey("noclip") ? fClip : fNoClipDefault;
		float uAlpha = Mathf.Clamp01(e.GetFloat("alpha", 1));
		bool fFlip = e.GetBool("flip", false);

		// Nothing structural changed, so only clipping removal, alpha and flip are refreshed. A
		// failed condition tears the object down instead.
		if (m_fInitted && m_version == e.version && fUsed == m_fUsed && fCondition == m_fCondition)
		{
			if (!m_fCondition)
				Destroy();
			else
			{
				if (fNoClip && m_collider != null)
					Destroy(m_collider.gameObject);
				if (uAlpha != m_uAlpha)
				{
					m_uAlpha = uAlpha;
					UpdateAlpha();
				}
				SetFlipped(fFlip);
			}
			return false;
		}
		m_uAlpha = uAlpha;
		Destroy();
		m_fInitted = true;
		m_version = e.version;
		m_fUsed = fUsed;
		m_fCondition = fCondition;

		isFloorDecal = fFloorDecal;
		isDoor = e.GetBool("door", false);
		isBackWall = (z > 256);

		if (!fCondition)
			return false;

		string prefab = e.GetString(fUsed ? "usedprefab" : "prefab");
		string strAsset = e.GetString(fUsed ? "usedasset" : "asset");
		script = e.GetString(fUsed ? "scriptused" : "script");
		// With no prefab, asset or script, a no-clip or already used element has nothing to show
		// or block, so it stays empty.
		if (string.IsNullOrEmpty(prefab) && string.IsNullOrEmpty(strAsset) && string.IsNullOrEmpty(script))
		{
			if (fNoClip || fUsed)
				return false;
		}

		Vector3 posMin = pos;
		Vector3 posMax = posMin + new Vector3(1, 1, 1);
		bool fSuccess = false;
		// The tilt comes from the camera unless "notilt" sets 0; floor decals lie flat at 90
		// degrees.
		m_degTilt = Waa.instance.cameraTilt;
		if (e.GetBool("notilt", false))
			m_degTilt = 0;
		else if (fFloorDecal)
			m_degTilt = 90;
		// float.MinValue marks "floatheight" as absent; when present it replaces the height from
		// the z encoding.
		float floatHeight = e.GetFloat("floatheight", float.MinValue, false);
		bool fFloat = floatHeight != float.MinValue;
		if (!string.IsNullOrEmpty(prefab))
		{
			GameObject goPrefab = Resources.Load<GameObject>("prefabs/" + prefab);
			if (goPrefab != null)
			{
				GameObject prop = Instantiate(goPrefab);
				if (prop != null)
				{
					fSuccess = true;
					Transform trans = prop.transform;
					trans.SetParent(transform, false);
					trans.eulerAngles = Vector3.right * m_degTilt;
					// The offset runs along the tilted up axis, so height follows the tilted plane
					// rather than world y.
					trans.localPosition = trans.up * (fFloat ? floatHeight : flGridZ);
					h = 0;
					Bounds bounds = new Bounds(trans.position, Vector3.zero);
					// The footprint covers only visible sprites; puppet rig helpers and sprites on
					// the "controls" and "bones" layers are left out so they do not widen it.
					foreach (var sprend in prop.GetComponentsInChildren<SpriteRenderer>())
					{
						if (sprend.sprite == null || sprend.sortingLayerName == "controls" || sprend.sortingLayerName == "bones" ||
							sprend.GetComponent<Puppet2D_HiddenBone>() != null || sprend.GetComponent<Puppet2D_SplineControl>() != null || 
							sprend.GetComponent<Puppet2D_ParentControl>() != null)
							continue;
						Bounds boundsOther = sprend.bounds;
						bounds.Encapsulate(boundsOther);
					}

					posMin = bounds.min;
					posMax = bounds.max;

					foreach (var control in prop.GetComponentsInChildren<Puppet2D_GlobalControl>())
						control.SetControlsVisibility(false);

					m_gobjVisual = prop;
					// A BoxCollider shipped with the prefab is reused, and no collider is
					// generated for it later.
					m_collider = prop.GetComponentInChildren<BoxCollider>();
				}
			}
		}
		SpriteRenderer rendFloorDecal = null;
		if (!fSuccess && !string.IsNullOrEmpty (strAsset))
		{
			string asset = SpriteLoader.StrStripSpriteName(strAsset);
			Sprite sprite = null;
			// An asset name starting with "none" (any case) with a length of 4 or 8 loads no
			// sprite, so the element falls back to the invisible path.
			if (!asset.StartsWith("none", StringComparison.CurrentCultureIgnoreCase) || (asset.Length != 8 && asset.Length != 4))
				sprite = SpriteLoader.SpriteForName(asset);
			if (sprite != null)
			{
				fSuccess = true;
				int crop = element.GetInt(KEY_SPRITE_CROP, int.MinValue, false);
				if (crop != int.MinValue)
				{
					// Out-of-range crop values are clamped to 0..100 before cropping.
					if (crop < 0 || crop > 100)
					{
						crop = Mathf.Clamp(crop, 0, 100);						
					}
					sprite = SpriteLoader.SprCrop(sprite, crop);
				}

				GameObject obj = new GameObject(sprite.name);
				SpriteRenderer rendSprite = obj.AddComponent<SpriteRenderer>();
				rendSprite.sprite = sprite;
				Color color = rendSprite.color;
				color.a = m_uAlpha;
				rendSprite.color = color;

				// Footprint width is the sprite's pixel width in world units. Only floor decals
				// also take depth from the sprite height, since they lie flat.
				posMax.x = posMin.x + sprite.rect.width / sprite.pixelsPerUnit;
				if (fFloorDecal)
					posMax.z = posMin.z + sprite.rect.height / sprite.pixelsPerUnit;

				Transform trans = obj.transform;
				trans.SetParent(transform);
				trans.eulerAngles = Vector3.right * m_degTilt;
				trans.localPosition = trans.up * (fFloat ? floatHeight : flGridZ + h);
				m_gobjVisual = obj;
				rendFloorDecal = rendSprite;
			}
		}

		// The "lightsource" value is "x,y,radius"; fields that fail to parse keep 0 or -1, and the
		// light's own radius is replaced only when the parsed radius is positive.
		string lightsource = element.GetString("lightsource");
		if (lightsource != null)
		{
			string[] rgstr = lightsource.Split(MData.COMMA_DELIMITER);
			Vector3 posLight = Vector3.zero;
			float r = -1.0f;
			if (rgstr.Length > 0 && !float.TryParse(rgstr[0], out posLight.x))
			{ }
			if (rgstr.Length > 1 && !float.TryParse(rgstr[1], out posLight.y))
			{ }
			if (rgstr.Length > 2 && !float.TryParse(rgstr[2], out r))
			{ }

			GameObject goLight = new GameObject("lightsource", typeof(LightSource));
			LightSource l = goLight.GetComponent<LightSource>();
			if (r > 0)
				l.radius = r;
			Transform transLight = goLight.transform;
			// The offset is local to the visual when there is one; otherwise it is raised by the
			// element's height and converted from the root transform.
			if (m_gobjVisual != null)
				posLight = m_gobjVisual.transform.TransformPoint(posLight);
			else
			{
				posLight.y += (fFloat ? floatHeight : flGridZ);
				posLight = transform.TransformPoint(posLight);
			}
			transLight.SetParent(transform, false);
			transLight.position = posLight;
		}

		if (!fSuccess)
		{
			// With no visual built, an element marked noclip and without a script is left empty.
			if (fClip && string.IsNullOrEmpty(script))
				return false;

			// Footprint size falls back to the "width" and "height" keys; height is in grid rows,
			// hence the factor 1.5.
			posMax.x = posMin.x + element.GetFloat("width", posMax.x, false);
			posMax.z = posMin.z + element.GetFloat("height", posMax.z, false) * 1.5f;

			if (m_gobjVisual == null)
			{
				m_gobjVisual = new GameObject(element.id);
				Transform transObj = m_gobjVisual.transform;
				transObj.SetParent(transform);
				transObj.eulerAngles = Vector3.right * m_degTilt;
				transObj.localPosition = transObj.up * (fFloat ? floatHeight : flGridZ + h);
			}
		}

		// widthLeft is how far the footprint extends left of the transform pivot; SetFlipped and
		// the BodyBuilder's xCenter use it.
		width = posMax.x - posMin.x;
		height = posMax.z - posMin.z;
		widthLeft = pos.x - posMin.x;

		// Floor decals default to a stretch of 2 on y.
		float stretchDefZ = isFloorDecal ? 2.0f : 1.0f;
		Vector3 scale = new Vector3(1.0f, e.GetFloat("stretchy", stretchDefZ, false), e.GetFloat("stretchz", 1.0f, false));

		if (fSuccess)
		{
			DepthSortingElement dse = m_gobjVisual.GetComponentInChildren<DepthSortingElement>();
			if (dse == null)
			{
				dse = m_gobjVisual.AddComponent<DepthSortingElement>();
				dse.depthGroup = isFloorDecal ? DepthSortingElement.DepthGroup.FloorElements : (isBackWall ? DepthSortingElement.DepthGroup.BackWallElements : DepthSortingElement.DepthGroup.Elements);
				dse.retainZ = true;
				dse.alwaysUpdate = true;
			}
			Transform trans = m_gobjVisual.transform;
			trans.localScale = Vector3.Scale(trans.localScale, scale);

			bool fShadow = !e.GetBool(KEY_NO_SHADOW, fNoShadowDefault);
			// Shadows are only spawned in dark scenes. Each caster is centered at half the width
			// and lowered by the sprite y offset.
			if (Waa.instance.isDark)
			{
				if (fShadow)
				{

					// spawn shadows
					ShadowGroup sg = new GameObject("shadow_group", typeof(ShadowGroup)).GetComponent<ShadowGroup>();
					Transform o = sg.transform;
					o.SetParent(transform, false);

					if (Waa.instance.meshShadowPrefab != null)
					{
						foreach (var mr in GetComponentsInChildren<MeshRenderer>())
						{
							MeshShadowCaster s = Instantiate(Waa.instance.meshShadowPrefab);
							s.gameObject.name = mr.gameObject.name + "shadow";
							s.sourceMesh = mr;
							s.transform.SetParent(o, false);
							s.transform.localPosition = (Vector3.right * width * 0.5f) - (Vector3.up * WorldConstants.ELEMENT_SPRITE_Y_OFFSET);
							sg.AddShadow(s);
						}
					}

					if (Waa.instance.skinnedShadowPrefab != null)
					{
						foreach (var smr in GetComponentsInChildren<SkinnedMeshRenderer>())
						{
							SkinnedShadowCaster s = Instantiate(Waa.instance.skinnedShadowPrefab);
							s.gameObject.name = smr.gameObject.name + "shadow";
							s.sourceMesh = smr;
							s.transform.SetParent(o, false);
							s.transform.localPosition = (Vector3.right * width * 0.5f) - (Vector3.up * WorldConstants.ELEMENT_SPRITE_Y_OFFSET);
							sg.AddShadow(s);
						}
					}


					if (Waa.instance.spriteShadowPrefab != null)
					{
						foreach (var sprend in GetComponentsInChildren<SpriteRenderer>())
						{
							SpriteShadowCaster s = Instantiate(Waa.instance.spriteShadowPrefab);
							s.gameObject.name = sprend.gameObject.name + "_shadow";
							s.sourceSprite = sprend;
							s.transform.SetParent(o, false);
							s.transform.localPosition = (Vector3.right * width * 0.5f) - (Vector3.up * WorldConstants.ELEMENT_SPRITE_Y_OFFSET);
							sg.AddShadow(s);
						}
					}
				}
			}
		}

		m_fExtendForward = e.GetBool("extendforward", false);
		m_fExtendBack = e.GetBool("extendback", false);

		// A collider is generated only when clipping is on and no prefab supplied one; a trigger
		// is generated whenever a script exists.
		bool fCreateCollider = !fNoClip && m_collider == null;
		bool fCreateTrigger = !string.IsNullOrEmpty(script);
		if (fCreateCollider || fCreateTrigger)
		{
			// The footprint is scaled about the pivot. For flat floor decals the y and z stretch
			// factors are swapped, since their local axes are turned by the 90-degree tilt.
			Vector3 sminClip = posMin - pos;
			sminClip.x *= scale.x;
			sminClip.y *= isFloorDecal ? scale.z : scale.y;
			sminClip.z *= isFloorDecal ? scale.y : scale.z;

			Vector3 smaxClip = posMax - pos;
			smaxClip.x *= scale.x;
			smaxClip.y *= isFloorDecal ? scale.z : scale.y;
			smaxClip.z *= isFloorDecal ? scale.y : scale.z;

			Vector3 smin = pos + sminClip;
			Vector3 smax = pos + smaxClip;
			bool fDoorFacingForward = false;

			// Door depth depends on placement. Near the back (max z of 379 or more) it reaches
			// past the 384 wall; near the front (min z below 10) it gains 15 units and is marked
			// forward-facing. Otherwise it ends at the pivot. Non-doors get 5 units behind and 10
			// in front. Extend flags push an edge to 385 or -1.
			if (isDoor)
			{
				if (m_fExtendBack || smax.z >= 379f)
					smax.z = 385f;
				else if (smin.z < 10)
				{
					smax.z = smax.z + 15;
					fDoorFacingForward = true;
				}
				else
					smax.z = pos.z;

				if (m_fExtendForward || smin.z < 10)
					smin.z = -1f;
				else
					smin.z = smin.z - 15;
			}
			else
			{
				if (m_fExtendBack)
					smax.z = 385f;
				else
					smax.z = smax.z + 5;
				if (m_fExtendForward)
					smin.z = -1f;
				else
					smin.z = smin.z - 10;
			}
			// The box always reaches at least 1 unit below ground.
			smin.y = Mathf.Min(smin.y, -1f);

			Vector3 posCenter, posSize;
			// A prefab's own collider supplies the local center and size, so the trigger below
			// matches it.
			if (m_collider != null)
			{
				posCenter = m_collider.center;
				posSize = m_collider.size;
			}
			else
			{
				posCenter = (smin + smax) * 0.5f - pos;
				posSize = smax - smin;
			}

			if (fCreateCollider)
			{
				GameObject goCollider = new GameObject("collider", typeof(BoxCollider));
				Transform transCollider = goCollider.transform;
				transCollider.SetParent(transform, false);
				transCollider.localScale = scale;
				m_collider = goCollider.GetComponent<BoxCollider>();
				goCollider.layer = WorldConstants.COLLIDER_LAYER;
				m_collider.center = posCenter;
				m_collider.size = posSize;
			}
			if (fCreateTrigger)
			{
				GameObject goTrigger = new GameObject("trigger", typeof(BoxCollider));
				Transform transTrigger = goTrigger.transform;
				transTrigger.SetParent(transform, false);
				transTrigger.localScale = scale;
				m_trigger = goTrigger.GetComponent<BoxCollider>();
				m_trigger.isTrigger = true;

				float proximity = e.GetFloat("proximity", 0);
				// The trigger grows beyond the body by (10 + proximity) * 2 in x and 1.5 times
				// that in z. With proximity 0 that is 20 and 30.
				float zFacingBonus = (10f + proximity) * 2;

				// Shift trigger by scale.
				Vector3 posTriggerCenter = Vector3.Scale(posCenter, scale);
				Vector3 posTriggerSize = Vector3.Scale(posSize, scale) + new Vector3(zFacingBonus, 0, zFacingBonus * 1.5f);
				if (isDoor)
				{
					// Doors keep only half of the z growth, 15 of the 30 at proximity 0, and the
					// box is shifted by half its depth toward the door's facing side.
					posTriggerSize.z = posTriggerSize.z - zFacingBonus * 1.5f * 0.5f;
					if (fDoorFacingForward)
						posTriggerCenter.z = posTriggerSize.z * 0.5f;
					else
						posTriggerCenter.z = -posTriggerSize.z * 0.5f;
				}

				m_trigger.center = posTriggerCenter;
				m_trigger.size = posTriggerSize;
				
				// Shootable area rules: a floor decal copies its sprite mesh, an invisible element
				// gets a rectangle of "shootableheight" (default 125), and any other visual gets a
				// rectangle refreshed from its sprites by Update.
				if (GetComponentInChildren<Shootable>() == null)
				{
					if (rendFloorDecal != null)
					{
						Sprite sprite = rendFloorDecal.sprite;
						ushort[] rgusTriangles = sprite.triangles;

						if (rgusTriangles.Length >= 3)
						{
							GameObject goShootable = new GameObject("shootable_" + e.id, typeof(Shootable));
							Shootable shootable = goShootable.GetComponent<Shootable>();
							Transform transShootable = goShootable.transform;
							Transform transCopyFrom = rendFloorDecal.transform;
							transShootable.SetParent(transform, false);
							transShootable.localPosition = transCopyFrom.localPosition;
							transShootable.localEulerAngles = transCopyFrom.localEulerAngles;
							shootable.SetTriangles(sprite.vertices, rgusTriangles, transCopyFrom.localScale);
						}
					}
					else if (!fSuccess)
					{
						GameObject goShootable = new GameObject("shootable_" + e.id, typeof(Shootable));
						Shootable shootable = goShootable.GetComponent<Shootable>();
						Transform transShootable = goShootable.transform;
						transShootable.SetParent(transform, false);

						float yHeight = element.GetInt("shootableheight", 125, false);

						Vector2[] rgpointsShootable = new Vector2[4];
						float xHalf = posSize.x * 0.5f;
						rgpointsShootable[0] = new Vector2(posCenter.x - xHalf, 0);
						rgpointsShootable[1] = new Vector2(posCenter.x + xHalf, 0);
						rgpointsShootable[2] = new Vector2(posCenter.x + xHalf, yHeight);
						rgpointsShootable[3] = new Vector2(posCenter.x - xHalf, yHeight);
						shootable.points = rgpointsShootable;
					}
					else
					{
						GameObject goShootable = new GameObject("shootable_" + e.id, typeof(Shootable));
						Transform transShootable = goShootable.transform;
						transShootable.SetParent(transform, false);
						m_shootableBounds = goShootable.GetComponent<Shootable>();
						m_dTUpdateShootableBounds = UnityEngine.Random.Range(0f, 1f);
						UpdateShootableBounds();
					}
				}
			}
		}

		SetFlipped(fFlip);

		// Linking here also lets the BodyBuilder read the record; xCenter is the footprint center
		// relative to the pivot.
		m_bodybuilder = bodybuilderEnsure;
		if (m_bodybuilder != null)
		{
			m_bodybuilder.bodyctrlScript = this;
			m_bodybuilder.rootTransform = transform;
			m_bodybuilder.xCenter = width * 0.5f - widthLeft;
			m_bodybuilder.ConfigureFromData(element);
		}

		Vector3 posSoundCenter = posMin;
		posSoundCenter.x = (posMin.x + posMax.x) * 0.5f;

		// Checks the keys "ambientsound", then "ambientsound0" through "ambientsound5", placing
		// each sound at the footprint's horizontal center.
		for (int i = -1; i < 6; i++)
			AddSound(i >= 0 ? i.ToString() : string.Empty, posSoundCenter);

		if (m_uAlpha < 1)
			UpdateAlpha();

		return true;
	}

	/// <summary>
	/// Reads an optional non-integer part name at iStr0, then up to three integers into x, y and z
	/// of the offset. Example: ["hand","1","2"] from 0 gives part "hand" and offset (1, 2, default
	/// z). A non-integer after the first position logs an error and stops parsing.
	/// </summary>
	private void ParsePartAndOffset(string strKey, string[] aStr, int iStr0, out string strPart, out Vector3 dPosOffset, Vector3 dPosDefault)
	{
		strPart = null;
		dPosOffset = dPosDefault;
		if (aStr == null || iStr0 >= aStr.Length)
			return;

		for (int iStart = iStr0, i = iStr0; i < aStr.Length && i - iStart < 3; i++)
		{
			int val;
			if (!int.TryParse(aStr[i], out val))
			{
				if (i == iStr0)
				{
					strPart = aStr[i];
					iStart++;
				}
				else
				{
					MEvalContext.LogErrorStatic("element prop [" + strKey + "] expects an integer in parameter " + (i + 1) + ", got [" + aStr[i] + ".");
					break;
				}
			}
			else
				dPosOffset[i - iStart] = val;
		}
	}

	private bool m_fFlipped;
	/// <summary>
	/// Mirrors by negating the root x scale. Children are then shifted by width - 2 * widthLeft so
	/// the visual stays over the same footprint. Example: width 10 and widthLeft 2 shift children
	/// by -6 when flipping and +6 when unflipping. Puppet global controls are mirrored and toggled
	/// too.
	/// </summary>
	public void SetFlipped(bool fFlipped)
	{
		if (fFlipped == m_fFlipped)
			return;

		m_fFlipped = fFlipped;

		Vector3 scale = transform.localScale;
		scale.x = -scale.x;
		transform.localScale = scale;

		Vector3 posSwap = Vector3.right * (width - 2 * widthLeft);
		if (m_fFlipped)
			posSwap = -posSwap;

		if (m_trigger != null)
		{
			Vector3 size = m_trigger.size;
			size.x = -size.x;
			m_trigger.size = size;
		}
		if (m_collider != null)
		{
			Vector3 size = m_collider.size;
			size.x = -size.x;
			m_collider.size = size;
		}
		for (int i = transform.childCount - 1; i >= 0; i--)
		{
			Transform trans = transform.GetChild(i);
			trans.localPosition = trans.localPosition + posSwap;
		}
		foreach (var pupControl in GetComponentsInChildren<Puppet2D_GlobalControl>())
		{
			scale = pupControl.transform.localScale;
			scale.x = -scale.x;
			pupControl.transform.localScale = scale;

			pupControl.flip = !pupControl.flip;
		}
	}

	[SerializeField]
	private GameObject m_gobjVisual;

	[SerializeField]
	private BodyBuilder m_bodybuilder;

	[SerializeField]
	private SoundSource m_sndsrc;

	[SerializeField]
	private BoxCollider m_collider;
	[SerializeField]
	private BoxCollider m_trigger; // for inside-the-world collisions

	/// <summary>
	/// Set only for elements whose shootable rectangle tracks their sprites; a non-null value
	/// enables the periodic refresh in Update.
	/// </summary>
	[SerializeField]
	private Shootable m_shootableBounds;

	private float m_degTilt;

	public void AddProp(string strKey, string strProp)
	{ bodybuilderEnsure.AddProp(strKey, strProp); }
	public void AddDecal(string strKey, string strDecal)
	{ bodybuilderEnsure.AddDecal(strKey, strDecal); }
	public void RemoveProp(string strKey)
	{ bodybuilderEnsure.RemoveProp(strKey); }
	public void AddParticleEmitter(string strName, string strEmitter, bool fUnspawnOnUntrigger)
	{ bodybuilderEnsure.AddParticleEmitter(strName, strEmitter, fUnspawnOnUntrigger); }

	/// <summary>
	/// The sound value is "name" or "name,range"; an unparsable or missing range means 256, and a
	/// value with more than two fields is skipped. Volume comes from the matching "ambientvolume"
	/// key, defaulting to 1.
	/// </summary>
	private void AddSound(string strSuffix, Vector3 posCenter)
	{
		string strKey = KEY_SOUND_NAME_PREFIX + strSuffix;
		string strSound = element.GetString(strKey, null, false);
		if (strSound == null)
			return;
		string[] rgstr = strSound.Split(new char[] { ',' });
		if (rgstr.Length < 1 || rgstr.Length > 2)
			return;
		float range = 256f;
		if (rgstr.Length > 1 && !float.TryParse(rgstr[1], out range))
			range = 256f;
		float volume = element.GetFloat(KEY_SOUND_VOLUME_PREFIX + strSuffix, 1.0f, false);
		bodybuilderEnsure.AddSound(rgstr[0], posCenter, range, volume);
	}
	
	public void PlaySoundPositional(string strName, float gVolume, float gPitch, bool fPauseWithWorldClock)
	{
		// The positional sound source is created on first use and then reused.
		if (m_sndsrc == null)
		{
			m_sndsrc = new GameObject ("soundsource", typeof(SoundSource)).GetComponent<SoundSource> ();
			m_sndsrc.transform.SetParent(transform, false);
		}
		m_sndsrc.PlaySoundPositional(strName, gVolume, gPitch, fPauseWithWorldClock);
	}

	public void ResetAnimationState(bool fIsQueued)
	{ bodybuilderEnsure.ResetAnimationState(fIsQueued); }
	public bool FTryTriggerAnimation(string strAnim, bool fIsQueued, bool fSnap)
	{
		// Queued animations get an id that includes this object's instance id, keeping it distinct
		// from other elements; unqueued ones pass null.
		string strAnimId = fIsQueued ? (strAnim + "_" + gameObject.GetInstanceID()) : null;
		return bodybuilderEnsure.FTryTriggerAnimation(strAnim, strAnimId, fSnap);
	}
	public bool FTryIdle(string strAnim)
	{ return bodybuilderEnsure.FTryIdle(strAnim); }
	public void TeleportTo(Vector2 pos, bool fIsQueued)
	{
		Vector3 v;
		v.x = pos.x;
		v.y = 0;
		// Grid y is converted to world depth with the same factor of 1.5 that FInit uses for z
		// rows.
		v.z = pos.y * 1.5f;
		bodybuilderEnsure.TeleportTo(v, fIsQueued);
	}
	public void MoveTo(Vector2 pos, float sv, string strAnim, bool fIsQueued)
	{
		string strMoveId = null;
		// Queued moves get an id built from the object's name and instance id; unqueued moves pass
		// null.
		if (fIsQueued)
			strMoveId = "element_move_ " + gameObject.name + "_" + gameObject.GetInstanceID();
		Vector3 v;
		v.x = pos.x;
		v.y = 0;
		v.z = pos.y * 1.5f;
		bodybuilderEnsure.MoveTo(v, sv, strAnim, strMoveId);
	}
}
