/*
 * Shows a tiled, scrollable and zoomable travel map with one clickable icon per location, and runs
 * a trip across it as a state machine: a click or a wander leads to a drawn path, a
 * random-encounter script, then an exit with a final zoom. Load builds the tiles, icons and path
 * obstacles from the map data. SetState runs each state's exit and entry actions, UpdateState
 * decides the transitions, and Update drives the home blink, keyboard scrolling and the zoom and
 * scroll springs. The trip's origin, destination, region and wandering flag are kept as strings
 * and bools on MPlayer, so OnClickIcon and Wander can start a trip that the state machine later
 * reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MapScroll : MonoBehaviour
{
    /// <summary>
    /// Set at the end of Awake and cleared in OnDestroy, so positionText returns null whenever no
    /// map is alive.
    /// </summary>
    private static MapScroll instance;

    /// <summary>
    /// Load sets constraintCount to the map width so the tiles wrap into rows, and sets cellSize
    /// from the first tile's sprite.
    /// </summary>
    public GridLayoutGroup map;
    public Image mapTilePrefab;
    public ScrollRect scrollRect;
    /// <summary>
    /// Holds one MapIcon per map node. Load destroys all of its children, and every SetZoom
    /// rescales them.
    /// </summary>
    public RectTransform iconParent;
    public MapIcon iconPrefab;
    /// <summary>
    /// Blinks while the map is Interactable, is placed by SetHome, and has its child portraits
    /// arranged in Awake.
    /// </summary>
    public RectTransform homeIndicator;
    public Transform playerParent; // Parent to the portrait.
    public Transform pardnerParent; // Parent to all the pardner portraits.
    public Transform horseParent; // Parent to the horse portrait.
    public GameObject closeButton;
    public GameObject wanderButton;
    public Transform pathMakerParent; // Parent to all pathmakers.

    /// <summary>
    /// SetZoomGoal and UpdateZoom clamp the zoom to this range. OnZoomScroll multiplies the wheel
    /// delta by zoomScale in log space, so each step scales the zoom rather than adding to it.
    /// </summary>
    public float zoomMin = 0.25f;
    public float zoomMax = 1f;
    public float zoomDefault = 0.5f;
    public float zoomScale = 1f;
    /// <summary>
    /// Icons get scale 1/zoom clamped to this range; with both bounds at 1, every icon gets scale 1
    /// at any zoom.
    /// </summary>
    public float iconZoomMin = 1f;
    public float iconZoomMax = 1f;
    /// <summary>
    /// CompletePath starts the exit zoom when the path has this many seconds left, and Update
    /// interpolates so the zoom lands at that moment. zoomDeltaExit is added to the current scale
    /// without clamping.
    /// </summary>
    public float zoomBeforeExitTime = 0.5f;
    public float zoomDeltaExit = 0.25f;

    /// <summary>
    /// Horizontal gap between the player, pardner and horse portraits under the home indicator.
    /// </summary>
    public float portraitSpacing = 30f;

    /// <summary>
    /// One blink period is on + off (0.75 s with these values); the indicator shows for the first
    /// 0.5 s of each period.
    /// </summary>
    public float homeIndicatorOnTime = 0.5f;
    public float homeIndicatorOffTime = 0.25f;

    /// <summary>
    /// Map units moved per frame while a direction key is held. Update divides it by how far the
    /// map's width exceeds the viewport's to get a normalized step.
    /// </summary>
    public float keyboardMoveSpeed = 256;

    public KeyCode wanderHotkey = KeyCode.Space;
    /// <summary>
    /// Radius of the circle on which StartPath samples ten random wander targets around the start
    /// point.
    /// </summary>
    public float wanderRange = 100;
    public float wanderBorderSize = 100;

    /// <summary>
    /// Spring constants for auto-scroll and auto-zoom. Both use a friction of 2·sqrt(spring), the
    /// critical damping for unit mass.
    /// </summary>
    public float autoScrollSpring = 1f;
    public float autoZoomSpring = 1f;

    /// <summary>
    /// ActuallyStartPath calls Rand() on this to get how far along a non-wandering path the
    /// pathmaker runs before the encounter script starts.
    /// </summary>
    public Vector2 encounterPathFraction = new Vector2(0.3f, 0.7f);
    /// <summary>
    /// Seconds spent in PauseAfterEncounterScript when the encounter script triggered a dialog.
    /// </summary>
    public float pauseAfterEncounterTime = 1f;

    /// <summary>
    /// MPlayer keys that carry a trip from OnClickIcon or Wander into the state machine.
    /// KEY_PARENT_WAA is read from a waa in StrRootWaa.
    /// </summary>
    const string KEY_TRAVEL_TO = "travelto";
    const string KEY_TRAVEL_FROM = "travelfrom";
    const string KEY_REGION_TO = "regionto";
    const string KEY_WANDERING = "wandering";
    const string KEY_PARENT_WAA = "parentwaa";

    /// <summary>
    /// Normal trip: Interactable, IconClicked, StartPath, ZoomBeforeStartPath, ActuallyStartPath,
    /// RunEncounterScript, WaitForEncounterScript, an optional PauseAfterEncounterScript,
    /// CompletePath, ZoomBeforeExit, ExitWithZoom. A wander returns from CompletePath to
    /// Interactable, and clicking the current location goes straight from IconClicked to
    /// ExitNoZoom. Nil is the starting value, and leaving it triggers Load.
    /// </summary>
    enum State
    {
        Nil,
        Interactable,
        IconClicked,
        StartPath,
        ZoomBeforeStartPath,
        ActuallyStartPath,
        RunEncounterScript,
        WaitForEncounterScript,
        PauseAfterEncounterScript,
        CompletePath,
        ZoomBeforeExit,
        ExitWithZoom,
        ExitNoZoom
    }

    public static string positionText { get { return instance == null ? null : instance.StrPosition(); } }

    public string mapId { get; set; }
    /// <summary>
    /// True from entering StartPath until the state machine re-enters Interactable.
    /// </summary>
    public bool isTravelling { get; private set; }
    public string waaidTravel { get; private set; }
    /// <summary>
    /// Close invokes onClose in both exit states. onClickIcon fires when IconClicked is entered,
    /// before UpdateState chooses between a path and an immediate exit.
    /// </summary>
    public Action onClose;
    public Action onClickIcon;

    /// <summary>
    /// The player's location when Awake ran. Clicks and wanders use it as the travel origin.
    /// </summary>
    string m_waaidBase;
    State m_state;
    /// <summary>
    /// Dialog-clock time when the current state was entered. The pause, exit-zoom and blink timings
    /// measure from it.
    /// </summary>
    double m_tState;
    double m_tZoomBeforeExit;
    /// <summary>
    /// m_rtMap's rect size defines map coordinates, which have their origin at the map's corner.
    /// m_rtZoom is the scroll content that SetZoom scales.
    /// </summary>
    RectTransform m_rtMap;
    RectTransform m_rtZoom;

    /// <summary>
    /// Velocity of the auto-scroll spring in normalized scroll units, and the zoom scale currently
    /// applied.
    /// </summary>
    Vector2 m_vAutoScroll = Vector2.zero;
    float m_rXyZoom = 1f;

    /// <summary>
    /// Keyed by each node's waaid; a later node with the same waaid replaces the earlier one.
    /// PosFromWaaid and CompletePath look ids up after passing them through StrRootWaa.
    /// </summary>
    Dictionary<string, MapIcon> m_mpWaaidMicon = new Dictionary<string, MapIcon>();
    string m_strPosition;

    /// <summary>
    /// Map-space points: the home marker position and the point auto-scroll is heading to. Both
    /// start at the map centre.
    /// </summary>
    Vector2 m_posHome;
    Vector2 m_posGoal;
    /// <summary>
    /// Set by SetGoal, and cleared when the user scrolls or drags or the exit zoom runs.
    /// </summary>
    bool m_fAutoScrolling;
    /// <summary>
    /// Velocity of the zoom spring.
    /// </summary>
    float m_svAutoZoom;
    /// <summary>
    /// Scroll position last written by auto-scroll or SetGoal. If ScrollRect reports anything else,
    /// the user moved it.
    /// </summary>
    Vector2 m_posNormalizedAutoZoom;

    /// <summary>
    /// ModelManager's load count at the last Load; Update reloads whenever the live count is
    /// higher.
    /// </summary>
    int m_nLoadCount;
    /// <summary>
    /// Chosen in StartPath as the child of pathMakerParent named after the horse id. If no child
    /// matches, the earlier choice stays.
    /// </summary>
    PathMaker m_pathmaker;
    /// <summary>
    /// Map-space start and end of the current trip's path.
    /// </summary>
    Vector2 m_posPathStart;
    Vector2 m_posPathEnd;
    float m_dTZoomState;

    /// <summary>
    /// Map obstacles converted to map space with y flipped. They are handed to PathFindMap and
    /// drawn as gizmos.
    /// </summary>
    List<PathFindMap.Obstacle> m_aryObs = new List<PathFindMap.Obstacle>();

    /// <summary>
    /// Caches the map and scroll-content rects, puts home at the map centre with the default zoom,
    /// records the player's location, and lays out the home-indicator portraits. instance is
    /// assigned last.
    /// </summary>
    void Awake()
    {
        m_rtMap = map.transform as RectTransform;
        m_rtZoom = scrollRect.content;

        m_posHome = m_rtMap.rect.size * 0.5f;
        m_posGoal = m_posHome;
        m_rXyZoom = zoomDefault;

        m_waaidBase = MPlayer.instance.location;

        if (homeIndicator != null)
        {
            var portrait = homeIndicator.GetComponentInChildren<PortraitBuilder>();
            if (portrait != null)
                portrait.ConfigureForPlayer();

            // pardner portrait?
            Transform tPardnerPortrait = null;
            Transform tHorsePortrait = null;
            if (pardnerParent != null)
            {
                string  pardnerId = MPlayer.instance.pardnerId;

                // Only a child named exactly after the pardner id is shown. If none matches, no
                // pardner is shown and none is counted below.
                for (int i = 0; i < pardnerParent.childCount; i++)
                {
                    var t = pardnerParent.GetChild(i);
                    if (t.gameObject.name == pardnerId)
                    {
                        tPardnerPortrait = t;
                        t.gameObject.SetActive(true);
                    }
                    else
                    {
                        t.gameObject.SetActive(false);
                    }
                }
            }

            // horse portrait?
            if (horseParent != null)
            {
                string  horseId = MPlayer.instance.horseId;

                for (int i = 0; i < horseParent.childCount; i++)
                {
                    var t = horseParent.GetChild(i);
                    if (t.gameObject.name == horseId)
                    {
                        tHorsePortrait = t;
                        t.gameObject.SetActive(true);
                    }
                    else
                    {
                        t.gameObject.SetActive(false);
                    }
                }
            }

            // shift the portraits over as appropriate
            float cIcons = 1 + (tPardnerPortrait == null ? 0 : 1) + (tHorsePortrait == null ? 0 : 1);
            var playerPos = playerParent.localPosition;
            playerPos.x = -portraitSpacing * (cIcons - 1) * 0.5f;
            playerParent.localPosition = playerPos;
            if (tHorsePortrait != null)
            {
                var horsePos = horseParent.localPosition;
                horsePos.x = portraitSpacing * (cIcons - 1) * 0.5f;
                horseParent.localPosition = horsePos;
            }
        }

        instance = this;
    }

    void OnDestroy()
    {
        instance = null;
    }

    void Start()
    {
        SetState(State.Interactable);
    }

    /// <summary>
    /// Maps a waa id to the id the map icons use. A non-empty "parentwaa" string on the waa wins;
    /// otherwise the text before the first underscore is used; otherwise the id is returned
    /// unchanged. Null and empty come back as given. Example: "town_inn" with no parent key gives
    /// "town".
    /// </summary>
    public static string StrRootWaa(string strIn)
    {
        if (String.IsNullOrEmpty(strIn))
            return strIn;

        MWaa waa = ModelManager.GetWaa(strIn);
        if (waa != null)
        {
            string strRoot = waa.GetString(KEY_PARENT_WAA, null, warnIfNotFound:false);
            if (!String.IsNullOrEmpty(strRoot))
                return strRoot;
        }

        int i = strIn.IndexOf('_');
        if (i >= 0)
            return strIn.Substring(0, i);

        return strIn;
    }

    /// <summary>
    /// Rebuilds the tiles, icons, home, zoom and obstacles from MMap for mapId. It runs when the
    /// state first leaves Nil and whenever ModelManager's load count rises.
    /// </summary>
    void Load()
    {
        // Each child is detached before Destroy, because Destroy only takes effect later in the
        // frame. Without detaching, childCount would never drop and these loops would not end.
        while (m_rtMap.childCount > 0)
        {
            var t = m_rtMap.GetChild(0);
            t.SetParent(null, false);
            Destroy(t.gameObject);
        }
        while (iconParent.childCount > 0)
        {
            var t = iconParent.GetChild(0);
            t.SetParent(null, false);
            Destroy(t.gameObject);
        }
        m_mpWaaidMicon.Clear();

        // The count is recorded before the map lookup, so a missing map still counts as loaded and
        // is not retried every frame.
        m_nLoadCount = ModelManager.Instance.loadCount;
        var map = MMap.MapFind(mapId);
        if (map == null)
            return;

        waaidTravel = map.waaidTravel;

        int cX = map.width;
        int cY = map.height;
        this.map.constraintCount = cX;

        // The 2048 fallback is kept only when there are no tiles. Otherwise the first tile's
        // sprite size becomes the cell size for all tiles.
        float dX = 2048;
        float dY = 2048;
        for (int i = 0; i < cX * cY; i++)
        {
            var sprite = SpriteLoader.SpriteLoadRectQuick(map.StrBackground(i));
            var image = Instantiate<Image>(mapTilePrefab);
            image.transform.SetParent(m_rtMap, false);
            image.sprite = sprite;

            if (i == 0)
            {
                var rect = sprite.rect;
                var size = rect.size;
                dX = size.x;
                dY = size.y;
            }
        }
        this.map.cellSize = new Vector2(dX, dY);

        // Node and obstacle y values count downward from the map's top. Subtracting them from the
        // total height turns them into layout y values that count upward.
        float yMax = dY * cY;

        // The current waa's "map_waa" string, or else its root id, picks the icon that becomes
        // home. If no icon matches, home stays at its previous position.
        string waaidFavorite = "";
        MWaa favoriteWaa = Waa.instance != null ? Waa.instance.waa : null;
        if (favoriteWaa != null)
        {
            waaidFavorite = favoriteWaa.GetString("map_waa", null, false);
            if (String.IsNullOrEmpty(waaidFavorite))
                waaidFavorite = StrRootWaa(favoriteWaa.id);
        }

        Vector2 posHome = m_posHome;
        for (int i = 0; i < map.nodes.Count; i++)
        {
            MMap.Node node = map.nodes[i];
            var micon = Instantiate<MapIcon>(iconPrefab);
            micon.gameObject.name = node.id;
            micon.transform.SetParent(iconParent, false);
            micon.sprite = SpriteLoader.SpriteForName(node.icon, 200f);

            float x = node.x;
            float y = node.y;
            // A saved "x,y" for a movable icon replaces the node's coordinates.
            // SetMovableIconPosition writes these in the same top-origin, sprite-corner form.
            if (node.isMovable)
            {
                string strCoords = MPlayer.instance.StrMovableMapIconCoords(node.id);
                if (!String.IsNullOrEmpty(strCoords))
                {
                    var parse = strCoords.Split(new char[]{','});
                    if (parse.Length == 2)
                    {
                        x = int.Parse(parse[0]);
                        y = int.Parse(parse[1]);
                    }
                }
            }
            y = yMax - y;

            m_mpWaaidMicon[node.waaid] = micon;
            micon.id = node.id;
            SetIconPosition(micon, x, y);
            micon.waaid = node.waaid;
            micon.region = node.region;
            micon.text = node.text;
            micon.isMovable = node.isMovable;
            // Icons are created fresh on every Load, so each one gets the handler once.
            micon.onClick += OnClickIcon;

            if (node.waaid == waaidFavorite)
                posHome = micon.transform.localPosition;
        }

        // The zoom goal is set before SetZoom so that SetZoom pivots on the new home and uses the
        // clamped default. SetGoal runs after SetHome so auto-scroll aims at the new home. The
        // scroll is then snapped there directly.
        SetZoomGoal(zoomDefault, posHome);
        SetZoom(m_rXyZoomGoal);
        SetHome(posHome);
        SetGoal(m_posHome);
        scrollRect.normalizedPosition = PosNormalizedFromMap(m_posGoal);

        m_aryObs.Clear();
        foreach (MMap.Obstacle obsIn in map.obstacles)
        {
            // The y bounds are flipped and swapped, so that min.y stays below max.y after the
            // flip.
            PathFindMap.Obstacle obs;
            obs.min.x = obsIn.xMin;
            obs.min.y = yMax - obsIn.yMax;
            obs.max.x = obsIn.xMax;
            obs.max.y = yMax - obsIn.yMin;
            m_aryObs.Add(obs);
        }
        PathFindMap.SetObstacles(m_aryObs);

        RefreshIconVisibility();
    }

    /// <summary>
    /// localPosition is the given point moved right by half the sprite width. posWorld, used as a
    /// path end, lies one sprite height below it. Example: a 64×80 sprite at (100,500) gets
    /// localPosition (132,500) and posWorld (132,420).
    /// </summary>
    void SetIconPosition(MapIcon micon, float x, float y)
    {
        float dY = 0;
        if (micon.sprite != null)
        {
            var rect = micon.sprite.rect;
            x += rect.width * 0.5f;
            dY = rect.height;
        }
        micon.transform.localPosition = new Vector3(x, y, 0);
        micon.posWorld = new Vector2(x, y - dY);
    }

    /// <summary>
    /// Places a movable icon so that its posWorld equals pos, and saves pos in Load's coordinate
    /// form. Example: pos (132,420), a 64×80 sprite and an iconParent height H save "100,H-500".
    /// Load turns that back into (132,500) when its total tile height equals H.
    /// </summary>
    void SetMovableIconPosition(MapIcon micon, Vector2 pos)
    {
        Vector2 size = iconParent.rect.size;

        float x = pos.x;
        float y = size.y - pos.y;
        if (micon.sprite != null)
        {
            var rect = micon.sprite.rect;
            x -= rect.width * 0.5f;
            y -= rect.height;
        }
        // Coordinates are truncated to integers before saving.
        var strCoords = String.Format("{0},{1}", (int)x, (int)y);
        MPlayer.instance.SetMovableMapIconCoords(micon.id, strCoords);
        y = pos.y;

        float dY = 0;
        if (micon.sprite != null)
        {
            var rect = micon.sprite.rect;
            x += rect.width * 0.5f;
            dY = rect.height;
        }
        micon.transform.localPosition = new Vector3(x, y + dY, 0);
        micon.posWorld = new Vector2(x, y);
    }

    /// <summary>
    /// An icon is shown only if the player bool "map_&lt;id&gt;" is set, or if it is movable and
    /// its waaid equals the root of the base location. Shown icons are marked unvisited if they are
    /// in "unvisited_map_locations", and new only if they are also in "new_map_locations". Hidden
    /// icons keep their old flags.
    /// </summary>
    void RefreshIconVisibility()
    {
        var unvisited = MPlayer.instance.GetArray("new_map_locations");
        var newUnvisited = MPlayer.instance.GetArray("unvisited_map_locations");
        foreach (var micon in m_mpWaaidMicon.Values)
        {
            bool fVisited = MPlayer.instance.GetBool("map_" + micon.id, false, false);
            if (micon.isMovable && StrRootWaa(m_waaidBase) == micon.waaid)
                fVisited = true;
            micon.gameObject.SetActive(fVisited);
            if (fVisited)
            {
                micon.isUnvisited = newUnvisited.Contains(micon.id);
                if (micon.isUnvisited)
                    micon.isNew = unvisited.Contains(micon.id);
                else
                    micon.isNew = false;
            }
        }
    }

    /// <summary>
    /// Stores the trip on MPlayer, clears the wandering flag and enters IconClicked. UpdateState
    /// then decides whether to travel or exit.
    /// </summary>
    void OnClickIcon(MapIcon micon)
    {
        MPlayer.instance.SetString(KEY_TRAVEL_FROM, m_waaidBase);
        MPlayer.instance.SetString(KEY_TRAVEL_TO, micon.waaid);
        MPlayer.instance.SetString(KEY_REGION_TO, micon.region);
        MPlayer.instance.SetBool(KEY_WANDERING, false);
        SetState(State.IconClicked);
    }

    /// <summary>
    /// The id is rooted first. An id with no icon falls back to the home position.
    /// </summary>
    Vector2 PosFromWaaid(string waaid)
    {
        waaid = StrRootWaa(waaid);
        MapIcon micon;
        if (!m_mpWaaidMicon.TryGetValue(waaid, out micon))
            return m_posHome;
        return micon.posWorld;
    }

    /// <summary>
    /// A repeated state is ignored. Otherwise the old state's exit action runs first: leaving Nil
    /// loads the map, leaving Interactable disables the UI, and leaving the pause refreshes icon
    /// visibility. Then the new state is stored, its start time is stamped, and its entry action
    /// runs.
    /// </summary>
    void SetState(State state)
    {
        if (state == m_state)
            return;

        switch (m_state)
        {
            case State.Nil:
                Load();
                break;

            case State.Interactable:
                SetInteractable(false);
                break;

            case State.PauseAfterEncounterScript:
                RefreshIconVisibility();
                break;
        }

        m_state = state;
        m_tState = ClockState.T(ClockState.Clock.Dialog);
        switch (m_state)
        {
            case State.Interactable:
                isTravelling = false;
                SetInteractable(true);
                break;

            case State.IconClicked:
                if (onClickIcon != null)
                    onClickIcon();
                break;

            case State.StartPath:
                isTravelling = true;
                {
                    string waaidFrom = MPlayer.instance.GetString(KEY_TRAVEL_FROM, null, true);
                    m_posPathStart = PosFromWaaid(waaidFrom);
                    // Wander target: for each of ten random angles, the point wanderRange away is
                    // passed as the end of a two-point path to GAdjustPath. The code reads the end
                    // point back after the call and keeps the one whose returned value is
                    // smallest. If no call returns less than Single.MaxValue, the end stays at the
                    // start point.
                    if (MPlayer.instance.GetBool(KEY_WANDERING, false, false))
                    {
                        // Choose our target waa.
                        var posClosest = (Vector3)m_posPathStart;
                        float dSqrClosest = Single.MaxValue;
                        var rect = m_rtMap.rect;
                        var strike = new List<Vector2>();
                        strike.Add(m_posPathStart);
                        strike.Add(posClosest);
                        for (int i = 10; --i >= 0; )
                        {
                            var posCand = m_posPathStart;
                            float rRadians = UnityEngine.Random.Range(-Mathf.PI, Mathf.PI);
                            posCand.x += Mathf.Cos(rRadians) * wanderRange;
                            posCand.y += Mathf.Sin(rRadians) * wanderRange;
                            strike[1] = posCand;

                            float dSqr = PathFindMap.GAdjustPath(strike);
                            if (dSqr < dSqrClosest)
                            {
                                dSqrClosest = dSqr;
                                posClosest = strike[1];
                            }
                        }

                        m_posPathEnd = posClosest;
                    }
                    else
                    {
                        m_posPathEnd = PosFromWaaid(MPlayer.instance.GetString(KEY_TRAVEL_TO, null, true));
                    }

                    if (pathMakerParent != null)
                    {
                        var strP = MPlayer.instance.horseId;
                        for (int i = 0; i < pathMakerParent.childCount; i++)
                        {
                            var t = pathMakerParent.GetChild(i);
                            if (t.gameObject.name == strP)
                            {
                                m_pathmaker = t.GetComponent<PathMaker>();
                                break;
                            }
                        }
                    }
                }
                break;

            // The pathmaker is reset to the start and laid along the whole path, and its bounds
            // are read. Without a pathmaker, the box around the two endpoints is used. The zoom
            // then fits that box into 80% of the viewport on the tighter axis.
            case State.ZoomBeforeStartPath:
                {
                    Vector2 posMin;
                    Vector2 posMax;
                    if (m_pathmaker != null)
                    {
                        m_pathmaker.FadeCurrentHoofprints();
                        m_pathmaker.GoTo(m_posPathStart);
                        if (MPlayer.instance.GetBool(KEY_WANDERING, false, false))
                        {
                            m_pathmaker.PathTo(m_posPathEnd, 0f, PathMaker.Arc.Out);
                        }
                        else
                        {
                            m_pathmaker.PathTo(m_posPathEnd, 0f, PathMaker.Arc.None);
                        }
                        posMin = m_pathmaker.posMin;
                        posMax = m_pathmaker.posMax;
                    }
                    else
                    {
                        posMin = Vector2.Min(m_posPathStart, m_posPathEnd);
                        posMax = Vector2.Max(m_posPathStart, m_posPathEnd);
                    }

                    Vector2 posZoomCenter;

                    if (MPlayer.instance.GetBool(KEY_WANDERING, false, false))
                    {
                        posZoomCenter = m_posPathStart;
                    }
                    else
                    {
                        posZoomCenter = (posMin + posMax) * 0.5f;
                    }

                    // Example: an 800×600 viewport gives 640×480. A 400×600 box gives 1.6 and 0.8,
                    // so 0.8 is chosen before clamping. Abs keeps the ratio positive whichever way
                    // the box runs.
                    var sZoom = scrollRect.viewport.rect.size * 0.8f;
                    sZoom.x = sZoom.x / (posMax.x - posMin.x);
                    sZoom.y = sZoom.y / (posMax.y - posMin.y);
                    float rMin = Mathf.Min(Mathf.Abs(sZoom.x), Mathf.Abs(sZoom.y));

                    SetZoomGoal(rMin, posZoomCenter);
                    SetGoal(posZoomCenter);

                    if (m_pathmaker != null)
                    {
                        // The reciprocal of the clamped goal zoom, for example 2 at zoom 0.5.
                        m_pathmaker.scale = 1f / m_rXyZoomGoal;
                    }
                }
                break;

            // A wander runs its whole path (1). A normal trip stops at a random fraction so the
            // encounter script can run mid-route. The pathmaker's object is activated here.
            case State.ActuallyStartPath:
                if (m_pathmaker != null)
                {
                    float rTo;
                    bool fWandering = MPlayer.instance.GetBool(KEY_WANDERING, false, false);
                    if (fWandering)
                    {
                        rTo = 1;
                    }
                    else
                    {
                        rTo = encounterPathFraction.Rand();
                    }

                    m_pathmaker.ContinuePath(rTo);
                    m_pathmaker.gameObject.SetActive(true);
                }
                break;

            // Runs the "randomencounter" script with the player and the current waa.
            // WaitForEncounterScript then checks Dialog.instance.isTriggered to decide whether to
            // pause.
            case State.RunEncounterScript:
                {
                    var ctx = new ScriptContext("randomencounter", MPlayer.instance, Waa.instance.waa, null, false);
                    ctx.Run();
                }
                break;

            case State.WaitForEncounterScript:
                break;

            case State.PauseAfterEncounterScript:
                break;

            // The destination comes from Waa's teleport request. A wander whose destination
            // differs from both the origin and the map's travel waa stops being a wander. A wander
            // walks back to its start. A movable destination icon is moved to where the pathmaker
            // stands. A fixed destination more than 1 unit (squared) from the planned end gets a
            // new path and a new zoom; otherwise the path is finished.
            case State.CompletePath:
                if (m_pathmaker != null)
                {
                    string waaid;
                    var waareq = Waa.waareqTeleport;
                    waaid = waareq.waaid;
                    bool fWandering = MPlayer.instance.GetBool(KEY_WANDERING, false, false);
                    if (fWandering)
                    {
                        // If we weren't teleporting, and we are now, we're not wandering anymore.
                        string waaidFrom = MPlayer.instance.GetString(KEY_TRAVEL_FROM, null, fWarnIfMissing:false);
                        if (waaid != waaidFrom && waaid != waaidTravel)
                        {
                            MPlayer.instance.SetBool(KEY_WANDERING, false);
                            fWandering = false;
                        }
                    }
                    if (fWandering)
                    {
                        m_pathmaker.PathTo(m_posPathStart, 1f, PathMaker.Arc.In);
                    }
                    else
                    {
                        MapIcon micon;
                        if (m_mpWaaidMicon.TryGetValue(StrRootWaa(waaid), out micon) && micon.isMovable)
                        {
                            SetMovableIconPosition(micon, m_pathmaker.posCur);
                            micon.gameObject.SetActive(true);
                        }
                        else
                        {
                            var posDestination = PosFromWaaid(waaid);
                            if ((posDestination - m_posPathEnd).sqrMagnitude > 1f)
                            {
                                m_posPathEnd = posDestination;
                                m_pathmaker.PathTo(m_posPathEnd, 1f, PathMaker.Arc.None);

                                var posMin = m_pathmaker.posMin;
                                var posMax = m_pathmaker.posMax;
                                var posCenter = (posMin + posMax) * 0.5f;
                                var sZoom = scrollRect.viewport.rect.size * 0.8f;
                                sZoom.x = sZoom.x / (posMax.x - posMin.x);
                                sZoom.y = sZoom.y / (posMax.y - posMin.y);
                                float rMin = Mathf.Min(Mathf.Abs(sZoom.x), Mathf.Abs(sZoom.y));

                                SetZoomGoal(rMin, posCenter);
                                SetGoal(posCenter);

                                m_pathmaker.scale = 1f / m_rXyZoomGoal;
                                m_pathmaker.FadeCurrentHoofprints();
                            }
                            else
                            {
                                m_pathmaker.CompletePath();
                            }
                        }
                    }
                }
                break;

            // Records when the exit zoom began and aims at the current scale plus zoomDeltaExit
            // around the path end, unclamped. For example, 0.5 goes to 0.75 even above zoomMax.
            case State.ZoomBeforeExit:
                m_tZoomBeforeExit = m_tState;
                SetZoomGoal(m_rtZoom.localScale.x + zoomDeltaExit, m_posPathEnd, false);
                break;

            // Both exit states close the map. ExitNoZoom is reached by clicking the current
            // location.
            case State.ExitWithZoom:
                Close();
                break;

            case State.ExitNoZoom:
                Close();
                break;
        }
    }

    /// <summary>
    /// Loops so that several instant transitions happen in one call, and stops once a pass leaves
    /// the state unchanged. Interactable and the exit states have no case, so they rest there.
    /// Nothing in this class calls this method; a trip only advances when it is called.
    /// </summary>
    public void UpdateState()
    {
        double tNow = ClockState.T(ClockState.Clock.Dialog);

        for (;;)
        {
            State statePrev = m_state;
            switch (m_state)
            {
                case State.Nil:
                    SetState(State.Interactable);
                    break;

                case State.IconClicked:
                    {
                        var waaidFrom = m_waaidBase;
                        var waaidTo = MPlayer.instance.GetString(KEY_TRAVEL_TO, null, fWarnIfMissing:false);
                        // Same root location: no path is drawn, the path end is set to that
                        // location, and the map exits.
                        if (StrRootWaa(waaidFrom) == StrRootWaa(waaidTo))
                        {
                            m_posPathEnd = PosFromWaaid(waaidFrom);
                            SetState(State.ExitNoZoom);
                        }
                        else
                        {
                            SetState(State.StartPath);
                        }
                    }
                    break;

                case State.StartPath:
                    SetState(State.ZoomBeforeStartPath);
                    break;

                case State.ZoomBeforeStartPath:
                    SetState(State.ActuallyStartPath);
                    break;

                case State.ActuallyStartPath:
                    if (m_pathmaker == null || m_pathmaker.isIdle)
                        SetState(State.RunEncounterScript);
                    break;

                case State.RunEncounterScript:
                    SetState(State.WaitForEncounterScript);
                    break;

                case State.WaitForEncounterScript:
                    if (!Dialog.instance.isTriggered)
                        SetState(State.CompletePath);
                    else
                        SetState(State.PauseAfterEncounterScript);
                    break;

                case State.PauseAfterEncounterScript:
                    if (tNow - m_tState >= pauseAfterEncounterTime)
                        SetState(State.CompletePath);
                    break;

                // Once the pathmaker is idle, a wander returns to Interactable and a normal trip
                // starts the exit zoom. A normal trip can also start that zoom early, once its
                // remaining path time is at most zoomBeforeExitTime.
                case State.CompletePath:
                    if (m_pathmaker == null || m_pathmaker.isIdle)
                    {
                        if (MPlayer.instance.GetBool(KEY_WANDERING, false, false))
                        {
                            SetState(State.Interactable);
                        }
                        else
                        {
                            SetState(State.ZoomBeforeExit);
                        }
                    }
                    else if (!MPlayer.instance.GetBool(KEY_WANDERING, false, false) && m_pathmaker.dTLeft <= zoomBeforeExitTime)
                    {
                        SetState(State.ZoomBeforeExit);
                    }
                    break;

                case State.ZoomBeforeExit:
                    {
                        // Remaining exit-zoom time. The map closes once this drops below the UI
                        // fader's fadeTime. Example: with 0.5 s and a 0.3 s fade, it closes after
                        // 0.2 s. Update keeps zooming in ExitWithZoom.
                        var dTReal = zoomBeforeExitTime - (tNow - m_tState);
                        if (dTReal < FadeState.instance.uiFader.fadeTime)
                            SetState(State.ExitWithZoom);
                    }
                    break;
            }

            if (m_state == statePrev)
                break;
        }
    }

    Vector2 posNormalizedCur
    {
        get
        {
            Vector2 pos;
            pos.x = scrollRect.horizontalNormalizedPosition;
            pos.y = scrollRect.verticalNormalizedPosition;
            return pos;
        }
    }

    /// <summary>
    /// The viewport size divided by the scale is the visible map area, and the scroll range is the
    /// content size minus that area. The point is centred, then clamped to 0..1. Example: 4096
    /// content, 1024 viewport and scale 0.5 give 2048 visible and a 2048 range, so x 3072 maps to 1
    /// and x 2048 to 0.5.
    /// </summary>
    Vector2 PosNormalizedFromMap(Vector2 posMap)
    {
        Vector2 size = scrollRect.viewport.rect.size;
        size.x /= m_rtZoom.localScale.x;
        size.y /= m_rtZoom.localScale.y;
        var posMax = m_rtZoom.rect.size - size;

        Vector2 pos = posMap - size * 0.5f;
        pos.x = Mathf.Clamp01(pos.x/posMax.x);
        pos.y = Mathf.Clamp01(pos.y/posMax.y);
        return pos;
    }

    /// <summary>
    /// Inverse of PosNormalizedFromMap, without clamping: it returns the map point at the
    /// viewport's centre.
    /// </summary>
    Vector2 PosMapFromNormalized(Vector2 posNormalized)
    {
        Vector2 size = scrollRect.viewport.rect.size;
        size.x /= m_rtZoom.localScale.x;
        size.y /= m_rtZoom.localScale.y;
        var posMax = m_rtZoom.rect.size - size;

        Vector2 pos = posNormalized;
        pos.x = pos.x * posMax.x;
        pos.y = pos.y * posMax.y;
        pos += size * 0.5f;

        return pos;
    }

    /// <summary>
    /// SetAsLastSibling draws the indicator above its siblings.
    /// </summary>
    public void SetHome(Vector2 posHome)
    {
        m_posHome = posHome;
        homeIndicator.localPosition = m_posHome;
        homeIndicator.SetAsLastSibling();
    }

    public string StrPosition()
    {
        return m_strPosition;
    }

    /// <summary>
    /// Starts auto-scroll and records the current scroll position, so a later user move is detected
    /// and stops it.
    /// </summary>
    public void SetGoal(Vector2 posGoal)
    {
        m_posGoal = posGoal;
        m_fAutoScrolling = true;
        m_posNormalizedAutoZoom = scrollRect.normalizedPosition;
    }

    /// <summary>
    /// Does nothing while the Dialog clock is paused. Otherwise, in order: reload if the model
    /// reloaded, blink the home indicator, handle keys, advance the zoom, then advance auto-scroll.
    /// </summary>
    void Update()
    {
        if (ClockState.IsPaused(ClockState.Clock.Dialog))
            return;

        if (ModelManager.Instance.loadCount > m_nLoadCount)
        {
            Load();
        }

        float dT = ClockState.Dt(ClockState.Clock.Dialog);

        switch (m_state)
        {
            case State.Interactable:
                {
                    // Example: on 0.5 and off 0.25 give a 0.75 s period, and the indicator is
                    // visible while the fractional part is below 0.667.
                    float tState = (float)(ClockState.T(ClockState.Clock.Dialog) - m_tState);
                    var t = tState / (homeIndicatorOnTime + homeIndicatorOffTime);
                    t -= Mathf.Floor(t);
                    homeIndicator.gameObject.SetActive(t < homeIndicatorOnTime / (homeIndicatorOnTime + homeIndicatorOffTime));
                }
                break;

            default:
                homeIndicator.gameObject.SetActive(false);
                break;
        }

        switch (m_state)
        {
            case State.Interactable:
                // Space starts a wander at once, which leaves Interactable.
                if (Controls.ui.GetKeyDown(KeyCode.Space))
                {
                    Wander();
                }
                else
                {
                    // If the scroll position is not where auto-scroll last put it, the user
                    // dragged it, so auto-scroll stops.
                    if (m_fAutoScrolling && m_posNormalizedAutoZoom != scrollRect.normalizedPosition)
                        m_fAutoScrolling = false;

                    Vector2 posKeyboardMove = Vector2.zero;
                    if (Controls.ui.GetKey(KeyCode.A) || Controls.ui.GetKey(KeyCode.LeftArrow))
                    {
                        posKeyboardMove.x -= 1f;
                        m_fAutoScrolling = false;
                    }
                    if (Controls.ui.GetKey(KeyCode.D) || Controls.ui.GetKey(KeyCode.RightArrow))
                    {
                        posKeyboardMove.x += 1f;
                        m_fAutoScrolling = false;
                    }
                    if (Controls.ui.GetKey(KeyCode.S) || Controls.ui.GetKey(KeyCode.DownArrow))
                    {
                        posKeyboardMove.y -= 1f;
                        m_fAutoScrolling = false;
                    }
                    if (Controls.ui.GetKey(KeyCode.W) || Controls.ui.GetKey(KeyCode.UpArrow))
                    {
                        posKeyboardMove.y += 1f;
                        m_fAutoScrolling = false;
                    }
                    if (posKeyboardMove.sqrMagnitude > 0)
                    {
                        // Example: a 4096 map and a 1024 viewport give 256/3072 ≈ 0.083 normalized
                        // per frame. Both axes use this width-based divisor.
                        float dXyPortion = m_rtMap.rect.width - scrollRect.viewport.rect.width;
                        var posMove = posKeyboardMove.normalized * keyboardMoveSpeed / dXyPortion;
                        var posNormalized = scrollRect.normalizedPosition + posMove;
                        posNormalized.x = Mathf.Clamp01(posNormalized.x);
                        posNormalized.y = Mathf.Clamp01(posNormalized.y);
                        scrollRect.normalizedPosition = posNormalized;
                    }
                }
                break;

            // Auto-scroll is off during the exit zoom, so SetZoom's pivot alone sets the view.
            case State.ZoomBeforeExit:
            case State.ExitWithZoom:
                m_fAutoScrolling = false;
                break;
        }

        switch (m_state)
        {
            case State.ZoomBeforeExit:
            case State.ExitWithZoom:
                {
                    // dT2 is the time left until the exit zoom must land. Each frame moves dT/dT2
                    // of the remaining difference, which reaches the goal at the deadline.
                    // Example: 0.2 left, dT2 0.1 and dT 0.02 give a step of 0.04. When less than
                    // one frame remains, it snaps.
                    float dT2 = (float)(zoomBeforeExitTime - (ClockState.T(ClockState.Clock.Dialog) - m_tZoomBeforeExit));
                    if (dT2 < dT)
                    {
                        SetZoom(m_rXyZoomGoal);
                    }
                    else
                    {
                        SetZoom(m_rXyZoom + (m_rXyZoomGoal - m_rXyZoom) * dT / dT2);
                    }
                }
                break;

            default:
                // All other states ease toward the zoom goal with the spring.
                UpdateZoom(dT);
                break;
        }

        if (m_fAutoScrolling)
        {
            UpdateAutoScroll(dT);
        }
    }

    /// <summary>
    /// Shows or hides the close and wander buttons and toggles this object's CanvasGroup, so clicks
    /// are blocked while a trip runs.
    /// </summary>
    void SetInteractable(bool fInteract)
    {
        if (closeButton != null)
            closeButton.SetActive(fInteract);

        if (wanderButton != null)
            wanderButton.SetActive(fInteract);

        var cg = GetComponent<CanvasGroup>();
        if (cg != null)
        {
            cg.interactable = fInteract;
            cg.blocksRaycasts = fInteract;
        }
    }

    public void Close()
    {
        if (onClose != null)
            onClose();
    }

    /// <summary>
    /// Origin and destination are both the base location. The region is set only if an icon is
    /// keyed by the base id exactly, without rooting. Entering StartPath directly skips IconClicked
    /// and its onClickIcon callback.
    /// </summary>
    public void Wander()
    {
        string waaidFrom = this.m_waaidBase;

        string waaidTo = waaidFrom;
        MPlayer.instance.SetString(KEY_TRAVEL_FROM, waaidFrom);
        MPlayer.instance.SetString(KEY_TRAVEL_TO, waaidTo);
        MapIcon micon;
        if (m_mpWaaidMicon.TryGetValue(waaidTo, out micon) && micon != null)
        {
            MPlayer.instance.SetString(KEY_REGION_TO, micon.region);
        }
        MPlayer.instance.SetBool(KEY_WANDERING, true);
        SetState(State.StartPath);
    }
    
    public void OnZoomScroll(Vector2 dPos, Vector2 posPointer)
    {
        // Example: zoom 0.5, delta 1 and zoomScale 1 give ln 0.5 + 1 ≈ 0.307, then e^0.307 ≈ 1.36,
        // which is clamped to 1.
        var rLog = Mathf.Log(m_rXyZoomGoal) + dPos.y * zoomScale;
        // The pointer is converted into m_rtMap's local space, then shifted by half the map size
        // into corner-origin map coordinates.
        Vector2 center = (Vector2)m_rtMap.InverseTransformPoint(posPointer) + m_rtMap.rect.size * 0.5f;
        SetZoomGoal(Mathf.Exp(rLog), center, true);
    }

    /// <summary>
    /// Target zoom, and the map point that SetZoom keeps fixed on screen while scaling.
    /// </summary>
    float m_rXyZoomGoal;
    Vector2 m_posZoomCenter;
    
    /// <summary>
    /// Clamps by default. Only the exit zoom passes false.
    /// </summary>
    void SetZoomGoal(float rXyZoom, Vector2 posCenter, bool fClamp = true)
    {
        if (fClamp)
            m_rXyZoomGoal = Mathf.Clamp(rXyZoom, zoomMin, zoomMax);
        else
            m_rXyZoomGoal = rXyZoom;
        m_posZoomCenter = posCenter;
    }

    /// <summary>
    /// Takes the map point at the screen centre and shrinks or grows its offset from the pivot by
    /// old/new zoom, so the pivot keeps its screen position. Example: centre 1200, pivot 1000 and
    /// zoom 0.5→1 give a new centre of 1100. ForceUpdateCanvases runs before the scroll position is
    /// computed and assigned, so layout reflects the new scale.
    /// </summary>
    void SetZoom(float rXyZoom)
    {
        // Pivot about the center we want to converge to
        var posCenter = PosMapFromNormalized(posNormalizedCur);
        var posOffset = posCenter - m_posZoomCenter;
        posOffset *= m_rXyZoom / rXyZoom;
        m_rXyZoom = rXyZoom;
        m_rtZoom.localScale = Vector3.one * m_rXyZoom;

        float iconScale = Mathf.Clamp(1f / m_rXyZoom, iconZoomMin, iconZoomMax);
        var iconScaleVector = Vector3.one * iconScale;
        for (int i = 0; i < iconParent.childCount; i++)
        {
            var tChild = iconParent.GetChild(i);
            tChild.localScale = iconScaleVector;
        }

        homeIndicator.localScale = iconScaleVector;

        Canvas.ForceUpdateCanvases();

        scrollRect.normalizedPosition = PosNormalizedFromMap(m_posZoomCenter + posOffset);
    }

    /// <summary>
    /// Damped spring in normalized scroll space, whose velocity persists in m_vAutoScroll. If a
    /// step would pass the goal, it snaps to the goal. The result is clamped and recorded so that
    /// user moves can be told apart.
    /// </summary>
    void UpdateAutoScroll(float dT)
    {
        var posCur = scrollRect.normalizedPosition;
        var posGoal = PosNormalizedFromMap(m_posGoal);

        const float dampening = 2f;
        float zStiffness = Mathf.Sqrt(autoScrollSpring) * dampening;

        var d = posGoal - posCur;
        var f = d * autoScrollSpring - m_vAutoScroll * zStiffness;
        m_vAutoScroll += f * dT;

        var dTravel = m_vAutoScroll * dT;
        if (dTravel.sqrMagnitude > d.sqrMagnitude)
            posCur = posGoal;
        else
            posCur += dTravel;

        posCur.x = Mathf.Clamp01(posCur.x);
        posCur.y = Mathf.Clamp01(posCur.y);

        scrollRect.normalizedPosition = posCur;
        m_posNormalizedAutoZoom = posCur;
    }

    void UpdateZoom(float dT)
    {
        float rXyZoom = m_rXyZoom;
        float rXyZoomGoal = m_rXyZoomGoal;
        const float dampening = 2f;
        float zStiffness = Mathf.Sqrt(autoZoomSpring) * dampening;

        var d = rXyZoomGoal - rXyZoom;
        var f = d * autoZoomSpring * dT;
        // Friction is clamped to the velocity's size, so it can slow the velocity but never
        // reverse it.
        var friction = Mathf.Clamp(-m_svAutoZoom * zStiffness * dT, -Mathf.Abs(m_svAutoZoom), Mathf.Abs(m_svAutoZoom));
        m_svAutoZoom += f + friction;

        var dTravel = m_svAutoZoom * dT;
        // Snaps only when moving toward the goal with a step longer than the gap. The result is
        // clamped and applied through SetZoom, which pivots on m_posZoomCenter.
        if (Mathf.Sign(dTravel) == Mathf.Sign(d) && Mathf.Abs(dTravel) > Mathf.Abs(d))
            rXyZoom = rXyZoomGoal;
        else
            rXyZoom += dTravel;

        rXyZoom = Mathf.Clamp(rXyZoom, zoomMin, zoomMax);

        SetZoom(rXyZoom);
    }

    /// <summary>
    /// Red marks the zoom pivot and blue the current view centre; both are converted from
    /// corner-origin map coordinates to m_rtMap's local space. Obstacles are drawn as grey boxes in
    /// iconParent space, then PathFindMap draws its own gizmos.
    /// </summary>
    void OnDrawGizmos()
    {
        if (m_rtMap != null)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawSphere(m_rtMap.TransformPoint(m_posZoomCenter - m_rtMap.rect.size * 0.5f), 10);
            Gizmos.color = Color.blue;
            Gizmos.DrawSphere(m_rtMap.TransformPoint(PosMapFromNormalized(posNormalizedCur) - m_rtMap.rect.size * 0.5f), 10);
        }
        
        Gizmos.color = Color.grey;
        foreach (var obs in m_aryObs)
        {
            Gizmos.DrawWireCube(iconParent.TransformPoint((obs.min + obs.max) * 0.5f), iconParent.TransformVector(obs.max - obs.min));
        }

        PathFindMap.DrawGizmos(iconParent);
    }
}
