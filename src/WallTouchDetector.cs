/*
 * Tracks a drag that begins with a shot on this surface. OnShoot raises the shared
 * GroundTouchDetector.isTouching flag. On each frame while the world clock runs, Update casts a
 * ray through the drag position and reports hits through onTouch with y zeroed. When dragging
 * stops, the flag is cleared.
 */
using System;
using UnityEngine;

public class WallTouchDetector : Shootable
{
    public Action<Vector3> onTouch;

    Vector3 m_posTouchLast;

    protected override void Start()
    {
        base.Start();
        onShoot += OnShoot;
    }

    void OnShoot(Vector3 pos)
    {
        GroundTouchDetector.isTouching = true;
    }

    void Update()
    {
        if (ClockState.IsPaused(ClockState.Clock.World) || !GroundTouchDetector.isTouching)
        {
            return;
        }
        // Clearing the shared flag stops further raycasts until the next shot sets it again.
        if (!WorldInteraction.isDragging)
        {
            GroundTouchDetector.isTouching = false;
            return;
        }
        Ray ray;
        ray = Camera.main.ScreenPointToRay(WorldInteraction.dragPosition);
        Vector3 posHit;
        if (FDetectHit(this, ray, out posHit))
        {
            m_posTouchLast = posHit;
            if (onTouch != null)
            {
                // Only this copy is flattened, so m_posTouchLast keeps the real hit height for the
                // gizmo.
                Vector3 pos = m_posTouchLast;
                pos.y = 0f;
                onTouch(pos);
            }
        }
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Gizmos.color = Color.Lerp(Color.red, Color.white, 0.5f);
        Gizmos.DrawSphere(m_posTouchLast, 5f);
    }
}
