/*
 * Marks a combat grid cell with a stand position at the object and an attack position half a cell
 * toward the other side. An optional sprite is shown according to the player's grid setting, and
 * editor gizmos join the two points.
 */
using UnityEngine;

public class GridTile : MonoBehaviour
{
	public Vector2			size;
	public bool				rightSide;
	public SpriteRenderer	sprite;

	void Awake()
	{
		RefreshGridVisibility();
	}

	/// <summary>
	/// Call this again whenever `showCombatGrid` changes; `Awake` applies the setting only once.
	/// </summary>
	public void RefreshGridVisibility()
	{
		if (sprite != null)
		{
			sprite.enabled = MPlayer.instance.showCombatGrid;
		}
	}

	void OnDrawGizmos()
	{
		DrawGizmo(Color.grey);
	}

	void OnDrawGizmosSelected()
	{
		DrawGizmo(Color.green);
	}

	public Vector3 standPosition
	{
		get { return transform.position; }
	}

	public Vector3 attackPosition
	{
		// The offset is half the cell width toward the opposite side: `size.x` 40 with `rightSide`
		// set gives x − 20.
		get { return standPosition + new Vector3(size.x * (rightSide ? -0.5f : 0.5f), 0f, 0f); }
	}

	void DrawGizmo(Color col)
	{
		Gizmos.color = col;
		Vector3 posStand = standPosition;
		Gizmos.DrawWireSphere(posStand, 5f);
		Vector3 posAttack = attackPosition;
		Gizmos.DrawLine(posStand, posAttack);
		Gizmos.DrawWireSphere(posAttack, 2f);
	}
}
