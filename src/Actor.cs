/*
 * Ties an MActor data record to a visible body in the scene, with BodyBuilder doing the actual
 * drawing, moving and animating. Setup does its one-time work on the first call: it matches the
 * camera's rotation, finds or adds the BodyBuilder, configures it from the actor data, and
 * resolves the head and projectile transforms. BodyBuilder then calls back through the
 * IBodyBuilderController methods to keep facing and position current. Every call to Setup and
 * every callback also writes the world position back into the actor's "x" and "z" values. Move,
 * animate, prop and sprite requests are forwarded to the BodyBuilder, or logged as errors when
 * there is none.
 */
using UnityEngine;

public class Actor : MonoBehaviour, IBodyBuilderController {

    public MActor actor;

    public const string KEY_FACING_LEFT = "facingleft";
    public const string KEY_MOVE_SPEED = "movespeed";
    public const string KEY_X_OFFSET = "xoffset";
    public const string KEY_FRONT_EDGE_OFFSET = "frontoffset";
    public const float DEFAULT_FRONT_EDGE_OFFSET = 25.0f;

    public const string KEY_MELEE_ATTACK_OFFSET = "meleedistance";
    public const float DEFAULT_MELEE_ATTACK_OFFSET = 35.0f;

    public const string DEFAULT_HEAD_TRANSFORM = "bone_head";

    const float DEFAULT_MOVE_SPEED =  256.0f;

    /// <summary>
    /// Guards the one-time part of Setup, so Start and explicit Setup calls can both run without
    /// configuring twice.
    /// </summary>
    bool m_fSetupDone = false;
    Puppet2D_GlobalControl m_puppet = null;
    BodyBuilder m_bodybuilder = null;
    bool m_fFaceLeftByDefault = false;
    bool m_fWantsToFaceLeft = false;
    /// <summary>
    /// Puppet's local position captured at setup plus the data-driven "xoffset"; UpdateFacing
    /// mirrors this whole vector when facing left.
    /// </summary>
    Vector3 m_posLocalPuppetOffset = Vector3.zero;
    float m_uAlpha = 1.0f;
    public BodyBuilder bodybuilder { get { return m_bodybuilder; } }

    GridTile m_gridtile = null;
    public GridTile gridtile {
        get {
            return m_gridtile;
        }
        // Assigning null keeps the previous posHome and posAttack rather than clearing them.
        set {
            m_gridtile = value;
            if (m_gridtile != null) {
                this.posHome = m_gridtile.standPosition;
                this.posAttack = m_gridtile.attackPosition;
            }
        }
    }
    public float frontEdgeOffset {
        get {
            // Read from actor data on every access, so data changes take effect without re-running
            // Setup.
            float u = this.actor.GetFloat(KEY_FRONT_EDGE_OFFSET, DEFAULT_FRONT_EDGE_OFFSET, false);
            return u;
        }
    }
    public float meleeDistance {
        get {
            float u = this.actor.GetFloat(KEY_MELEE_ATTACK_OFFSET, DEFAULT_MELEE_ATTACK_OFFSET, false);
            return u;
        }
    }
    public Vector3 posAttack { get; private set; }
    public Vector3 posHome { get; private set; }
    
    public Transform headTransform = null;
    public Transform projectileSource = null;
    public Transform projectileTarget = null;

    #region Monobehaviour callbacks

    void Start() {
        this.Setup();
    }

    #endregion // Monobehaviour callbacks

