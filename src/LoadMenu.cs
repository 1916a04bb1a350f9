/*
 * Builds and runs the load-game list. When the game instance exists, it creates one LoadMenuItem
 * per save file, sorted on the text after the first five characters; otherwise it uses the items
 * already under it. Choosing an item marks it selected, records it as the last save, scrolls it
 * into view and reports "back" through onButton. Update shows the scroll arrows only while the
 * content overflows, and ScrollUp and ScrollDown move by one item plus the layout spacing.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public class LoadMenu : MonoBehaviour {
	public LoadMenuItem itemPrefab;
	public Transform contentParent;

	public GameObject scrollUpButton;
	public GameObject scrollDownButton;

	public Action<string> onButton;

	void Awake() {
		if (WestOfLoathing.instance != null) {
			string[] arystrFile = SavedGame.AstrGetSaveFileList();
			// Sort by date.
			Array.Sort(arystrFile, (str0, str1) => {
				// Null names and names shorter than five characters compare as equal to any other
				// name.
				if (str0 == null || str1 == null) {
					return 0;
				}

				// Make sure there's a date component.
				int cch0 = str0.Length;
				if (cch0 < 5) {
					return 0;
				}

				int cch1 = str1.Length;
				if (cch1 < 5) {
					return 0;
				}

				// Compare from the date part.
				return String.Compare(str0, 5, str1, 5, Mathf.Min(cch0, cch1) - 5);
			});
			m_aryItem = new List<LoadMenuItem>();
			foreach (string strFile in arystrFile) {
				LoadMenuItem item = UnityEngine.Object.Instantiate(itemPrefab);
				m_aryItem.Add(item);
				// Each listener captures its own loop item, so each button selects its own entry.
				item.selectButton.onClick.AddListener(() => {
					SetSelected(item);
					OnButton("back");
				});
				item.onDelete += DeleteSave;
				item.transform.SetParent(contentParent, false);
				item.selected = false;
				item.SetSave(strFile);
			}
		}
		else {
			m_aryItem = new List<LoadMenuItem>(GetComponentsInChildren<LoadMenuItem>());
		}

		m_scroll = contentParent.GetComponentInParent<ScrollRect>();
	}

	void Update() {
		if (m_aryItem.Count > 0 && m_scroll != null) {
			// Are we scrollable?
			Vector2 uMax = m_scroll.content.rect.size - m_scroll.viewport.rect.size;

			// A positive excess of content over viewport on an enabled axis means the list can
			// scroll.
			bool fScrollable = false;
			if (m_scroll.horizontal && uMax.x > 0.0f) {
				fScrollable = true;
			}
			if (m_scroll.vertical && uMax.y > 0.0f) {
				fScrollable = true;
			}

			if (fScrollable) {
				// For a vertical list 1 is the top and 0 the bottom, so the up arrow shows below
				// the top and the down arrow above the bottom.
				scrollUpButton.SetActive(m_scroll.vertical ? m_scroll.verticalNormalizedPosition < 1.0f : m_scroll.horizontalNormalizedPosition < 1.0f);
				scrollDownButton.SetActive(m_scroll.vertical ? m_scroll.verticalNormalizedPosition > 0.0f : m_scroll.horizontalNormalizedPosition > 0.0f);
			}
			else {
				scrollUpButton.SetActive(false);
				scrollDownButton.SetActive(false);
			}
		}
	}

	private void OnButton(string strName) {
		SoundPlayer.ButtonClick();

		if (onButton != null) {
			onButton(strName);
		}
	}

	public void TrySelectSaveFile(string strSaveid) {
		// Make sure layout is up to date.
		foreach (LoadMenuItem item in m_aryItem) {
			if (item.saveFile == strSaveid) {
				// Forces a layout pass so that SetSelected reads the current item rects when
				// scrolling to the item.
				Canvas.ForceUpdateCanvases();
				SetSelected(item);
				break;
			}
		}
	}

	private void SetSelected(LoadMenuItem item) {
		if (m_itemSelected != null) {
			m_itemSelected.selected = false;
		}

		m_itemSelected = item;
		if (m_itemSelected != null) {
			m_itemSelected.selected = true;

			SavedGame.SetLastSaved(m_itemSelected.saveFile);

			// Creep over.
			if (m_scroll != null) {
				RectTransform trans = m_itemSelected.transform as RectTransform;
				RectTransform vpt = m_scroll.viewport.transform as RectTransform;

				Rect rectItem = trans.rect;
				Rect rectContent = m_scroll.content.rect;
				// Moves the item's rect into coordinates measured from the content's min corner.
				rectItem.center += (Vector2)trans.localPosition - rectContent.min;

				Vector2 size = vpt.rect.size;
				Vector2 uScroll = rectContent.size - size;
				Vector2 uMax = rectItem.max - size;
				Vector2 uMin = rectItem.min;

				// Additional space after the last item.
				HorizontalOrVerticalLayoutGroup hvGroup = contentParent.GetComponent<HorizontalOrVerticalLayoutGroup>();
				if (hvGroup != null) {
					RectOffset ro = hvGroup.padding;
					uMax.x += ro.right;
					uMax.y += ro.bottom;
					uMin.x -= ro.left;
					uMin.y -= ro.top;
				}

				if (uScroll.x > 0.0f) {
					uMax.x /= uScroll.x;
					uMin.x /= uScroll.x;
					// Clamps between the normalized offsets that just show the item's far and near
					// edges, so the list scrolls only as far as needed. With 1000 of content, a
					// 300 viewport and an item spanning 400–500, the bounds are 0.286 and 0.571,
					// and a position of 0.9 becomes 0.571.
					m_scroll.horizontalNormalizedPosition = Mathf.Clamp(m_scroll.horizontalNormalizedPosition, uMax.x, uMin.x);
				}
				if (uScroll.y > 0.0f) {
					uMax.y /= uScroll.y;
					uMin.y /= uScroll.y;
					m_scroll.verticalNormalizedPosition = Mathf.Clamp(m_scroll.verticalNormalizedPosition, uMax.y, uMin.y);
				}
			}
		}
	}

	private void DeleteSave(LoadMenuItem item) {
		if (item == null) {
			return;
		}

		// Remove.
		m_aryItem.Remove(item);
		// When the deleted item was selected, the selection moves to the first remaining item, or
		// clears when none is left.
		if (item == m_itemSelected) {
			if (m_aryItem.Count > 0) {
				SetSelected(m_aryItem[0]);
			}
			else {
				SetSelected(null);
			}
		}

		// Destroy.
		item.transform.SetParent(null);
		SavedGame.DeleteSaveFile(item.saveFile);
		Destroy(item.gameObject);
	}

	public void ScrollUp() {
		Scroll(-1.0f);
	}

	public void ScrollDown() {
		Scroll(1.0f);
	}

	void Scroll(float u) {
		// Needs at least two items; the step is the first item's size plus the layout spacing on
		// the group's axis.
		if (m_scroll == null || m_aryItem == null || m_aryItem.Count <= 1 || Mathf.Abs(u) < 0.0001f) {
			return;
		}
		Vector2 uItem = (m_aryItem[0].transform as RectTransform).rect.size;
		HorizontalOrVerticalLayoutGroup hvGroup = contentParent.GetComponent<HorizontalOrVerticalLayoutGroup>();
		if (hvGroup != null) {
			if (typeof(VerticalLayoutGroup).IsAssignableFrom(hvGroup.GetType())) {
				uItem.y += hvGroup.spacing;
			}
			else {
				uItem.x += hvGroup.spacing;
			}
		}
		// The signed step is subtracted from the current offset. With 1000 of content, a 300
		// viewport and a position of 0.5, the offset is 350; ScrollDown with a 110 step gives
		// 240/700 ≈ 0.343.
		uItem *= u;

		Vector2 uScroll = m_scroll.content.rect.size - m_scroll.viewport.rect.size;
		Vector2 uCur = Vector2.Scale(uScroll, m_scroll.normalizedPosition);
		uCur -= uItem;

		if (uScroll.x > 0.0f) {
			uCur.x /= uScroll.x;
		}
		else {
			uCur.x = 0.0f;
		}

		if (uScroll.y > 0.0f) {
			uCur.y /= uScroll.y;
		}
		else {
			uCur.y = 0.0f;
		}

		// Axes with no scroll range are set to 0, and the result is clamped to the range 0 to 1.
		m_scroll.normalizedPosition = Vector2.Max(Vector2.zero, Vector2.Min(Vector2.one, uCur));
	}

	/// <summary>
	/// The selected item's text, or null when nothing is selected.
	/// </summary>
	public string selected {
		get {
			if (m_itemSelected == null) {
				return null;
			}
			return m_itemSelected.text;
		}
	}

	private List<LoadMenuItem> m_aryItem;
	private LoadMenuItem m_itemSelected;
	private ScrollRect m_scroll;
}
