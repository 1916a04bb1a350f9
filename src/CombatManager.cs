/*
 * Stages a fight in static fields, then plays it out as a phase machine driven from Update: Wait
 * stores a delay and a continuation, and Update counts world-clock time down, holds while
 * ScriptQueue has work, then runs the continuation. The continuation chain is NextTurn, then
 * BeginAction, then either player input or DoAiAction, then DoAction, RunScript and, after another
 * Wait, AfterAction, which loops back. Scripts change the fight only through HandleCombatCommand,
 * which edits hp, the "target" and "me" namespaces, the grid and actor visuals. The setup calls
 * must come in order: InitFight, then the Set and Add calls, then StartFight, because StartCombat
 * consumes and clears the staged combatants.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs one fight. The fight's setup (area, combatants, outcome scripts and sounds) is kept
/// statically from INITFIGHT to STARTFIGHT; CombatState then loads the area, makes this manager and
/// calls StartCombat. Grid positions 0..5 are the player's side (0 the player, pardner at its
/// pardnercombatposition), 6..11 the foes'; on each side the first two are the front column, then
/// middle, then back. Every round the player's side acts first, then the foes, each in position
/// order. An action is a script run through EctxPrepare, with "me" and "target" namespaces and the
/// combat commands handled here.
/// </summary>
public class CombatManager : MonoBehaviour {

	/// <summary>
	/// With ROWS 2 the six tiles of a side form three columns, one per name in s_aStrColumn, and a
	/// position is side * 6 + column * 2 + row; for example, the foes' back column, second row, is
	/// 1 * 6 + 2 * 2 + 1 = 11.
	/// </summary>
	public const int TILES_PER_SIDE = 6;
	public const int ROWS = 2;
	public const int PLAYER_POSITION = 0;
	/// <summary>
	/// EmptySpace looks column names up here by index; a name not in this list gives -1 and is
	/// skipped.
	/// </summary>
	static readonly string[] s_aStrColumn = { "front", "middle", "back" };

	#region Fight setup (static, between INITFIGHT and STARTFIGHT)

	/// <summary>
	/// Set both in Awake and again in StartCombat, and cleared in OnDestroy only while it still
	/// refers to the object being destroyed.
	/// </summary>
	public static CombatManager instance { get; private set; }
	public static string waaid { get; private set; }
	public static string winscript { get; private set; }
	public static string winscriptState { get; private set; }
	public static string losescript { get; private set; }
	public static string losescriptState { get; private set; }
	static string s_strRunawayScript;
	static string s_strRunawayState;
	static string s_strWinSound;
	static string s_strLoseSound;
	/// <summary>
	/// Sorted by grid position, so StartCombat spawns the staged foes in position order.
	/// </summary>
	static SortedDictionary<int, MActor> s_mpPosMactor = new SortedDictionary<int, MActor>();

	/// <summary>
	/// Clears every setup static, so no script, sound or combatant staged for an earlier fight
	/// carries over.
	/// </summary>
	public static void InitFight(string strWaaid) {
		waaid = strWaaid;
		winscript = winscriptState = losescript = losescriptState = null;
		s_strRunawayScript = s_strRunawayState = s_strWinSound = s_strLoseSound = null;
		s_mpPosMactor.Clear();
	}

	public static void SetWinScript(string strScript, string strState) { winscript = strScript; winscriptState = strState; }
	public static void SetLoseScript(string strScript, string strState) { losescript = strScript; losescriptState = strState; }
	public static void SetRunawayScript(string strScript, string strState) { s_strRunawayScript = strScript; s_strRunawayState = strState; }
	public static void SetWinSound(string strSound) { s_strWinSound = strSound; }
	public static void SetLoseSound(string strSound) { s_strLoseSound = strSound; }

	/// <summary>
	/// A later AddCombatant at the same position replaces the earlier actor; an unknown actor is
	/// logged and the position keeps whatever it held.
	/// </summary>
	public static void AddCombatant(string strActor, int gridPosition) {
		MActor mactor = MActor.CreateInstance(strActor);
		if (mactor == null) {
			MEvalContext.LogErrorStatic("ADDCOMBATANT: no actor [" + strActor + "] in the data.");
			return;
		}
		s_mpPosMactor[gridPosition] = mactor;
	}

	/// <summary>
	/// The property goes onto the staged MActor before it is spawned, so Spawn and the init script
	/// already see it.
	/// </summary>
	public static void AddCombatantProperty(int gridPosition, string strKey, string strValue) {
		MActor mactor;
		if (!s_mpPosMactor.TryGetValue(gridPosition, out mactor)) {
			MEvalContext.LogErrorStatic("ADDCOMBATANTPROPERTY: no combatant at position " + gridPosition + ".");
			return;
		}
		mactor.SetString(strKey, strValue);
	}

	/// <summary>
	/// Does nothing when no combatant is staged at that position.
	/// </summary>
	public static void RemoveCombatantProperty(int gridPosition, string strKey) {
		MActor mactor;
		if (s_mpPosMactor.TryGetValue(gridPosition, out mactor)) {
			mactor.RemoveKey(strKey);
		}
	}

	/// <summary>Removes every combatant made from that actor, or with that actorid.</summary>
	public static void RemoveCombatant(string characterId) {
		// Positions are gathered first and removed afterwards, because removing from the
		// dictionary inside its own foreach would throw.
		List<int> aryPos = new List<int>();
		foreach (var kvp in s_mpPosMactor) {
			if (kvp.Value.id == characterId || kvp.Value.actorid == characterId) {
				aryPos.Add(kvp.Key);
			}
		}
		foreach (int pos in aryPos) {
			s_mpPosMactor.Remove(pos);
		}
	}

	public static void StartFight() {
		WestOfLoathing.instance.state_machine.Push(new CombatState());
	}

	/// <summary>
	/// An empty grid position on the side of the acting actor ("me" of the current context, else
	/// the player's side): friend's column for the player's side, enemy's for the foes' side, then
	/// any column front to back. -1 when the side is full.
	/// </summary>
	public static int EmptySpace(string strFriendPosition, string strEnemyPosition) {
		// Only meaningful during a fight, since it reads the live grid of the current instance.
		if (instance == null) {
			return -1;
		}
		MEvalContext ectx = MEvalContext.instance;
		// Defaults to the player's side when there is no context or "me" is not on the grid;
		// otherwise position / 6 gives the side, e.g. 7 / 6 = 1.
		int side = 0;
		if (ectx != null) {
			MActor me = ectx.GetNamespace("me") as MActor;
			Actor actMe = instance.ActorFor(me);
			if (actMe != null) {
				side = instance.PosOf(actMe) / TILES_PER_SIDE;
			}
		}
		int iColPref = Array.IndexOf(s_aStrColumn, MData.TrimMore(side == 0 ? strFriendPosition : strEnemyPosition));
		// Pass -1 tries the preferred column, then columns 0..2 in order. For example, for a foe
		// asking for "back", positions 10 and 11 are tried first, then 6, 7, 8 and 9.
		for (int iTry = -1; iTry < s_aStrColumn.Length; iTry++) {
			int iCol = (iTry < 0) ? iColPref : iTry;
			if (iCol < 0) {
				continue;
			}
			for (int iRow = 0; iRow < ROWS; iRow++) {
				int pos = side * TILES_PER_SIDE + iCol * ROWS + iRow;
				// Checks the live grid only, not combatants still staged in s_mpPosMactor.
				if (!instance.m_mpPosActor.ContainsKey(pos)) {
					return pos;
				}
			}
		}
		return -1;
	}

	#endregion

	public Actor actorPrefab;
	public CombatActorDisplay actorDisplayPrefab;
	public PopText popTextPrefab;
	public CombatActionGrid skillGrid;
	public CombatActionGrid itemGrid;
	public CombatLog combatLog;
	public Text descriptionText;
	/// <summary>Built from tileSize when the prefab holds none.</summary>
	public GridTile[] gridTiles;
	/// <summary>
	/// Used only when gridTiles has to be built: x is the spacing between columns, y the spacing
	/// between rows.
	/// </summary>
	public Vector2 tileSize = new Vector2(100f, 60f);
	/// <summary>World seconds between one action and the next, after any queued commands finish.</summary>
	public float actionDelay = 0.25f;

	/// <summary>
	/// Called at most once per fight, from EndCombat, which returns early once the phase is Done.
	/// </summary>
	public System.Action<CombatResult> onCompleteCombat;

	/// <summary>
	/// Setup is also the default value of m_phase, so Update does nothing until StartCombat's first
	/// Wait switches the phase to Busy.
	/// </summary>
	enum Phase { Setup, PlayerInput, Busy, Done }
	Phase m_phase;
	/// <summary>
	/// Seconds left before m_actNext, the continuation stored by Wait, may run.
	/// </summary>
	float m_dtWait;
	Action m_actNext;

	/// <summary>
	/// The live grid; an empty position has no key. m_aryOrder is a snapshot of it taken at each
	/// round start, and m_iTurn indexes into it, starting at -1 before the first turn.
	/// </summary>
	Dictionary<int, Actor> m_mpPosActor = new Dictionary<int, Actor>();
	List<Actor> m_aryOrder = new List<Actor>();
	int m_iTurn;
	Actor m_actorCur;
	MActor m_mactorPlayer;
	MActor m_mactorTarget;
	Transform m_xfmWorld;
	/// <summary>
	/// Set by a label-less WINFIGHT, LOSEFIGHT or RUNAWAYFIGHT, and read by FCheckEnd once the
	/// action is over.
	/// </summary>
	CombatResult m_resultPending;
	/// <summary>
	/// Set by ENDTURN, or by an AI fighter with no skills; cleared at every BeginAction.
	/// </summary>
	bool m_fEndTurn;
	/// <summary>
	/// Whether CombatState was the top state on the previous frame.
	/// </summary>
	bool m_fTop;

	#region Monobehaviour callbacks

	void Awake() {
		instance = this;
	}

	/// <summary>
	/// Destroying the combat_world root also removes the tiles and actors, since they are all
	/// parented to it.
	/// </summary>
	void OnDestroy() {
		if (instance == this) {
			instance = null;
		}
		CombatActionButton.SetSelected(null);
		CombatSpeechBubble.DestroyAll();
		if (m_xfmWorld != null) {
			Destroy(m_xfmWorld.gameObject);
		}
	}

	void Update() {
		// Keys of the frame a menu closed in were that menu's.
		bool fTopBefore = m_fTop;
		m_fTop = WestOfLoathing.instance.state_machine.IsState(CombatState.NAME);
		// Update needs combat on top both this frame and the previous one. For example, if a menu
		// closes in frame N, then frame N is skipped and input is read from frame N+1.
		if (m_phase == Phase.Done || m_phase == Phase.Setup || !m_fTop || !fTopBefore) {
			return;
		}
		WestOfLoathing.HandleMenuKeys();
		if (m_phase == Phase.Busy) {
			// The continuation waits for both things: the delay spent on the world clock, and an
			// empty ScriptQueue, which queued moves, animations and projectiles can keep busy.
			m_dtWait -= ClockState.Dt(ClockState.Clock.World);
			if (m_dtWait > 0f || ScriptQueue.hasQueue) {
				return;
			}
			// Switching to Setup before the call means a continuation that neither waits nor asks
			// for input leaves Update idle, instead of running the old m_actNext again.
			m_phase = Phase.Setup;
			m_actNext();
			return;
		}
		// Player input: arrows move through the buttons, Tab picks the next target, Return acts.
		NavDirection nav = NavDirection.None;
		if (Controls.ui.GetKeyDown(KeyCode.LeftArrow)) nav = NavDirection.Left;
		else if (Controls.ui.GetKeyDown(KeyCode.RightArrow)) nav = NavDirection.Right;
		else if (Controls.ui.GetKeyDown(KeyCode.UpArrow)) nav = NavDirection.Up;
		else if (Controls.ui.GetKeyDown(KeyCode.DownArrow)) nav = NavDirection.Down;
		CombatActionGrid.TryNavigate(nav);
		if (Controls.ui.GetKeyDown(KeyCode.Tab)) {
			List<MActor> aryFoe = Living(1);
			if (aryFoe.Count > 0) {
				// IndexOf gives -1 when the current target isn't a living foe, so Tab then picks
				// foe 0; with three foes, index 2 wraps to (2 + 1) % 3 = 0.
				SetTarget(aryFoe[(aryFoe.IndexOf(m_mactorTarget) + 1) % aryFoe.Count]);
			}
		}
		CombatActionButton cab = CombatActionButton.selected;
		if (cab != null && (Controls.ui.GetKeyDown(KeyCode.Return) || Controls.ui.GetKeyDown(KeyCode.KeypadEnter) || Controls.ui.GetKeyDown(KeyCode.Space))) {
			// For buttons built in RefreshOptions, actionDo is DoPlayerAction, which applies its
			// own phase and target checks.
			cab.actionDo();
		}
	}

	#endregion

	#region Start and end

	public void StartCombat() {
		instance = this;
		m_xfmWorld = new GameObject("combat_world").transform;
		// Builds twelve tiles with the player's side at negative x. With the default 100 x 60
		// size, position 9 (side 1, column 1, row 1) sits at x 150, z 60, and position 0 sits at x
		// -50, z 0.
		if (gridTiles == null || gridTiles.Length == 0) {
			gridTiles = new GridTile[TILES_PER_SIDE * 2];
			for (int pos = 0; pos < gridTiles.Length; pos++) {
				int side = pos / TILES_PER_SIDE;
				int i = pos % TILES_PER_SIDE;
				GridTile tile = new GameObject("tile_" + pos, typeof(GridTile)).GetComponent<GridTile>();
				tile.transform.SetParent(m_xfmWorld, false);
				tile.transform.position = new Vector3((side == 0 ? -1f : 1f) * tileSize.x * (i / ROWS + 0.5f), 0f, tileSize.y * (i % ROWS));
				tile.size = tileSize;
				tile.rightSide = side == 1;
				gridTiles[pos] = tile;
			}
		}

		// Without a "player" actor in the data, a bare actor is made so the fight still has a
		// player to end on.
		MActor mactorPlayer = MActor.CreateInstance("player") ?? new MActor("player", new Dictionary<string, string>());
		mactorPlayer.isPlayer = true;
		mactorPlayer.SetString(MActor.ACTORID_KEY, "player");
		mactorPlayer.SetBool("animate", true);
		mactorPlayer.SetBool("playercontrolled", true);
		m_mactorPlayer = mactorPlayer;
		Spawn(mactorPlayer, PLAYER_POSITION);
		// The player and the pardner are placed before the staged combatants, so Spawn refuses a
		// staged combatant at either of their positions and logs it.
		MActor mactorPardner = (MPlayer.instance.pardnerId != null) ? MActor.CreateInstance(MPlayer.instance.pardnerId) : null;
		if (mactorPardner != null) {
			Spawn(mactorPardner, MPlayer.instance.pardnerPosition);
		}
		foreach (var kvp in s_mpPosMactor) {
			Spawn(kvp.Value, kvp.Key);
		}
		s_mpPosMactor.Clear();

		m_aryOrder.Clear();
		// With m_iTurn at -1 and an empty order, NextTurn builds the order on its first step;
		// Wait(0) lets any work that init scripts queued finish first.
		m_iTurn = -1;
		Wait(0f, NextTurn);
	}

	/// <summary>Surrendering loses the fight.</summary>
	public void ForceSurrender() {
		EndCombat(CombatResult.Lost);
	}

	/// <summary>
	/// The guard makes repeated ends harmless, e.g. a ForceSurrender after the fight was already
	/// won.
	/// </summary>
	void EndCombat(CombatResult result) {
		if (m_phase == Phase.Done) {
			return;
		}
		m_phase = Phase.Done;
		CombatActionButton.SetSelected(null);
		foreach (Actor actor in m_mpPosActor.Values) {
			actor.actor.RemoveKey("__is_current_actor");
			actor.actor.RemoveKey("__is_target_actor");
		}
		// A lost fight leaves the player's hp to the lose script.
		if (result != CombatResult.Lost && m_mactorPlayer != null) {
			// A won fight or a runaway copies the combat hp back to the player.
			MPlayer.instance.SetInt("hp", m_mactorPlayer.hp);
		}
		string strSound = (result == CombatResult.Won) ? s_strWinSound : (result == CombatResult.Lost) ? s_strLoseSound : null;
		if (!string.IsNullOrEmpty(strSound)) {
			SoundPlayer.instance.PlaySound(strSound);
		}
		// CombatState runs the win and lose scripts; the runaway script is ours.
		if (result == CombatResult.RanAway && !string.IsNullOrEmpty(s_strRunawayScript)) {
			Waa.RunAfterNextTransition(s_strRunawayScript, s_strRunawayState);
		}
		CombatLog.Log(result == CombatResult.Won ? "You won!" : result == CombatResult.Lost ? "You lost." : "You ran away.");
		if (onCompleteCombat != null) {
			onCompleteCombat(result);
		}
	}

	bool FCheckEnd() {
		// A result a script asked for takes precedence. Otherwise the player is checked before the
		// foes, so if both sides fall in one action, the fight is Lost.
		CombatResult result = m_resultPending;
		if (result == CombatResult.Nil) {
			if (!FIsAlive(m_mactorPlayer)) result = CombatResult.Lost;
			else if (Living(1).Count == 0) result = CombatResult.Won;
		}
		if (result != CombatResult.Nil) {
			EndCombat(result);
			return true;
		}
		return false;
	}

	#endregion

	#region Actors

	public MActor ActorAtGridPosition(int gridPosition) {
		Actor actor;
		// Null for an empty position.
		return m_mpPosActor.TryGetValue(gridPosition, out actor) ? actor.actor : null;
	}

	/// <summary>
	/// Matches by reference to the MActor; a null argument always gives null.
	/// </summary>
	Actor ActorFor(MActor mactor) {
		foreach (Actor actor in m_mpPosActor.Values) {
			if (mactor != null && actor.actor == mactor) {
				return actor;
			}
		}
		return null;
	}

	/// <summary>
	/// -1 when the actor is not on the grid.
	/// </summary>
	int PosOf(Actor actor) {
		foreach (var kvp in m_mpPosActor) {
			if (kvp.Value == actor) {
				return kvp.Key;
			}
		}
		return -1;
	}

	static bool FIsAlive(MActor mactor) {
		// Inanimate fighters never count as living, so they take no turns and don't stop the foes'
		// side from counting as beaten.
		return mactor != null && mactor.isAnimate && mactor.hp > 0 && !mactor.isCorpse;
	}

	/// <summary>Living fighters of side 0 (the player's) or 1 (the foes'), in position order.</summary>
	List<MActor> Living(int side) {
		List<MActor> ary = new List<MActor>();
		// Side 0 scans positions 0..5, and side 1 scans 6..11.
		for (int pos = side * TILES_PER_SIDE; pos < (side + 1) * TILES_PER_SIDE; pos++) {
			MActor mactor = ActorAtGridPosition(pos);
			if (FIsAlive(mactor)) {
				ary.Add(mactor);
			}
		}
		return ary;
	}

	Actor Spawn(MActor mactor, int pos) {
		// Refuses a null actor, a position off the grid or a taken position, and returns null
		// after logging.
		if (mactor == null || pos < 0 || pos >= gridTiles.Length || m_mpPosActor.ContainsKey(pos)) {
			MEvalContext.LogErrorStatic("Can't put actor [" + (mactor == null ? "null" : mactor.id) + "] at combat position " + pos + ".");
			return null;
		}
		// Keeps hp 0 as a value, so a fallen player isn't read through to the player's data.
		mactor.removeZeroes = false;
		// An actor without hp in its own data gets its hp set from GetInt, with maxhp as the
		// fallback, so Damage has a value to work on.
		if (!mactor.data.ContainsKey("hp")) {
			mactor.hp = mactor.GetInt("hp", mactor.maxhp, false);
		}
		// Stored so that DoPlayerAction can remember a target by its grid position.
		mactor.SetInt("position", pos);

		Actor actor = Instantiate(actorPrefab);
		actor.transform.SetParent(m_xfmWorld, false);
		actor.name = mactor.actorid;
		actor.actor = mactor;
		// The tile has to be set before posHome is read, since the home position comes from the
		// tile.
		actor.gridtile = gridTiles[pos];
		actor.transform.position = actor.posHome;
		// Registered before Setup and the init script, so ActorFor and PosOf already find the new
		// actor while they run.
		m_mpPosActor[pos] = actor;
		actor.Setup();
		CombatActorDisplay display = Instantiate(actorDisplayPrefab);
		display.transform.SetParent(actor.transform, false);
		display.actor = mactor;

		if (!string.IsNullOrEmpty(mactor.initscript)) {
			// The init script runs with no target and no extra namespace.
			RunScript(mactor, null, mactor.initscript, null, null);
		}
		return actor;
	}

	void Despawn(Actor actor) {
		// An actor that is not on the grid gives -1, so the grid is left unchanged and only the
		// object is destroyed.
		m_mpPosActor.Remove(PosOf(actor));
		Destroy(actor.gameObject);
	}

	void SetTarget(MActor mactor) {
		// Moves the target marker key from the old target to the new one, then refreshes the
		// buttons' states and the description text.
		if (m_mactorTarget != null) {
			m_mactorTarget.RemoveKey("__is_target_actor");
		}
		m_mactorTarget = mactor;
		if (mactor != null) {
			mactor.SetBool("__is_target_actor", true);
		}
		if (m_mactorPlayer != null) {
			CombatActionButton.UpdateAllStates(m_mactorPlayer, mactor);
		}
		ShowDescription();
	}

	#endregion

	#region Turns

	/// <summary>
	/// The only way into Busy; Update calls actNext once dt has run out and the queue is empty.
	/// </summary>
	void Wait(float dt, Action actNext) {
		m_phase = Phase.Busy;
		m_dtWait = dt;
		m_actNext = actNext;
	}

	void NextTurn() {
		if (m_actorCur != null) {
			m_actorCur.actor.RemoveKey("__is_current_actor");
		}
		m_actorCur = null;
		// Skips dead fighters, rebuilding the order at each round end. cTry bounds the search:
		// with three fallen fighters, the second rebuild comes at cTry 6 > 3 + 1, and the fight
		// ends as Won. An empty grid ends at cTry 2.
		for (int cTry = 0; m_actorCur == null; cTry++) {
			m_iTurn++;
			if (m_iTurn >= m_aryOrder.Count) {
				if (cTry > m_aryOrder.Count + 1) {
					EndCombat(CombatResult.Won);	// nobody left who can act
					return;
				}
				// Player's side first, then the foes; both in position order.
				m_aryOrder.Clear();
				// Only rebuilt at a round's end, so a fighter added mid-round by ADDACTOR first
				// acts in the next round.
				List<int> aryPos = new List<int>(m_mpPosActor.Keys);
				aryPos.Sort();
				foreach (int pos in aryPos) {
					m_aryOrder.Add(m_mpPosActor[pos]);
				}
				m_iTurn = 0;
				if (m_aryOrder.Count == 0) continue;
			}
			Actor actor = m_aryOrder[m_iTurn];
			if (actor != null && FIsAlive(actor.actor)) {
				m_actorCur = actor;
			}
		}
		m_actorCur.actor.SetBool("__is_current_actor", true);
		// Action points refill to maxap at the start of every turn.
		m_actorCur.actor.ap = m_actorCur.actor.maxap;
		BeginAction();
	}

	/// <summary>The player chooses on a player-controlled fighter's turn; any other picks a skill from its data.</summary>
	void BeginAction() {
		m_fEndTurn = false;
		if (m_actorCur.actor.isPlayerControlled) {
			m_phase = Phase.PlayerInput;
			RefreshOptions();
		} else {
			Wait(actionDelay, DoAiAction);
		}
	}

	void AfterAction() {
		if (FCheckEnd()) {
			return;
		}
		// The same fighter acts again while it lives, has not ended its turn and has ap left; for
		// example, maxap 2 with cost-1 actions gives two actions.
		if (m_actorCur != null && FIsAlive(m_actorCur.actor) && !m_fEndTurn && m_actorCur.actor.ap > 0) {
			BeginAction();
		} else {
			NextTurn();
		}
	}

	void DoAiAction() {
		MActor me = m_actorCur.actor;
		// A fighter on positions 0..5 picks among the foes, and any other fighter among the
		// player's side; the target is null when none of them are alive.
		List<MActor> aryFoe = Living(PosOf(m_actorCur) < TILES_PER_SIDE ? 1 : 0);
		MActor target = aryFoe.Count > 0 ? aryFoe[UnityEngine.Random.Range(0, aryFoe.Count)] : null;
		List<MCombatSkill> arySkill = new List<MCombatSkill>();
		// Skill names missing from combat_skills are dropped before the random pick.
		foreach (string strSkill in me.GetArray("skills")) {
			MCombatSkill cs;
			if (ModelManager.Instance.combat_skills.TryGetValue(strSkill, out cs)) {
				arySkill.Add(cs);
			}
		}
		if (arySkill.Count == 0) {
			CombatLog.Log(me.name + " does nothing.");
			m_fEndTurn = true;
			AfterAction();
			return;
		}
		MCombatSkill skill = arySkill[UnityEngine.Random.Range(0, arySkill.Count)];
		DoAction(me, target, skill.GetString("script", null, false), "skill", skill, skill.GetInt("apcost", 1, false), skill.GetString("name", skill.id, false));
	}

	/// <summary>Runs an action's script, then waits for its queued commands and the action delay.</summary>
	void DoAction(MActor me, MActor target, string strScript, string strNamespace, MData data, int apCost, string strName) {
		CombatActionButton.SetSelected(null);
		// ap may fall below zero here; AfterAction only tests ap > 0.
		me.ap = me.ap - apCost;
		CombatLog.Log(me.name + ": " + strName + (target != null ? " (" + target.name + ")" : ""));
		// The script runs to the end at once; the Wait afterwards lets the commands it queued play
		// out before AfterAction.
		RunScript(me, target, strScript, strNamespace, data);
		Wait(actionDelay, AfterAction);
	}

	void RunScript(MActor me, MActor target, string strScript, string strNamespace, MData data) {
		if (string.IsNullOrEmpty(strScript)) {
			return;
		}
		MEvalContext ectx = EctxPrepare(me, target, HandleCombatCommand);
		if (strNamespace != null) {
			ectx.AddNamespace(strNamespace, data);
		}
		if (data is MItem) {
			ectx.AddNamespace(ScriptContext.KEY_SCRIPT_CONTEXT_DATA, data);	// for CONSUME
		}
		// The ScriptContext is disposed once Run returns.
		using (ScriptContext scrctx = new ScriptContext(strScript, ectx)) {
			scrctx.Run();
		}
	}

	/// <summary>A context whose own data is the actor, with "me" and "target" namespaces.</summary>
	public MEvalContext EctxPrepare(MActor actorMe, MData dataTarget, MEvalContext.HandleCommand handler) {
		MEvalContext ectx = new MEvalContext(actorMe);
		ectx.AddNamespace("me", actorMe);
		if (dataTarget != null) {
			ectx.AddNamespace("target", dataTarget);
		}
		// Commands in scripts run with this context go first to this handler.
		ectx.handleCommand = handler;
		return ectx;
	}

	#endregion

	#region Player options

	/// <summary>Rebuilds the player's buttons: combat skills they have, then items with a combat script.</summary>
	public void RefreshOptions() {
		if (m_mactorPlayer == null || skillGrid == null) {
			return;
		}
		// The selected action's id is remembered so that, after the rebuild, the same action can
		// be selected again.
		string strSelected = CombatActionButton.selected != null ? CombatActionButton.selected.action_id : null;
		CombatActionButton.SetSelected(null);
		skillGrid.Clear();
		itemGrid.Clear();
		foreach (var kvp in MPlayer.instance.skills) {
			MSkill skill = ModelManager.GetSkill(kvp.Key);
			if (skill == null || !skill.isCombat) {
				continue;
			}
			CombatActionButton cab = skillGrid.AddAction(OnActionSelect, null, skill.StrIcon(kvp.Value), true);
			cab.skill = skill;
			cab.level = kvp.Value;
			cab.action_id = cab.name = skill.id;
			cab.apCost = skill.GetIntAtLevel(kvp.Value, "apcost", 1, false);
			// cab is declared inside the loop body, so each button's lambda acts on its own
			// button.
			cab.actionDo = () => DoPlayerAction(cab);
		}
		skillGrid.AutoSortCombatSkills();
		foreach (MItem item in MPlayer.instance.items.Values) {
			if (string.IsNullOrEmpty(item.GetString("combatscript", null, false))) {
				continue;
			}
			CombatActionButton cab = itemGrid.AddAction(OnActionSelect, null, item.GetString("icon", null, false), true);
			cab.item = item;
			cab.action_id = cab.name = item.id;
			cab.apCost = item.GetInt("apcost", 1, false);
			cab.actionDo = () => DoPlayerAction(cab);
		}

		List<MActor> aryFoe = Living(1);
		// Keeps the current target while it is still a living foe; otherwise it aims at the first
		// foe, or at no one.
		SetTarget(aryFoe.Contains(m_mactorTarget) ? m_mactorTarget : (aryFoe.Count > 0 ? aryFoe[0] : null));
		if (m_phase != Phase.PlayerInput) {
			return;
		}
		CombatActionButton cabSelect = null;
		// Selects the first button, unless a later one matches the remembered id. With skills A
		// and B and item C, and B previously selected, B is chosen.
		foreach (CombatActionGrid cag in new CombatActionGrid[] { skillGrid, itemGrid }) {
			for (int i = 0; i < cag.actionParent.childCount; i++) {
				CombatActionButton cab = cag.actionParent.GetChild(i).GetComponent<CombatActionButton>();
				if (cabSelect == null || cab.action_id == strSelected) {
					cabSelect = cab;
				}
			}
		}
		CombatActionButton.SetSelected(cabSelect);
	}

	/// <summary>Aims at the action's last target when it is still standing, else the first foe it allows.</summary>
	void OnActionSelect(CombatActionButton cab) {
		List<MActor> aryFoe = Living(1);
		// The stored previous target is a grid position, turned back into whoever stands there
		// now.
		MActor target = ActorAtGridPosition(m_mactorPlayer.GetPreviousTarget(cab.action_id));
		if (!aryFoe.Contains(target) || !cab.FIsTargetOK(m_mactorPlayer, target)) {
			target = aryFoe.Find(m => cab.FIsTargetOK(m_mactorPlayer, m));
		}
		// When no living foe is allowed, the current target is kept.
		SetTarget(target ?? m_mactorTarget);
	}

	void ShowDescription() {
		CombatActionButton cab = CombatActionButton.selected;
		if (descriptionText != null) {
			descriptionText.text = (cab == null) ? "" : (cab.description ?? "");
		}
	}

	void DoPlayerAction(CombatActionButton cab) {
		// Outside PlayerInput this does nothing, so a key press during Busy is ignored.
		if (m_phase != Phase.PlayerInput || !cab.FIsTargetOK(m_mactorPlayer, m_mactorTarget) || !cab.isAllowed) {
			return;
		}
		if (m_mactorTarget != null) {
			// Remembers the target's grid position, read from the "position" key set in Spawn.
			m_mactorPlayer.SetPreviousTarget(cab.action_id, m_mactorTarget.GetInt("position", -1, false));
		}
		if (cab.skill != null) {
			// For a skill, the "skill" namespace holds the enchantments of its level, not the
			// skill itself; for an item, it holds the item.
			DoAction(m_actorCur.actor, m_mactorTarget, cab.skill.GetStringAtLevel(cab.level, "script", null, false), "skill", cab.skill.Level(cab.level).enchantments, cab.apCost, cab.skill.name);
		} else {
			DoAction(m_actorCur.actor, m_mactorTarget, cab.item.GetString("combatscript", null, false), "item", cab.item, cab.apCost, cab.item.name);
		}
	}

	#endregion

	#region Combat commands

	/// <summary>"me", "self", "target", a grid position, or an actor's id or actorid.</summary>
	Actor ActorForWho(MEvalContext ectx, string strWho) {
		if (strWho == "me" || strWho == "self" || strWho == "target") {
			return ActorFor(ectx.GetNamespace(strWho == "target" ? "target" : "me") as MActor);
		}
		int pos;
		// A numeric string is read as a grid position, so a fighter whose id is all digits can't
		// be named by id here.
		if (int.TryParse(strWho, out pos)) {
			Actor actorAt;
			return m_mpPosActor.TryGetValue(pos, out actorAt) ? actorAt : null;
		}
		foreach (Actor actor in m_mpPosActor.Values) {
			if (actor.actor.id == strWho || actor.actor.actorid == strWho) {
				return actor;
			}
		}
		return null;
	}

	void Damage(MEvalContext ectx, MActor mactor, MCommand cmd) {
		if (mactor == null || cmd.argCount < 1) {
			ectx.LogError("Command [" + cmd + "] needs an amount and someone to damage.");
			return;
		}
		int n = cmd.NArg(0);
		// A negative amount heals, capped at maxhp when maxhp > 0. For example, hp 5 with amount
		// -8 becomes 13, then 10 with maxhp 10, and the log says it heals 8; amount 7 on hp 5
		// gives 0.
		int hp = Mathf.Max(0, mactor.hp - n);
		mactor.hp = (mactor.maxhp > 0) ? Mathf.Min(hp, mactor.maxhp) : hp;
		string strType = cmd.argCount > 1 ? cmd.StrArg(1) : "";
		string strLog = cmd.argCount > 2 ? cmd.StrArg(2) : null;
		CombatLog.Log(!string.IsNullOrEmpty(strLog) ? strLog : mactor.name + (n >= 0 ? " takes " + n : " heals " + (-n)) + (strType.Length > 0 ? " " + strType : "") + " damage.");
		Actor actor = ActorFor(mactor);
		if (actor != null && popTextPrefab != null) {
			// The pop text shows the negated amount, so 7 damage shows as "-7".
			Instantiate(popTextPrefab).Trigger(actor.headTransform.position, (-n).ToString(), PosOf(actor));
		}
		if (mactor.hp <= 0 && mactor.isAnimate) {
			// A defeated fighter stays on the grid as a corpse; FIsAlive then excludes it from
			// turns and targets.
			mactor.isCorpse = true;
			CombatLog.Log(mactor.name + " is defeated.");
		}
	}

	MActor PickTarget(MActor me, string strWho, bool fFriendly) {
		Actor actMe = ActorFor(me);
		// "Friendly" means the side of "me", and "me" counts as the player's side when it is not
		// on the grid.
		int side = (actMe != null && PosOf(actMe) >= TILES_PER_SIDE) ? 1 : 0;
		List<MActor> ary = Living(fFriendly ? side : 1 - side);
		int pos;
		if (strWho == "me" || strWho == "self") return me;
		// A position returns whoever stands there, alive or not, or null; any other word picks a
		// random living fighter.
		if (int.TryParse(strWho, out pos)) return ActorAtGridPosition(pos);
		return ary.Count > 0 ? ary[UnityEngine.Random.Range(0, ary.Count)] : null;
	}

	/// <summary>The handler for action and init scripts. Commands it doesn't know go to MEvalContext.</summary>
	bool HandleCombatCommand(MEvalContext ectx, MCommand cmd) {
		MActor me = ectx.GetNamespace("me") as MActor;
		MActor target = ectx.GetNamespace("target") as MActor;
		Actor actMe = ActorFor(me);
		Actor actTarget = ActorFor(target);
		switch (cmd.op) {
		case MCommand.Op.SAY:
			CombatLog.Log(cmd.StrArgSay(" "));
			return true;
		case MCommand.Op.CONTINUETURN:
			// Ensures at least one action point, so AfterAction gives this fighter another action
			// unless ENDTURN was also used.
			if (me != null) me.ap = Mathf.Max(me.ap, 1);
			return true;
		case MCommand.Op.ENDTURN:
			m_fEndTurn = true;
			return true;
		case MCommand.Op.DISABLESKILL:
		case MCommand.Op.SUPERDISABLESKILL:
			return true;	// only description scripts care
		case MCommand.Op.WINFIGHT:
		case MCommand.Op.LOSEFIGHT:
		case MCommand.Op.RUNAWAYFIGHT:
			// With no label, the fight ends this way once the action is over.
			if (cmd.argCount > 0) return false;
			m_resultPending = cmd.op == MCommand.Op.WINFIGHT ? CombatResult.Won : cmd.op == MCommand.Op.LOSEFIGHT ? CombatResult.Lost : CombatResult.RanAway;
			return true;
		case MCommand.Op.TARGET:
		case MCommand.Op.TARGETFRIENDLY:
			{
				MActor mactor = PickTarget(me, cmd.argCount > 0 ? cmd.StrArg(0) : "random", cmd.op == MCommand.Op.TARGETFRIENDLY);
				// Rebinds "target" for the rest of the script, or removes it when there is nobody
				// to pick.
				if (mactor != null) ectx.AddNamespace("target", mactor);
				else ectx.RemoveNamespace("target");
			}
			return true;
		case MCommand.Op.DAMAGETARGET:
			Damage(ectx, target, cmd);
			return true;
		case MCommand.Op.DAMAGESELF:
			Damage(ectx, me, cmd);
			return true;
		case MCommand.Op.ADDACTOR:
			if (cmd.argCount < 2) {
				ectx.LogError("Command [" + cmd + "] expects (position, actor).");
			} else {
				// Spawn logs and ignores a taken position or an unknown actor.
				Spawn(MActor.CreateInstance(cmd.StrArg(1)), cmd.NArg(0));
			}
			return true;
		case MCommand.Op.REPLACEME:
			if (actMe != null && cmd.argCount > 0) {
				MActor mactorNew = MActor.CreateInstance(cmd.StrArg(0));
				if (mactorNew == null) {
					ectx.LogError("Command [" + cmd + "]: no actor [" + cmd.StrArg(0) + "].");
					return true;
				}
				// The new actor takes the same position, and "me" is rebound so that later
				// commands address it.
				int pos = PosOf(actMe);
				Despawn(actMe);
				Spawn(mactorNew, pos);
				ectx.AddNamespace("me", mactorNew);
			}
			return true;
		case MCommand.Op.LOOPOVERTARGETS:
			{
				MScript.State state = (ectx.scriptContext != null && cmd.argCount > 0) ? ectx.scriptContext.StateForName(cmd.StrArg(0)) : null;
				if (state == null) {
					ectx.LogError("Command [" + cmd + "] names no state of this script.");
					return true;
				}
				// The named state runs once per living fighter on the other side, each time with
				// "target" bound to that fighter; the original target is then restored when there
				// was one.
				foreach (MActor mactor in Living(actMe != null && PosOf(actMe) >= TILES_PER_SIDE ? 0 : 1)) {
					ectx.AddNamespace("target", mactor);
					state.Execute(ectx.CommandCallback);
				}
				if (target != null) ectx.AddNamespace("target", target);
			}
			return true;
		case MCommand.Op.MOVETO:
		case MCommand.Op.MOVETOTARGET:
		case MCommand.Op.MOVETOSPACE:
		case MCommand.Op.MOVEHOME:
		case MCommand.Op.TELEPORTTO:
		case MCommand.Op.TELEPORTTOTARGET:
		case MCommand.Op.TELEPORTTOSPACE:
		case MCommand.Op.TELEPORTHOME:
			{
				if (actMe == null) return true;
				Vector3 pos = actMe.posHome;
				switch (cmd.op) {
				case MCommand.Op.MOVETO:
				case MCommand.Op.TELEPORTTO:
					// x is used as given, while z is the second argument scaled by 1.5.
					pos = new Vector3(cmd.NArg(0), 0f, cmd.NArg(1) * 1.5f);
					break;
				case MCommand.Op.MOVETOSPACE:
				case MCommand.Op.TELEPORTTOSPACE:
					int iTile = cmd.NArg(0);
					// A tile index off the grid leaves pos at home, so the actor goes home.
					if (iTile >= 0 && iTile < gridTiles.Length) pos = gridTiles[iTile].standPosition;
					break;
				case MCommand.Op.MOVETOTARGET:
				case MCommand.Op.TELEPORTTOTARGET:
					if (actTarget != null) pos = actTarget.posAttack;
					break;
				}
				if (cmd.op == MCommand.Op.TELEPORTTO || cmd.op == MCommand.Op.TELEPORTTOTARGET || cmd.op == MCommand.Op.TELEPORTTOSPACE || cmd.op == MCommand.Op.TELEPORTHOME) {
					// isQueuified is passed through, so a queued move or teleport can hold
					// ScriptQueue until it is done.
					actMe.TeleportTo(pos, cmd.isQueuified);
				} else {
					actMe.MoveTo(pos, me.GetFloat(Actor.KEY_MOVE_SPEED, 0f, false), null, cmd.isQueuified);
				}
			}
			return true;
		case MCommand.Op.FIREPROJECTILE:
			{
				Projectile proj = (cmd.argCount > 0) ? Projectile.Create(ModelManager.GetProjectile(cmd.StrArg(0))) : null;
				if (proj == null || actMe == null || actTarget == null) {
					ectx.LogError("Command [" + cmd + "] needs a known projectile, a shooter and a target.");
					return true;
				}
				// The flight is bracketed by a start event and an end event in ScriptQueue, named
				// by the projectile's instance id so that projectiles in flight at the same time
				// have separate events.
				string strEvent = "projectile_" + proj.GetInstanceID();
				ScriptQueue.HandleStartEvent(strEvent);
				proj.onLand = () => ScriptQueue.HandleEndEvent(strEvent);
				// Aims at the target's projectileTarget when it has one, else at the target's
				// transform.
				proj.Fire(actMe.projectileSource, actTarget.projectileTarget != null ? actTarget.projectileTarget : actTarget.transform);
			}
			return true;
		}

		// Commands on one actor, named by their first argument; elements are left to MEvalContext.
		Actor actor = (cmd.argCount > 0) ? ActorForWho(ectx, cmd.StrArg(0)) : null;
		switch (cmd.op) {
		case MCommand.Op.ANIMATE:
		case MCommand.Op.ANIMATESNAP:
			// Returning false sends the command on to MEvalContext when the first argument names
			// no fighter.
			if (actor == null || cmd.argCount < 2) return false;
			actor.Animate(cmd.StrArg(1), cmd.isQueuified, cmd.op == MCommand.Op.ANIMATESNAP);
			return true;
		case MCommand.Op.SPEECHBUBBLE:
		case MCommand.Op.THOUGHTBUBBLE:
			{
				if (actor == null) return false;
				string strSay = cmd.StrArgSay();
				if (!string.IsNullOrEmpty(strSay)) {
					CombatSpeechBubble bub = Instantiate(cmd.op == MCommand.Op.SPEECHBUBBLE ? WestOfLoathing.instance.speechBubblePrefab : WestOfLoathing.instance.thoughtBubblePrefab);
					// The bubble stays 2 unless a second argument gives its timeout.
					bub.timeout = cmd.argCount > 1 ? cmd.DtArg(1) : 2f;
					bub.Trigger(actor.headTransform, strSay);
				}
			}
			return true;
		case MCommand.Op.POPTEXT:
			if (actor != null && cmd.argCount > 1 && popTextPrefab != null) {
				// The text is everything from the second argument onward.
				Instantiate(popTextPrefab).Trigger(actor.headTransform.position, cmd.StrArgRest(1), PosOf(actor));
			}
			return true;
		case MCommand.Op.PARTICLEBURST:
			if (actor != null && cmd.argCount > 1) actor.AddEmitter(cmd.StrArg(1), cmd.StrArgRest(1), true);
			return true;
		case MCommand.Op.SWAPSPRITE:
		case MCommand.Op.SWAMPSPRITE:
			if (actor != null && cmd.argCount > 2) actor.SwapSprite(cmd.StrArg(1), cmd.StrArg(2));
			return true;
		case MCommand.Op.ADDACTORPROP:
			if (actor != null && cmd.argCount > 2) actor.AddProp(cmd.StrArg(1), cmd.StrArgRest(2));
			return true;
		case MCommand.Op.REMOVEACTORPROP:
			if (actor != null && cmd.argCount > 1) actor.RemoveProp(cmd.StrArg(1));
			return true;
		}
		// Any command not handled here goes on to MEvalContext.
		return false;
	}

	#endregion
}
