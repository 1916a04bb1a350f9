/*
 * An invisible Graphic that draws no mesh and serves as a hover area for tooltips. Entering shows
 * the href tip over its world-space rect, and leaving or being disabled hides it. UpdateRect
 * stores a rect that the next LateUpdate applies as the size and position.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class Link : Graphic, IPointerEnterHandler, IPointerExitHandler {
	public string href;
	public bool notOnMobile;

	public override void SetMaterialDirty() {}
	public override void SetVerticesDirty() {}
	protected override void OnPopulateMesh(VertexHelper vh) {
		vh.Clear();
	}

	protected override void OnDisable() {
		HideTip();
		base.OnDisable();
	}

	public void UpdateRect(Rect rect) {
		m_fRectDirty = true;
		m_rect = rect;
	}

	void LateUpdate() {
		if (m_fRectDirty) {
			m_fRectDirty = false;

			RectTransform trans = transform as RectTransform;
			trans.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_rect.size.x); 
			trans.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, m_rect.size.y); 
			// The rect's center becomes localPosition, so the given rect is read in the parent's
			// space.
			trans.localPosition = m_rect.center;
		}
	}

	private Rect rectCur {
		get {
			Rect rect = (transform as RectTransform).rect;
			// Converts the local rect into world space by transforming its center and its size.
			rect.center = transform.TransformPoint(rect.center);
			rect.size = transform.TransformVector(rect.size);
			return rect;
		}
	}

	public void OnPointerEnter(PointerEventData ped) {
		Tooltip.ShowTip(href, rectCur);
	}

	public void OnPointerExit(PointerEventData ped) {
		HideTip();
	}

	private void HideTip() {
		Tooltip.HideTip(href, rectCur);
	}

	public void Reapply() {
		Tooltip.UpdateTip(href, rectCur);
	}

	private bool m_fRectDirty;
	private Rect m_rect;
}
