/*
 * Shows a script-driven dialog next to a world position or next to the player, and closes it again
 * after a timeout. Callers first call PrimePopup to store a position, a source component and a
 * movement flag. OnTrigger copies these values, picks a Background entry by the script's entry
 * point, and places the popup through UpdatePosition. LateUpdate then keeps repositioning it, and
 * Update polls player movement and the timeout clock until EndDialog runs. A single live Popup is
 * reached through the static instance, and most static helpers dereference it without a null
 * check.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This dialog form takes a script and pops a window above a specified world position
/// </summary>
public class Popup : Dialog
{
    /// <summary>
    /// One visual style of the popup. Element 0 of backgrounds is the fallback when no other entry
    /// matches the script's entry point.
    /// </summary>
    [Serializable]
    public struct Background
    {
        /// <summary>
        /// Compared with the script context's entry point using String.Equals. Element 0's value is
        /// never compared.
        /// </summary>
        public string entryPoint;

        /// <summary>
        /// Toggled against artRightSide to show which side of the target the popup sits on.
        /// Non-head mode always shows this one.
        /// </summary>
        public GameObject artLeftSide;
        public RectOffset paddingLeftSide;

        public GameObject artRightSide;
        public RectOffset paddingRightSide;

        /// <summary>
        /// When true, the popup follows the player on every LateUpdate. When false, it is placed
        /// once at the primed world position and clamped inside the parent rect.
        /// </summary>
        public bool headPositioning;
        /// <summary>
        /// Extra horizontal gap added to half the popup width when offsetting from the player.
        /// </summary>
        public int xOffset;
        /// <summary>
        /// Added to the player's world y before projecting, so the popup sits above the player's
        /// origin.
        /// </summary>
        public float yOffset;
        public Vector2 minSize;
    }

    public LayoutElement layoutElementFinal;
    public HorizontalOrVerticalLayoutGroup layoutGroupFinal;
    /// <summary>
    /// Must hold at least one element, because OnTrigger falls back to backgrounds[0].
    /// </summary>
    [SerializeField] private Popup.Background[] backgrounds;

    public static Popup instance { get; private set; }

    /// <summary>
    /// Returns false when no Popup exists, so this check is usable before the scene sets up.
    /// </summary>
    public static bool FIsScriptTriggered(string strScript)
    {
        if (instance == null)
            return false;
        return instance.FIsScriptTriggeredInternal(strScript);
    }

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        instance = null;
    }

    /// <summary>
    /// Must run before the dialog triggers. OnTrigger reads these primed values rather than taking
    /// arguments.
    /// </summary>
    public static void PrimePopup(Vector3 posWorld, Component objRef, bool fUntriggerOnMovement = false)
    {
        instance.m_posPrimed = posWorld;
        instance.m_objPrimed = objRef;
        instance.m_fUntriggerOnMovementPrimed = fUntriggerOnMovement;
    }

    /// <summary>
    /// A component can only close a popup that it primed itself. Returns true only when this call
    /// closed it.
    /// </summary>
    public static bool FTryDismissPopupForObject(Component objRef)
    {
        // Only untrigger if it was triggered by this component
        if (objRef == null || objRef != instance.m_objPrimed || !instance.isTriggered)
            return false;

        instance.ForceUntrigger();
        return true;
    }

    public static void CloseAnyPopup()
    {
        if (instance.isTriggered)
            instance.ForceUntrigger();
    }

    /// <summary>
    /// Reaching here while already showing the same object's unfinished script is treated as a
    /// no-op, so content is not rebuilt.
    /// </summary>
    protected override void OnTrigger()
    {
        // Normally, if the popup is still open, shouldn't expect to reach this point.
        // Only exception is when we force exit by script
        if (isTriggered && (m_objRef == m_objPrimed) && !m_fScriptExited)
            return;

        // A new source object or an exited script means the old content is stale. m_objRef takes
        // the primed object and the children are cleared.
        if (m_objRef != m_objPrimed || m_fScriptExited)
        {
            m_objRef = m_objPrimed;
            Depopulate();
        }

        m_fUntriggerOnMovement = m_fUntriggerOnMovementPrimed;
        // Records whether the script already finished at trigger time. OnPostRunScript can also
        // set this flag later.
        m_fScriptExited = (m_context == null) ? false : m_context.isExited;
        m_tTrigger = ClockState.T(ClockState.Clock.World);

        // Cancels any pending close from an earlier exit or movement.
        HaltTimeout();

        // The search starts at 1 because index 0 is the default. For example, if entry equals
        // backgrounds[2].entryPoint, iBg becomes 2; with no match or a null context (unless an
        // entry's entryPoint is also null), iBg stays 0.
        int iBg = 0;
        string entry = (m_context == null) ? null : m_context.entryPoint;
        for (int iEntry = 1; iEntry < backgrounds.Length; ++iEntry)
        {
            Background sEntry = backgrounds[iEntry];
            if (String.Equals(sEntry.entryPoint, entry))
            {
                iBg = iEntry;
                break;
            }
        }

        // Hides every background's art, so only the chosen entry's side appears once
        // UpdatePosition enables it.
        for (int iEntry = 0; iEntry < backgrounds.Length; ++iEntry)
        {
            Background sEntry = backgrounds[iEntry];

            if (sEntry.artLeftSide != null)
                sEntry.artLeftSide.SetActive(false);

            if (sEntry.artRightSide != null)
                sEntry.artRightSide.SetActive(false);
        }


        // Background is a struct, so m_bgCur is a separate copy of the chosen entry.
        m_bgCur = backgrounds[iBg];
        UpdatePosition(true);

        // Clears any movement reported before this trigger, so it cannot start the timeout.
        m_fPlayerMoved = false;
    }

    private void UpdatePosition(bool fFirstTime)
    {
        if (m_bgCur.headPositioning)
        {
            if (PlayerController.instance == null)
                return;

            Vector3 posWorldTarget = PlayerController.instance.transform.position;
            posWorldTarget.y += m_bgCur.yOffset;

            Vector3 posUITarget = PosUIFromWorld(posWorldTarget);
            var rt = (RectTransform)transform;
            var rtRoot = (RectTransform)rt.parent;
            Vector3 posUITargetInRoot = rtRoot.InverseTransformPoint(posUITarget);

            // Hysteresis stops the side from flickering. With slack 10, a popup on the left stays
            // there until x drops to -10 or below. A popup on the right switches only once x
            // exceeds 10. The first placement splits at 0.
            float xTest = fFirstTime ? 0.0f : (m_fUsingLeftBackground ? -sideSwitchSlack : sideSwitchSlack);

            // The left art is used when the target is right of the root's center, so the popup
            // extends back toward the middle.
            m_fUsingLeftBackground = (posUITargetInRoot.x > xTest);
            m_bgCur.artLeftSide.SetActive(m_fUsingLeftBackground);
            m_bgCur.artRightSide.SetActive(!m_fUsingLeftBackground);

            // Example: popup width 200 and xOffset 20 give an offset of 120, which becomes -120 on
            // the left side.
            float posX = rt.sizeDelta.x * 0.5f + m_bgCur.xOffset;
            if (m_fUsingLeftBackground)
                posX = -posX;

            Vector3 posFinal = posUITargetInRoot + new Vector3(posX, 0.0f, 0.0f);
            rt.localPosition = posFinal.Snap();

            var vertLayout = GetComponent<VerticalLayoutGroup>();
            // Aligns the content toward the target side.
            vertLayout.childAlignment = m_fUsingLeftBackground ? (TextAnchor.MiddleRight) : (TextAnchor.MiddleLeft);
        }
        else
        {
            // In non-head mode, only the first call positions the popup. Later LateUpdate calls
            // only reapply padding and minimum size.
            if (fFirstTime)
            {
                m_fUsingLeftBackground = true;

                var vertLayout = GetComponent<VerticalLayoutGroup>();
                vertLayout.childAlignment = TextAnchor.MiddleCenter;
                vertLayout.padding.left = 0;
                vertLayout.padding.right = 0;
                m_bgCur.artLeftSide.SetActive(true);

                RectTransform rtRoot = transform.parent as RectTransform;
                Vector3 posUITarget = PosUIFromWorld(m_posPrimed);
                posUITarget = rtRoot.InverseTransformPoint(posUITarget);

                // The size comes from the first child, not from this transform.
                RectTransform rt = (RectTransform)transform.GetChild(0);
                Vector2 sizeDlg = rt.rect.size;

                // Example: the root spans x -400..400 and the child is 200 wide, so x is clamped
                // to -300..300. y is kept between the root's bottom and its top minus the full
                // child height.
                Rect rectRoot = rtRoot.rect;
                Vector2 min = rectRoot.min;
                min.x += sizeDlg.x * 0.5f;

                Vector2 max = rectRoot.max;
                max.x -= sizeDlg.x * 0.5f;
                max.y -= sizeDlg.y;

                // Vector2.Min and Vector2.Max drop z, so the clamped position has z = 0.
                posUITarget = Vector2.Max(min, Vector2.Min(posUITarget, max));
                transform.localPosition = posUITarget.Snap();
            }
        }

        // Applied on every call, so layout padding and minimum size follow the current side and
        // background.
        layoutGroupFinal.padding = m_fUsingLeftBackground ? m_bgCur.paddingLeftSide : m_bgCur.paddingRightSide;
        layoutElementFinal.minWidth = m_bgCur.minSize.x;
        layoutElementFinal.minHeight = m_bgCur.minSize.y;
    }

    /// <summary>
    /// Viewport 0..1 is recentered to -0.5..0.5 and scaled by the canvas sizeDelta. Example:
    /// viewport x 0.75 on a canvas 1024 wide gives x 256. The result is returned in world space
    /// through the canvas transform.
    /// </summary>
    private Vector3 PosUIFromWorld(Vector3 posWorld)
    {
        // Convert viewport coordinate into UI coordinate.
        Vector3 posViewport = Camera.main.WorldToViewportPoint(posWorld);

        Canvas canvas = GetComponentInParent<Canvas>();
        RectTransform rt = canvas.transform as RectTransform;
        Vector2 sizeRt = rt.sizeDelta;
        Vector3 posUIOffset;
        posUIOffset.x = (posViewport.x - 0.5f) * sizeRt.x;
        posUIOffset.y = (posViewport.y - 0.5f) * sizeRt.y;
        posUIOffset.z = 0.0f;
        Vector3 posUIWorld = rt.TransformPoint(posUIOffset);
        return posUIWorld;
    }

    /// <summary>
    /// Clearing m_objRef forces the next OnTrigger to repopulate.
    /// </summary>
    protected override void OnUntrigger()
    {
        // Shouldn't get here, but has happened on occasion...
        if (isTriggered)
            m_objRef = null;
    }

    /// <summary>
    /// A popup without options closes its script right away, so the next trigger rebuilds its
    /// content.
    /// </summary>
    protected override void OnPostRunScript()
    {
        if (m_context != null && !hasOptions)
            m_context.ForceExitScript();

        // Forces the layout to settle so the child size read in UpdatePosition reflects the newly
        // run script.
        Canvas.ForceUpdateCanvases();
        UpdatePosition(true);

        if (m_context == null || m_context.isExited)
            m_fScriptExited = true;
    }

    public static void OnPlayerMoved()
    {
        instance.m_fPlayerMoved = true;
    }

    public static void OnPlayerExitTrigger()
    {
        instance.StartTimeout();
    }

    /// <summary>
    /// Clearing m_objRef also makes a later trigger repopulate, even from the same component.
    /// </summary>
    private void StartTimeout()
    {
        instance.m_tLastEvent = ClockState.T(ClockState.Clock.World);
        instance.m_objRef = null;
    }

    /// <summary>
    /// A value of -1 is the "no close pending" sentinel tested in Update.
    /// </summary>
    private void HaltTimeout()
    {
        instance.m_tLastEvent = -1;
    }

    protected override void Update()
    {
        base.Update();

        // Update internally to poll the player's position
        if (m_tLastEvent < 0 && gameObject.activeSelf)
        {
            // Movement is ignored while a bound object exists and was primed without
            // untrigger-on-movement. Discarding the flag keeps stale movement from counting later.
            if (m_objRef != null && m_fUntriggerOnMovement == false)
            {
                // Do NOT track player movement if not set to do so
                m_fPlayerMoved = false;
            }
            else if (m_fPlayerMoved)
            {
                StartTimeout();
            }
        }

        // Both times must pass. Example: timeout and minShowTime are both 1, the popup triggered
        // at t=10 and the timeout started at 10.5, so it closes once t exceeds 11.5.
        if (m_tLastEvent >= 0)
        {
            double t = ClockState.T(ClockState.Clock.World);

            // Close once the timeout has elapsed and the minimum show time is done
            if (t - m_tLastEvent > timeout && t - m_tTrigger > minShowTime)
            {
                EndDialog();
            }
        }
    }

    /// <summary>
    /// Runs after Update, so head positioning uses the player's final position for the frame.
    /// </summary>
    void LateUpdate()
    {
        UpdatePosition(false);
    }

    /// <summary>
    /// The rect origin is transformed as a point and the size as a vector, so the size picks up
    /// scale but not translation.
    /// </summary>
    Rect RectWorld(RectTransform rt)
    {
        Rect r = rt.rect;
        r.position = rt.TransformPoint(r.position);
        r.size = rt.TransformVector(r.size);
        return r;
    }

    /// <summary>
    /// Both values are in units of the World clock used by ClockState.T.
    /// </summary>
    [SerializeField] private float timeout = 1.0f;
    [SerializeField] private float minShowTime = 1.0f;
    public float sideSwitchSlack = 10.0f;

    private Component m_objPrimed = null;   // What primed this popup
    private bool m_fUntriggerOnMovementPrimed = false;

    // Background state
    private Background m_bgCur;

    // Internal state
    private bool m_fUsingLeftBackground;

    /// <summary>
    /// The component whose content is currently shown. It is null after a timeout starts or an
    /// untrigger.
    /// </summary>
    private Component m_objRef = null;
    private bool m_fUntriggerOnMovement = false;
    private bool m_fPlayerMoved = false;
    /// <summary>
    /// Both times use -1 as "unset". m_tLastEvent &lt; 0 means no timeout is running.
    /// </summary>
    private double m_tTrigger = -1.0f;
    private double m_tLastEvent = -1.0;
    private Vector3 m_posPrimed = Vector3.zero;
    private bool m_fScriptExited = false;
}
