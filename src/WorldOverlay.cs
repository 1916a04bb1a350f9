/*
 * Shows world and UI overlay images and post-process effects driven by game flags. Lines of the
 * "player_overlays" bucket, each "flagName,asset", are parsed into a list, which is rebuilt
 * whenever the model load count changes. Each frame the flags are evaluated. The first true World
 * or UI flag in list order picks that image, and every true post-process flag adds its effect. An
 * image with no true flag is set to no asset.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class WorldOverlay : MonoBehaviour {
  const string OVERLAYS_BUCKET = "player_overlays";

  private struct Flag {
    public string name;
    public string asset;
    public OverlayKind kind;
  }

  private struct Overlay {
    public string strAsset;
    public Image img;
    public AspectRatioFitter arf;
  }

  private enum OverlayKind {
    World,
    UI,
    PostProcess
  }

  public Image worldOverlayImage;
  public Image UIOverlayImage;

  private Overlay m_overlayWorld;
  private Overlay m_overlayUI;
  /// <summary>
  /// -1 makes the first Update run Init, unless the load count is also -1.
  /// </summary>
  private int m_loadCount = -1;

  private List<Flag> m_aryFlag = new List<Flag>();

  private void Update() {
    if (ModelManager.Instance.loadCount != m_loadCount) {
      Init();
    }

    // Effects are rebuilt from scratch each frame. Outside the gameplay state no flag is
    // evaluated, so no effect is added and both images are set to no asset.
    PostProcessHandler.ClearEffects();
    bool fIsPostLoading = WestOfLoathing.instance != null && !WestOfLoathing.instance.state_machine.HasState("gameplay");
    bool fHasWorld = false, fHasUI = false;
    if (!fIsPostLoading) {
      for (int i = 0; i < m_aryFlag.Count; i++) {
        switch (m_aryFlag[i].kind) {
          case OverlayKind.PostProcess:
            if (MEvalContext.GetBool(m_aryFlag[i].name)) {
              PostProcessHandler.AddEffect(m_aryFlag[i].asset);
            }
            break;
          case OverlayKind.World:
            if (!fHasWorld && MEvalContext.GetBool(m_aryFlag[i].name)) {
              fHasWorld = true;
              SetOverlay(ref m_overlayWorld, m_aryFlag[i].asset);
              
            }
            break;
          case OverlayKind.UI:
            if (!fHasUI && MEvalContext.GetBool(m_aryFlag[i].name)) {
              fHasUI = true;
              SetOverlay(ref m_overlayUI, m_aryFlag[i].asset);
            }
            break;
        }
      }
    }

    if (!fHasWorld) {
      SetOverlay(ref m_overlayWorld, null);
    }
    if (!fHasUI) {
      SetOverlay(ref m_overlayUI, null);
    }
  }

  private void Init() {
    m_loadCount = ModelManager.Instance.loadCount;
    m_aryFlag.Clear();

    // A placeholder name differs from what the next SetOverlay call passes, even null, so that
    // call applies its result instead of returning early.
    m_overlayWorld.strAsset = "NOTHING_IS_HERE";
    m_overlayWorld.img = worldOverlayImage;
    m_overlayWorld.arf = worldOverlayImage.GetComponent<AspectRatioFitter>();
    m_overlayUI.strAsset = "NOTHING_IS_HERE";
    m_overlayUI.img = UIOverlayImage;
    m_overlayUI.arf = UIOverlayImage.GetComponent<AspectRatioFitter>();

    MBucket bucket = ModelManager.GetBucket(OVERLAYS_BUCKET);
    if (bucket == null) {
      return;
    }

    Flag flag = new Flag();
    foreach (var strLine in bucket.lines) {
      string[] arystr = strLine.Split(',');
      // Lines without exactly one comma are skipped.
      if (arystr.Length != 2) {
        continue;
      }
      flag.name = arystr[0];
      flag.asset = arystr[1];
      // The asset name's prefix picks the kind: "postprocess" or "ui", and anything else is a
      // world overlay.
      if (flag.asset.StartsWith("postprocess")) {
        flag.kind = OverlayKind.PostProcess;
      } else if (flag.asset.StartsWith("ui")) {
        flag.kind = OverlayKind.UI;
      } else {
        flag.kind = OverlayKind.World;
      }

      m_aryFlag.Add(flag);
    }
  }

  private void SetOverlay(ref Overlay overlay, string strAsset) {
    // Repeated calls with the current asset do nothing, so the per-frame calls only touch the
    // image when the asset changes.
    if (strAsset == overlay.strAsset) {
      return;
    }

    overlay.strAsset = strAsset;

    Sprite sprite = SpriteLoader.SpriteForName(strAsset);
    // When no sprite is found for the name, the image object is deactivated.
    if (sprite == null) {
      overlay.img.gameObject.SetActive(false);
    } else {
      overlay.img.sprite = sprite;
      overlay.img.gameObject.SetActive(true);

      if (overlay.arf != null) {
        Vector2 size = sprite.rect.size;
        // Width over height, so a 1920 by 1080 sprite gives about 1.78.
        overlay.arf.aspectRatio = size.x / size.y;
      }
    }
  }
}
