using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Grid whose cell size is chosen to fill the rect within min and max limits, along each axis.
/// </summary>
public class AdaptiveGridLayoutGroup : GridLayoutGroup
{
	public bool useFixedAspectRatio;
	public Vector2 minCellSize = new Vector2(10.0f, 10.0f);
	public Vector2 maxCellSize = new Vector2(20.0f, 20.0f);
	public float fixedAspectRatio = 1.0f;

	public override void SetLayoutHorizontal()
	{
		UpdateLayoutPropertiesOnAxis(0);
		base.SetLayoutHorizontal();
	}

	public override void SetLayoutVertical()
	{
		if (useFixedAspectRatio) {
			// The height follows the width times the aspect ratio (width 15, ratio 1.5 gives
			// 22.5), clamped to the min and max height.
			float flMinHeight = Mathf.Max(1.0f, minCellSize.y);
			float flMaxHeight = Mathf.Max(flMinHeight, maxCellSize.y);
			Vector2 v = cellSize;
			v.y = Mathf.Clamp(v.x * fixedAspectRatio, flMinHeight, flMaxHeight);
			cellSize = v;
		}
		else {
			UpdateLayoutPropertiesOnAxis(1);
		}
		base.SetLayoutVertical();
	}

	void UpdateLayoutPropertiesOnAxis(int iAxis)
	{
		RectTransform t = transform as RectTransform;
		float flMaxAxis = t.rect.size[iAxis];
		// The limits are forced to at least 1 and max at least min, so the divisions below never
		// divide by zero.
		float flMinCell = Mathf.Max(1.0f, minCellSize[iAxis]);
		float flMaxCell = Mathf.Max(flMinCell, maxCellSize[iAxis]);
		float flSpacing = spacing[iAxis];

		// Figures out how many cells we'd get if we created evenly distributed cells that filled up the entire space
		// by adding as many cells as can fit at the minimum size.
		int cMin = Mathf.Max(1, 1 + Mathf.FloorToInt((flMaxAxis - flMinCell) / (flMinCell + flSpacing)));
		int cMax = Mathf.Max(1, Mathf.CeilToInt((flMaxAxis - flMaxCell) / (flMaxCell + flSpacing)));
		float flEqualMin = Mathf.Floor((flMaxAxis - (cMin - 1) * flSpacing) / cMin);
		float flEqualMax = Mathf.Floor((flMaxAxis - (cMax - 1) * flSpacing) / cMax);
		// Picks whichever even split lands closer to its own limit, then clamps it.
		float flEqual = Mathf.Abs(flEqualMin - flMinCell) < Mathf.Abs(flEqualMax - flMaxCell) ? flEqualMin : flEqualMax;

		// Clamp to min and max size
		flEqual = Mathf.Clamp(flEqual, flMinCell, flMaxCell);

		// Set property
		Vector2 v = cellSize;
		v[iAxis] = flEqual;
		cellSize = v;
	}
}
