/*
 * Each frame shows one icon per status effect whose count on the actor is positive, with the count
 * as text, and removes icons whose count has dropped to zero. Icons are created from iconPrefab as
 * children of this object and laid out in rows of two that stack upward. actor must be set before
 * Update runs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class StatusIndicators : MonoBehaviour {
	public Transform iconPrefab;

	DepthSortingElement m_dse;

	public float iconGap = 5f;
	public float rowGap = 5f;

	List<Icon> m_aryIcon = new List<Icon>();

	struct Icon {
		public string effectid;
		public Transform xfm;
		public SpriteRenderer sprend;
		public Text text;
	}

	public MActor actor { get; set; }

	void Awake() {
		m_dse = GetComponent<DepthSortingElement>();
	}

	void Update() {
		if (m_dse != null) {
			m_dse.enabled = true;
		}

		foreach (StatusEffectInfo sei in StatusEffects.effects) {
			// The count is read from the actor key named by the effect id; for player actors this
			// can come from MPlayer.
			int n = actor.GetInt(sei.id, 0, false);
			if (n > 0) {
				EnsureIcon(sei, n);
			} else {
				RemoveIcon(sei);
			}
		}

		int i, n2 = m_aryIcon.Count;
		Vector3 vecCursor = Vector3.zero;
		// Each pair is centred on x=0 with iconGap between them; e.g. widths 2 and 4 with gap 5
		// give width 11, icon1 at x=-4.5 and icon2 at x=3.5. The cursor then rises by the taller
		// height plus rowGap.
		for (i=0; i<n2-1; i += 2) {
			Icon icon1 = m_aryIcon[i+0];
			Icon icon2 = m_aryIcon[i+1];

			Bounds b1 = icon1.sprend.sprite.bounds;
			Bounds b2 = icon2.sprend.sprite.bounds;

			float width = b1.size.x + b2.size.x + iconGap;
			icon1.xfm.localPosition = vecCursor + 
				Vector3.up * b1.size.y * 0.5f - Vector3.right * (width*0.5f - b1.size.x*0.5f);
			icon2.xfm.localPosition = vecCursor + 
				Vector3.up * b2.size.y * 0.5f + Vector3.right * (width*0.5f - b2.size.x*0.5f);

			vecCursor += Vector3.up * (Mathf.Max(b1.size.y, b2.size.y) + rowGap);
		}
		// With an odd count, the last icon sits alone, centred on its own row.
		if (i < n2) {
			Icon icon1 = m_aryIcon[i];
			i++;
			Bounds b1 = icon1.sprend.sprite.bounds;
			Vector3 vecPos = vecCursor + Vector3.up * b1.size.y * 0.5f;
			icon1.xfm.localPosition = vecPos;
		}
	}

	void EnsureIcon(StatusEffectInfo sei, int n) {
		for (int i=0; i<m_aryIcon.Count; i++) {
			Icon icon = m_aryIcon[i];
			if (icon.effectid == sei.id) {
				// An existing icon only updates its count text; sprite and colour are set once, on
				// creation.
				icon.text.text = n.ToString();
				return;
			}
		}

		// not found

		Icon icon2 = new Icon();
		icon2.effectid = sei.id;
		icon2.xfm = (Transform) Instantiate(iconPrefab);
		icon2.xfm.SetParent(transform, false);
		icon2.sprend = icon2.xfm.GetComponentInChildren<SpriteRenderer>();
		icon2.text = icon2.xfm.GetComponentInChildren<Text>();
		icon2.sprend.sprite = SpriteLoader.SpriteParticleForName(sei.spriteName, -1f);
		icon2.text.text = n.ToString();
		// greylevel 0 gives black text, 1 gives white, 0.5 mid grey.
		icon2.text.color = Color.Lerp(Color.black, Color.white, sei.greylevel);
		m_aryIcon.Add(icon2);
	}

	void RemoveIcon(StatusEffectInfo sei) {
		for (int i=0; i<m_aryIcon.Count; i++) {
			Icon icon = m_aryIcon[i];
			if (icon.effectid == sei.id) {
				// Only the first match is removed; the entry leaves the list before its object is
				// destroyed, so layout never touches it.
				m_aryIcon.RemoveAt(i);
				GameObject.Destroy(icon.xfm.gameObject);
				return;
			}
		}
	}
}
