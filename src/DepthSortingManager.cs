/*
 * Each LateUpdate runs four sorters' static UpdateAll passes in order.
 */
using UnityEngine;

public class DepthSortingManager : MonoBehaviour {
  
    void LateUpdate() {
    DepthSortingElement.UpdateAll();
    SelfDepthSorter.UpdateAll();
    CanvasSelfDepthSorter.UpdateAll();
    ManualDepthSorter.UpdateAll();
  }
}
