/*
 * Gates keyboard input per control class and tracks which modifier keys are held. Callers take an
 * InputProxy from player, ui, dialog, prompt, dev or unitydev. Each returns a proxy that forwards
 * to Unity's Input when its allow rule passes, and one that reports nothing otherwise. The rules
 * combine per-class push/pop inhibit counters, an open-prompt count, a timed player lockout and
 * ClockState pause state. Update refreshes metaKeyState and ends the timed lockout each frame, and
 * all statics go through the lazily created instance.
 */
using UnityEngine;

public class Controls: MonoBehaviour {
    public enum ControlClass {
        Player,
        UI,
        Dialog,
        Prompt,
        Dev,
        UnityDev,
        Max,
    }

    public enum MetaKey {
        None,
        Any,
        Shift,
        Control,
        BothShifts,
        ControlAndShift
    }

    /// <summary>
    /// Callers ask a proxy instead of Input, so a disabled class needs no checks of its own.
    /// </summary>
    public interface InputProxy {
        bool GetKey(KeyCode key);
        bool GetKey(KeyCode key, MetaKey metakey);
        bool GetKeyDown(KeyCode key);
        bool GetKeyDown(KeyCode key, MetaKey metakey);
        bool anyKeyDown { get; }
    }

    /// <summary>
    /// Answers false to every query; handed out while a class is blocked.
    /// </summary>
    class NoInputProxy: InputProxy {
        public NoInputProxy() { }
        public bool GetKey(KeyCode key) { return false; }
        public bool GetKey(KeyCode key, MetaKey metakey) { return false; }
        public bool GetKeyDown(KeyCode key) { return false; }
        public bool GetKeyDown(KeyCode key, MetaKey metakey) { return false; }
        public bool anyKeyDown { get { return false; } }
    }

