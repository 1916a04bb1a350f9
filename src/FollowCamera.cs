using UnityEngine;
using System;

//Placement of a camera to follow a mobile character.
[RequireComponent (typeof (Camera))]
public class FollowCamera : MonoBehaviour
{
	private const string HORIZONTAL_AXIS = "joy_x";
	private const string FORWARD_AXIS = "joy_y";
	private const string VERTICAL_AXIS = "joy_5";
	private const string FOV_AXIS = "joy_4";
	private const UnityEngine.KeyCode SWITCH_MODES_KEY = KeyCode.Joystick1Button0;
	private const UnityEngine.KeyCode SLOW_DOWN_KEY = KeyCode.Joystick1Button4;
	private const UnityEngine.KeyCode SPEED_UP_KEY = KeyCode.Joystick1Button5;
	public enum Mode
	{
		Follow,
		FollowAdjusted,
		Free,
	}
    
	public float moveSpring = 100f;
	public float middleSlack = 0.33333f;
	public float teleportCameraRange = 100.0f;
	public float edgeSlop;
	public float interestSlack = 0.85f;
	public float interestSpeed = 600;
	public float interestTime = 0.5f;
    public Mode mode = Mode.Follow;
    public float flySpeed = 300;
    public float fovSpeed = 60;
	public float fovMin = 1.5f;
	public float fovMax = 179.0f;

	private Vector3 m_dPosFollow = Vector3.zero;
	private Vector3 m_posFree = Vector3.zero;
	private Camera m_cam; //Our camera component.
	private float m_fovBase; //Field of view.
	private Vector3 m_posBaseLast;
	private Vector3 m_posLast;
	private CameraShake m_camshake = new CameraShake();
	private Vector3 m_v;
	private bool m_fHadInterest = false;
	private float m_xInterest = 0.0f;
	private float m_uInterest = 0.0f;
	private bool m_fSuppressTeleportDueToInterest = false;
	private bool m_fCut = false;

	/// <summary>
	/// Makes the next LateUpdate snap straight to its target, take any interest position at once,
	/// and zero the spring velocity. A pending cut also lets that frame run while the world clock
	/// is paused.
	/// </summary>
	public void Cut()
	{
		m_fCut = true;
	}

	//Initialize the camera's position to the current position of its parent.
	void Start ()
	{
		m_cam = GetComponent<Camera>();
		m_fovBase = m_cam.fieldOfView;
		m_posBaseLast = transform.position;
		m_posLast = m_posBaseLast;
	}

