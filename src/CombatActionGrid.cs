/*
 * Each grid holds the action buttons under its actionParent. Every live grid is kept in a static
 * list, so directional navigation can move the selection across all grids at once. AddAction
 * builds buttons from a prefab. AutoSortCombatSkills pulls player-configured actions to the front
 * and back. Clear destroys the current buttons.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;

public class CombatActionGrid : MonoBehaviour {
    public Transform actionParent;
    public CombatActionButton actionButtonPrefab;

	// Use this for initialization
	void Awake() {
        s_aryCag.Add(this);
	}

    void OnDestroy() {
        s_aryCag.Remove(this);
    }

    #region Static Methods (mostly navigation and shit)

    static List<CombatActionGrid> s_aryCag = new List<CombatActionGrid>();

    /// <summary>
    /// Without a selection, the first button of the first grid that has one is the starting point.
    /// The move is then made from there, so that button itself is not what gets selected.
    /// </summary>
    public static void TryNavigate(NavDirection nav) {
        if (s_aryCag.Count == 0 || nav == NavDirection.None)
            return;

        // Make sure we have a starting point
        CombatActionButton cab = CombatActionButton.selected;
        CombatActionGrid cag = null;
        if (cab == null) {
            for (int iCag = 0; iCag < s_aryCag.Count; iCag += 1) {
                cag = s_aryCag[iCag];
                cab = cag.firstButton;
                if (cab != null)
                    break;
            }
            if (cab == null)
                return; // no buttons to select at all, I suppose?
        } else {
            for (int iCag = 0; iCag < s_aryCag.Count; iCag += 1) {
                CombatActionGrid cagTest = s_aryCag[iCag];
                if (cab.transform.parent == cagTest.actionParent) {
                    cag = cagTest;
                    break;
                }
            }
        }

        // Returns when the selected button's parent belongs to no registered grid.
        if (cag == null) {
            return;
        }

        float uBestDot = float.MaxValue;
        float uBestDist = float.MaxValue;
        CombatActionButton cabBest = null;
        Vector2 vecDir = Vector2.zero;
        switch (nav) {
        case NavDirection.Left: vecDir = new Vector2(-1f, 0f); break;
        case NavDirection.Right: vecDir = new Vector2(1f, 0f); break;
        case NavDirection.Up: vecDir = new Vector2(0f, 1f); break;
        case NavDirection.Down: vecDir = new Vector2(0f, -1f); break;
        }
        Vector2 vecNow = cab.transform.position;
        // Candidates come from every grid, not only the current one.
        foreach (CombatActionGrid cagTest in s_aryCag) {
            for (int iChild = 0; iChild < cagTest.actionParent.childCount; iChild += 1) {
                Transform trCabTest = cagTest.actionParent.GetChild(iChild);
                if (trCabTest == cab.transform)
                    continue;
                Vector2 vecDelta = (Vector2)trCabTest.position - vecNow;
                float uDot = Vector2.Dot(vecDir, vecDelta);
                // Skips buttons behind or level with the current one; direction values with no
                // case give a zero vector, so every candidate is skipped.
                if (uDot < 0.0001f)
                    continue; // bad direction
                // uDot is the distance ahead and uDist the sideways distance from the line of
                // travel.
                float uDist = (vecDelta - vecDir * uDot).magnitude;
                // A button wins if it is more than 1 unit closer sideways, or within 1 unit
                // sideways and nearer ahead. Moving Right from (0,0), a button at (20,10.5) beats
                // one at (50,10) in either order.
                if (uDist < uBestDist - 1f || (uDist < uBestDist + 1f && uDot < uBestDot)) {
                    uBestDot = uDot;
                    uBestDist = uDist;
                    cabBest = trCabTest.GetComponent<CombatActionButton>();
                }
            }
        }
        if (cabBest != null) {
            CombatActionButton.SetSelected(cabBest);
        }
    }

    #endregion // Static Methods (mostly navigation and shit)

    public CombatActionButton AddAction(UnityAction<CombatActionButton> actionSelect, UnityAction actionDo, string strSprite, bool fEnabled) {
        CombatActionButton cab = (CombatActionButton)GameObject.Instantiate(actionButtonPrefab);
        cab.actionSelect = actionSelect;
        cab.actionDo = actionDo;
        // An enabled flag of false becomes forceDisabled, which UpdateState and FIsTargetOK
        // respect.
        cab.forceDisabled = !fEnabled;
        Sprite sprite = SpriteLoader.SpriteForName(strSprite, -1f);
        if (sprite != null)
            cab.icon.sprite = sprite;
        cab.transform.SetParent(this.actionParent, false);

        return cab;
    }

    public CombatActionButton firstButton {
        get {
            if (actionParent.childCount == 0)
                return null;
            return actionParent.GetChild(0).GetComponent<CombatActionButton>();
        }
    }

    public void AutoSortCombatSkills() {
        // Comma lists read from player data, defaulting to the constants below and run through
        // MadlibString. Entries are compared exactly, without trimming spaces.
        string str0 = MCommand.MadlibString(MPlayer.instance.GetString(KEY_FIRST_COMBAT_SKILLS, DEFAULT_FIRST_COMBAT_SKILLS, false));
        string str1 = MCommand.MadlibString(MPlayer.instance.GetString(KEY_LAST_COMBAT_SKILLS, DEFAULT_LAST_COMBAT_SKILLS, false));
        if (string.IsNullOrEmpty(str0) && string.IsNullOrEmpty(str1)) {
            return;
        }
        string[] ary0 = (!string.IsNullOrEmpty(str0)) ? str0.Split(new char[]{','}) : null;
        string[] ary1 = (!string.IsNullOrEmpty(str1)) ? str1.Split(new char[]{','}) : null;
        
        Transform[] trFirst = (ary0 != null) ? new Transform[ary0.Length] : null;
        Transform[] trLast = (ary1 != null) ? new Transform[ary1.Length] : null;

        int cChild = this.actionParent.childCount;
        for (int i = 0; i < cChild; i += 1) {
            Transform tr = this.actionParent.GetChild(i);
            CombatActionButton cab = tr.GetComponent<CombatActionButton>();
            string strAction = cab.action_id;

            // An id in both lists goes to the first list. If two buttons share an id, the later
            // one takes the slot.
            int idxSkill = (ary0 != null) ? System.Array.IndexOf(ary0, strAction) : -1;
            if (idxSkill >= 0) {
                trFirst[idxSkill] = tr;
                continue;
            }
            idxSkill = (ary1 != null) ? System.Array.IndexOf(ary1, strAction) : -1;
            if (idxSkill >= 0) {
                trLast[idxSkill] = tr;
                continue;
            }

            // It's not a first-y or last-y skill, so ignore it.
        }

        if (trFirst != null) {
            // Walking the first list backwards while moving each button to the front leaves them
            // in list order at the start; the last list walks forward to the end. With the
            // defaults this gives attack_melee, attack_ranged, the rest, then giveup.
            for (int i = trFirst.Length - 1; i >= 0; i -= 1) {
                Transform tr = trFirst[i];
                if (tr != null) {
                    tr.SetAsFirstSibling();
                }
            }
        }
        if (trLast != null) {
            for (int i = 0; i < trLast.Length; i += 1) {
                Transform tr = trLast[i];
                if (tr != null) {
                    tr.SetAsLastSibling();
                }
            }
        }
    }

    public void Clear() {
        while(this.actionParent.childCount > 0) {
            Transform tr = this.actionParent.GetChild(0);

            // Destroy happens at the end of the frame, so unparenting first is what lowers
            // childCount and lets the loop end.
            tr.SetParent(null, false);
            Destroy(tr.gameObject);
        }
    }

    public int actionCount { get { return this.actionParent.childCount; } }

    #region String Keys (for your convenience)

    public const string KEY_FIRST_COMBAT_SKILLS = "firstcombatskills";
    public const string KEY_LAST_COMBAT_SKILLS = "lastcombatskills";
    public const string DEFAULT_FIRST_COMBAT_SKILLS = "attack_melee,attack_ranged";
    public const string DEFAULT_LAST_COMBAT_SKILLS = "giveup";

    public const string BASIC_MELEE = "attack_melee";
    public const string BASIC_RANGED = "attack_ranged";

    #endregion // String Keys (for your convenience)
}
