/*
 * Builds two sprite panels on the first SetEdges call, then moves them to sit just outside the
 * given left and right x edges at the highest sorting order of the letterbox layer; sprite must be
 * set before that call.
 */
using UnityEngine;

public class Letterbox : MonoBehaviour
{
	public Sprite	sprite;

	SpriteRenderer	m_sprendLeft;
	SpriteRenderer	m_sprendRight;

	public void SetEdges( float xLeft, float xRight )
	{
		if (m_sprendLeft == null)
		{
            GameObject  gobLeft = new GameObject( "letterbox_left", typeof( SpriteRenderer ) );
            Transform   transLeft = gobLeft.transform;

			transLeft.SetParent( transform, true );
            // Scale makes the sprite 1024 units each way: a 64-pixel sprite at 100 pixels per unit
            // is 0.64 units, and 0.64 times 1600 is 1024.
            transLeft.localScale = new Vector3( 1024.0f * sprite.pixelsPerUnit / sprite.rect.width, 1024.0f * sprite.pixelsPerUnit / sprite.rect.height, 1.0f );
			// The 180-degree turn about Y mirrors the left panel.
			transLeft.localEulerAngles = new Vector3( 0, 180, 0 );
			m_sprendLeft = gobLeft.GetComponent<SpriteRenderer>();
			m_sprendLeft.sprite = sprite;
			m_sprendLeft.sortingLayerName = DepthSortingElement.s_mpDgroupLayerName[(int)DepthSortingElement.DepthGroup.Letterbox];
			m_sprendLeft.sortingOrder = 32767;
		}

		if (m_sprendRight == null)
		{
			GameObject		gobRight = new GameObject( "letterbox_right", typeof( SpriteRenderer ) );
            Transform		transRight = gobRight.transform;

			transRight.SetParent( transform, true );
            transRight.localScale = new Vector3( 1024.0f * sprite.pixelsPerUnit / sprite.rect.width, 1024.0f * sprite.pixelsPerUnit / sprite.rect.height, 1.0f );

            m_sprendRight = gobRight.GetComponent<SpriteRenderer>();
			m_sprendRight.sprite = sprite;
			m_sprendRight.sortingLayerName = DepthSortingElement.s_mpDgroupLayerName[(int)DepthSortingElement.DepthGroup.Letterbox];
			m_sprendRight.sortingOrder = 32767;
		}

		// Each panel is offset outward from its edge by 512 units, half its width.
		m_sprendLeft.transform.position = new Vector3( xLeft - 512.0f, 0, 0 );
		m_sprendRight.transform.position = new Vector3( xRight + 512.0f, 0, 0 );
	}
}
