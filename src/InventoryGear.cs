/*
 * Shows one equipment slot as either its empty state (default icon and a "no" caption) or the
 * equipped item's icon and short name. Clicks go through one static selection shared by all slots,
 * so only one slot is selected at a time. A repeat click on the already selected slot within
 * doubleClickInterval of the last click counts as a double click. Drags are passed on to the
 * onDrag and onDrop callbacks with the pointer position.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;

public class InventoryGear : MonoBehaviour, IBeginDragHandler , IDragHandler, IEndDragHandler {
	public string slot {
		get {
			return slotName.text;
		}

		set {
			slotName.text = value;

			Text textEmpty = emptyName.GetComponentInChildren<Text>();
			if (textEmpty != null) {
				// The empty caption is "no " plus the slot name, e.g. "no hat" for slot "hat"; it
				// is skipped when no Text is found on emptyName or its children.
				textEmpty.text = "no " + value;
			}
		}
	}

	public Sprite defaultIcon {
		get {
			return emptyIcon.sprite;
		}

		set {
			emptyIcon.sprite = value;
			// The new default is copied into the visible icon only while the slot is empty, so an
			// equipped item's sprite is kept.
			if (m_item == null) {
				icon.sprite = value;
			}
		}
	}

	public MItem item {
		get {
			return m_item;
		}

		set {
			m_item = value;

			if (m_item == null) {
				icon.gameObject.SetActive(false);
				itemName.gameObject.SetActive(false);
				emptyIcon.gameObject.SetActive(true);
				icon.sprite = emptyIcon.sprite;
				emptyName.SetActive(true);
			} else {
				emptyIcon.gameObject.SetActive(false);
				emptyName.SetActive(false);
				icon.gameObject.SetActive(true);
				itemName.gameObject.SetActive(true);
				icon.sprite = SpriteForItem(m_item);
				icon.color = Color.white;

				// A "shortname" string is preferred for the label; item.name is used when it is
				// null or empty.
				string strItem = m_item.GetString("shortname");
				if (string.IsNullOrEmpty(strItem)) {
					strItem = m_item.name;
				}

				itemName.text = MCommand.MadlibString(strItem);
			}
		}
	}

	public int invid { get; set; }

	public bool isNew {
		get {
			return m_fIsNew;
		}

		set {
			m_fIsNew = value;
			if (m_ator != null) {
				m_ator.SetBool("new", m_fIsNew);
			}
		}
	}

	public Action<InventoryGear> onClick; // Called after being selected.
	public Action<InventoryGear> onDoubleClick;

	public Action<Vector2, InventoryGear> onDrag;
	public Action<Vector2, InventoryGear> onDrop;

	Sprite SpriteForItem(MItem item) {
		if (item == null) {
			return emptyIcon.sprite;
		}

		string strIcon = item.GetString("icon");
		// Only a null icon string falls back to the default icon; an empty string is still passed
		// to the sprite loader.
		if (strIcon == null) {
			return emptyIcon.sprite;
		}

		return SpriteLoader.SpriteForName(strIcon);
	}

	void Awake() {
		Deselect();
		// Starts the last-click time more than one interval in the past, so the first click cannot
		// be read as a double click.
		m_tLastClick = ClockState.T(ClockState.Clock.Dialog) - doubleClickInterval - 1.0;

		m_ator = GetComponent<Animator>();
		if (m_ator != null) {
			m_ator.SetBool("new", m_fIsNew);
		}

		Button button = GetComponent<Button>();
		button.onClick.AddListener(OnClick);
	}

	public static void DeselectAll() {
		if (s_igSelected != null) {
			s_igSelected.Deselect();
		}
	}

	public void Deselect() {
		if (s_igSelected == this) {
			s_igSelected = null;
		}
		if (highlight != null) {
			highlight.SetActive(false);
		}
	}

	public void Select() {
		DeselectAll();
		s_igSelected = this;
		if (highlight != null) {
			highlight.SetActive(true);
		}
	}

	void OnClick() {
		double t = ClockState.T(ClockState.Clock.Dialog);

		// A click on a slot that is not the shared selection selects it and reports a single
		// click. Only clicks on the slot that is already selected are timed. With an interval of
		// 0.5, clicks at t=10.0 and t=10.3 give onClick and then onDoubleClick.
		if (s_igSelected != this) {
			SoundPlayer.ButtonSelect();
			Select();

			m_tLastClick = t;

			if (onClick != null) {
				onClick(this);
			}
		} else {
			if ((t - m_tLastClick) <= doubleClickInterval) {
				// Moves the last-click time back so that a third quick click starts a new single
				// click.
				m_tLastClick = t - doubleClickInterval - 1.0;
				if (onDoubleClick != null) {
					onDoubleClick(this);
				}
			} else {
				m_tLastClick = t;
				if (onClick != null) {
					onClick(this);
				}
			}
		}
	}

	#region IBeginDragHandler, IDragHandler, IEndDragHandler

	public void OnBeginDrag(PointerEventData ped) {
		m_fDragging = true;
		if (onDrag != null) {
			onDrag(ped.position, this);
		}
	}

	public void OnDrag(PointerEventData ped) {
		// m_fDragging keeps OnDrag and OnEndDrag silent unless OnBeginDrag ran for this gesture.
		if (m_fDragging && onDrag != null) {
			onDrag(ped.position, this);
		}
	}

	public void OnEndDrag(PointerEventData ped) {
		if (m_fDragging) {
			m_fDragging = false;
			if (onDrop != null) {
				onDrop(ped.position, this);
			}
		}
	}

	#endregion

	//
	// PRIVATE PROPERTIES
	//

	#region Data

	[SerializeField] private float doubleClickInterval = 0.5f;

	[SerializeField] private Text slotName;
	[SerializeField] private Image icon;
	[SerializeField] private Text itemName;
	[SerializeField] private Image emptyIcon;
	[SerializeField] private GameObject emptyName;
	[SerializeField] private GameObject highlight;

	/// <summary>
	/// The selected slot shared by every InventoryGear; Select and Deselect keep it in step with
	/// each slot's highlight.
	/// </summary>
	static private InventoryGear s_igSelected;

	private MItem m_item;
	private bool m_fIsNew;

	private double m_tLastClick;

	private Animator m_ator;

	private bool m_fDragging;

	#endregion
}
