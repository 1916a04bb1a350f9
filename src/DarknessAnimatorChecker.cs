/*
 * Mirrors whether the current Waa is dark into the Animator bool flagName. It refreshes on Awake,
 * on each enable and, when updateInEachWaa is set at Awake, on every Waa.onWaaLoaded.
 */
using UnityEngine;

public class DarknessAnimatorChecker : MonoBehaviour {

    public string flagName;
    public bool updateInEachWaa = false;
    public bool trueIfDark = true;

    void Awake() {
        UpdateParam();
        if (updateInEachWaa) {
            Waa.onWaaLoaded += OnWaaLoaded;
        }
    }


    private void OnEnable() {
        UpdateParam();
    }

    private void OnDestroy() {
        // Removing a handler that was never added does nothing, so this runs regardless of
        // updateInEachWaa.
        Waa.onWaaLoaded -= OnWaaLoaded;
    }

    private void OnWaaLoaded(Waa waaIgnored) {
        UpdateParam();
    }

    private void UpdateParam() {
        var animator = GetComponent<Animator>();
        if (animator != null) {
            // With trueIfDark false the flag is inverted, so it is set when not dark.
            animator.SetBoolSafe(flagName, Waa.instance.isDark == trueIfDark);
        }
    }
}
