/*
 * Each frame, including in the editor, passes the rect's four corners to SetPoly in the order min,
 * (max.x, min.y), max, (min.x, max.y). The same array is reused every time.
 */
using UnityEngine;

[ExecuteInEditMode]
public class RectShootable : Shootable
{
    Vector2[] aPos = new Vector2[4];

    void Update()
    {
        RectTransform rt = transform as RectTransform;
        if (rt == null)
            return;
        Rect r = rt.rect;

        aPos[0] = r.min;
        aPos[2] = r.max;

        aPos[1].x = aPos[2].x;
        aPos[1].y = aPos[0].y;

        aPos[3].x = aPos[0].x;
        aPos[3].y = aPos[2].y;

        SetPoly(aPos);
    }
}
