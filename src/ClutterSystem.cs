/*
 * Scatters randomly chosen sprites as child objects across a horizontal x-z band. Repopulate
 * clears the existing children, loads and caches the sprite list once, and reseeds m_rando from
 * seed. It then tries each of count items up to MAX_PLACEMENT_ATTEMPTS times, rejecting a spot
 * that overlaps an earlier footprint or that Waa.instance reports as intersecting. Each accepted
 * item gets a SpriteRenderer and DepthSortingElement, and optionally a box collider and a shadow
 * caster.
 */
using UnityEngine;
using System.Collections.Generic;

public class ClutterSystem : MonoBehaviour {

  public string[] spriteNames;
  public int count;
  public uint seed;
  public bool hasColliders;
  public bool hasShadows;

  const int MAX_PLACEMENT_ATTEMPTS = 3;

  List<Sprite> m_arySpr;
  Rando m_rando = new Rando();

  void Start() {
    Repopulate();
  }

  /// <summary>
  /// Names for which SpriteLoader returns null are dropped, so the list may be shorter than
  /// spriteNames or empty.
  /// </summary>
  List<Sprite> LoadSpriteArray(string[] aStr) {

    List<Sprite> arySpr = new List<Sprite>();
    if (aStr == null || aStr.Length == 0) return arySpr;

    for (int iStr = 0; iStr < aStr.Length; iStr++) {
      Sprite spr = SpriteLoader.SpriteForName(aStr[iStr]);
      if (spr != null) {
        arySpr.Add(spr);
      }
    }
    return arySpr;
  }
  
  public void Repopulate() {

    // Destroy all existing children 
    Transform transformThis = transform;
    while (transformThis.childCount > 0) {
      Transform transformChild = transformThis.GetChild(0);

      // detach first, Destroy is deferred and the child would otherwise still be counted
      transformChild.SetParent(null);
      Destroy(transformChild.gameObject);
    }

    // The list is cached, so later edits to spriteNames are ignored on repeated calls.
    if (m_arySpr == null) {
      m_arySpr = LoadSpriteArray(spriteNames);
    }

    // Existing children are already gone by this point, so with no sprites the object ends up
    // empty.
    if (m_arySpr == null || m_arySpr.Count == 0) return;

    float left_x = 0.0f;
    float right_x = 1024.0f;
    if (Waa.instance != null) {
      left_x = Waa.instance.leftGeom16by9;
      right_x = Waa.instance.rightGeom16by9;
    }

    m_rando.Seed(seed);
    // The bounds are truncated toward zero: a left of -10.7 and a right of 500.2 give start -10
    // and width 510.
    int start_x = (int)left_x;
    int width_x = (int)right_x - start_x;

    const int start_z = 0;
    const int width_z = 384;

    Vector3 nrmRot = new Vector3(12, 0, 0);
    // These are the footprints of items accepted in this call only, used to reject overlapping
    // attempts.
    List<Rect> arectSaved = new List<Rect>();

    // An item whose every attempt fails is dropped, so fewer than count children can result.
    for (int iEl = 0; iEl < count; iEl++) {

      // multiple attempts to place each clutter item
      for (int iAttempt = 0; iAttempt < MAX_PLACEMENT_ATTEMPTS; iAttempt++) {

        int iSpr = m_rando.NRand(m_arySpr.Count);
        Sprite sprDraw = m_arySpr[iSpr];
        Vector2 spriteSize = sprDraw.bounds.size;

        float width = spriteSize.x;
        // The footprint is 1 deep in z, or 16 deep and 1 wider with colliders; a 32-wide sprite
        // gives 33 by 16.
        float height = 1.0f;

        if (hasColliders) {
          // expand collider slightly
          width += 1;
          height += 15;
        }

        Vector3 nrmPosition;
        nrmPosition.x = start_x + m_rando.NRand(width_x);
        nrmPosition.y = WorldConstants.ELEMENT_SPRITE_Y_OFFSET;
        nrmPosition.z = start_z + m_rando.NRand(width_z);

        // check for collisions with already placed items
        Rect rectThis = new Rect(new Vector2(nrmPosition.x, nrmPosition.z), new Vector2(width, height));

        bool fSkip = false;
        for (int i = 0; i < arectSaved.Count; i++) {
          Rect rectOther = arectSaved[i];
          if (rectThis.FIsIntersecting(rectOther)) {
            fSkip = true;
            break;
          }
        }

        if (fSkip) continue;

        // check for collisions with furniture
        if (Waa.instance != null && Waa.instance.FIsIntersecting(nrmPosition, width * 0.5f, height * 0.5f)) {
          continue;
        }

        arectSaved.Add(rectThis);

        // This centres the sprite on the drawn x: x 200 with a 32-wide sprite becomes 184.
        nrmPosition.x -= spriteSize.x * 0.5f;

        GameObject go = new GameObject("clutter_" + iEl, new System.Type[] { typeof(SpriteRenderer), typeof(DepthSortingElement) });
        Transform transformClutterSprite = go.transform;
        transformClutterSprite.SetParent(transformThis);

        transformClutterSprite.position = nrmPosition;
        transformClutterSprite.eulerAngles = nrmRot;

        SpriteRenderer spriteRenderer = go.GetComponent<SpriteRenderer>();
        spriteRenderer.sprite = m_arySpr[iSpr];

        if (hasColliders) {
          BoxCollider collider = go.AddComponent<BoxCollider>();

          // The centre is half the sprite's size in x and y, and z is pushed to -2.5.
          Vector3 nrmColliderCenter = spriteSize * 0.5f;
          nrmColliderCenter.z = -2f - 0.5f; // add a bit to offset frustum culling
          collider.center = nrmColliderCenter;

          Vector3 nrmSize;
          nrmSize.x = width;
          nrmSize.y = spriteSize.y + 1.0f;
          nrmSize.z = height;
          collider.size = nrmSize;

          // push it on a physics layer that only collides with collision wall
          go.layer = WorldConstants.COLLIDER_LAYER;
        }

        // Shadows need all of hasShadows, a Waa.instance, a prefab and isDark.
        if (hasShadows && Waa.instance != null && Waa.instance.spriteShadowPrefab != null && Waa.instance.isDark) {
          SpriteShadowCaster spriteShadowCaster = Instantiate(Waa.instance.spriteShadowPrefab);
          spriteShadowCaster.name = go.name;
          spriteShadowCaster.sourceSprite = spriteRenderer;
          // Passing false keeps local values, and the next line adds back half the sprite width
          // and removes the y offset.
          spriteShadowCaster.transform.SetParent(transform, false);
          spriteShadowCaster.transform.localPosition = transformClutterSprite.localPosition
                                                      + Vector3.right * spriteSize.x * 0.5f
                                                      - Vector3.up * WorldConstants.ELEMENT_SPRITE_Y_OFFSET;
        }

        // A successful placement ends the attempt loop for this item.
        break;

      }

    }

  }


}