	//Loosely follow the target in a way that compensates for sudden motions like jumping.
	void LateUpdate ()
	{
		// A pending cut still runs while paused, so the snap is not lost.
		if ((!m_fCut && ClockState.IsPaused(ClockState.Clock.World)) || PlayerController.instance == null)
		{
			return;
		}

		float	dur = ClockState.Dt( ClockState.Clock.World );
		
		Vector3			posBaseNew = m_posBaseLast;
		
		// ACTION: update the base (middle, horizontal) position based on the player and nearby interests
		{
			Vector3		posBaseStart = m_posBaseLast;
			Vector3		posBaseFinal = posBaseStart;
			Waa			waa = Waa.instance;
			
			float		posLeft = (waa == null) ? 0.0f : Waa.instance.leftEdge;
			float		posRight = (waa == null) ? 1024.0f : Waa.instance.rightEdge;
			
			// Depth from the camera base to the x = 0 plane along the view direction. The x
			// component is dropped so horizontal travel does not change the depth.
			Vector3		vecForward = -posBaseStart;
			vecForward.x = 0.0f;
			float		denom = Vector3.Dot( transform.forward, vecForward );

			float	xLeftSafe = posLeft-edgeSlop;
			float	xRightSafe = posRight+edgeSlop;

			float	dXPerp = 0.0f;
			{
				float		fov = m_cam.fieldOfView*Mathf.Deg2Rad;	// convert the vertical fov angle to a horizontal one rather than assuming it
				// r1 is the horizontal half view per unit of depth, so dXPerp is half the visible
				// width at the play plane. Example: vertical fov 60°, aspect 4/3 gives tan 30° ×
				// 1.333 ≈ 0.77; at depth 500, dXPerp ≈ 385.
				float		r1 = Mathf.Tan( fov * 0.5f ) * m_cam.aspect;
				//halfview (radius) = tan( fov/2 ) * aspect
				dXPerp = r1 * denom;

				// Shrink the range by half a view on each side so the screen edge never goes past
				// edge + edgeSlop.
				xLeftSafe += dXPerp;
				xRightSafe -= dXPerp;
			}

			// When the level is narrower than the view, the camera stops following and centres
			// between the edges.
			if (xLeftSafe < xRightSafe)
			{
				Transform		trans = PlayerController.instance.transform;
				Vector3			pos = trans.position;
				float			xFollow = pos.x;
				bool			fHidePlayer = (waa != null && waa.hidePlayer || Controls.isPlayerInputDisabled);
				bool			fHadInterestThisTime = false;

				// chase the interest, if appropriate, on xInterest

				Vector3		posInterest;
				if (waa != null && waa.FGetNearestInterestPosition( xFollow, out posInterest ))
				{
					// adjust the distance in screenspace if we're close enough
					const float		divisor = 2.0f;
					float	dxInterest = posInterest.x - xFollow;
					// An interest counts only within interestSlack of the full view width from the
					// player.
					float	xRangeInterest = dXPerp * divisor * interestSlack; // times two because it's a full distance, not a radius
					if (Mathf.Abs( dxInterest ) < xRangeInterest || fHidePlayer)
					{
						if (!fHidePlayer)
						{
							// Halving puts the camera midway between player and interest so both
							// stay on screen. With the player hidden, it goes all the way to the
							// interest.
							dxInterest *= 1.0f/divisor;
						}
						
						float		xInterest = Mathf.Clamp( xFollow + dxInterest, xLeftSafe, xRightSafe );
						
						if (!m_fCut && m_fHadInterest)
						{
							// chase target interest pos
							float		dX = xInterest - m_xInterest;
							// Chase is rate-limited to interestSpeed units per second, e.g. 600 ×
							// 0.016 s = 9.6 units per frame.
							float		dXMax = interestSpeed * dur;

							if (Mathf.Abs( dX ) < dXMax)
							{
								m_xInterest = xInterest;
							}
							else
							{
								m_xInterest += dXMax * Mathf.Sign( dX );
							}
						}
						else
						{
							// cut (first frame)
							m_xInterest = xInterest;
						}
						fHadInterestThisTime = true;
					}
				}

				// m_uInterest = fade in/out based on when we have an actual target (non-cut)
				if (m_fCut || interestTime < 1.0e-6f)
				{
					m_uInterest = fHadInterestThisTime ? 1.0f : 0.0f;
				}
				else
				{
					if (fHadInterestThisTime)
					{
						m_uInterest = Mathf.Min( 1.0f, m_uInterest+dur/interestTime );
					}
					else
					{
						m_uInterest = Mathf.Max( 0.0f, m_uInterest-dur/interestTime );
					}
				}
				// m_fHadInterest stays set until the weight has fully faded, so an interest that
				// returns mid-fade is chased from m_xInterest rather than snapped to.
				if (fHadInterestThisTime)
				{
					m_fHadInterest = true; //hysterisis
				}
				else if (m_uInterest < 1.0e-8f)
				{
					m_fHadInterest = false; //hysterisis
				}


				// ACTION: keep the base position within the given slack
				{
					// horizontal middle
					float	dx = xFollow - posBaseStart.x;
					// Dead zone: the player may stray middleSlack of the half view from the base
					// before the camera moves, and only the excess is followed. With dXPerp 385,
					// that is about 128 units.
					float	xSlack = dXPerp*middleSlack;
					
					if (dx < -xSlack)
					{
						dx += xSlack;
					}
					else if (dx > xSlack)
					{
						dx -= xSlack;
					}
					else
					{
						dx = 0.0f;
					}
					posBaseFinal.x = Mathf.Clamp( (posBaseStart.x + dx), xLeftSafe, xRightSafe );
					
					//consider any interests
					posBaseFinal.x = Mathf.Lerp( posBaseFinal.x, m_xInterest, m_uInterest );
				}
			}
			else
			{
				// no room to move, center between the edges
				posBaseFinal.x = (xLeftSafe + xRightSafe) * 0.5f;
			}

			//update x for representation
			Ray		ray = m_cam.ScreenPointToRay( Vector3.zero );

			// Section between left and right edges in cameraspace
			float	xCamspaceCamSection = 512.0f*m_cam.aspect/1.33333f;
			// Half of the section between left and right edges in worldspace
			float	xWorldspaceCamSection = xCamspaceCamSection*0.5f;
			// how to convert from cam local space to world
			float	uCamSpaceXToWorldSpaceX = xWorldspaceCamSection / Mathf.Abs( ray.direction.x );
			// 
			Vector3		posWorldspaceXLineThroughCamRayPoints = new Vector3(posBaseFinal.x-xCamspaceCamSection*0.5f, 0.0f, 0.0f);
			
			posBaseFinal = posWorldspaceXLineThroughCamRayPoints - ray.direction * uCamSpaceXToWorldSpaceX;

			float		xTeleport = teleportCameraRange;

			// While an interest is active, and until the target comes back within 80% of the
			// teleport range, large jumps are eased rather than snapped.
			if (m_fHadInterest)
			{
				m_fSuppressTeleportDueToInterest = true;
			}
			else if (m_fSuppressTeleportDueToInterest)
			{
				if (Mathf.Abs( (posBaseFinal.x-posBaseStart.x) ) < xTeleport*0.8f)
				{
					m_fSuppressTeleportDueToInterest = false;
				}
			}
			// A cut, or a jump beyond teleportCameraRange, snaps to the target and zeroes velocity
			// so the spring does not fling the camera afterwards.
			if (m_fCut || !m_fSuppressTeleportDueToInterest && (posBaseFinal-posBaseStart).magnitude > xTeleport)
			{
				m_fCut = false;
				posBaseNew = posBaseFinal;
				m_v = Vector3.zero;
			}
			else
			{
				// A gain of 2·sqrt(k) is critical damping for unit mass, so the camera never
				// oscillates. With k = 100, the gain is 20.
				float gain = Mathf.Sqrt(moveSpring)*2.0f; // always damped

				Vector3 a = (posBaseFinal-posBaseStart)*moveSpring - m_v*gain;
				m_v += a * dur;
				Vector3	dPos = m_v*dur;
				// Never step past the target within one frame.
				if (dPos.magnitude > (posBaseStart-posBaseFinal).magnitude)
				{
					posBaseNew = posBaseFinal;
				}
				else
				{
					posBaseNew = posBaseStart + dPos;
				}
			}
		}

		Vector3 		dPosFollow = Vector3.zero;
		m_posBaseLast = posBaseNew;

		// Shake is added after the base is stored, so it never feeds back into the spring.
		Vector3 posNewFollowed = posBaseNew + dPosFollow + m_camshake.DposUpdateShake();

		m_posLast = posNewFollowed;
		transform.position = m_posLast;
	}
}
