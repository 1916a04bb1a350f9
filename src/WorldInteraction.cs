/*
 * Invisible UI graphic that catches pointer events and publishes whether a pointer is held and its
 * last screen position, through static state shared by every instance. Pointer down, drag start,
 * potential drag and drag all record the position. Pointer up clears only the held flag, so the
 * last position stays readable.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class WorldInteraction : Graphic, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IInitializePotentialDragHandler, IDragHandler {
  private static bool s_fPointerDown = false;
  private static Vector2 s_posPointer;

  /// <summary>
  /// Also false while Controls.allowPlayerKeys is off, even if a pointer is held.
  /// </summary>
  public static bool isDragging {
    get { return Controls.allowPlayerKeys && s_fPointerDown; }
  }

  public static Vector2 dragPosition {
    get { return s_posPointer; }
  }

  /// <summary>
  /// Draws nothing; the graphic is there only to receive pointer events.
  /// </summary>
  protected override void OnPopulateMesh(VertexHelper vh) {
    vh.Clear();
  }

  private void UpdatePointer(PointerEventData ptr) {
    s_fPointerDown = true;
    s_posPointer = ptr.position;
  }
  
  public void OnPointerDown(PointerEventData ptr) {
    UpdatePointer(ptr);
  }

  public void OnPointerUp(PointerEventData ptr) {
    s_fPointerDown = false;
  }

  public void OnBeginDrag(PointerEventData ptr) {
    UpdatePointer(ptr);
  }

  public void OnInitializePotentialDrag(PointerEventData ptr) {
    UpdatePointer(ptr);
  }

  public void OnDrag(PointerEventData ptr) {
    UpdatePointer(ptr);
  }
}
