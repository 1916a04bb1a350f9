/*
 * Single on-screen combat log panel. The static Log method adds a text line under the panel's
 * content. The panel is shown only in the player's nerdMode. It slides between an open Y position,
 * captured in Start, and that Y plus a closed offset chosen by font mode.
 */
using UnityEngine;
using UnityEngine.UI;

public class CombatLog : MonoBehaviour {

    public static CombatLog instance { get; private set; }
    public static void Log(string str) {
        if (instance == null) {
            Debug.LogError("CombatLog.Log was called, but there's no instance available (log string: [" + str + "])");
            return;
        }
        instance.LogInternal(str);
    }
    public static void RefreshVisible() {
        if (instance == null)
            return;
        instance.gameObject.SetActive(MPlayer.instance.nerdMode);
    }


    public float closedOffsetDefault;
    public float closedOffsetArial;
    float closedOffset { get; set; }
    public ScrollRect scroll;
    public Scrollbar scrollbar;
    public Transform contentParent;
    public Text linePrefab;

    bool m_fOpen;
    float m_yOpen;
    /// <summary>
    /// Eased toward 1 or 0 in Update; with slideTime 0.25 and a frame delta of 0.05 it moves 0.2
    /// per frame, so a full slide takes 5 frames.
    /// </summary>
    float m_uOpen; // 1 == fOpen; 0 == !fOpen

    public float slideTime = 0.25f;

    void LogInternal(string str) {
        Text txt = (Text)GameObject.Instantiate(linePrefab);
        txt.text = str;
        txt.transform.SetParent(contentParent, false);
    }

    public void ToggleOpen() {
        SetOpen(!isOpen);
    }
    public bool isOpen { get { return m_fOpen; } }
    public void SetOpen(bool fOpen) {
        m_fOpen = fOpen;

        if (!m_fOpen) {
            if (scroll != null) {
                // Closing scrolls the log to its newest, bottom line and detaches and hides the
                // scrollbar; opening only reattaches it.
                scroll.normalizedPosition = Vector2.zero; // Scroll to the bottom
            }
            // MOAR HACKing because ScrollRects are trash and ignore enabled-ness of scrollbar
            if (scrollbar != null) {
                scroll.verticalScrollbar = null;
                scrollbar.gameObject.SetActive(false);
            }
        } else if (scroll != null && scrollbar != null) {
            scroll.verticalScrollbar = scrollbar;
        }
    }

    void SetClosedOffset() {
        closedOffset = (!MPlayer.instance.bestFontMode) ? this.closedOffsetDefault : this.closedOffsetArial;
    }

    #region Monobehaviour Callbacks

    void Awake() {
        if (instance != null) {
            Debug.LogError("Two CombatLog instances are present, what happened?");
        }
        // A second instance replaces the first, after logging an error.
        instance = this;
        RefreshVisible();
    }

    void OnDestroy() {
        // Clears only its own registration, so a newer instance is not unset.
        if (instance == this) {
            instance = null;
        }
    }

    // Use this for initialization
    void Start () {
        SetClosedOffset();

        m_yOpen = this.transform.localPosition.y;
        SetOpen(false); // close by default
        m_uOpen = 0.0f;
        SetY(m_yOpen + closedOffset); // NOTE: We don't have to worry about resizing offset because we start closed
	}
	
	// Update is called once per frame
	void Update () {
	    if (m_fOpen) {
            m_uOpen = Mathf.Min(1.0f, m_uOpen + ClockState.Dt(ClockState.Clock.World) / this.slideTime);
        } else {
            m_uOpen = Mathf.Max(0.0f, m_uOpen - ClockState.Dt(ClockState.Clock.World) / this.slideTime);
        }

        SetY(Mathf.Lerp(m_yOpen + closedOffset, m_yOpen, m_uOpen));
	}

    #endregion // Monobehaviour Callbacks

    void SetY(float y) {
        Vector3 vecPos = this.transform.localPosition;
        vecPos.y = y;
        this.transform.localPosition = vecPos;
    }
}
