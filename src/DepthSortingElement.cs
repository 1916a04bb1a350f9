/*
 * Sets sorting layers and orders for the renderers under registered objects. Start adds each
 * element to a static list for its depth group. LateUpdate, every frame or only after
 * RequestUpdate, collects the element's renderers, sorts them along its own forward axis and sets
 * their sorting layer. UpdateAll then sorts each group's elements and numbers their renderers
 * consecutively.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class DepthSortingElement : MonoBehaviour {
  /// <summary>
  /// This array is indexed by (int)DepthGroup, so its order must match the enum.
  /// </summary>
  static public string[] s_mpDgroupLayerName = new string[] {
    "Background", "Terrain", "Elements", "Foreground", "Letterbox", "FloorElements", "BackWallElements",
  };

  public enum DepthGroup {
    Background, 
    Terrain, 
    Elements, 
    Foreground, 
    Letterbox, 
    FloorElements, 
    BackWallElements, 
    /// <summary>
    /// None must stay last, because Start creates one list fewer than the enum has values; None
    /// elements never register or update.
    /// </summary>
    None 
  };

  public DepthGroup depthGroup = DepthGroup.Elements;
  public bool retainZ = true;
  public bool alwaysUpdate = true;

  private bool m_fNeedsUpdate;
  private Renderer[] m_aRend;
  static private List<DepthSortingElement>[] s_aaryDse;
  private Vector3 m_nrmRef;
  static private List<DepthSortingElement> s_aryDse;
  static private Vector3 s_nrmRef;

  private void Start() {
    if (s_aaryDse == null) {
      // Eight enum values give seven lists.
      var cdg = System.Enum.GetValues(typeof(DepthGroup)).Length - 1;
      s_aaryDse = new List<DepthSortingElement>[cdg];
      for (int iDg = 0; iDg < cdg; iDg++) {
        s_aaryDse[iDg] = new List<DepthSortingElement>();
      }
    }

    if (depthGroup != DepthGroup.None) {
      s_aaryDse[(int)depthGroup].Add(this);
    }

    RequestUpdate();
  }

  public void RequestUpdate() {
    m_fNeedsUpdate = true;
  }

  /// <summary>
  /// Every group is searched because depthGroup is public and may differ from the group used at
  /// registration.
  /// </summary>
  private void OnDestroy() {
    if (s_aaryDse == null) return;

    for (int iGroup = 0; iGroup < s_aaryDse.Length; iGroup++) {
      s_aaryDse[iGroup].Remove(this);
    }
  }

  private void LateUpdate() {
    if (depthGroup == DepthGroup.None) {
      return;
    }

    if (alwaysUpdate || m_fNeedsUpdate) {
      m_fNeedsUpdate = false;
      UpdateSelf();
    }
  }

  /// <summary>
  /// Sorts m_aRend[iMic, iMac) in descending order of projection onto m_nrmRef. The middle entry is
  /// the pivot, and entries at or above it move to the front.
  /// </summary>
  void QsortRenderers(int iMic, int iMac) {
    if (iMic >= iMac - 1) return;
    int i0 = (iMic + iMac) / 2;

    Renderer pT0 = m_aRend[i0];
    float w0 = Vector3.Dot(m_nrmRef, pT0.transform.position);
    m_aRend[i0] = m_aRend[iMac - 1];
    m_aRend[iMac - 1] = pT0;

    int iInsert = iMic;
    for (int i = iMic; i < iMac - 1; i++) {
      Renderer pT1 = m_aRend[i];
      float w1 = Vector3.Dot(m_nrmRef, pT1.transform.position);

      int comp = w1.CompareTo(w0);
      if (comp < 0) continue;

      Renderer pTtmp = m_aRend[iInsert];
      m_aRend[iInsert] = pT1;
      m_aRend[i] = pTtmp;
      iInsert++;
    }

    m_aRend[iMac - 1] = m_aRend[iInsert];
    m_aRend[iInsert] = pT0;

    QsortRenderers(iMic, iInsert);
    QsortRenderers(iInsert + 1, iMac);
  }

  private void UpdateSelf() {
    // The argument is includeInactive, so inactive renderers are gathered only when alwaysUpdate
    // is false.
    m_aRend = GetComponentsInChildren<Renderer>(!alwaysUpdate);
    m_nrmRef = transform.forward;
    // The axis is flipped to point toward +z.
    if (m_nrmRef.z < 0) {
      m_nrmRef = -m_nrmRef;
    }

    QsortRenderers(0, m_aRend.Length);

    Transform trNorm = transform;
    for (int i = 0; i < m_aRend.Length; i++) {
      Renderer rend = m_aRend[i];

      rend.sortingLayerName = s_mpDgroupLayerName[(int)depthGroup];

      // This flattens each renderer onto the element's local z = 0 plane.
      if (!retainZ) {
        Transform transform = rend.transform;
        Vector3 local = trNorm.InverseTransformPoint(transform.position);
        local.z = 0;
        transform.position = trNorm.TransformPoint(local);
      }
    }
  }

  /// <summary>
  /// Uses the same partition as QsortRenderers, but over s_aryDse and s_nrmRef, which UpdateAll
  /// sets only around this call.
  /// </summary>
  static void QsortDses(int iMic, int iMac) {
    if (iMic >= iMac - 1) return;
    int i0 = (iMic + iMac) / 2;

    DepthSortingElement dse0 = s_aryDse[i0];
    float w0 = Vector3.Dot(s_nrmRef, dse0.transform.position);
    s_aryDse[i0] = s_aryDse[iMac - 1];
    s_aryDse[iMac - 1] = dse0;

    int iInsert = iMic;
    for (int i = iMic; i < iMac - 1; i++) {
      DepthSortingElement dse1 = s_aryDse[i];
      float w1 = Vector3.Dot(s_nrmRef, dse1.transform.position);

      int comp = w1.CompareTo(w0);
      if (comp < 0) continue;

      DepthSortingElement dseTmp = s_aryDse[iInsert];
      s_aryDse[iInsert] = dse1;
      s_aryDse[i] = dseTmp;
      iInsert++;
    }

    s_aryDse[iMac - 1] = s_aryDse[iInsert];
    s_aryDse[iInsert] = dse0;

    QsortDses(iMic, iInsert);
    QsortDses(iInsert + 1, iMac);
  }

  public static void UpdateAll() {
    if (s_aaryDse == null) return;

    for (int iGroup = 0; iGroup < s_aaryDse.Length; iGroup++) {
      var aryDse = s_aaryDse[iGroup];
      if (aryDse.Count == 0) continue;

      DepthGroup depthGroup = (DepthGroup)iGroup;
      // Only the Elements group sorts along the camera's forward axis; the others use world
      // forward.
      if (depthGroup != DepthGroup.Elements) {
        s_nrmRef = Vector3.forward;
      } else if (Camera.main != null) {
        s_nrmRef = Camera.main.transform.forward;
      } else if (Camera.current != null) {
        s_nrmRef = Camera.current.transform.forward;
      } else {
        s_nrmRef = Vector3.forward;
      }

      s_aryDse = aryDse;
      QsortDses(0, aryDse.Count);
      s_aryDse = null;

      // The counter spans all elements of one group, so the renderers that project farthest get
      // the lowest orders; it restarts at 0 for each group.
      int t = 0;
      for (int i = 0; i < aryDse.Count; i++) {
        DepthSortingElement dse = aryDse[i];
        if (dse == null) continue;
        // Elements that have not yet run UpdateSelf have no renderer array and get no order.
        if (dse.m_aRend == null) continue;

        for (int i1 = 0; i1 < dse.m_aRend.Length; i1++) {
          Renderer pTdraw = dse.m_aRend[i1];
          if (pTdraw == null) continue;

          pTdraw.sortingOrder = t++;
        }
      }
    }
  }
}
