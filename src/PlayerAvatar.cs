/*
 * Drives a layered sprite character: hat, face, two hand sprites, optional hand objects built from
 * prefabs, and sets of gender-specific parts that are switched on or off. Configs are built either
 * from the player's gear or from an actor's string fields, then applied through the config setter.
 * The setter swaps sprites, replaces hand objects only when the prefab changes, and then resolves
 * gender. Each Update picks the face from an animation expression first, then from a timed queue
 * of requested faces driven by the world clock, and shows a default face whenever the chosen
 * sprite is null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


public class PlayerAvatar : MonoBehaviour
{
    public SpriteRenderer hatRenderer;
    public SpriteRenderer faceRenderer;
    public SpriteRenderer leftHandRenderer;
    public SpriteRenderer rightHandRenderer;
    public Transform leftHandParent;
    public Transform rightHandParent;
    AvatarConfig m_config;

    Sprite m_sprFaceDefault;
    GameObject m_gobjLeftHand;
    GameObject m_gobjRightHand;

    // Faces:
    List<FaceTime> m_aryFt;
    double m_tFaceCur;
    string m_strExpressionAnim;
    Sprite m_sprFaceAnim;

    /// <summary>
    /// A config gender of Player follows the player's own gender, and Dunno is shown as Cowgirl;
    /// any other config gender is used as it is.
    /// </summary>
    Gender genderShow => m_config.gender == Gender.Player ? MPlayer.instance.gender switch
    {
        Gender.Dunno => Gender.Cowgirl,
        Gender gender => gender,
    } : m_config.gender;

    /// <summary>
    /// Falls back to this object's own position when there is no face renderer, so callers always
    /// get a point.
    /// </summary>
    public Vector3 headPosition => faceRenderer != null ? faceRenderer.transform.position : transform.position;
    public Transform headTransform => faceRenderer != null ? faceRenderer.transform : null;
    public Transform projectileTransform => rightHandParent != null ? rightHandParent.transform : null;

    public AvatarConfig config
    {
        get => m_config;
        // The prefab checks below compare against the old m_config, so they must run before
        // m_config is overwritten further down.
        set
        {
            // Hat sprite:
            if (hatRenderer != null)
                hatRenderer.sprite = value.hat;

            // Face sprite:
            SetFace(value.face);

            // Hand sprites:
            if (leftHandRenderer != null)
                leftHandRenderer.sprite = value.leftHandSprite;
            if (rightHandRenderer != null)
                rightHandRenderer.sprite = value.rightHandSprite;

            // Weapon prefabs:
            if (leftHandParent != null && m_config.leftHandPrefab != value.leftHandPrefab)
            {
                // The current hand object is destroyed even when the new prefab is null, which
                // leaves that hand empty.
                if (m_gobjLeftHand != null)
                    Destroy(m_gobjLeftHand);
                if (value.leftHandPrefab != null)
                {
                    m_gobjLeftHand = (GameObject)GameObject.Instantiate(value.leftHandPrefab);
                    // Passing false keeps the prefab's local position, rotation and scale relative
                    // to the hand anchor.
                    m_gobjLeftHand.transform.SetParent(leftHandParent, false);
                }
            }
            if (rightHandParent != null && m_config.rightHandPrefab != value.rightHandPrefab)
            {
                if (m_gobjRightHand != null)
                    Destroy(m_gobjRightHand);
                if (value.rightHandPrefab != null)
                {
                    m_gobjRightHand = (GameObject)GameObject.Instantiate(value.rightHandPrefab);
                    m_gobjRightHand.transform.SetParent(rightHandParent, false);
                }
            }

            // Gender:
            var gender = m_config.gender;
            // A new gender of Dunno keeps the previous one: if the old config was Cowboy and the
            // new one is Dunno, the avatar stays Cowboy.
            m_config = value;
            if (value.gender != Gender.Dunno)
                gender = value.gender;
            m_config.gender = gender;
            // Must run after m_config is replaced, since it reads the new gender and may overwrite
            // m_config.face.
            EnsureGender();
        }
    }

    /// <summary>
    /// Takes only the hat from the player's gear and sets gender to Player, so the face is filled
    /// in later by EnsureGender when the config is applied.
    /// </summary>
    public static AvatarConfig configPlayer
    {
        get
        {
            var cfg = new AvatarConfig();

            MPlayer mp = MPlayer.instance;

            //hat:
            MItem itemHat = mp.ItemGetGear("hat");
            if (itemHat != null)
            {
                string strNameSprite = itemHat.GetString("sprite");
                cfg.hat = SpriteLoader.SpriteForNameLocalFallback(strNameSprite);
            }
            else
                cfg.hat = null;
            //face:
            cfg.face = null;

            //hands:
            cfg.leftHandSprite = null;
            cfg.leftHandPrefab = null;
            cfg.rightHandSprite = null;
            cfg.rightHandPrefab = null;
            // gender:
            cfg.gender = Gender.Player;
            return cfg;
        }
    }
    /// <summary>
    /// Unlike configPlayer, the hat uses the local-only loader, and the equipped weapon's sprite
    /// goes into the left hand sprite slot; no prefabs are set.
    /// </summary>
    public static AvatarConfig configPlayerCombat // not social
    {
        get
        {
            MPlayer mPlayer = MPlayer.instance;
            var cfg = new AvatarConfig();
            // reset unused:
            cfg.hat = null;
            cfg.face = null;
            cfg.leftHandSprite = null;
            cfg.leftHandPrefab = null;
            cfg.rightHandSprite = null;
            cfg.rightHandPrefab = null;
            // gender:
            cfg.gender = Gender.Player;

            //hat:
            MItem itemHat = mPlayer.ItemGetGear("hat");
            if (itemHat != null)
            {
                string strSprite = itemHat.GetString("sprite");
                cfg.hat = SpriteLoader.SpriteLocalForName(strSprite);
            }

            //weapon (left hand):
            MItem itemWeapon = mPlayer.ItemGetGear("weapon");
            if (itemWeapon != null)
            {
                string strSprite = itemWeapon.GetString("sprite");
                if (strSprite != null)
                    cfg.leftHandSprite = SpriteLoader.SpriteMeleeWeaponForName(strSprite);
            }

            return cfg;
        }
    }

    /// <summary>
    /// For non-player actors, gender is Dunno, so applying this config keeps whatever gender the
    /// avatar already had. Hat and face come from the actor's strings.
    /// </summary>
    public static AvatarConfig ConfigFromActor(MActor actor)
    {
        // Respect player avatar selection in combat:
        if ((actor != null) && actor.isPlayer)
            return configPlayerCombat;

        // Otherwise, construct a default config.
        var cfg = new AvatarConfig();
        // reset unused:
        cfg.hat = null;
        cfg.face = null;
        cfg.leftHandSprite = null;
        cfg.leftHandPrefab = null;
        cfg.rightHandSprite = null;
        cfg.rightHandPrefab = null;
        // gender:
        cfg.gender = Gender.Dunno;

        if (actor == null)
            return cfg;

        string strSprite = actor.GetString("hat");
        if (strSprite != null)
            cfg.hat = SpriteLoader.SpriteForNameLocalFallback(strSprite);

        strSprite = actor.GetString("face");
        if (strSprite != null)
            cfg.face = SpriteLoader.SpriteForNameLocalFallback(strSprite);

        return cfg;
    }

    // Use this for initialization
    void Awake()
    {
        // Default with sprite component from inspector:
        m_config.hat = hatRenderer != null ? hatRenderer.sprite : null;
        m_config.face = faceRenderer != null ? faceRenderer.sprite : null;
        m_config.leftHandSprite = leftHandRenderer != null ? leftHandRenderer.sprite : null;
        m_config.rightHandSprite = rightHandRenderer != null ? rightHandRenderer.sprite : null;
        // The default face is kept only when the inspector supplied one; otherwise it stays unset
        // until EnsureGender sets it.
        if (m_config.face != null)
            m_sprFaceDefault = m_config.face;

        // Default with prefab already in inspector hierarchy (if any):
        //  (because we destroy them when setting config for prefab re-use).
        for (int i = leftHandParent != null ? leftHandParent.childCount - 1 : -1; i >= 0; --i)
        {
            // Walks the children from the last one back, skipping the hand renderer's own
            // transform, and records the first other child as the existing hand object.
            var t = leftHandParent.GetChild(i);
            if (leftHandRenderer != null && t == leftHandRenderer.transform)
                continue;
            m_gobjLeftHand = t.gameObject;
            break;
        }
        for (int i = rightHandParent != null ? rightHandParent.childCount - 1 : -1; i >= 0; --i)
        {
            var t = rightHandParent.GetChild(i);
            if (rightHandRenderer != null && t == rightHandRenderer.transform)
                continue;
            m_gobjRightHand = t.gameObject;
            break;
        }

        EnsureGender();
    }

    /// <summary>
    /// A gender of Player is not resolved here and takes the cowboy template.
    /// </summary>
    public Sprite SprFaceNormal(Gender gender)
    {
        return SprFaceWithGender("normal", gender);
    }

    Sprite SprFace(string strExpression)
    {
        return SprFaceWithGender(strExpression, genderShow);
    }

    Sprite SprFaceWithGender(string strExpression, Gender gender)
    {
        if (gender == Gender.Dunno)
            return null;
        // Any gender other than Cowgirl uses the cowboy template; with Cowgirl and "normal" this
        // builds the name from "PC_headFace_{0}_f" using the trimmed expression.
        string strTemplate = gender != Gender.Cowgirl ? faceSpriteNameTemplateCowboy : faceSpriteNameTemplateCowgirl;
        return SpriteLoader.SpriteLocalForName(string.Format(strTemplate, MData.TrimMore(strExpression)));
    }

    /// <summary>
    /// The sprite is looked up when the face is requested. Starting the timer only when the queue
    /// is empty means a queued face begins counting down from when the one before it ends.
    /// </summary>
    public void RequestFace(string strExpression, float dT)
    {
        Sprite spr = SprFace(strExpression);
        FaceTime ft;
        ft.face = spr;
        ft.time = dT;
        if (m_aryFt == null)
            m_aryFt = new List<FaceTime>();
        if (m_aryFt.Count == 0)
            m_tFaceCur = ClockState.T(ClockState.Clock.World);
        m_aryFt.Add(ft);
    }

    private void Update()
    {
        // While the world clock is paused, the face stays as it is and the queue does not advance.
        if (ClockState.IsPaused(ClockState.Clock.World))
            return;

        // Use animated sprite, if any:
        if (m_sprFaceAnim != null)
        {
            SetFace(m_sprFaceAnim);
            return ;
        }

        // Otherwise round-robin:

        if (m_aryFt == null)
        {
            // Once the queue list exists, this branch is never reached again, so an empty queue
            // shows the default face instead.
            SetFace(m_config.face);
            return;
        }

        double t = ClockState.T(ClockState.Clock.World);
        while (m_aryFt.Count > 0)
        {
            float dt = m_aryFt[0].time;
            // Removes every entry whose time has run out. Example: m_tFaceCur 10, durations 2 and
            // 3, t 13: the first entry is dropped, m_tFaceCur becomes 12, and 13 - 12 < 3 keeps
            // the second entry on screen.
            if (t - m_tFaceCur < dt)
                break;
            m_tFaceCur += dt;
            m_aryFt.RemoveAt(0);
        }

        SetFace(m_aryFt.Count <= 0 ? null : m_aryFt[0].face);
    }

    /// <summary>
    /// A null sprite shows the default face, so both the queue and the config can fall back to it.
    /// </summary>
    void SetFace(Sprite spr)
    {
        if (faceRenderer != null)
            faceRenderer.sprite = spr != null ? spr : m_sprFaceDefault;
    }

    /// <summary>
    /// The expression is stored so that EnsureGender can look the sprite up again after a gender
    /// change.
    /// </summary>
    public void SetAnimFace(string strExpression)
    {
        m_strExpressionAnim = strExpression;
        m_sprFaceAnim = SprFace(m_strExpressionAnim);
    }

    public void ClearAnimFace()
    {
        m_strExpressionAnim = null;
        m_sprFaceAnim = null;
    }

    /// <summary>
    /// When genderShow is Dunno, both part sets are switched off.
    /// </summary>
    void EnsureGender()
    {
        var gender = genderShow;

        if (cowboyParts != null)
        {
            bool on = (gender == Gender.Cowboy);
            foreach (var part in cowboyParts)
            {
                if (part != null)
                    part.SetActive(on);
            }
        }
        if (cowgirlParts != null)
        {
            bool on = (gender == Gender.Cowgirl);
            foreach (var part in cowgirlParts)
            {
                if (part != null)
                    part.SetActive(on);
            }
        }

        // The player's "normal" face replaces the config face only when that face is unset or
        // still the old default. This keeps a face set on purpose and makes the normal face the
        // new fallback.
        if (m_config.gender == Gender.Player)
        {
            Sprite sprNormal = SprFace("normal");
            if (m_config.face == null || m_sprFaceDefault == null || m_config.face == m_sprFaceDefault)
            {
                m_config.face = sprNormal;
                SetFace(sprNormal);
            }
            m_sprFaceDefault = sprNormal;
        }
        if (!string.IsNullOrEmpty(m_strExpressionAnim))
            m_sprFaceAnim = SprFace(m_strExpressionAnim);
    }

    public GameObject[] cowboyParts = null;
    public GameObject[] cowgirlParts = null;

    /// <summary>
    /// A format string whose {0} receives the trimmed expression.
    /// </summary>
    public string faceSpriteNameTemplateCowgirl = "PC_headFace_{0}_f";
    public string faceSpriteNameTemplateCowboy = "PC_headFace_{0}";

    /// <summary>
    /// The time field is how long the face stays up, measured on the world clock that Update uses.
    /// </summary>
    struct FaceTime
    {
        public Sprite face;
        public float time;
    }
}
