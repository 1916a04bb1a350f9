using UnityEngine;

public class CombatActorDisplay : MonoBehaviour {
    public GameObject currentIndicator;
    public GameObject targetIndicator;
    public HPBar HPBar;
    public StatusIndicators statusIndicators;

    MActor m_actor;
    public MActor actor {
        get {
            return m_actor;
        }
        set {
            // Pushes the actor to the HP bar and status icons and refreshes at once, so the
            // markers don't lag a frame.
            m_actor = value;
            if (this.HPBar != null) this.HPBar.actor = m_actor;
            if (statusIndicators != null) statusIndicators.actor = m_actor;
            this.UpdateInternal();
        }
    }

    #region Monobehaviour Callbacks

    // Update is called once per frame
    void Update () {
        this.UpdateInternal();
	}

    /// <summary>
    /// The markers follow flags on the actor data, polled every frame, so whatever sets those flags
    /// needs no reference to this display.
    /// </summary>
    void UpdateInternal() {
        bool fIsCurrentActor = false;
        bool fIsTargetActor = false;

        if (m_actor != null) {
            fIsCurrentActor = m_actor.GetBool("__is_current_actor", false, false);
            fIsTargetActor = m_actor.GetBool("__is_target_actor", false, false);
        }

        if (currentIndicator != null) {
            currentIndicator.SetActive(fIsCurrentActor);
        }
        if (targetIndicator != null) {
            targetIndicator.SetActive(fIsTargetActor);
        }
    }

    // LateUpdate because of puppet's own math
    void LateUpdate() {
        // Puppet forces all children to never rotate, this prevents our off-screen elements from getting messed up when actors are flipped
        if (currentIndicator != null) {
            currentIndicator.transform.rotation = Quaternion.identity;
        }
        if (targetIndicator != null) {
            targetIndicator.transform.rotation = Quaternion.identity;
        }
    }

    #endregion // Monobehaviour Callbacks
}