    class AllInputProxy: InputProxy {
        public AllInputProxy() { }
        /// <summary>
        /// Overloads without a MetaKey use MetaKey.Any, so held modifiers are ignored.
        /// </summary>
        public bool GetKey(KeyCode key) { return GetKey(key, MetaKey.Any); }
        public bool GetKey(KeyCode key, MetaKey metakey) {
            if (UnityEngine.Input.GetKey(key) && FHasMetaKey(metakey)) {
                return true;
            }
            return false;
        }
        public bool GetKeyDown(KeyCode key) { return GetKeyDown(key, MetaKey.Any); }
        public bool GetKeyDown(KeyCode key, MetaKey metakey) {
            if (UnityEngine.Input.GetKeyDown(key) && FHasMetaKey(metakey)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any always matches; every other value must equal metaKeyState exactly, so asking for
        /// Shift fails while Control is also held, since that state is ControlAndShift.
        /// </summary>
        private bool FHasMetaKey(MetaKey metakey) {
            return metakey == MetaKey.Any || Controls.instance.metaKeyState == metakey;
        }

        public bool anyKeyDown { get { return UnityEngine.Input.anyKeyDown; } }
    }
    static Controls s_controls = null;

    /// <summary>
    /// One counter per ControlClass, indexed by its enum value; a class is inhibited while its
    /// count is above zero.
    /// </summary>
    int[] m_aCInhibit = null;

    bool m_fInhibitPlayerKeysOnTimer = false;
    /// <summary>
    /// World clock time at which the timed lockout ends, or -1 when none is pending.
    /// </summary>
    double m_tUninhibitPlayer = -1;
    NoInputProxy m_noinput = new NoInputProxy();
    AllInputProxy m_allinput = new AllInputProxy();

    /// <summary>
    /// Open prompts: while above zero, player, UI and dialog keys are blocked and prompt keys
    /// become possible.
    /// </summary>
    int m_cPrompt = 0;


    /// <summary>
    /// The allow rule is checked on each access, so a proxy fetched and stored keeps the answer for
    /// the state at that moment.
    /// </summary>
    public static InputProxy player { get { return allowPlayerKeys ? instance.m_allinput : instance.m_noinput; } }
    public static InputProxy ui { get { return allowUIKeys ? instance.m_allinput : instance.m_noinput; } }
    public static InputProxy dialog { get { return allowDialogKeys ? instance.m_allinput : instance.m_noinput; } }
    public static InputProxy prompt { get { return allowPromptKeys ? instance.m_allinput : instance.m_noinput; } }
    public static InputProxy dev { get { return allowDevKeys ? instance.m_allinput : instance.m_noinput; } }
    public static InputProxy unitydev { get { return allowUnityDevKeys ? instance.m_allinput : instance.m_noinput; } }
    

    public static Controls instance {
        get {
            // Awake runs as the component is added, so m_aCInhibit is allocated before any getter
            // indexes it.
            if (s_controls == null) {
                GameObject goNew = new GameObject("controls", new System.Type[] { typeof(Controls) });
                s_controls = goNew.GetComponent<Controls>();
            }

            return s_controls;
        }
    }

    void Awake() {
        m_aCInhibit = new int[(int)ControlClass.Max]; // dynamic so i can iterate
    }

    /// <summary>
    /// Blocked by an open prompt, the timed lockout, a pushed player inhibit or a paused World
    /// clock; all four must be clear.
    /// </summary>
    public static bool allowPlayerKeys {
        get { 
            if(instance.m_cPrompt > 0) {
                return false;
            }
            if(instance.m_fInhibitPlayerKeysOnTimer) {
                return false;
            }
            if(instance.m_aCInhibit[(int)ControlClass.Player] > 0) {
                return false;
            }

            if (ClockState.IsPaused(ClockState.Clock.World)) {
                return false;
            }

            return true;
        }
    }

    public static void PushDisablePlayerKeys() {
        instance.PushInhibit(ControlClass.Player);
    }

    public static void PushDisablePlayerKeys(float dT) {
        // The lockout end only moves later: if it ends at T 10, a call at T 8 with dT 1 keeps 10.
        // There is no matching pop; Update clears it once the World clock reaches the end.
        double t = ClockState.T() + dT;
        if (t > instance.m_tUninhibitPlayer) {
            instance.m_tUninhibitPlayer = t;
        }
        instance.m_fInhibitPlayerKeysOnTimer = true;
    }

    public static void PopDisablePlayerKeys() {
        instance.PopInhibit(ControlClass.Player);
    }

    /// <summary>
    /// Reports only the timed lockout, not the pushed inhibit count.
    /// </summary>
    public static bool isPlayerInputDisabled {
        get {
            return instance.m_fInhibitPlayerKeysOnTimer;
        }
    }

    public static bool allowUIKeys {
        get {
            if(instance.m_cPrompt > 0) {
                return false;
            }
            if (instance.m_aCInhibit[(int)ControlClass.UI] > 0) {
                return false;
            }

            // UI and dialog keys follow the Dialog clock. ClockState's Update multiplies ratios
            // from Realtime down to World, so a Dialog pause also stops World, but a World pause
            // alone does not block these keys.
            if (ClockState.IsPaused(ClockState.Clock.Dialog)) {
                return false;
            }

            return true;
        }
    }

    public static void PushDisableUIKeys() {
        instance.PushInhibit(ControlClass.UI);
    }

    public static void PopDisableUIKeys() {
        instance.PopInhibit(ControlClass.UI);
    }

    public static bool allowDialogKeys {
        get {
            if (instance.m_cPrompt > 0) {
                return false;
            }
            if (instance.m_aCInhibit[(int)ControlClass.Dialog] > 0) {
                return false;
            }

            if (ClockState.IsPaused(ClockState.Clock.Dialog)) {
                return false;
            }

            return true;
        }
    }

    public static void PushDisableDialogKeys() {
        instance.PushInhibit(ControlClass.Dialog);
    }

    public static void PopDisableDialogKeys() {
        instance.PopInhibit(ControlClass.Dialog);
    }

    public static bool allowPromptKeys {
        get {
            if (instance.m_aCInhibit[(int)ControlClass.Prompt] > 0) {
                return false;
            }

            if (ClockState.IsPaused(ClockState.Clock.Dialog)) {
                return false;
            }

            // Unlike the other classes, prompt keys need at least one open prompt.
            if (instance.m_cPrompt == 0) {
                return false;
            }

            return true;
        }
    }

    public static void PushDisablePromptKeys() {
        instance.PushInhibit(ControlClass.Prompt);
    }

    public static void PopDisablePromptKeys() {
        instance.PopInhibit(ControlClass.Prompt);
    }

    public static void PushPrompt() {
        instance.PushPromptInternal();
    }

    public static void PopPrompt() {
        instance.PopPromptInternal();
    }

    public static bool allowDevKeys {
        get {
            // Dev keys ignore prompts and pauses and depend on their counter only.
            return instance.m_aCInhibit[(int)ControlClass.Dev] == 0;
        }
    }

    public static void PushDisableDevKeys() {
        instance.PushInhibit(ControlClass.Dev);
    }

    public static void PopDisableDevKeys() {
        instance.PopInhibit(ControlClass.Dev);
    }

    public static bool allowUnityDevKeys {
        get {
            // Always false, so unitydev always hands out the no-input proxy.
            return false;
        }
    }

    public static void PushDisableUnityDevKeys() {
        instance.PushInhibit(ControlClass.UnityDev);
    }

    public static void PopDisableUnityDevKeys() {
        instance.PopInhibit(ControlClass.UnityDev);
    }

    public static bool FIsControlClassEnabled(ControlClass cls) {
        switch (cls) {
            // Reached for values such as Max, which has no rule.
            default: { Debug.LogError("Unhandled control class " + cls + "!"); return false; }
            case ControlClass.Player: { return allowPlayerKeys; }
            case ControlClass.UI: { return allowUIKeys; }
            case ControlClass.Dialog: { return allowDialogKeys; }
            case ControlClass.Prompt: { return allowPromptKeys; }
            case ControlClass.Dev: { return allowDevKeys; }
            case ControlClass.UnityDev: { return allowUnityDevKeys; }
        }
    }

    /// <summary>
    /// Written once per frame by Update from the physical Control and Shift keys.
    /// </summary>
    public MetaKey metaKeyState { get; private set; }

    void PushInhibit(ControlClass cls) {
        m_aCInhibit[(int)cls]++;
    }

    /// <summary>
    /// Clamped at zero so an extra pop cannot leave the count negative and swallow a later push.
    /// </summary>
    void PopInhibit(ControlClass cls) {
        m_aCInhibit[(int)cls]--;
        if (m_aCInhibit[(int)cls] < 0) {
            m_aCInhibit[(int)cls] = 0;
        }
    }

    void PushPromptInternal() {
        m_cPrompt++;
    }

    /// <summary>
    /// Same zero clamp as PopInhibit.
    /// </summary>
    void PopPromptInternal() {
        m_cPrompt--;
        if (m_cPrompt < 0) {
            m_cPrompt = 0;
        }
    }

    void Update() {
        bool fLeftShiftDown = Input.GetKey(KeyCode.LeftShift);
        bool fRightShiftDown = Input.GetKey(KeyCode.RightShift);
        // Control takes precedence: Left Control with Right Shift gives ControlAndShift, and only
        // both shifts without Control give BothShifts.
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) {
            if (fLeftShiftDown || fRightShiftDown) {
                this.metaKeyState = MetaKey.ControlAndShift;
            } else {
                this.metaKeyState = MetaKey.Control;
            }
        } else if (fLeftShiftDown && fRightShiftDown) {
            this.metaKeyState = MetaKey.BothShifts;
        } else if (fLeftShiftDown || fRightShiftDown) {
            this.metaKeyState = MetaKey.Shift;
        } else {
            this.metaKeyState = MetaKey.None;
        }

        // if we inhibited the player for a time, check if our time is up
        if(m_fInhibitPlayerKeysOnTimer && ClockState.T(ClockState.Clock.World) >= m_tUninhibitPlayer) {
            // Reset to -1 so the next timed call's later-end comparison starts fresh.
            m_tUninhibitPlayer = -1;
            m_fInhibitPlayerKeysOnTimer = false;
        }
    }

    
}
