/*
 * Gives a ShadowCaster one textured quad matching a SpriteRenderer's sprite rectangle in world
 * space. CShadow reports zero shadows when the renderer or sprite is missing, disabled or not
 * fully opaque, and GetShadowInfo then fills four corners, texture coordinates and a normal.
 */
using UnityEngine;

public class SpriteShadowCaster : ShadowCaster
{
	public SpriteRenderer sourceSprite;

	protected override int CShadow()
	{
		if (this.sourceSprite == null || this.sourceSprite.sprite == null || !this.sourceSprite.enabled || this.sourceSprite.color.a < 1f)
		{
			return 0;
		}
		return 1;
	}

	protected override void GetShadowInfo(int iShadow, ref ShadowCaster.ShadowableObjectInfo soi)
	{
		this.CreateShadowInfo(4, ref soi);
		Rect textureRect = this.sourceSprite.sprite.textureRect;
		// Pixel offset of the rect centre from the pivot; dividing by pixelsPerUnit turns it into
		// local units.
		Vector2 a = textureRect.size * 0.5f - this.sourceSprite.sprite.pivot + this.sourceSprite.sprite.textureRectOffset;
		float pixelsPerUnit = this.sourceSprite.sprite.pixelsPerUnit;
		Bounds bounds = new Bounds(a / pixelsPerUnit, textureRect.size / pixelsPerUnit);
		Vector3 a2 = this.sourceSprite.transform.TransformPoint(bounds.center);
		Vector3 rhs = this.sourceSprite.transform.TransformVector(bounds.extents);
		Vector3 rhs2 = bounds.extents;
		rhs2.x = -rhs2.x;
		rhs2 = this.sourceSprite.transform.TransformVector(rhs2);
		soi.tex = this.sourceSprite.sprite.texture;
		// Corners run +x+y, -x+y, -x-y, +x-y around the centre, and aSt lists the texture rect in
		// pixels in the same order.
		soi.aPos[0] = a2 + rhs;
		soi.aPos[1] = a2 + rhs2;
		soi.aPos[2] = a2 - rhs;
		soi.aPos[3] = a2 - rhs2;
		soi.aSt[0] = textureRect.max;
		soi.aSt[1] = new Vector2(textureRect.xMin, textureRect.yMax);
		soi.aSt[2] = textureRect.min;
		soi.aSt[3] = new Vector2(textureRect.xMax, textureRect.yMin);
		soi.nrm = Vector3.Cross(rhs, rhs2).normalized;
	}
}
