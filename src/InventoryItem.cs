/*
 * Shows one inventory entry with an icon, a name, a quantity and a "new" flag, and turns clicks
 * and drags into callbacks. Selection is shared by all InventoryItem instances through one static
 * field and is shown by recoloring highlightImage. Every click selects the item, and a click
 * within doubleClickInterval of the previous one counts as a double click. A drag that starts
 * nearly across dragAxis is handed to the enclosing ScrollRect if that view can scroll. Otherwise,
 * or once the movement along dragAxis passes liveDragDistanceThresh, it becomes an item drag
 * reported through onDrag and onDrop.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;

public class InventoryItem : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler {
	public MItem item { 
		get {
			return m_item;
		}

		set {
			m_item = value;

			if (m_item != null) {
				string strName = MCommand.MadlibString(m_item.name);
				title.text = strName;
				// The tooltip link gets the same madlibbed name with a "literal:" prefix, so it
				// can still show the name when titles are hidden; clearing the item clears both.
				tooltipLink.href = "literal:" + strName;
			}
			else {
				title.text = null;
				tooltipLink.href = null;
			}
		}
	}

	public Sprite sprite { 
		get {
			return icon.sprite;
		}

		set {
			icon.sprite = value;
		}
	}

	public int quantity {
		get {
			return m_c;
		}

		set {
			m_c = value;

			if (quantityText != null) {
				// A count of exactly 1 hides the number; any other value, including 0, is shown.
				if (m_c == 1) {
					quantityText.gameObject.SetActive(false);
				}
				else {
					quantityText.gameObject.SetActive(true);
					quantityText.text = m_c.ToString();
				}
			}
		}
	}

	public bool isNew {
		get {
			return m_fIsNew;
		}

		set {
			m_fIsNew = value;
			if (m_ator != null) {
				m_ator.SetBoolSafe("new", m_fIsNew);
			}
		}
	}

	public int invid { get; set; }

	public string text {
		get {
			return title.text;
		}
	}

	public Inventory.Style style {
		get {
			return m_style;
		}

		set {
			m_style = value;
			// In NoNames style the title is hidden and the tooltip link takes its place; in every
			// other style it is the other way round.
			title.gameObject.SetActive(m_style != Inventory.Style.NoNames);
			tooltipLink.gameObject.SetActive(m_style == Inventory.Style.NoNames);
		}
	}

	public Action<InventoryItem> onDoubleClick;
	public Action<InventoryItem> onClick; // Called after being selected.

	public Action<Vector2, InventoryItem> onDrag;
	public Action<Vector2, InventoryItem> onDrop;

	void Awake() {
		Deselect();
		m_tLastClick = ClockState.T(ClockState.Clock.Dialog) - doubleClickInterval - 1.0;

		m_ator = GetComponent<Animator>();
		if (m_ator != null) {
			m_ator.SetBoolSafe("new", m_fIsNew);
		}

		Button button = GetComponent<Button>();
		button.onClick.AddListener(OnClick);
	}

	public static void DeselectAll() {
		if (s_iiSelected != null) {
			s_iiSelected.Deselect();
		}
	}

	public void Deselect() {
		if (s_iiSelected == this) {
			s_iiSelected = null;
		}

		if (highlightImage != null) {
			highlightImage.color = unhighlightColor;
		}
	}

	public void Select() {
		DeselectAll();
		s_iiSelected = this;

		if (highlightImage != null) {
			highlightImage.color = highlightColor;
		}
	}

	void OnClick() {
		double t = ClockState.T(ClockState.Clock.Dialog);

		// Every click selects first, and then the time gap decides single or double. Because a
		// double click resets the timestamp, three quick clicks read as a double click followed by
		// a single click.
		Select();
		if ((t - m_tLastClick) <= doubleClickInterval) {
			m_tLastClick = t - doubleClickInterval - 1.0;
			HandleDoubleClick();
		}
		else {
			m_tLastClick = t;
			HandleClick();
		}
	}

	void HandleDoubleClick() {
		if (onDoubleClick != null) {
			onDoubleClick(this);
		}
	}

	void HandleClick() {
		if (onClick != null) {
			onClick(this);
		}
	}

	#region IBeginDragHandler, IDragHandler, IEndDragHandler

	public void OnBeginDrag(PointerEventData ped) {
		// Determine a little bit how the drag is starting,
		// to see if it's a scroll instead.

		Vector2 u = ped.position - ped.pressPosition;
		// dCos is the absolute cosine between the start direction and dragAxis. With the default
		// threshold, cos 80° ≈ 0.174, a start within about 10° of perpendicular to the axis counts
		// as orthogonal.
		float dCos = Mathf.Abs(Vector2.Dot(u.normalized, dragAxis));
		if (dCos < dragAngleCosThresh) {
			// Sorta orthogonal.
			if (m_scroll == null) {
				m_scroll = GetComponentInParent<ScrollRect>();
			}
			if (m_scroll != null && m_scroll.viewport != null && m_scroll.content != null) {
				// scrollable is viewport size minus content size, which is negative where the
				// content overflows. A 300-high viewport with 500-high content gives y = -200, so
				// a vertical ScrollRect takes the drag.
				Vector2 scrollable = m_scroll.viewport.rect.size - m_scroll.content.rect.size;

				if ((m_scroll.horizontal && scrollable.x < 0.0f) || (m_scroll.vertical && scrollable.y < 0.0f)) {
					// Returning without setting m_fDragging sends later OnDrag and OnEndDrag calls
					// to the ScrollRect.
					m_scroll.OnBeginDrag(ped);
					return;
				}
			}
		}

		// Okay.  We're a thing.
		m_fDragging = true;
		if (onDrag != null) {
			onDrag(ped.position, this);
		}
	}

	public void OnDrag(PointerEventData ped) {
		if (m_fDragging) {
			if (onDrag != null) {
				onDrag(ped.position, this);
			}
		}
		else {
			Vector2 u = ped.position - ped.pressPosition;
			// The offset is moved into the item's local space before it is projected on dragAxis,
			// so the threshold is measured in local units along the axis.
			Vector2 uLocal = (Vector2)transform.InverseTransformVector(u);
			float dAlong = Mathf.Abs(Vector2.Dot(uLocal, dragAxis));
			if (dAlong > liveDragDistanceThresh) {
				// From here on the gesture is an item drag, and OnEndDrag reports onDrop instead
				// of forwarding to the ScrollRect.
				m_fDragging = true;
				if (onDrag != null) {
					onDrag(ped.position, this);
				}
			}
			else if (m_scroll != null) {
				// It's a scroll.
				m_scroll.OnDrag(ped);
			}
		}
	}

	public void OnEndDrag(PointerEventData ped) {
		if (m_fDragging) {
			m_fDragging = false;
			if (onDrop != null) {
				onDrop(ped.position, this);
			}
		}
		else if (m_scroll != null) {
			// It's a scroll.
			m_scroll.OnEndDrag(ped);
		}
	}

	#endregion

	//
	// PRIVATE PROPERTIES
	//

	#region Data
	[SerializeField] private Image icon;
	[SerializeField] private Text title;

	[SerializeField] private Image highlightImage;
	[SerializeField] private Color highlightColor = Color.gray;
	[SerializeField] private Color unhighlightColor = Color.clear;

	[SerializeField] private Text quantityText;

	[SerializeField] private Link tooltipLink;
	[SerializeField] private float doubleClickInterval = 0.5f;

	public Vector2 dragAxis = Vector2.right;
	public float dragAngleCosThresh = Mathf.Cos(80.0f * Mathf.PI / 180.0f);

	public float liveDragDistanceThresh = 20;

	static private InventoryItem s_iiSelected;

	private MItem m_item;
	private int m_c;
	private bool m_fIsNew;

	private Inventory.Style m_style;

	private double m_tLastClick;

	private Animator m_ator;

	private bool m_fDragging;

	/// <summary>
	/// Found on the first orthogonal drag start and kept after that.
	/// </summary>
	private ScrollRect m_scroll;

	#endregion
}
