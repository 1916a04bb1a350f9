/*
 * Gives a decorative Image a random sprite and a random quarter-turn rotation, sized from the
 * sprite's pixels. It uses its own sprites, else the UI's dialogCorners, and does nothing if
 * neither has any.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
[RequireComponent(typeof(Image))]
public class Knotty : MonoBehaviour {
	public Sprite[] sprites;

	void Start() {
		// Sprites can be part of the Knotty.
		// Sprites can be part of the UI.
		Sprite[] aSprite = sprites;
		if (aSprite == null || aSprite.Length == 0) {
			if (UI.instance != null) {
				aSprite = UI.instance.dialogCorners;
			}
			if (aSprite == null || aSprite.Length == 0) {
				return;
			}
		}

		// Targets.
		Image image = GetComponent<Image>();

		// Randomize.
		Sprite sprite = aSprite[Random.Range(0, aSprite.Length)];
		float angleZ = Random.Range(0, 4) * 90.0f;

		// Resize.
		RectTransform trans = transform as RectTransform;
		CanvasScaler scaler = GetComponentInParent<CanvasScaler>();
		// Size is sprite pixels times the canvas's reference pixels per unit over the sprite's
		// own, e.g. a 32×32 sprite at 100 PPU with reference 100 gives 32×32.
		trans.sizeDelta = sprite.rect.size * ((scaler != null) ? scaler.referencePixelsPerUnit : 1.0f) / sprite.pixelsPerUnit;
		trans.localEulerAngles = new Vector3(0.0f, 0.0f, angleZ);

		// Apply.
		image.sprite = sprite;
	}
}