    public void Setup() {
        // Runs before the done-check so repeated Setup calls still refresh the actor's stored
        // position.
        this.UpdateActorPosition();

        if (m_fSetupDone)
            return;
        m_fSetupDone = true;

        // Make this rotation match the camera.
        Camera cam = Camera.main;
        if (cam != null) {
            this.transform.eulerAngles = cam.transform.eulerAngles;
        }

        // The body's default facing; UpdateFacing treats the requested facing as relative to it.
        if(actor != null) m_fFaceLeftByDefault = actor.GetBool(KEY_FACING_LEFT, false, false);

        // NOTE: We're just gonna GetComponent on everything and then see how it shakes out
        m_puppet = GetComponentInChildren<Puppet2D_GlobalControl>();
        if (m_puppet != null) {
            m_posLocalPuppetOffset = m_puppet.transform.localPosition;
            if(actor != null) m_posLocalPuppetOffset.x += actor.GetFloat(KEY_X_OFFSET, 0, false);
        }

        m_bodybuilder = GetComponentInChildren<BodyBuilder>();
        if (m_bodybuilder == null)
            m_bodybuilder = this.gameObject.AddComponent<BodyBuilder>();
        m_bodybuilder.rootTransform = this.transform;
        m_bodybuilder.bodyctrlScript = this;
        m_bodybuilder.SetAnimatorBool("combat", true);
        m_bodybuilder.ConfigureFromData(actor);
        if(actor != null) {
            string strProjectileTarget = this.actor.GetString("shoottarget", null, false);
            if(strProjectileTarget != null) {
                this.projectileTarget = transform.FindDescendant(strProjectileTarget);
            }
        }

        // Head lookup falls back from the BodyBuilder's head, to a descendant named bone_head, to
        // this root, so headTransform is never left null.
        this.headTransform = m_bodybuilder.headTransform;
        if (this.headTransform == null) {
            this.headTransform = transform.FindDescendant(DEFAULT_HEAD_TRANSFORM);
            if (this.headTransform == null) {
                this.headTransform = this.transform;
            }
        }
        if(this.projectileSource == null) {
            this.projectileSource = this.transform;
        }

        if(actor != null) m_uAlpha = this.actor.GetFloat("alpha", 1.0f, false);
        this.UpdateAlpha();

        // Reads gridtile.rightSide, so gridtile must be assigned before Setup runs.
        m_fWantsToFaceLeft = this.gridtile.rightSide;
    }

    /// <summary>If fIsQueued, an appropriate queue key is generated so this animation can merge.</summary>
    public void MoveTo(Vector3 pos, float svMove, string strAnimMove, bool fIsQueued) {
        if (m_bodybuilder == null) {
            MEvalContext.LogErrorStatic("Actor [" + this.gameObject.name + "] was asked to move, but has no BodyBuilder to handle that request!");
            return;
        }

        // The key combines the GameObject name with its instance id, so queued moves from one
        // actor share a key while two actors with the same name still differ.
        string strQueueKey = null;
        if (fIsQueued)
            strQueueKey = "actor_move_ " + this.gameObject.name + "_" + this.gameObject.GetInstanceID();

        m_bodybuilder.MoveTo(pos, svMove, strAnimMove, strQueueKey);
    }

    public void TeleportTo(Vector3 pos, bool fIsQueued) {
        if (m_bodybuilder == null) {
            MEvalContext.LogErrorStatic("Actor [" + this.gameObject.name + "] was asked to teleport, but has no BodyBuilder to handle that request!");
            return;
        }

        m_bodybuilder.TeleportTo(pos, fIsQueued);
    }

    public void Animate(string strAnim, bool fIsQueued, bool fSnap) {
        if (m_bodybuilder == null) {
            MEvalContext.LogErrorStatic("Actor [" + this.gameObject.name + "] was asked to animate, but has no BodyBuilder to handle that request!");
            return;
        }

        string strQueueKey = null;
        if (fIsQueued)
            strQueueKey = "actor_animate_ " + this.gameObject.name + "_" + this.gameObject.GetInstanceID();

        m_bodybuilder.FTryTriggerAnimation(strAnim, strQueueKey, fSnap);
    }

    #region IBodyBuilderController

    public bool FWantsActive(BodyBuilder bb) {
        return true; // always active
    }

    /// <summary>
    /// Returns while the world clock's delta is zero or negative, which freezes facing and position
    /// updates during a pause.
    /// </summary>
    public void UpdateActive(BodyBuilder bb) {
        float dtWorld = ClockState.Dt(ClockState.Clock.World);
        if (dtWorld <= 0.0f)
            return;

        // While active, the grid tile's side overrides any value set through SetFlipped;
        // UpdateInactive skips this, so SetFlipped holds only while inactive.
        m_fWantsToFaceLeft = this.gridtile.rightSide;
        this.UpdateFacing();
        this.UpdateActorPosition();
    }

    public void UpdateInactive(BodyBuilder bb) {
        float dtWorld = ClockState.Dt(ClockState.Clock.World);
        if (dtWorld <= 0.0f)
            return;

        this.UpdateFacing();
        this.UpdateActorPosition();
    }

    /// <summary>
    /// Truncates toward zero and divides z by 1.5, e.g. position (100.7, 0, 30) stores x = 100 and
    /// z = 20.
    /// </summary>
    private void UpdateActorPosition() {
        if (actor != null) {
            Vector3 vPos = this.transform.position;
            actor.SetInt("x", (int)(vPos.x));
            actor.SetInt("z", (int)(vPos.z / 1.5f));
        }
    }

