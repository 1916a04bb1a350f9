/*
 * Each button shows one combat skill or one item; if both are set, the skill is used. All live
 * buttons are kept in a static list, so UpdateAllStates can refresh every one. UpdateState builds
 * the description text and the enabled state. If a "desc_script" is present, it is run in a
 * CombatManager evaluation context, and HandleCommandButtonDescription collects its SAY output and
 * disable commands into instance fields. FIsTargetOK runs the same script again for one target and
 * only reads the disallow flag. The static SetSelected method moves the highlight, scrolls the
 * selection into view and fires the chosen button's actionSelect callback.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Text;

public class CombatActionButton : MonoBehaviour {
   	public Image icon;
	public Image selectionHighlight;
    public Image disabledOverlay;

    public GameObject countObject;
	public Text countText;

    public MSkill skill { get; set; }
    public int level { get; set; }
    MItem m_item;
    /// <summary>
    /// Setting an item writes its quantity, or 0 for null, into countText and shows the count
    /// object that Awake hid.
    /// </summary>
    public MItem item {
        get {
            return m_item;
        }
        set {
            m_item = value;
            if (countText != null) {
                int nCount = (m_item == null) ? 0 : m_item.quantity;
                countText.text = nCount.ToString();
                if (countObject != null)
                    countObject.SetActive(true);
            }
        }
    }
    public string description { get; private set; }
    public string buttonText { get; private set; }

    public bool forceDisabled { get; set; }

    #region Static Maintenance Methods

    /// <summary>
    /// Filled in Awake and emptied in OnDestroy or by ClearAll; ClearAll removes entries without
    /// destroying the buttons.
    /// </summary>
    static List<CombatActionButton> s_aryCab = new List<CombatActionButton>();

    public static void UpdateAllStates(MActor actorMe, MData dataTarget) {
        for (int i = 0; i < s_aryCab.Count; i += 1)
            s_aryCab[i].UpdateState(actorMe, dataTarget);
    }

    #endregion // Static Maintenance Methods

    public void UpdateState(MActor actorMe, MData dataTarget) {
        string strActionName = null;
        string strDesc = null;

        string strScript = null;
        string strScriptObjType = null;
        MData dataScriptObj = null;

        if (skill != null) {
            // For skills, the current level's enchantments are checked before the skill's base
            // data, for the script, the description and the button text alike.
            strScript = skill.Level(level).enchantments.GetString("desc_script", null, false);
            if (string.IsNullOrEmpty(strScript))
                strScript = skill.GetString("desc_script", null, false);
            if (string.IsNullOrEmpty(strScript)) {
                // fallback to static description otherwise
                strDesc = skill.Level(level).enchantments.GetString("description", null, false);
                if (string.IsNullOrEmpty(strDesc))
                    strDesc = skill.GetString("description", null, false);
            } else {
                strScriptObjType = "skill";
                dataScriptObj = skill.Level(level).enchantments;
            }
            strActionName = skill.GetString("actionname", null, false);
            if (strActionName == null)
                strActionName = skill.name;

            this.buttonText = skill.Level(level).enchantments.GetString("buttontext", null, false);
            if (string.IsNullOrEmpty(this.buttonText))
                this.buttonText = skill.GetString("buttontext", null, false);
        } else if (item != null) {
            strScript = item.GetString("desc_script", null, false);
            if (string.IsNullOrEmpty(strScript)) {
                // fallback to static description otherwise
                strDesc = item.GetString("description", null, false);
            } else {
                strScriptObjType = "item";
                dataScriptObj = item;
            }
            strActionName = item.GetString("actionname", null, false);
            if (strActionName == null)
                strActionName = "Item (" + item.name + ")";

            this.buttonText = item.GetString("buttontext", null, false);
        }

        // Enabled state is reset from forceDisabled before the script runs; only SUPERDISABLESKILL
        // can then turn it off.
        this.isEnabled = !this.forceDisabled;
        
        if (!string.IsNullOrEmpty(strScript)) {
            // These three fields are the channel between the running script and
            // HandleCommandButtonDescription, so they must be reset before each Run.
            m_strbDescription = new StringBuilder();
            m_fDisallowedByScript = false;
            m_fDisabledByScript = false;
            MEvalContext ctxDescription = CombatManager.instance.EctxPrepare(actorMe, dataTarget, HandleCommandButtonDescription);
            ctxDescription.AddNamespace(strScriptObjType, dataScriptObj);
            using (ScriptContext scriptDesc = new ScriptContext(strScript, ctxDescription)) {
                scriptDesc.Run();
                if (scriptDesc.isError) {
                    m_strbDescription.Append("Error running [" + strScript + "]");
                }
            }
            strDesc = m_strbDescription.ToString();
            // Set back to null so that later script runs, such as FIsTargetOK, collect no
            // description text.
            m_strbDescription = null;
            if (m_fDisabledByScript) {
                this.isEnabled = false;
            }
	    }

        this.description = strDesc;
    }
    
    /// <summary>
    /// Returns false when the script issues DISABLESKILL or SUPERDISABLESKILL for this target.
    /// Script errors are not checked here. Unlike UpdateState, an item with no script does not fall
    /// back to any other text.
    /// </summary>
    public bool FIsTargetOK(MActor actorMe, MActor actorTarget) {
        if (this.forceDisabled)
            return false;

        string strScript = null;
        string strScriptObjType = null;
        MData dataScriptObj = null;

        if (this.skill != null) {
            strScript = this.skill.Level(this.level).enchantments.GetString("desc_script", null, false);
            if (string.IsNullOrEmpty(strScript))
                strScript = this.skill.GetString("desc_script", null, false);

            strScriptObjType = "skill";
            dataScriptObj = this.skill.Level(this.level).enchantments;
        } else if (this.item != null) {
            strScript = this.item.GetString("desc_script", null, false);

            strScriptObjType = "item";
            dataScriptObj = this.item;
        }

        if (!string.IsNullOrEmpty(strScript)) {
            m_fDisallowedByScript = false;
            MEvalContext ctxDescription = CombatManager.instance.EctxPrepare(actorMe, actorTarget, HandleCommandButtonDescription);
            ctxDescription.AddNamespace(strScriptObjType, dataScriptObj);
            using (ScriptContext scriptDesc = new ScriptContext(strScript, ctxDescription)) {
                scriptDesc.Run();
            }
            return !m_fDisallowedByScript;
        }
        return true; // not disallowed
    }

    /// <summary>
    /// Once a disable command has been seen, later SAY text and later disable reasons are dropped,
    /// so the description ends with the first reason. Lines are joined with '\n'. DISABLESKILL only
    /// makes isAllowed false, while SUPERDISABLESKILL also greys the button out. Every command
    /// returns true, including unhandled ones, which are logged.
    /// </summary>
    bool HandleCommandButtonDescription(MEvalContext ectx, MCommand cmd) {
        switch (cmd.op) {
        case MCommand.Op.DISABLESKILL:
        case MCommand.Op.SUPERDISABLESKILL:
            if (!m_fDisallowedByScript && m_strbDescription != null) {
                if (m_strbDescription.Length > 0)
                    m_strbDescription.Append('\n');
                string strReason = cmd.StrArgSay(" ");
                m_strbDescription.Append(strReason);
            }
            m_fDisallowedByScript = true;
            if (cmd.op == MCommand.Op.SUPERDISABLESKILL) {
                m_fDisabledByScript = true;
            }
            break;
        case MCommand.Op.SAY:
            if (!m_fDisallowedByScript && m_strbDescription != null) {
                string strSay = cmd.StrArgSay(" ");
                if (m_strbDescription.Length > 0)
                    m_strbDescription.Append('\n');
                m_strbDescription.Append(strSay);
            }
            break;
        default:
            ectx.LogError("Unhandled script command [" + cmd + "]!");
            break;
        }
        return true;
    }


    public static CombatActionButton selected { get; set; }
    public static void SetSelected(CombatActionButton cab) {
        // Reselecting the current button does nothing, not even the actionSelect callback.
        if (selected == cab)
            return;

        if (selected != null)
            selected.selectionHighlight.enabled = false;
        selected = cab;
        if (selected != null)
            selected.selectionHighlight.enabled = true;
        else
            return;

        // Scroll the menus in order to position the selected menu item in view
        // We're going to require that the scroll rect directly parent their content container
        ScrollRect scroll = selected.GetComponentInParent<ScrollRect>();
        // Scrolling is applied only when the ScrollRect's content is the button's direct parent
        // and a viewport is set.
        if (scroll != null && scroll.content == selected.transform.parent && scroll.viewport != null) {
            Vector2 vecSizeScroll = scroll.viewport.rect.size;
            Vector2 vecOverflow = scroll.content.rect.size - vecSizeScroll;

            RectTransform rt = selected.transform as RectTransform;
            Rect rectSizeSelected = rt.rect;
            // Account for local position, and thus the pivot as well
            rectSizeSelected.center += (Vector2)rt.localPosition;

            // Bounds are turned into normalized scroll positions by dividing by the overflow. For
            // example, with viewport height 100, content height 300 and the selected rect spanning
            // 40 to 60, the bounds are (60-100)/200 = -0.2 and 40/200 = 0.2, and the position is
            // clamped between them.
            Vector2 vecClampMin = rectSizeSelected.min;
            Vector2 vecClampMax = rectSizeSelected.max  - vecSizeScroll;

            // An axis whose content fits inside the viewport is left unscrolled, which also avoids
            // dividing by zero or a negative overflow.
            if (vecOverflow.x > 0) {
                vecClampMax.x /= vecOverflow.x;
                vecClampMin.x /= vecOverflow.x;

                scroll.horizontalNormalizedPosition = Mathf.Clamp(scroll.horizontalNormalizedPosition, vecClampMax.x, vecClampMin.x);
            }
		    if (vecOverflow.y > 0) {
                vecClampMax.y /= vecOverflow.y;
                vecClampMin.y /= vecOverflow.y;

                scroll.verticalNormalizedPosition = Mathf.Clamp(scroll.verticalNormalizedPosition, vecClampMax.y, vecClampMin.y);
            }
	    }

        if (selected.actionSelect != null)
            selected.actionSelect(selected);
    }

    public static void ClearAll() {
        s_aryCab.Clear();
    }

    public bool isEnabled {
        get {
            return !disabledOverlay.enabled;
        }
        set {
            disabledOverlay.enabled = !value; // src object represents disabled state!
        }
    }
    /// <summary>
    /// A button can look enabled but still be disallowed when DISABLESKILL was issued without
    /// SUPERDISABLESKILL.
    /// </summary>
    public bool isAllowed { get { return this.isEnabled && !m_fDisallowedByScript; } }

    public string action_id { get; set; }
    public int apCost { get; set; }

    public UnityAction<CombatActionButton> actionSelect;
    public UnityAction actionDo;

    StringBuilder m_strbDescription;
    bool m_fDisallowedByScript;
    bool m_fDisabledByScript;

    Button m_button;

    #region Monobehavior callbacks

    void Awake() {
        // Requires a Button in the children; clicks select this button rather than perform its
        // action.
        m_button = GetComponentInChildren<Button>();
        m_button.onClick.AddListener(OnClicked);
        selectionHighlight.enabled = false;
        if (countObject != null)
            countObject.SetActive(false);

        // register us in the list
        s_aryCab.Add(this);
    }

    void OnDestroy() {
        s_aryCab.Remove(this);
    }

    #endregion // Monobehavior callbacks

    public void OnClicked() {
        SetSelected(this);
    }
}
