/*
 * Builds a layered character portrait from Image parts, either from a data record keyed by part
 * name or from the player's equipped gear. Each path calls ReplacePart for every part: it loads a
 * sprite by name, sets alpha and an optional special material, and resizes the image to the
 * sprite. Facing is applied by mirroring root's x scale. Because of ExecuteInEditMode, the
 * faceLeft setter also resizes and flips in the editor.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

[ExecuteInEditMode]
public class PortraitBuilder : MonoBehaviour
{

    /// <summary>
    /// name is both the data key and the body-part name matched against EquippedItem.bodyPart.
    /// </summary>
    [Serializable]
    public struct Part
    {
        public String name;
        public Image image;
    }

    /// <summary>
    /// Maps a gear slot name to the portrait part it draws on.
    /// </summary>
    [Serializable]
    public struct EquippedItem
    {
        public String name;
        public String bodyPart;
        public bool combatOnly;
    }

    public Part[] parts;
    public EquippedItem[] equipment;

    public GameObject[] cowboyParts;
    public GameObject[] cowgirlParts;

    public RectTransform root;

    public Image frame;

    [SerializeField] bool facingLeft = false;
    /// <summary>
    /// Unchanged values return early, so setting the same facing does no resizing.
    /// </summary>
    public bool faceLeft
    {
        get{ return facingLeft; }
        set
        {
            if (facingLeft == value)
                return;
            facingLeft = value;
            UpdateSizesAndFacing();
        }
    }

    /// <summary>
    /// With null data, every part gets a null sprite name, no special material and alpha 1. The
    /// single "elvibrato" flag applies to all parts.
    /// </summary>
    public void ConfigureFromData(MData data)
    {
        bool fElvibrato = (data != null) && data.GetBool("elvibrato");

        for (int iPart = 0; iPart < parts.Length; ++iPart)
        {
            Part part = parts[iPart];
            string strSprite = (data == null) ? null : data.GetString(part.name);

            ReplacePart(part, strSprite, 1.0f, fElvibrato);
        }

        UpdateFacing();
        // Alpha runs after the parts are replaced, so it also covers newly enabled images.
        UpdateAlpha((data == null) ? 1.0f : data.GetFloat("alpha", 1.0f));
    }

    public void ConfigureForPlayer()
    {
        for (int iPart = 0; iPart < parts.Length; ++iPart)
        {
            Part part = parts[iPart];
            string strSprite = null;
            float gAlpha = 1.0f;
            bool fElvibrato = false;

            // Only the first equipment entry for a part counts. The break happens even when no
            // gear is found, which leaves the sprite null and hides the part.
            for (int iEquip = 0; iEquip < equipment.Length; ++iEquip)
            {
                EquippedItem equip = equipment[iEquip];
                if (equip.bodyPart == part.name)
                {
                    MItem itemGear = MPlayer.instance.ItemGetGear(equip.name);
                    if (itemGear != null)
                    {
                        strSprite = itemGear.GetString("sprite");
                        gAlpha = itemGear.GetFloat("alpha", 1.0f);
                        fElvibrato = itemGear.GetBool("elvibrato");
                    }
                    break;
                }
            }

            ReplacePart(part, strSprite, gAlpha, fElvibrato);
        }


        SetGender(MPlayer.instance.gender);
        UpdateFacing();
    }

    public void SetGender(Gender gender)
    {
        SetObjectsActive(cowboyParts, gender == Gender.Cowboy);
        SetObjectsActive(cowgirlParts, gender == Gender.Cowgirl);
    }

    void SetObjectsActive(GameObject[] aGobj, bool fActive)
    {
        if (aGobj == null)
            return;

        for (int iObject = 0; iObject < aGobj.Length; ++iObject)
        {
            GameObject gobj = aGobj[iObject];
            if (gobj != null)
                gobj.SetActive(fActive);
        }
    }

    /// <summary>
    /// A null sprite disables the image before UpdateSize, and UpdateSize then skips disabled
    /// images.
    /// </summary>
    protected void ReplacePart(Part part, string strSprite, float gAlpha = 1.0f, bool fElvibrato = false)
    {
        if (part.image == null)
            return;

        Sprite sprite = SpriteLoader.SpriteCenteredForName(strSprite);
        {
            part.image.sprite = sprite;
            if (sprite != null)
            {
                // Must enable before resize
                part.image.enabled = true;
                Color color = part.image.color.WithAlpha(gAlpha);
                part.image.color = color;
                if (fElvibrato)
                {
                    var matElvibrato = WestOfLoathing.instance.elVibratoUIMaterial;
                    if (matElvibrato != null)
                    {
                        part.image.material = matElvibrato;
                    }
                }
            }
            else
            {
                part.image.enabled = false; // Will fail if we're resizing to nothing.
            }
        }
        UpdateSize(part);
    }

    void UpdateSizesAndFacing()
    {
        UpdateFacing();

        for (int iPart = 0; iPart < parts.Length; ++iPart)
            UpdateSize(parts[iPart]);
    }

    /// <summary>
    /// Abs keeps the existing magnitude, so only the sign of x changes.
    /// </summary>
    void UpdateFacing()
    {
        Vector3 scale = root.localScale;
        scale.x = Mathf.Abs(scale.x) * (facingLeft ? -1.0f : 1.0f);
        root.localScale = scale;
    }

    /// <summary>
    /// The pivot is set from the sprite's pixel pivot divided by its texture size. Example: pivot
    /// (32, 0) on a 64x128 texture gives (0.5, 0). The size is set to the sprite bounds, and the
    /// saved world position is restored afterward, so changing pivot and size does not shift the
    /// part.
    /// </summary>
    void UpdateSize(Part part)
    {
        if (part.image == null || !part.image.enabled)
            return;

        if (part.image.sprite != null)
        {
            Bounds bounds = part.image.sprite.bounds;
            RectTransform rt = part.image.transform as RectTransform;
            Vector3 posCenter = rt.position;

            Vector2 vPivot = part.image.sprite.pivot;
            vPivot.x /= part.image.sprite.texture.width;
            vPivot.y /= part.image.sprite.texture.height;
            rt.pivot = vPivot;

            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, bounds.size.x);
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, bounds.size.y);

            rt.position = posCenter;
        }
    }

    /// <summary>
    /// Covers every child Image, including gender parts and the root, but not frame.
    /// </summary>
    void UpdateAlpha(float gAlpha)
    {
        Image[] aImage = GetComponentsInChildren<Image>();
        foreach (var image in aImage)
        {
            if (image != this.frame)
                image.color = image.color.WithAlpha(gAlpha);
        }
    }
}
