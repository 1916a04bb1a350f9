/*
 * Moves the player character from held keys and from queued move requests, using a state machine
 * that UpdateActive advances once per body-builder update. RequestMoveToPoint and
 * RequestMoveToElement only record a target. The state loop later consumes it, builds a path on
 * entering PathFind and steps along it in PathWalk, while keys produce Walk deltas. Each frame's
 * delta is limited, clamped to the play area and applied to the transform, which also sets the
 * walk animation and facing. Touching an element's trigger runs its script and records that
 * trigger's bounds, so the same script is not restarted until the player has stepped off.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class PlayerController : MonoBehaviour, IBodyBuilderController
{
	/// <summary>
	/// World-clock seconds; a new request close to the current path target within this interval is
	/// ignored by FGetPathFindTarget.
	/// </summary>
	const float MIN_REPATH_INTERVAL = 0.1f;
	/// <summary>
	/// A request nearer than this to the previous path target counts as the same target, and
	/// TryToSkipMoveRequest drops a point request once the player is this close horizontally.
	/// </summary>
	const float MIN_REPATH_DISTANCE = 1.0f;

	/// <summary>
	/// Set in Awake and nulled in OnDestroy, so with several controllers it holds whichever awoke
	/// last.
	/// </summary>
	public static PlayerController instance
		{ get; private set; }

	public string lanternPrefabName;
	public Sprite defaultHatSprite;
	public Collider objectTrigger;

	/// <summary>
	/// Keyboard z motion is multiplied by this, and path lengths divide z by it, so path walking
	/// covers z at the same scaled speed as key walking.
	/// </summary>
	public float verticalSpeedMultiplier = 2.0f;
	/// <summary>
	/// x is the width used for left and right edge clamping; y is the depth along z used for z
	/// clamping and the gizmo.
	/// </summary>
	public Vector2 playerSize = new Vector2(33.0f, 10.0f);
	public BodyBuilderPlayer bodybuilder { get; private set; }

	public const float debugSpeedBoost = 3.0f;

	Puppet2D_GlobalControl m_puppet;
	Collider m_collider;

	/// <summary>
	/// Non-null while the player is still inside the trigger whose script last ran; UpdateAlways
	/// clears it on exit, and TryTriggerElement uses it to avoid re-running a still-active script.
	/// </summary>
	string m_idLastScriptTrigger;
	Vector3 m_posMinLastScriptTrigger;
	Vector3 m_posMaxLastScriptTrigger;

	/// <summary>
	/// Transitions are chosen in UpdateActive; SetState runs the exit and entry side effects.
	/// </summary>
	enum State
	{
		Nil,
		AutoIdle,
		Stand,
		Walk,
		PathFind,
		PathWalk,
		Hidden,
	}

	State m_state;

	Vector3 m_deltaPosWalk;

	/// <summary>
	/// Last accepted path target, its element and world time; FGetPathFindTarget compares new
	/// requests against these.
	/// </summary>
	Vector3 m_posPathFindTarget;
	Element m_elementPathFindTarget;
	double m_tPathFindTarget;
	WolPath m_path;
	/// <summary>
	/// Distance already travelled along m_path in the same z-scaled units as m_path.length; reset
	/// on entering PathWalk.
	/// </summary>
	float m_gPathWalk;
	Vector3 m_deltaPosPathWalk;

	/// <summary>
	/// Pending request, consumed by FGetPathFindTarget or cleared by TryToSkipMoveRequest and
	/// CancelMoveRequest.
	/// </summary>
	bool m_fMoveRequested;
	Vector3 m_posMoveRequested;
	Element m_elementMoveRequested;

	void Awake()
	{
		instance = this;
	}

	// Use this for initialization
	void Start()
	{
		m_puppet = GetComponentInChildren<Puppet2D_GlobalControl>();
		bodybuilder = GetComponentInChildren<BodyBuilderPlayer>();
		m_collider = GetComponent<Collider>();
		if (m_puppet != null)
			m_puppet.transform.eulerAngles = Vector3.right * 12.0f;
		else
			transform.eulerAngles = Vector3.right * 12.0f;

		if (bodybuilder != null)
		{
			bodybuilder.bodyctrlUser = this;
			bodybuilder.rootTransform = transform;
		}
	}

	void OnDestroy()
	{
		instance = null;
	}

	void Update()
	{
		// Only reacts to the hide flag here; movement runs in UpdateActive. Entering Hidden
		// deactivates the body builder object, and clearing the flag returns to AutoIdle. Because
		// of the pause check, hide changes wait while the world clock is paused.
		if (ClockState.IsPaused(ClockState.Clock.World))
			return;

		if (Waa.instance == null || !Waa.instance.hidePlayer)
		{
			if (m_state == State.Hidden)
				SetState(State.AutoIdle);
		}
		else
		{
			SetState(State.Hidden);
			return;
		}
	}

	public bool FWantsActive(BodyBuilder bb)
	{
		return true;
	}

	/// <summary>
	/// No movement while paused; a triggered dialog drops to AutoIdle, which cancels any pending
	/// request.
	/// </summary>
	public void UpdateActive(BodyBuilder bb)
	{
		// Freeze player movement updates when paused.
		if (ClockState.IsPaused(ClockState.Clock.World))
		{
			if (Dialog.instance.isTriggered)
				SetState(State.AutoIdle);
			return;
		}

		// Outside Nil and AutoIdle, an element request whose trigger the player already overlaps
		// fires now instead of being pathed to.
		switch (m_state)
		{
		case State.Nil:
		case State.AutoIdle:
			break;
		default:
			TryToSkipMoveRequest();
			break;
		}

		// Repeats until a pass leaves the state unchanged, so several transitions can happen in
		// one frame. For example, Stand with a pending request enters PathFind, which builds the
		// path on entry, and the next pass moves on to PathWalk.
		while (true)
		{
			State stateStart = m_state;
			switch (m_state)
			{
			case State.Nil:
				SetState(State.AutoIdle);
				break;
			case State.AutoIdle:
				if (!FShouldAutoIdle())
					SetState(State.Stand);
				break;
			case State.Stand:
				if (FShouldAutoIdle())
					SetState(State.AutoIdle);
				else if (FGetPathFindTarget())
					SetState(State.PathFind);
				else if (FGetWalkTarget())
					SetState(State.Walk);
				break;
			case State.Walk:
				if (FShouldAutoIdle())
					SetState(State.AutoIdle);
				else if (FGetPathFindTarget())
					SetState(State.PathFind);
				else if (!FGetWalkTarget())
					SetState(State.Stand);
				break;
			case State.PathFind:
				if (FShouldAutoIdle())
					SetState(State.AutoIdle);
				else if (FIsPathReady())
					SetState(State.PathWalk);
				else if (FIsPathFailed())
					SetState(State.Stand);
				break;
			// A new request repaths first, the end of the path returns to Stand, and held keys
			// switch to Walk. FGetPathWalkTarget also advances m_gPathWalk as a side effect.
			case State.PathWalk:
				if (FShouldAutoIdle())
					SetState(State.AutoIdle);
				else if (FGetPathFindTarget())
					SetState(State.PathFind);
				else if (!FGetPathWalkTarget())
					SetState(State.Stand);
				else if (FGetWalkTarget())
					SetState(State.Walk);
				break;
			}
			if (stateStart == m_state)
				break;
		}

		// Only Walk and PathWalk produce a nonzero delta.
		Vector3 deltaPos = Vector3.zero;
		switch (m_state)
		{
		case State.AutoIdle:
			break;
		case State.Stand:
			break;
		case State.Walk:
			deltaPos = m_deltaPosWalk;
			break;
		case State.PathFind:
			break;
		case State.PathWalk:
			deltaPos = m_deltaPosPathWalk;
			break;
		}

		// Facing follows the horizontal direction; zero x movement keeps the previous facing.
		if (m_puppet != null)
		{
			if (deltaPos.x > 0.0f)
				m_puppet.flip = false;
			else if (deltaPos.x < 0.0f)
				m_puppet.flip = true;
		}

		// Only Stand, Walk and PathFind deltas go through VecLimitZack; path steps are applied as
		// computed.
		Vector3 posCur = transform.position;
		switch (m_state)
		{
		case State.Nil:
		case State.AutoIdle:
		case State.PathWalk:
		case State.Hidden:
			break;
		default:
			deltaPos = VecLimitZack(posCur, deltaPos);
			break;
		}
		Vector3 posNew = posCur + deltaPos;

		// z is clamped to [playerSize.y/2, 384 - playerSize.y/2], which is [5, 379] with the
		// default size. x is clamped only once the level is loaded. deltaPos is recomputed so that
		// pushing against an edge reads as no movement for the walk animation.
		switch (m_state)
		{
		case State.Nil:
		case State.AutoIdle:
		case State.Hidden:
			break;
		default:
			if (posNew.z < playerSize.y * 0.5f)
				posNew.z = playerSize.y * 0.5f;
			else if (posNew.z > 384.0f - playerSize.y * 0.5f)
				posNew.z = 384.0f - playerSize.y * 0.5f;

			if (Waa.instance != null && Waa.instance.isLoaded)
			{
				if (posNew.x < Waa.instance.leftEdge + playerSize.x * 0.5f)
					posNew.x = Waa.instance.leftEdge + playerSize.x * 0.5f;
				else if (posNew.x > Waa.instance.rightEdge - playerSize.x * 0.5f)
					posNew.x = Waa.instance.rightEdge - playerSize.x * 0.5f;
			}

			deltaPos = posNew - posCur;
			break;
		}

		transform.position = posNew;

		// A squared threshold of 0.01 means moves shorter than 0.1 units count as standing.
		if (deltaPos.sqrMagnitude > 0.01f)
			bb.SetAnimatorBool("walk", true);
		else
			bb.SetAnimatorBool("walk", false);

		switch (m_state)
		{
		case State.Stand:
		case State.Walk:
			if (Controls.player.GetKeyDown(KeyCode.Space))
				bb.SetAnimatorTrigger("jump");
			break;
		}

		UpdateAlways(bb, posNew);
	}

	/// <summary>
	/// Forcing AutoIdle cancels pending requests. UpdateAlways then does nothing, so a recorded
	/// trigger stays recorded.
	/// </summary>
	public void UpdateInactive(BodyBuilder bb)
	{
		SetState(State.AutoIdle);
		UpdateAlways(bb, transform.position);
	}

	void UpdateAlways(BodyBuilder bb, Vector3 posNew)
	{
		switch (m_state)
		{
		case State.AutoIdle:
			break;
		default:
			// Exit the trigger state once we've stepped off the trigger.
			if (m_idLastScriptTrigger != null)
			{
				if (m_collider != null)
				{
					Bounds bounds = m_collider.bounds;
					Vector3 boundsMin = bounds.min;
					Vector3 boundsMax = bounds.max;
					// With a collider, the player exits once its bounds stop overlapping the
					// recorded trigger box on x or z; without one, the position point is tested. y
					// is ignored in both cases.
					if (boundsMax.x < m_posMinLastScriptTrigger.x || boundsMax.z < m_posMinLastScriptTrigger.z ||
						boundsMin.x > m_posMaxLastScriptTrigger.x || boundsMin.z > m_posMaxLastScriptTrigger.z)
					{
						m_idLastScriptTrigger = null;
						Popup.OnPlayerExitTrigger();
					}
				}
				else if (posNew.x < m_posMinLastScriptTrigger.x || posNew.z < m_posMinLastScriptTrigger.z ||
					posNew.x > m_posMaxLastScriptTrigger.x || posNew.z > m_posMaxLastScriptTrigger.z)
				{
					m_idLastScriptTrigger = null;
					Popup.OnPlayerExitTrigger();
				}
			}
			break;
		}
	}

	/// <summary>
	/// Runs exit actions for the old state, then entry actions for the new one. Setting the current
	/// state does nothing, so entry work such as path building never reruns.
	/// </summary>
	void SetState(State state)
	{
		if (m_state == state)
			return;

		switch (m_state)
		{
		case State.AutoIdle:
			CancelMoveRequest();
			break;
		case State.Stand:
			Popup.OnPlayerMoved();
			break;
		case State.PathWalk:
			// FGetPathFindTarget has already stored the new target element before PathWalk
			// switches to PathFind, so the element is kept in that case.
			m_path = null;
			if (state != State.PathFind)
				m_elementPathFindTarget = null;
			break;
		case State.Hidden:
			if (bodybuilder != null)
				bodybuilder.gameObject.SetActive(true);
			break;
		}

		m_state = state;

		switch (m_state)
		{
		case State.Nil:
			break;
		case State.AutoIdle:
			CancelMoveRequest();
			break;
		case State.Stand:
			break;
		case State.Walk:
			break;
		case State.PathFind:
			{
				Vector3 posTarget = m_posPathFindTarget;
				// The path is built at once here; the next loop pass leaves PathFind through
				// FIsPathReady or FIsPathFailed.
				m_path = Pathing.instance.PathFind(transform.position, posTarget, 2.0f);
				if (m_path != null)
				{
					// Compute length in normalized length terms, so that
					// movement time is not affected by verticalSpeedMultiplier.
					float length = 0.0f;
					// z is multiplied by playerSpeed / playerVerticalSpeed, which is 1 /
					// verticalSpeedMultiplier. With a multiplier of 2, a step of 20 along z counts
					// as 10, and the sum overwrites m_path.length.
					Vector3 pos0 = m_path.points[0];
					for (int i = 1; i < m_path.points.Length; ++i)
					{
						Vector3 pos1 = m_path.points[i];
						Vector3 deltaPos = pos1 - pos0;
						deltaPos.z *= (playerSpeed / playerVerticalSpeed);
						length += deltaPos.magnitude;
						pos0 = pos1;
					}
					m_path.length = length;
				}
			}
			break;
		case State.PathWalk:
			m_gPathWalk = 0.0f;
			break;
		case State.Hidden:
			if (bodybuilder != null)
				bodybuilder.gameObject.SetActive(false);
			break;
		}
	}

	bool FShouldAutoIdle()
	{
		// Any of loading, fading, a paused world clock or disabled player keys forces idling.
		if (Waa.instance != null && Waa.instance.isLoadingOrGoingToLoad)
			return true;

		if (FadeState.isFading)
			return true;

		// pausing doesn't trigger this loop.
		if (ClockState.IsPaused(ClockState.Clock.World))
			return true;

		if (!Controls.allowPlayerKeys)
			return true;

		return false;
	}

	public bool isAutoIdling
	{
		get{ return m_state == State.AutoIdle; }
	}

	void CancelMoveRequest()
	{
		m_fMoveRequested = false;
		m_elementMoveRequested = null;
	}

	/// <summary>
	/// A point request is dropped once the player is within MIN_REPATH_DISTANCE horizontally. An
	/// element request fires as soon as the element's trigger overlaps objectTrigger, or contains
	/// the position if there is no objectTrigger, and is then cleared so no path is built.
	/// </summary>
	void TryToSkipMoveRequest()
	{
		if (!m_fMoveRequested)
			return;

		if (m_elementMoveRequested == null)
		{
			// This works, I guess, but it's a bit nothing if the player reaches the point, and
			// doesn't help at all if the player can't find the point and gets stuck.
			Vector3 d = transform.position - m_posMoveRequested;
			d.y = 0;
			if (d.magnitude < MIN_REPATH_DISTANCE)
				m_fMoveRequested = false;
			return;
		}

		Collider coll = m_elementMoveRequested.trigger;
		if (coll == null)
			return;

		if (objectTrigger != null)
		{
			Bounds boundsElement = coll.bounds;
			if (!boundsElement.Intersects(objectTrigger.bounds))
				return;
		}
		else if (!coll.bounds.Contains(transform.position))
			return;

		TryTriggerElement(m_elementMoveRequested, coll);
		m_fMoveRequested = false;
		m_elementMoveRequested = null;
	}

	/// <summary>
	/// Every call consumes the flag. A target within 1 unit of the previous one and within 0.1 s of
	/// it is discarded; both conditions must hold, so a close target after 0.1 s still repaths.
	/// </summary>
	bool FGetPathFindTarget()
	{
		if (!m_fMoveRequested)
			return false;

		m_fMoveRequested = false;
		Vector3 posMoveTarget = m_posMoveRequested;
		// Don't reset the pathing if the player gets moved off, because
		// delta is too small...
		if ((posMoveTarget - m_posPathFindTarget).magnitude < MIN_REPATH_DISTANCE &&
			ClockState.T(ClockState.Clock.World) - m_tPathFindTarget < MIN_REPATH_INTERVAL)
		{
			return false;
		}

		m_posPathFindTarget = posMoveTarget;
		m_elementPathFindTarget = m_elementMoveRequested;
		m_tPathFindTarget = ClockState.T(ClockState.Clock.World);
		m_elementMoveRequested = null;
		return true;
	}

	bool FIsPathReady()
	{
		return m_path != null;
	}

	bool FIsPathFailed()
	{
		return m_path == null;
	}

	public float speedBoost
	{
		get
		{
			return 1.0f;
		}
	}

	float playerSpeed
	{
		get
		{
			// Falls back to 25 when there is no body builder.
			return bodybuilder != null ? bodybuilder.moveSpeed : 25.0f;
		}
	}

	float playerVerticalSpeed
	{
		get
		{
			return playerSpeed * verticalSpeedMultiplier;
		}
	}

	float speed
	{
		get
		{
			return playerSpeed;
		}
	}

	float verticalSpeed
	{
		get
		{
			return playerVerticalSpeed;
		}
	}

	/// <summary>
	/// Returns false with no path or once at the end (within 1e-6). Otherwise it advances by speed
	/// * dt, capped at the length, and walks the segments in z-scaled units to find the point.
	/// Example, multiplier 2: points (0,0,0), (10,0,0), (10,0,20) give scaled lengths 10 and 10. At
	/// g = 15 it lands 5 of 10 into the second segment, at (10,0,10).
	/// </summary>
	bool FGetPathWalkTarget()
	{
		if (m_path == null)
			return false;

		if (m_gPathWalk >= m_path.length - 0.000001f)
			return false;

		float distGo = speed * ClockState.Dt(ClockState.Clock.World);
		m_gPathWalk = Mathf.Min(m_gPathWalk + distGo, m_path.length);
		Vector3 posTarget;
		float gRemain = m_gPathWalk;
		Vector3 pos0 = m_path.points[0];
		for (int i = 1; ; ++i)
		{
			// Reached when rounding leaves g at the total length, so the last point is used.
			if (i >= m_path.points.Length)
			{
				posTarget = m_path.points[m_path.points.Length - 1];
				break;
			}

			Vector3 pos1 = m_path.points[i];
			Vector3 deltaPos = pos1 - pos0;
			Vector3 deltaPosUnscaled = deltaPos;
			deltaPosUnscaled.z *= (playerSpeed / playerVerticalSpeed);
			float dist = deltaPosUnscaled.magnitude;
			if (gRemain < dist)
			{
				posTarget = pos0 + deltaPos * (gRemain / dist);
				break;
			}
			gRemain -= dist;
			pos0 = pos1;
		}

		Vector3 deltaPosWalk = posTarget - transform.position;
		deltaPosWalk.y = 0.0f;
		m_deltaPosPathWalk = deltaPosWalk;
		return true;
	}

	/// <summary>
	/// Opposite keys cancel but still count as moving, and normalizing the zero vector gives zero.
	/// Example with W+D, speed 25 and dt 0.02: the normalized (0.707,0,0.707) has its z doubled,
	/// then is scaled to (0.354,0,0.707).
	/// </summary>
	bool FGetWalkTarget()
	{
		bool fMove = false;
		Vector3 deltaPos = Vector3.zero;
		if (Controls.player.GetKey(KeyCode.W) || Controls.player.GetKey(KeyCode.UpArrow))
		{
			fMove = true;
			deltaPos.z += 1.0f;
		}
		if (Controls.player.GetKey(KeyCode.S) || Controls.player.GetKey(KeyCode.DownArrow))
		{
			fMove = true;
			deltaPos.z -= 1.0f;
		}
		if (Controls.player.GetKey(KeyCode.A) || Controls.player.GetKey(KeyCode.LeftArrow))
		{
			fMove = true;
			deltaPos.x -= 1.0f;
		}
		if (Controls.player.GetKey(KeyCode.D) || Controls.player.GetKey(KeyCode.RightArrow))
		{
			fMove = true;
			deltaPos.x += 1.0f;
		}

		if (!fMove)
			return false;
		
		deltaPos = deltaPos.normalized;
		deltaPos.z *= verticalSpeedMultiplier;
		m_deltaPosWalk = deltaPos * speed * ClockState.Dt(ClockState.Clock.World);
		return true;
	}

	/// <summary>
	/// Probes ten times the delta with PathMesh.PosLimit, then keeps only the allowed direction,
	/// limited to one frame's step. z is divided by the multiplier before the speed * dt clamp and
	/// restored afterwards. A probe that moves less than 0.0001 yields zero.
	/// </summary>
	Vector3 VecLimitZack(Vector3 pos, Vector3 dPos)
	{
		// Don't let the player glip into an area they could get stuck in.

		// This has to be in world space, not player space, so that forgiveness is scaled equally on
		// both x and z.  Otherwise rather be capsule.
		Vector3 p = dPos * 10.0f;
		Vector3 posNew = PathMesh.PosLimit(pos, p, -1);

		Vector3 d = posNew - pos;
		float dlen = d.magnitude;
		if (dlen < 0.0001f)
			return Vector3.zero;

		Vector3 dNew = d;
		dNew.z /= verticalSpeedMultiplier;
		dNew = Vector3.ClampMagnitude(dNew, speed * ClockState.Dt(ClockState.Clock.World));
		dNew.z *= verticalSpeedMultiplier;
		return dNew;
	}

	void OnDrawGizmos()
	{
		Gizmos.color = Color.blue;
		Gizmos.DrawWireCube(transform.position, new Vector3(playerSize.x, 0.0f, playerSize.y));
	}

	/// <summary>
	/// Targets the element's approach point as seen from the current position. The element is kept
	/// so that reaching its trigger fires it; RequestMoveToPoint clears it.
	/// </summary>
	public void RequestMoveToElement(Element element)
	{
		Vector3 posApproach = element.PosApproach(transform.position, Vector2.one);
		m_posMoveRequested = posApproach;
		m_elementMoveRequested = element;
		m_fMoveRequested = true;
	}

	public void RequestMoveToPoint(Vector3 pos)
	{
		m_posMoveRequested = pos;
		m_elementMoveRequested = null;
		m_fMoveRequested = true;
	}

	public void RequestFace(string strExpression, float dT)
	{
		if (bodybuilder != null)
			bodybuilder.RequestFace(strExpression, dT);
	}

	public void FaceLeft()
	{
		if (m_puppet != null)
			m_puppet.flip = true;
	}

	public void FaceRight()
	{
		if (m_puppet != null)
			m_puppet.flip = false;
	}

	/// <summary>
	/// Only trigger colliders that have an Element among their parents can start a script.
	/// </summary>
	void OnTriggerEnter(Collider coll)
	{
		if (m_state == State.AutoIdle)
			return;

		if (Waa.instance.isLoadingOrGoingToLoad || FadeState.isFading)
			return;

		// Player has its own trigger object for interacting with triggers.
		if (!coll.isTrigger)
		{
			return;
		}

		// Elements can have script triggers, dialog trigger whatever.
		Element e = coll.GetComponentInParent<Element>();

		if (e == null)
		{
			return;
		}

		TryTriggerElement(e, coll);
	}

	/// <summary>
	/// Does nothing without a script. If this element fired last and its script is still active in
	/// Popup or Dialog, it is not restarted.
	/// </summary>
	void TryTriggerElement(Element e, Collider coll)
	{
		if (m_state == State.AutoIdle)
			return;

		string strScriptTrigger = e.script;
		if (string.IsNullOrEmpty(strScriptTrigger))
			return;

		// We want to exit a trigger before triggering the same trigger again.
		// Not actually sure how effective this is... there's still a lot of loopable stuff
		// in scripts...
		if (e.element.id == m_idLastScriptTrigger)
		{
			if (Popup.FIsScriptTriggered(strScriptTrigger))
				return;
			if (Dialog.FIsScriptTriggered(strScriptTrigger))
				return;
		}

		// A script that reports an error is exited immediately and not run.
		ScriptContext ctx = new ScriptContext(strScriptTrigger, MPlayer.instance, Waa.instance.waa, e.element, true);
		if (ctx.isError)
		{
			ctx.ForceExitScript();
			return;
		}

		// Cancel auto-walk if it encounters a dialog on the way to its target.
		if (m_state == State.PathWalk)
		{
			bool fPopup = ctx.type == ScriptType.Popup;
			if (!fPopup && e != m_elementPathFindTarget)
			{
				ctx.ForceExitScript();
				return;
			}

			if (!fPopup || e == m_elementPathFindTarget)
				SetState(State.Stand);
		}

		Bounds boundsColl = coll.bounds;
		Vector3 posMin = boundsColl.min;
		Vector3 posCenter = boundsColl.center;
		// The icon is placed at the trigger's centre x, 150 units above its bottom and at its near
		// z.
		Vector3 posIcon = new Vector3(posCenter.x, posMin.y + 150.0f, posMin.z);
		Popup.PrimePopup(posIcon, coll, false);

		// Recorded before Run so that UpdateAlways can detect stepping off this trigger.
		m_idLastScriptTrigger = e.element.id;
		m_posMinLastScriptTrigger = boundsColl.min;
		m_posMaxLastScriptTrigger = boundsColl.max;
		ctx.Run();
	}
}