    void UpdateFacing() {
        // Exclusive-or of requested and default facing: a body drawn facing left that is asked to
        // face left ends up unflipped, i.e. false.
        bool fFaceLeftNow = (m_fWantsToFaceLeft && !m_fFaceLeftByDefault) || (m_fFaceLeftByDefault && !m_fWantsToFaceLeft);
        if (m_puppet != null) {
            m_puppet.flip = fFaceLeftNow;
            // Multiplying the whole vector by -1 negates y and z as well as x.
            m_puppet.transform.localPosition = (fFaceLeftNow ? -1.0f : 1.0f) * m_posLocalPuppetOffset;
        } else if (m_bodybuilder != null) {
            Vector3 vecNow = m_bodybuilder.transform.localScale;
            vecNow.x = (fFaceLeftNow ? -1.0f : 1.0f) * Mathf.Abs(vecNow.x);
            m_bodybuilder.transform.localScale = vecNow;
        } else {
            Vector3 vecNow = this.transform.localScale;
            vecNow.x = (fFaceLeftNow ? -1.0f : 1.0f) * Mathf.Abs(vecNow.x);
            this.transform.localScale = vecNow;
        }
    }

    #endregion // IBodyBuilderController

    /// <summary>
    /// Sets the requested facing only; it is applied on the next UpdateActive or UpdateInactive,
    /// and UpdateActive replaces it from the grid tile.
    /// </summary>
    public void SetFlipped(bool fFlipped) {
        m_fWantsToFaceLeft = fFlipped;
    }

    public void AddProp(string strKey, string strProp) {
        if (m_bodybuilder == null) {
            MEvalContext.LogErrorStatic("Someone tried to give actor [" + this.actor.actorid + "] prop [" + strKey + "], but this actor doesn't have a BodyBuilder to add props to!");
        } else {
            m_bodybuilder.AddProp(strKey, strProp);
        }
    }

    public void RemoveProp(string strKey) {
        if (m_bodybuilder == null) {
            return; // fine
        } else {
            m_bodybuilder.RemoveProp(strKey);
        }
    }

    public void AddEmitter(string strKey, string strEmitter, bool fUnspawnOnUntrigger) {
        if (m_bodybuilder == null) {
            MEvalContext.LogErrorStatic("Someone tried to give actor [" + this.actor.actorid + "] prop [" + strKey + "], but this actor doesn't have a BodyBuilder to add emitters to!");
        } else {
            m_bodybuilder.AddParticleEmitter(strKey, strEmitter, fUnspawnOnUntrigger);
        }
    }

    public void SwapSprite(string strPart, string strSprite) {
        if (m_bodybuilder == null) {
            MEvalContext.LogErrorStatic("Someone tried to set actor [" + this.actor.actorid + "] part [" + strPart + "], but this actor doesn't have a BodyBuilder to set parts on!");
        } else {
            m_bodybuilder.ReplaceBodyPartWithSprite(strPart, strSprite, 1.0f, false);
        }
    }

    void UpdateAlpha() {
        if (m_bodybuilder == null)  // fine
            return;
        m_bodybuilder.SetAlpha(m_uAlpha);
    }

    void OnDrawGizmos() {
        DrawGizmos(Color.grey);
    }

    void OnDrawGizmosSelected() {
        DrawGizmos(Color.yellow);
    }

    void DrawGizmos(Color color) {
        if (!Application.isPlaying) // these values are all arbitrary assumptions and not very useful in editor just yet
            return;

        Gizmos.color = color;

        Vector3 vNow = this.transform.position;
        Vector3 vBack = this.transform.up;

        // Back to infinity line
        // WARNING: We're literally just drawing to a distance of 100, which isn't ideal, but we're a cartoon game, so I doubt we have assets past ~10 and even then this is just visual
        Gizmos.DrawLine(vNow, vNow + vBack * 100f);

        vNow = vNow + vBack * 10f;
        Vector3 vNext = vNow + new Vector3(this.frontEdgeOffset, 0f, 0f);

        Gizmos.DrawLine(vNow, vNext);
        Gizmos.DrawLine(vNext - vBack * 5f, vNext + vBack * 5f);

        vNow = vNow + vBack * 50f;
        vNext = vNow + new Vector3(this.meleeDistance, 0f, 0f);

        // Melee attack
        Gizmos.DrawLine(vNow, vNext);
        Gizmos.DrawLine(vNext - vBack * 5f, vNext + vBack * 5f);
    }
}
