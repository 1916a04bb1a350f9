/*
 * Turns a shot on this Shootable into a continuous touch: each Update while a drag lasts, it
 * raycasts the drag position against itself and reports hit points through onTouch.
 */
using UnityEngine;

public class GroundTouchDetector : Shootable
{
	public System.Action<Vector3> onTouch;
    /// <summary>
    /// Static, so a shot on any detector starts tracking for all of them until the drag ends or a
    /// level load begins.
    /// </summary>
    public static bool isTouching = false;
	Vector3 m_posTouchLast;

	protected override void Start()
	{
		base.Start();
		onShoot += OnShoot;
	}

	void OnShoot (Vector3 pos)
	{
		isTouching = true;
	}

	void Update()
	{
		if (ClockState.IsPaused(ClockState.Clock.World) || !isTouching)
        {
            return;
        }

		if (!WorldInteraction.isDragging || (Waa.instance != null && Waa.instance.isLoadingOrGoingToLoad))
		{
            isTouching = false;
			return;
		}

        Ray		ray = Camera.main.ScreenPointToRay( (Vector3)WorldInteraction.dragPosition );

		Vector3	posHit;
		if (FDetectHit( this, ray, out posHit ))
		{
			m_posTouchLast = posHit;
			if (onTouch != null)
			{
				onTouch( m_posTouchLast );
			}			
		}
	}

	override protected void OnDrawGizmos()
	{
		base.OnDrawGizmos();

		Gizmos.color = Color.red;
		Gizmos.DrawSphere( m_posTouchLast, 5.0f );
	}
}
