/*
 * Keeps a static stack of evaluation contexts so that script commands and named-value lookups
 * always run against the one on top, with the player as the fallback data when the stack is empty.
 * Keys are resolved in up to three steps: a typed "prefix:id.key" lookup through ModelManager,
 * combat or the loaded waa; then a namespace split on the first dot against the top context; then
 * repeated ResolveSubData calls until the data stops changing. The static Get/Set/Has/Remove
 * accessors all resolve the key first and then hand the remaining key to the resulting MData.
 * CommandCallback plays the command's sound, offers the command to an optional handleCommand
 * delegate, and otherwise dispatches the op to sound, camera, waa element, combat, queue and popup
 * code. Callers are expected to Push a context before running script and Pop it afterwards, and
 * errors are only logged while a context with a running script state is on top.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// MEvalContext represents a context for running commands and evaluating
// expressions.  It contains both a context from which those commands, when run,
// can find values, as well as a general-purpose named variable store.
//
// It doesn't provide any helper code for running scripts, though.
//
// There's always a current context on the context stack, so evaaluation of
// scripts/commands is always done in-context.

public class MEvalContext
{
    /// <summary>
    /// Returning true tells CommandCallback the command was fully handled, so the built-in switch
    /// is skipped for it.
    /// </summary>
    public delegate bool HandleCommand(MEvalContext ectx, MCommand cmd);

    #region ectx stack
    /// <summary>
    /// Shared by all threads of evaluation; created lazily on the first Push, and a null stack and
    /// an empty stack are treated the same by Pop, instance and data.
    /// </summary>
    static Stack<MEvalContext> s_stackEctx;

    // An explicitly-pushed handler for commands.  This function pointer is always
    // checked BEFORE the default command evaluation is tried, which allows a
    // context to be extended or overridden with game-specific (custom) commands.
    public HandleCommand    handleCommand;

    /// <summary>
    /// The stack is created here on demand, so Pop and the getters must cope with it still being
    /// null.
    /// </summary>
    public static void Push(MEvalContext ectx)
    {
        if (s_stackEctx == null)
            s_stackEctx = new Stack<MEvalContext>();
        s_stackEctx.Push(ectx);
    }
    /// <summary>
    /// Builds a fresh context whose default data is the player; the constructor also registers the
    /// player, dailyflags and permaflags namespaces.
    /// </summary>
    public static void PushPlayer()
    {
        Push(new MEvalContext(MPlayer.instance));
    }
    /// <summary>
    /// Wraps the data in a new context, so each call pushes a distinct context with its own
    /// namespace map and uid.
    /// </summary>
    public static void Push(MData data)
    {
        Push(new MEvalContext(data));
    }
    /// <summary>
    /// Returns null rather than throwing when nothing is pushed, so an extra Pop is silent; each
    /// Push should be paired with one Pop.
    /// </summary>
    public static MEvalContext Pop()
    {
        if (s_stackEctx == null || s_stackEctx.Count == 0)
            return null;
        return s_stackEctx.Pop();
    }
    /// <summary>
    /// Reads the top of the stack without removing it; null whenever no context has been pushed.
    /// </summary>
    public static MEvalContext instance
    {
        get {
            if (s_stackEctx == null || s_stackEctx.Count == 0)
                return null;
            return s_stackEctx.Peek();
        }
    }
    /// <summary>
    /// Returns null when no context is pushed; otherwise delegates to GetNamespace on the top
    /// context, which may add a data-defined namespace to that context's map as a side effect.
    /// </summary>
    public static MData GetNamespaceStatic(string strName)
    {
        var ectx = instance;
        if (ectx == null)
            return null;

        return ectx.GetNamespace(strName);
    }
    /// <summary>
    /// Returns the current default data context.
    /// </summary>
    public static MData data {
        // With nothing pushed this falls back to MPlayer.instance; with a context pushed it
        // returns that context's default data even if it was constructed with null.
        get {
            if (s_stackEctx == null || s_stackEctx.Count == 0)
                return MPlayer.instance;
            return s_stackEctx.Peek().m_dataContext;
        }
    }
    #endregion ectx stack

    #region ectx static named variable accessors

    /// <summary>
    /// Returns the data object a key refers to and, in strKeyOut, the part of the key that object
    /// should look up. Trace for "item:iArmor.name": the colon is at 4 and 4 &lt; 16 - 3; the dot
    /// after it is at 11; prefix "item", id Substring(5, 11-1-4 = 6) = "iArmor", body "name". If
    /// the item exists, data is the item and the key becomes "name". A failed typed lookup leaves
    /// data null and the key whole, so the later steps see the original string.
    /// </summary>
    public static MData ResolveContext(string strKey, out string strKeyOut, MData dataDefault = null)
    {
        MData data = null;

        // If the thing starts with skill: or item:, walk those too

        int ichColon = strKey.IndexOf(':');

        // An extended thing has at least TWO properties, e.g. item:iArmor.name
        if (ichColon >= 0 &&
            ichColon < strKey.Length - 3) {

            // The dot search starts after the colon, so dots inside the prefix are not used as the
            // split point.
            int ichDot = strKey.IndexOf('.', ichColon + 1);
            // Note: no '.' is okay.

            if (ichDot >= 0 && ichDot < strKey.Length - 1) {
                string strPrefix = strKey.Substring(0, ichColon);
                // Length ichDot-1-ichColon spans only the characters strictly between the colon
                // and the dot.
                string strId = strKey.Substring(ichColon + 1, ichDot-1 - ichColon);
                string strKeyBody = strKey.Substring(ichDot + 1);

                if (strPrefix == "skill") {
                    MSkill skill = ModelManager.GetSkill(strId);
                    if (skill != null) {
                        strKey = strKeyBody;
                        data = skill;
                    }
                }
                else if (strPrefix == "item") {
                    MItem item = ModelManager.GetItem(strId);
                    if (item != null) {
                        strKey = strKeyBody;
                        data = item;
                    }
                }
                else if (strPrefix == "effect") {
                    MEffect effect = ModelManager.GetEffect(strId);
                    if (effect != null) {
                        strKey = strKeyBody;
                        data = effect;
                    }
                }
                else if (strPrefix == "element") {
                    // Element ids are looked up in the currently loaded waa, so "element:" keys
                    // only resolve while one is loaded.
                    if (Waa.instance != null && Waa.instance.waa != null) {
                        var element = Waa.instance.waa.ElementForId(strId);
                        if (element != null) {
                            strKey = strKeyBody;
                            data = element;
                        }
                    }
                }
                else if (strPrefix == "waa") {
                    // When the id names the waa already in memory, its live instance is used
                    // instead of the model copy from ModelManager, so reads and writes see the
                    // current waa state.
                    if (Waa.instance != null && Waa.instance.waaid == strId) { 
                        // The current waa matches the string; use the in-memory one we have:
                        strKey = strKeyBody;
                        data = Waa.instance.waa;
                    } else {
                        MWaa waa = ModelManager.GetWaa(strId);
                        if (waa != null) {
                            strKey = strKeyBody;
                            data = waa;
                        }
                    }
                }
                else if (strPrefix == "actor") {                    
                    if (CombatManager.instance != null) {

                        // strId is position 

                        int gridPosition;
                        // The id must parse as an integer grid position, e.g. "actor:2.hp" asks
                        // CombatManager for the actor at position 2.
                        if (Int32.TryParse(strId, out gridPosition)) {

                            var actor = CombatManager.instance.ActorAtGridPosition(gridPosition);
                            if (actor != null) {
                                data = actor;
                                strKey = strKeyBody;
                            }
                        }
                        else {
                            LogErrorStatic("property [" + strKey + "] should have a combat postition number instead of [" + strId + "]");
                        }
                    }
                    else {
                        LogErrorStatic("property [" + strKey + "] isn't available because we're not in combat");
                    }
                }
                else {
                    // An unrecognised prefix is logged here but still falls through to the
                    // namespace lookup below, where GetNamespace can resolve "prefix:id" names
                    // defined in data.
                    LogErrorStatic("unknown data type [" + strPrefix + "] in property [" + strKey + "]");
                }
            }
        }

        // Only reached when no typed prefix matched; the top context now gets a chance to split
        // the key at its first dot.
        if (data == null) {
            var ectx = instance;
            if (ectx != null) {
                // ResolveContextInternal to walk any "namespaces" that don't represent
                // data (like "player.", "monster.", etc.):
                data = ectx.ResolveContextInternal(strKey, out strKey);
            }

            // ResolveContextInternal always returns the context's default data when nothing
            // matches, so these fallbacks, including dataDefault, only apply when no context is
            // pushed or the top context's data is null.
            if (data == null) {
                // With no context pushed there is no "player" namespace map, so this branch strips
                // "player." by hand and routes to the player.
                if (strKey.StartsWith("player.")) {
                    data = MPlayer.instance;
                    strKey = strKey.Substring("player.".Length);
                } else if (dataDefault != null) {
                    data = dataDefault;
                } else {
                    data = MPlayer.instance;
                }
            }
        }

        // We've now sent data to a base context set...but it might have sub-data
        // that needs walking, e.g. items with temp data.  Keep looping until we
        // can't walk any more sub-data.
        for (MData dataSubData; (dataSubData = data.ResolveSubData(strKey, out strKeyOut)) != data; data = dataSubData, strKey = strKeyOut) {
        }

        // The resolved data is never null here when MPlayer.instance is set, because every path
        // ends in a non-null fallback or a typed result.
        return data;
    }
    /// <summary>
    /// Reports whether the resolved object has the remaining key; strKey is reused as the out
    /// value, so the error text shows the stripped key rather than the one passed in.
    /// </summary>
    public static bool FIsSet(string strKey)
    {
        MData dataPlayer = MEvalContext.ResolveContext(strKey, out strKey);
        if (dataPlayer == null) {
            LogErrorStatic("Key [" + strKey + "] doesn't refer to any known context!");
            return false;
        }

        return dataPlayer.HasKey(strKey);
    }
    /// <summary>
    /// Resolve, then read; strDefault is returned only from the null branch or by the data object's
    /// own GetString when the key is absent.
    /// </summary>
    public static string GetString(string strKey, string strDefault = null, bool fWarnIfNotFound = true)
    {
        MData dataPlayer = MEvalContext.ResolveContext(strKey, out strKey);
        if (dataPlayer == null) {
            LogErrorStatic("Key [" + strKey + "] doesn't refer to any known context!");
            return strDefault;
        }

        return dataPlayer.GetString(strKey, strDefault, fWarnIfNotFound);
    }
    /// <summary>
    /// Same resolve-then-delegate pattern as GetString but without a null branch; the default and
    /// warning flag are passed straight to the resolved object.
    /// </summary>
    public static int GetInt(string strKey, int nDefault = 0, bool fWarnIfNotFound = true)
    {
        MData dataPlayer = MEvalContext.ResolveContext(strKey, out strKey);
        return dataPlayer.GetInt(strKey, nDefault, fWarnIfNotFound);
    }
    /// <summary>
    /// Booleans are read from whichever object the key resolves to, e.g. "permaflags.x" reads the
    /// player's permaflags through the namespace registered in the constructor.
    /// </summary>
    public static bool GetBool(string strKey, bool fDefault = false, bool fWarnIfNotFound = true)
    {
        MData dataPlayer = MEvalContext.ResolveContext(strKey, out strKey);
        return dataPlayer.GetBool(strKey, fDefault, fWarnIfNotFound);
    }
    /// <summary>
    /// Writes go to the resolved object, so "item:id.key" changes the item model data returned by
    /// ModelManager rather than anything on the player.
    /// </summary>
    public static void SetString(string strKey, string strValue)
    {
        MData dataPlayer = MEvalContext.ResolveContext(strKey, out strKey);
        dataPlayer.SetString(strKey, strValue);
    }
    public static void SetInt(string strKey, int nValue)
    {
        MData dataPlayer = MEvalContext.ResolveContext(strKey, out strKey);
        dataPlayer.SetInt(strKey, nValue);
    }
    public static void SetBool(string strKey, bool fValue)
    {
        MData dataPlayer = MEvalContext.ResolveContext(strKey, out strKey);
        dataPlayer.SetBool(strKey, fValue);
    }
    /// <summary>
    /// Returns whatever the resolved object returns for the remaining key; this method adds no
    /// default or copy of its own.
    /// </summary>
    public static List<string> GetArray(string strKey)
    {
        MData dataPlayer = MEvalContext.ResolveContext(strKey, out strKey);
        return dataPlayer.GetArray(strKey);
    }
    public static void SetArray(string strKey, List<string> aryStr)
    {
        MData dataPlayer = MEvalContext.ResolveContext(strKey, out strKey);
        dataPlayer.SetArray(strKey, aryStr);
    }
    /// <summary>
    /// Appends one value to the array stored under the remaining key on the resolved object.
    /// </summary>
    public static void AddToArray(string strKey, string strValue)
    {
        MData dataPlayer = MEvalContext.ResolveContext(strKey, out strKey);
        dataPlayer.AddToArray(strKey, strValue);
    }
    /// <summary>
    /// Reads the value and removes the key in one call on the resolved object, falling back to
    /// strDefault as that object decides.
    /// </summary>
    public static string GetAndRemoveString(string strKey, string strDefault)
    {
        MData dataPlayer = MEvalContext.ResolveContext(strKey, out strKey);
        return dataPlayer.GetAndRemoveString(strKey, strDefault);
    }
    /// <summary>
    /// Same lookup as FIsSet but without its null check and error log.
    /// </summary>
    public static bool HasKey(string strKey)
    {
        MData dataPlayer = MEvalContext.ResolveContext(strKey, out strKey);
        return dataPlayer.HasKey(strKey);
    }
    public static void RemoveKey(string strKey)
    {
        MData dataPlayer = MEvalContext.ResolveContext(strKey, out strKey);
        dataPlayer.RemoveKey(strKey);
    }

    #endregion ectx static named variable accessors

    #region ectx static helpers
    /// <summary>
    /// False when no context is pushed, when the top context has no script, or when that script
    /// lacks the named state; only all three passing give true.
    /// </summary>
    public static bool FDoesScriptNodeExistInCurrentContext(string strNode)
    {
        var ectx = instance;
        if (ectx == null)
            return false;
        if (ectx.scriptContext == null)
            return false;
        if (!ectx.scriptContext.FHasState(strNode))
            return false;
        return true;
    }
    #endregion

    #region ectx instance stuff

    /// Accessors

    /// The name of the script that's currently being run.  Gets null if it's in
    /// a spell, item, or effect.
    public string strScriptContext {get; set;}

    /// The script that's currently being run.  Gets null if it's in
    /// a spell, item, or effect.
    public MScript scriptContext {get; set;}

    /// The state of the script that's currently being run.  Gets null if
    /// it's in a spell, item, or effect.
    public MScript.State stateContext {get; set;}

    /// <summary>
    /// Set to the context itself by the constructor, so Clone and CloneAside results point to
    /// themselves, while CloneChild points it back at the parent.
    /// </summary>
    public MEvalContext ectxQueue { get; private set; }

    /// <summary>
    /// Copied by Clone into every clone; nothing else in this class reads or changes it.
    /// </summary>
    public bool reloadWaaAfter {get; set;}

    /// <summary>
    /// Shared counter starting at 1 and advanced by each constructor call, so every context,
    /// including each clone, gets a new uid.
    /// </summary>
    static uint s_uidNext = 1;
    public uint uid { get; private set; }
    /// <summary>
    /// Created on first AddNamespace; keys are matched with the default ordinal, case-sensitive
    /// string comparison.
    /// </summary>
    Dictionary<string, MData> m_mpStrNamespaceData;

    /// <summary>
    /// Reads MPlayer.instance.dailyflags and permaflags, so a player must exist before any context
    /// is built. These three names are checked before data-defined namespaces, because GetNamespace
    /// looks in this map first.
    /// </summary>
    public MEvalContext(MData data)
    {
        uid = s_uidNext++;
        ectxQueue = this;
        m_dataContext = data;
        AddNamespace("player", MPlayer.instance);
        AddNamespace("dailyflags", MPlayer.instance.dailyflags);
        AddNamespace("permaflags", MPlayer.instance.permaflags);
    }

    /// <summary>
    /// Creates a context with the same default data, then copies every namespace entry into the new
    /// map; the constructor's three entries are overwritten by the parent's values under the same
    /// keys. The maps are separate afterwards, so adding or removing a namespace on one does not
    /// affect the other. The handler, script fields and ectxQueue are not carried over here.
    /// </summary>
    public MEvalContext Clone()
    {
        MEvalContext ectx = new MEvalContext(m_dataContext);
        if (m_mpStrNamespaceData != null) {
            foreach (var kvp in m_mpStrNamespaceData) {
                ectx.AddNamespace(kvp.Key, kvp.Value);
            }
        }
        ectx.reloadWaaAfter = this.reloadWaaAfter;
        return ectx;
    }

    /// <summary>
    /// Clone me into a newly-started child queue.  We need to hide stuff like the
    /// waa that was reloaded in the parent queue from the child queue to avoid
    /// accidentally reloading it (again).
    /// </summary>
    public MEvalContext CloneChild()
    {
        // Unlike plain Clone, the child keeps the parent's command handler and reports the parent
        // as its queue context.
        MEvalContext ectx = Clone();
        ectx.handleCommand = this.handleCommand;
        ectx.ectxQueue = this;
        return ectx;
    }
    /// <summary>
    /// Same as CloneChild except ectxQueue stays pointing at the clone itself; the ASIDE op uses
    /// this to queue commands under a context separate from this one.
    /// </summary>
    public MEvalContext CloneAside()
    {
        MEvalContext ectx = Clone();
        ectx.handleCommand = this.handleCommand;
        return ectx;
    }

    /// <summary>
    /// An existing entry with the same name is replaced without warning.
    /// </summary>
    public void AddNamespace(string strName, MData data)
    {
        if (m_mpStrNamespaceData == null)
            m_mpStrNamespaceData = new Dictionary<string, MData>();
        m_mpStrNamespaceData[strName] = data;
    }

    /// <summary>
    /// Removing a name such as "player" makes "player.x" stop splitting here, so the whole key then
    /// goes to the default data.
    /// </summary>
    public void RemoveNamespace(string strName)
    {
        if (m_mpStrNamespaceData != null)
            m_mpStrNamespaceData.Remove(strName);
    }

    /// <summary>
    /// Lookup order: a null name means the default data, then the local map, then a "prefix:id"
    /// namespace from ModelManager. For "foo:bar" the colon at 3 must be neither first nor last,
    /// giving prefix "foo" and id "bar". A data-defined hit is stored in the map, so later lookups
    /// for that name skip ModelManager.
    /// </summary>
    public MData GetNamespace(string strName)
    {
        if (strName == null) {
            return m_dataContext;
        }

        MData data;

        if (m_mpStrNamespaceData != null && m_mpStrNamespaceData.TryGetValue(strName, out data)) {
            return data;
        }

        // See if someone defined this namespace in data:
        int colon = strName.IndexOf(':');
        if (colon > 0 && colon < strName.Length - 1) {
            string strMaybePrefix = strName.Substring(0, colon); 
            string strMaybeId = strName.Substring(colon + 1);
            var maybeNamespaceFromData = ModelManager.GetNamespace(strMaybePrefix, strMaybeId);
            if (maybeNamespaceFromData != null) {
                AddNamespace(strName, maybeNamespaceFromData);
                return maybeNamespaceFromData;
            }
        }

        return null;
    }
    /// <summary>
    /// Read-only view of the data this context was constructed with.
    /// </summary>
    public MData defaultNamespace {
        get {
            return m_dataContext;
        }
    }
    /// <summary>
    /// Goes through GetNamespace first, so an existing or data-defined namespace is reused; only
    /// when both miss is a new empty FLAGS store created, with removeZeroes turned off, and
    /// registered under the name.
    /// </summary>
    public void EnsureNamespace(string strName)
    {
        MData data = GetNamespace(strName);
        if (data != null)
            return;
        data = new MData(MData.Category.FLAGS, strName);
        data.removeZeroes = false;
        AddNamespace(strName, data);
    }

    /// <summary>
    /// The data in my "data" list.
    /// </summary>
    MData m_dataContext;

    #endregion ectx instance stuff

    #region Script Execution!

    /// <summary>
    /// Splits at the first dot only, which must be neither the first nor the last character.
    /// "dailyflags.met" gives the dailyflags namespace and key "met"; "a.b.c" tries namespace "a"
    /// with key "b.c", leaving further dots to the sub-data loop. A name containing a dot can
    /// therefore never be matched as a namespace here. No match returns the default data with the
    /// key unchanged.
    /// </summary>
    MData ResolveContextInternal(string strKey, out string strKeyOut)
    {
        int ichDot = strKey.IndexOf('.');
        if (ichDot > 0 && ichDot < strKey.Length - 1) {
            string strMaybeNamespace = strKey.Substring(0, ichDot);
            MData dataNamespace = GetNamespace(strMaybeNamespace);
            if (dataNamespace != null) {
                strKeyOut = strKey.Substring(ichDot+1);
                return dataNamespace;
            }
        }
        strKeyOut = strKey;
        return m_dataContext;
    }

    /// <summary>
    /// Runs an op with a command.  If you can run it synchronously, do so.
    /// </summary>
    public void CommandCallback(MCommand cmd)
    {
        // Computed once and reused for the command sound and for the no-repeat flag of the sound
        // ops.
        bool fPopup = ScriptContext.current != null && ScriptContext.current.type == ScriptType.Popup;
        // The command sound plays before the handler runs, so commands handled by handleCommand
        // still make it.
        SoundPlayer.instance.PlayCommandSound(cmd.op, fPopup);

        // Give the handler a chance to look at the command first:
        if (handleCommand != null) {
            // A true result ends processing; false lets the built-in switch run as well.
            if (handleCommand(this, cmd)) {
                return;
            }
        }

        // Ops with no case here, and the group near the end listed with an empty body, do nothing
        // in this method.
        switch (cmd.op) {
        // Looks up the script context data on the top context of the stack, which is not
        // necessarily this instance, and removes one of that item's id from the player.
        case MCommand.Op.CONSUME:
            {
                // Take the current script context item away from the user

                MData item = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_DATA);
                if (item == null) {
                    LogError("Tried to 'consume', but there's no item to consume");
                    break;
                }
                var player = MPlayer.instance;
                player.RemoveItem(item.id, 1);
            }
            break;
            
        // Marks the context data as used under an id that is scoped by the context waa when one is
        // present.
        case MCommand.Op.MARKUSED:
            {
                // Mark the context data as "used", optionally from a context (waa or otherwise)
                MData item = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_DATA);

                if (item == null) {
                    LogError("Tried to 'markused', but there's no item to mark");
                    break;
                }

                string strItemId;

                MData waa = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_WAA);
                if (waa != null) {
                    // For waa id "w1" and item id "i2" the marked id becomes "w1.i2", so the same
                    // item can be marked separately per waa.
                    strItemId = waa.id + "." + item.id;
                } else {
                    strItemId = item.id;
                }

                var player = MPlayer.instance;
                player.MarkUsed(strItemId);
            }
            break;

        // Arguments are sound name, then optional volume, pitch and a variant count; all three ops
        // share the argument handling and differ only in where the sound is played.
        case MCommand.Op.SOUND:
        case MCommand.Op.PLAYSOUND:
        case MCommand.Op.PLAYSOUNDLOCAL:
            // Plays a sound (or random sound) by name
            if (cmd.argCount == 0) {
                cmd.LogError("expected at least <soundname>, got no arguments");
            } else {
                string sound = cmd.StrArg(0);
                float volume = 1.0f;
                float pitch = 1.0f;

                if (cmd.argCount > 1) {
                    volume = cmd.GArg(1);
                    // An out-of-range volume is only logged; a value above 1 is still passed on to
                    // the player.
                    if (volume < 0.0f || volume > 1.0f) {
                        cmd.LogError("volume argument [" + cmd.StrArgRaw(1) + "] is invalid, expected a value between 0 and 1");
                    }
                    // A volume below about 0.00001 leaves the case without playing anything, which
                    // also covers logged negative values.
                    if (volume < 0.00001f) {
                        break;
                    }
                }

                if (cmd.argCount > 2) {
                    pitch = cmd.GArg(2);
                    if (pitch < 0.0f) {
                        cmd.LogError("pitch argument [" + cmd.StrArgRaw(2) + "] is invalid, expected a value greater than zero");
                    }
                    // A pitch below 0.0001 likewise exits without playing.
                    if (pitch < 0.0001f) {
                        break;
                    }
                }

                if (cmd.argCount > 3) {
                    // Max keeps the count at least 1 even for zero or negative arguments.
                    int randomMax = Mathf.Max(cmd.NArg(3), 1);

                    // NOTE: this assumes there's a limit of 99 sounds, and
                    // restricts the format of the naming scheme to two digit
                    // padded integers.
                    int randomValue = UnityEngine.Random.Range(0, randomMax) + 1;
                    sound = string.Format("{0}{1:00}", sound, randomValue);
                }

                bool dontRepeatWithinSeconds = false;
                // Popup scripts ask the player not to repeat a sound played shortly before.
                if (fPopup) {
                    dontRepeatWithinSeconds = true;
                }

                // The local variant needs a running waa and a script context data of type
                // MWaa.MElement, then finds that element's live Element in the world by id to play
                // positional sound from it.
                if (cmd.op == MCommand.Op.PLAYSOUNDLOCAL) {
                    if (Waa.instance == null) {
                        cmd.LogError("There's no current WAA, I can't find any elements like this!");
                        break;
                    }

                    // Again read from the top context of the stack rather than from this instance.
                    MWaa.MElement element = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_DATA) as MWaa.MElement;
                    if (element == null) {
                        cmd.LogError("Not currently running \"from\" any element, I don't know where to play the sound!");
                        break;
                    }

                    Element elt = Waa.instance.ElementForId(element.id);
                    if (elt == null) {
                        cmd.LogError("Element [" + element.id + "] is the context for this command, but wasn't found in the world.");
                        break;
                    }

                    elt.PlaySoundPositional(sound, volume, pitch, dontRepeatWithinSeconds);
                }
                else {
                    SoundPlayer.instance.PlaySound(sound, volume, pitch, dontRepeatWithinSeconds);
                }                

            }
            break;

        // Argument 0 is a prefix, argument 1 an offset passed to the sequence, and each later
        // argument is split on spaces with the prefix added to every piece.
        case MCommand.Op.PLAYSOUNDS:
            if (cmd.argCount < 3) {
                cmd.LogError("expected at least <prefix>,<offset>,<firstsuffix>, got [" + cmd.argChunk + "]");
            } else {
                string prefix = cmd.StrArg(0);
                float offset = cmd.GArg(1);

                List<string> args = new List<string>();
                for (int i = 2; i < cmd.argCount; i++) {
                    string arg1 = cmd.StrArg(i);
                    // With prefix "drum" and arguments "a b" and "c" the list is "druma", "drumb",
                    // "drumc"; two spaces in a row yield an empty piece and so an entry equal to
                    // the prefix alone.
                    string[] cuts = arg1.Split(' ');
                    for (int j = 0; j < cuts.Length; j++) {
                        args.Add(prefix + cuts[j]);
                    }
                }

                bool dontRepeatWithinSeconds = false;
                if (fPopup) {
                    dontRepeatWithinSeconds = true;
                }

                SoundPlayer.instance.PlaySoundSequence(args, offset, dontRepeatWithinSeconds);
            }
            break;

        // Requires a player controller and exactly two arguments, an expression name and a
        // duration read with DtArg.
        case MCommand.Op.PLAYEREXPRESSION:
            if (PlayerController.instance == null) {
                LogError("Command [" + cmd + "] expects a current PlayerController, but there isn't one!");
                break;
            }
            if (cmd.argCount != 2) {
                LogError("Comand [" + cmd + "] has " + cmd.argCount + (cmd.argCount >= 2 ? " arguments" : " argument") + ", should have 2.");
                break;
            }

            {
                string strExpression = cmd.StrArg(0);
                float seconds = cmd.DtArg(1);

                PlayerController.instance.RequestFace(strExpression, seconds);
            }
            break;

        // Needs both a loaded waa and a CameraShake; defaults are magnitude 20, 0.5 seconds and
        // any direction.
        case MCommand.Op.SCREENSHAKE:
            if (Waa.instance == null) {
                LogError("Command [" + cmd + "] requires a current WAA, but there isn't one!");
                break;
            }

            CameraShake cameraShake = CameraShake.instance;
            if (cameraShake == null) {
                LogError("Command [" + cmd + "] requires a follow camera, but there isn't one!");
                break;
            }

            {
                ShakeStyle style = ShakeStyle.Anywhere;
                float magnitude = 20.0f;
                float seconds = 0.5f;

                if (cmd.argCount > 0) {
                    // Magnitude is read with NArg, so it comes in as an integer.
                    magnitude = cmd.NArg(0);
                }
                if (cmd.argCount > 1) {
                    seconds = cmd.DtArg(1);
                }
                if (cmd.argCount > 2) {
                    string strDirection = cmd.StrArg(2).Trim();
                    switch (strDirection.ToLower()) {
                    case "vertical":
                    case "vert":
                        style = ShakeStyle.Vertical;
                        break;
                    case "horizontal":
                    case "horiz":
                        style = ShakeStyle.Horizontal;
                        break;
                    case "anywhere":
                    case "any":
                        break;
                    // An unknown direction is logged and the shake still runs with the Anywhere
                    // style.
                    default:
                        LogError("Command [" + cmd + "] has the 'direction' parameter [" + strDirection + "], which I don't understand.");
                        break;
                    }
                }

                cameraShake.Shake(magnitude, seconds, style);
            }
            break;

        // The argument is in milliseconds; zero or less does nothing, and anything above 20000 is
        // logged and clamped.
        case MCommand.Op.DISABLEPLAYERINPUT:
            if (cmd.argCount < 1) {
                LogError("Command [" + cmd + "] requires one argument, the time in milliseconds");
                // Returning here has the same effect as break, since nothing follows the switch.
                return;
            }

            int time = cmd.NArg(0);
            if (time <= 0) {
                break;
            }
            if (time > 20000) {
                LogError("Command [" + cmd + "] tried to disable the player for more than the maximum allowed time (" + 20000 + " milliseconds)");
                time = 20000;
            }

            {
                // Converts to seconds, e.g. 1500 ms becomes 1.5 and 20000 becomes 20.
                float seconds = time * 0.001f;
                Controls.PushDisablePlayerKeys(seconds);
            }
            break;

        case MCommand.Op.RESETANIMATION:
        case MCommand.Op.RESETANIMATIONS:
            // Extra arguments are logged but tolerated; only the first, the element id, is used.
            if (cmd.argCount != 1) {
                cmd.LogError("expects one argument, got [" + cmd.argChunk + "]");
                if (cmd.argCount < 1) {
                    break;
                }
            }

            if (Waa.instance == null) {
                cmd.LogError("needs a WAA to be loaded, but one isn't.");
                break;
            }

            {
                string strElementId = cmd.StrArg(0);
                var element = Waa.instance.ElementForId(strElementId);
                if (element == null) {
                    cmd.LogError("wants element [" + strElementId + "], which wasn't found in the WAA.");
                    break;
                }

                // The command's isQueuified flag is passed through to the element's reset.
                element.ResetAnimationState(cmd.isQueuified);
            }
            break;

        case MCommand.Op.ANIMATE:
        case MCommand.Op.ANIMATESNAP:
        case MCommand.Op.IDLE:
            if (cmd.argCount < 1) {
                LogError("Command [" + cmd + "] requires arguments.");
                break;
            }
            // IDLE needs only the element id; ANIMATE and ANIMATESNAP also need an animation name.
            if (cmd.op != MCommand.Op.IDLE && cmd.argCount < 2) {
                LogError("Command [" + cmd + "] needs two arguments (an element and an animation).");
                break;
            }
            if (Waa.instance == null) {
                LogError("Command [" + cmd + "] needs a WAA to be loaded, but one isn't.");
                break;
            }

            {
                string strElementId = cmd.StrArg(0);
                var element = Waa.instance.ElementForId(strElementId);
                if (element == null) {
                    LogError("Command [" + cmd + "] wants element [" + strElementId + "], which wasn't found in the WAA.");
                    break;
                }

                // For IDLE with one argument the animation name is null and FTryIdle gets null.
                string strAnimation = cmd.argCount >= 2 ? cmd.StrArg(1) : null;
                if (cmd.op == MCommand.Op.IDLE) {
                    if (!element.FTryIdle(strAnimation)) {
                        LogError("Command [" + cmd + "] tried to idle element + [" + strElementId + "], but failed...somehow.");
                    }
                }
                else if (!element.FTryTriggerAnimation(strAnimation, cmd.isQueuified, cmd.op == MCommand.Op.ANIMATESNAP)) {
                    LogError("Command [" + cmd + "] tried to find animation [" + strAnimation + "] on element [" + strElementId + "], but that animation wasn't found!");
                }
            }
            break;

        case MCommand.Op.REFRESHWAA:
            if (Waa.instance == null) {
                LogError("Command [" + cmd + "] needs a WAA to refresh, but there isn't one around...");
                break;
            }

            // Asks the loaded waa to update its elements; no arguments are read.
            Waa.instance.UpdateElementsAfterScript();
            break;

        case MCommand.Op.CHANGEWAAPROPERTY:
            {
                // Uses the waa from the top context's script namespace rather than the loaded
                // Waa.instance, so it changes whichever waa data the running script was started
                // from.
                var waa = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_WAA) as MWaa;
                if (waa == null) {
                    LogError("Command [" + cmd + "] expects a current WAA, but there isn't one!");
                    break;
                }

                if (cmd.argCount < 2) {
                    LogError("Comand [" + cmd + "] has " + cmd.argCount + " arguments, should have 2.");
                    break;
                }

                string strKey = cmd.StrArg(0);
                // The value starts at argument 1 and is taken with StrArgRest.
                string strValue = cmd.StrArgRest(1);

                waa.SetString(strKey, strValue);
            }
            break;

        case MCommand.Op.CHANGEELEMENTPROPERTY:
            {
                var waa = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_WAA) as MWaa;
                // When the script has no context waa, the data of the loaded waa is used instead.
                if (waa == null) {
                    if (Waa.instance != null) {
                        waa = Waa.instance.waa;
                    }
                    if (waa == null) {
                        LogError("Command [" + cmd + "] expects a loaded WAA, but there isn't one!");
                        break;
                    }
                }

                if (cmd.argCount < 3) {
                    LogError("Comand [" + cmd + "] should have 3 arguments, has " + cmd.argCount + ".");
                    break;
                }

                string strElementId = cmd.StrArg(0);
                string strKey = cmd.StrArg(1);
                string strValue = cmd.StrArgRest(2);

                var element = waa.ElementForId(strElementId);
                if (element == null) {
                    LogError("Command [" + cmd + "] wants to change properties on element [" + strElementId + "], but that element doesn't seem to be in the data!");
                    break;
                }

                element.SetString(strKey, strValue);
                // Touch runs after the change so the element data is marked as modified.
                element.Touch();
            }
            break;

        case MCommand.Op.REMOVEELEMENTPROPERTY:
            {
                // This op has no fallback to the loaded waa and needs a script context waa.
                var waa = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_WAA) as MWaa;
                if (waa == null) {
                    LogError("Command [" + cmd + "] expects a loaded WAA, but there isn't one!");
                    break;
                }

                if (cmd.argCount < 2) {
                    LogError("Comand [" + cmd + "] should have 2 arguments, has " + cmd.argCount + ".");
                    break;
                }

                string strElementId = cmd.StrArg(0);
                string strKey = cmd.StrArg(1);

                var element = waa.ElementForId(strElementId);
                if (element == null) {
                    LogError("Command [" + cmd + "] wants to change properties on element [" + strElementId + "], but that element doesn't seem to be in the data!");
                    break;
                }

                element.RemoveKey(strKey);
                element.Touch();
            }
            break;

        // Arguments are element id, x, y, then optional duration and animation; more than five is
        // logged but still handled.
        case MCommand.Op.MOVEELEMENT:
        case MCommand.Op.TELEPORTELEMENT:
            {
                var waa = Waa.instance;
                if (waa == null) {
                    LogError("Command [" + cmd + "] expects a loaded WAA, but there isn't one!");
                    break;
                }

                if (cmd.argCount < 3 || cmd.argCount > 5) {
                    LogError("Command [" + cmd + "] has " + cmd.argCount + " arguments, should have 3 to 5");
                    if (cmd.argCount < 3) {
                        break;
                    }
                }

                string strElementId = cmd.StrArg(0);
                Element element = waa.ElementForId(strElementId);
                if (element == null) {
                    LogError("Command [" + cmd + "] wants to move element [" + strElementId + "], but that element wasn't found in the current WAA");
                    break;
                }

                // Coordinates come from NArg, so positions are whole numbers.
                Vector2 vec2Position = new Vector2(cmd.NArg(1), cmd.NArg(2));
                // Duration defaults to 100 when no fourth argument is given.
                float duration = cmd.argCount <= 3 ? 100f : cmd.NArg(3);
                string strAnimation = cmd.argCount <= 4 ? null : cmd.StrArg(4);

                if (cmd.op == MCommand.Op.MOVEELEMENT) {
                    element.MoveTo(vec2Position, duration, strAnimation, cmd.isQueuified);
                }
                else {
                    // A teleport has no use for an animation, so one given is only reported.
                    if (strAnimation != null) {
                        LogError("Command [" + cmd + "] is a teleport, but specified a move animation [" + strAnimation + "] that won't get used!");
                    }

                    element.TeleportTo(vec2Position, cmd.isQueuified);
                }
            }
            break;

        case MCommand.Op.SHOWCLASSCHOOSER: 
            {
                // Skipped when no game instance exists.
                if (WestOfLoathing.instance != null) {
                    WestOfLoathing.instance.ShowClassChooser();
                }
            }
            break;

        case MCommand.Op.NPCSTORE:
            // Opens the store by pushing the game state named "store".
            WestOfLoathing.instance.PushStateByName("store");
            break;    

        // Arguments are x, y and an optional direction.
        case MCommand.Op.TELEPORTPLAYER:
            {
                if (cmd.argCount < 2) {
                    LogError("Command [" + cmd + "] expects at least (x,y) as arguments, got " + cmd.argCount + " arguments.");
                    return;
                }

                var pc   = PlayerController.instance;
                Vector3 v;
                v.x   = cmd.NArg(0);
                v.y   = 0.0f;
                // The y argument becomes z scaled by 1.5 and height is set to 0, so (4, 2) places
                // the player at (4, 0, 3).
                v.z   = cmd.NArg(1) * 1.5f;
                pc.transform.position   = v;

                // Default is right
                int nDir = 1; // Left=0, right=1
                if (cmd.argCount > 2) {
                    nDir = cmd.NArg(2);
                }
                // Only 0 faces left; any other value, including the default 1, faces right.
                if (nDir == 0) {
                    pc.FaceLeft();
                } else {
                    pc.FaceRight();
                }
            }
            break;

        case MCommand.Op.INITFIGHT: 
            {
                // Falls back to "c_desert" when no waa id is given or the given id is not found in
                // ModelManager.
                string waaid = "c_desert";
                if (cmd.argCount > 0) {
                    string strWaaId = cmd.StrArg(0);
                    if (ModelManager.GetWaa(strWaaId) != null) {
                        waaid = strWaaId;
                    }
                    else {
                        LogError("Command [" + cmd + "] asked for WAA [" + strWaaId + "], which wasn't found in the data. The default combat waa will be used instead.");
                    }
                }
                CombatManager.InitFight(waaid);
                // Outcome handlers default to the states "win", "lose" and "runaway" of the
                // running script, when a script context exists.
                if (this.scriptContext != null) {
                    CombatManager.SetWinScript(this.scriptContext.id, "win");
                    CombatManager.SetLoseScript(this.scriptContext.id, "lose");
                    CombatManager.SetRunawayScript(this.scriptContext.id, "runaway");
                }
            }
            break;

        case MCommand.Op.WINFIGHT:
            {
                if (cmd.argCount < 1) {
                    LogError("Command [" + cmd + "] expects 1 argument, the name of a script label.");
                    break;
                }

                var strLabel = cmd.StrArg(0);
                string strOtherScriptId = null;

                // If the argument names a state of the running script, the call gets the script id
                // and that state; otherwise the argument goes first with null second. Inside
                // script "s" with a state "done", "done" becomes ("s", "done"), while an unknown
                // label "x" becomes ("x", null).
                if (scriptContext != null && scriptContext.FHasState(strLabel)) {
                    strOtherScriptId = strLabel;
                    strLabel = scriptContext.id;
                }

                CombatManager.SetWinScript(strLabel, strOtherScriptId);
            }
            break;

        case MCommand.Op.LOSEFIGHT:
            {
                if (cmd.argCount < 1) {
                    LogError("Command [" + cmd + "] expects 1 argument, the name of a script label.");
                    break;
                }

                var strLabel = cmd.StrArg(0);
                string strOtherScriptId = null;

                // Same argument rule as WINFIGHT, applied to the lose outcome.
                if (scriptContext != null && scriptContext.FHasState(strLabel)) {
                    strOtherScriptId = strLabel;
                    strLabel = scriptContext.id;
                }

                CombatManager.SetLoseScript(strLabel, strOtherScriptId);
            }
            break;

        case MCommand.Op.RUNAWAYFIGHT:
            {
                if (cmd.argCount < 1) {
                    LogError("Command [" + cmd + "] expects 1 argument, the name of a script label.");
                    break;
                }

                var strLabel = cmd.StrArg(0);
                string strOtherScriptId = null;

                // Same argument rule as WINFIGHT, applied to the runaway outcome.
                if (scriptContext != null && scriptContext.FHasState(strLabel)) {
                    strOtherScriptId = strLabel;
                    strLabel = scriptContext.id;
                }

                CombatManager.SetRunawayScript(strLabel, strOtherScriptId);
            }
            break;

        case MCommand.Op.ADDCOMBATANT:
            {
                // Extra arguments are logged but ignored; fewer than two stop the command.
                if (cmd.argCount != 2) {
                    LogError("Command [" + cmd + "] expects 2 arguments, got (" + cmd.argCount + ")");
                    if (cmd.argCount < 2) {
                        break;
                    }
                }

                int gridPosition = cmd.NArg(0);
                string strCharacterArgs = cmd.StrArg(1);

                // The command takes position first but AddCombatant takes the character arguments
                // first, hence the swapped order.
                CombatManager.AddCombatant(strCharacterArgs, gridPosition);
            }
            break;

        case MCommand.Op.ADDCOMBATANTPROPERTY:
            {
                // Three arguments: grid position, property key and value; extras are logged and
                // ignored.
                if (cmd.argCount != 3) {
                    LogError("Command [" + cmd + "] expects 3 arguments, got " + cmd.argCount);
                    if (cmd.argCount < 3) {
                        break;
                    }
                }

                int position = cmd.NArg(0);
                string propertyKey = cmd.StrArg(1);
                string propertyValue = cmd.StrArg(2);

                CombatManager.AddCombatantProperty(position, propertyKey, propertyValue);
            }
            break;

        case MCommand.Op.REMOVECOMBATANTPROPERTY:
            {
                // Two arguments: grid position and the property key to remove.
                if (cmd.argCount != 2) {
                    LogError("Command [" + cmd + "] expects 2 arguments, got " + cmd.argCount);
                    if (cmd.argCount < 2) {
                        break;
                    }
                }

                int position = cmd.NArg(0);
                string propertyKey = cmd.StrArg(1);

                CombatManager.RemoveCombatantProperty(position, propertyKey);
            }
            break;

        case MCommand.Op.REMOVECOMBATANT:
            {
                // The single argument is a character id, not a grid position.
                if (cmd.argCount != 1) {
                    LogError("Command [" + cmd + "] expects 1 argument, got " + cmd.argCount + ".");
                    if (cmd.argCount < 1) {
                        break;
                    }
                }

                string characterId = cmd.StrArg(0);
                CombatManager.RemoveCombatant(characterId);
            }
            break;

        case MCommand.Op.WINSOUND:
            {
                if (cmd.argCount < 1) {
                    LogError("Command [" + cmd + "] expects one argument, the name of a sound.");
                    break;
                }

                // Stores the sound name with CombatManager; this op plays nothing here.
                CombatManager.SetWinSound(cmd.StrArg(0));
            }
            break;

        case MCommand.Op.LOSESOUND:
            {
                if (cmd.argCount < 1) {
                    LogError("Command [" + cmd + "] expects one argument, the name of a sound.");
                    break;
                }

                CombatManager.SetLoseSound(cmd.StrArg(0));
            }
            break;
            
        // Takes no arguments; the fight set up by INITFIGHT and the combatant ops is begun by
        // CombatManager.
        case MCommand.Op.STARTFIGHT: 
            { 
                CombatManager.StartFight();
            }
            break;

        case MCommand.Op.QUEUE:
        case MCommand.Op.ASIDE:
            {
                // QUEUE appends to this context's queue, while ASIDE uses a clone from CloneAside
                // so the commands run under a separate context.
                var ectxQueue = cmd.op == MCommand.Op.ASIDE ? CloneAside() : this;
                
                if (cmd.argCount > 0) {
                    float seconds = cmd.DtArg(0);
                    // A positive delay queues a DELAY command carrying the raw first argument
                    // before the block; zero or negative adds no delay.
                    if (seconds > 0.0f) {
                        MCommand cmdDelay = new MCommand(MCommand.Op.DELAY);
                        cmdDelay.AddArg(cmd.StrArg(0));
                        ScriptQueue.StartOrAppendQueue(cmdDelay, ectxQueue);
                    }
                }

                int cCommands = cmd.blockSize;
                if (cCommands > 0) {
                    // Each command of the block is queuified and appended in order behind the
                    // optional delay.
                    for (int i = 0; i < cCommands; i++) {
                        MCommand cmdSub = cmd.CmdBlock(i);
                        ScriptQueue.StartOrAppendQueue(cmdSub.CmdQueuify(), ectxQueue);
                    }
                }
            }
            break;

        // Needs an element id and an emitter name, and a loaded waa.
        case MCommand.Op.PARTICLEBURSTWAA:
            if (cmd.argCount < 2) {
                LogError("command [" + cmd + "]: needs at least two arguments (element, emitter), but got " + cmd.argChunk);
                break;
            }

            if (Waa.instance == null) {
                LogError("command [" + cmd + "]: there's no WAA instance around for to show these particles on.");
                break;
            }

            {
                string strElementId = cmd.StrArg(0);
                Element element = Waa.instance.ElementForId(strElementId);
                if (element == null) {
                    LogError("command [" + cmd + "]: element [" + strElementId + "] doesn't seem to be in the WAA.");
                    break;
                }

                string emitter      = cmd.StrArg(1);
                // Both the emitter name and the options string start at argument 1, so the options
                // include the emitter name.
                string burstOptions = cmd.StrArgRest(1);
                element.AddParticleEmitter(emitter, burstOptions, true);
            }
            break;

        // Needs element id, key and a value taken from argument 2 on.
        case MCommand.Op.ADDELEMENTPROP:
            {
                if (cmd.argCount < 3) {
                    LogError("command [" + cmd + "] expects (element, keyname, prefab), but got [" + cmd.argChunk + "].");
                    break;
                }

                string strElementId = cmd.StrArg(0);
                string strKey       = cmd.StrArg(1);
                string strValue     = cmd.StrArgRest(2);

                var element = Waa.instance.ElementForId(strElementId);
                if (element == null) {
                    LogError("command [" + cmd + "]: requested element [" + strElementId + "] wasn't found!");
                    break;
                }
                // Elements whose condition is false are skipped without a log.
                if (!element.condition) {
                    // The element is disabled and wasn't updated
                    break;
                }

                element.AddProp(strKey, strValue);
            }
            break;

        // Same argument layout as ADDELEMENTPROP, with the value naming a sprite for the decal.
        case MCommand.Op.ADDELEMENTDECAL: 
            {
                if (cmd.argCount < 3) {
                    LogError("command [" + cmd + "] expects at least (element, keyname, spritename), got [" + cmd.argChunk + "]");
                    break;
                }

                string strElementId = cmd.StrArg(0);

                var element = Waa.instance.ElementForId(strElementId);
                if (element == null) {
                    LogError("command [" + cmd + "]: requested element [" + strElementId + "] wasn't found!");
                    break;
                }
                if (!element.condition) {
                    // The element is disabled and wasn't updated
                    break;
                }

                string strKey       = cmd.StrArg(1);
                string strValue     = cmd.StrArgRest(2);

                element.AddDecal(strKey, strValue);
            }
            break;

        // Both ops remove by key through RemoveProp on the element.
        case MCommand.Op.REMOVEELEMENTDECAL:
        case MCommand.Op.REMOVEELEMENTPROP:
            {
                if (cmd.argCount < 2) {
                    LogError("command [" + cmd + "] expects (element, keyname), got [" + cmd.argChunk + "].");
                    break;
                }
                
                string strElementId = cmd.StrArg(0);
                string strKey       = cmd.StrArg(1);

                var element = Waa.instance.ElementForId(strElementId);
                if (element == null) {
                    LogError("command [" + cmd + "]: requested element [" + strElementId + "] wasn't found!");
                    break;
                }

                element.RemoveProp(strKey);
            }
            break;

        case MCommand.Op.WAA:
        case MCommand.Op.WAAFORCE:
            // A wrong argument count is logged but the teleport still runs with what is there.
            if ((cmd.argCount != 1) && (cmd.argCount != 3)) {
                cmd.LogError("has arguments [" + cmd.argChunk + "], should be [<waaid>] or [<waaid>, <x>, <y>]");
            }

            {
                string waaid = cmd.StrArg(0);

                // An unknown waa id is logged, yet the teleport is still requested with it.
                if (!ModelManager.Instance.waas.ContainsKey(waaid)) {
                    cmd.LogError("waaid [" + waaid + "] wasn't found!");
                }

                // One argument uses the waa's own arrival point; three arguments give an explicit
                // integer spawn point.
                if (cmd.argCount != 3) {
                    Waa.TeleportToWaa(waaid, true);
                } else {
                    int spawnX = cmd.NArg(1);
                    int spawnY = cmd.NArg(2);
                    Waa.TeleportWithPoint(waaid, spawnX, spawnY, true);
                }

                // WAAFORCE calls ForceNextTeleport after the teleport request.
                if (cmd.op == MCommand.Op.WAAFORCE) {
                    Waa.ForceNextTeleport();
                }
            }
            break;

        case MCommand.Op.SPEECHBUBBLE:
        case MCommand.Op.THOUGHTBUBBLE:
            {
                string strSay = cmd.StrArgSay();
                // An empty text or no arguments ends the op without any log.
                if (cmd.argCount < 1 || String.IsNullOrEmpty(strSay)) {
                    break;
                }

                string strElementId = cmd.StrArg(0);
                Element element = Waa.instance.ElementForId(strElementId);
                if (element == null) {
                    LogError("command [" + cmd + "]: requested element [" + strElementId + "] wasn't found!");
                    break;
                }

                // Offsets default to 0 and the timeout to 2 seconds when the arguments are absent.
                int x = cmd.argCount <= 1 ? 0 : cmd.NArg(1);
                int y = cmd.argCount <= 2 ? 0 : cmd.NArg(2);
                float timeout = cmd.argCount <= 3 ? 2.0f : cmd.DtArg(3);

                CombatSpeechBubble speechBubblePrefab = cmd.op == MCommand.Op.SPEECHBUBBLE 
                    ? WestOfLoathing.instance.speechBubblePrefab
                    : WestOfLoathing.instance.thoughtBubblePrefab;

                // A new bubble is instantiated from the chosen prefab, and its timeout is set
                // before Trigger shows the text at the element's transform plus the offset.
                CombatSpeechBubble speechBubble = GameObject.Instantiate(speechBubblePrefab);
                speechBubble.timeout = timeout;
                speechBubble.Trigger(element.transform, strSay, new Vector3(x, y));
            }
            break;

        // The case exists so the op is accepted, but nothing happens.
        case MCommand.Op.POPTEXT: 
            {
                // NOTE: unlike speech bubbles, these things currently need to stay in a waa, both horiz/vert scrollies and such are tied to the player's camera, w/ no efficient way to change it...
            }            
            break;

        // These ops are accepted and do nothing in this switch; only a handleCommand delegate that
        // returns true for them can act on them here.
        case MCommand.Op.ADDJOURNAL:
        case MCommand.Op.MAPUNLOCK:
        case MCommand.Op.ADDNPCSTOREITEM:
        case MCommand.Op.REMOVENPCSTOREITEM:
        case MCommand.Op.DELAY:
        case MCommand.Op.FIREPROJECTILE:
        case MCommand.Op.MOVETO:
        case MCommand.Op.MOVETOTARGET:
        case MCommand.Op.MOVETOSPACE:
        case MCommand.Op.MOVEHOME:
        case MCommand.Op.TELEPORTTO:
        case MCommand.Op.TELEPORTTOTARGET:
        case MCommand.Op.TELEPORTTOSPACE:
        case MCommand.Op.TELEPORTHOME:
        case MCommand.Op.CONTINUETURN:
        case MCommand.Op.ENDTURN:
        case MCommand.Op.DISABLESKILL:
        case MCommand.Op.SUPERDISABLESKILL:
        case MCommand.Op.TARGET:
        case MCommand.Op.TARGETFRIENDLY:
        case MCommand.Op.DAMAGETARGET:
        case MCommand.Op.DAMAGESELF:
        case MCommand.Op.ADDACTOR:
        case MCommand.Op.REPLACEME:
        case MCommand.Op.LOOPOVERTARGETS:
        case MCommand.Op.PARTICLEBURST:
        case MCommand.Op.SWAPSPRITE:
        case MCommand.Op.SWAMPSPRITE:
        case MCommand.Op.ADDACTORPROP:
        case MCommand.Op.REMOVEACTORPROP:
        case MCommand.Op.PUSHRANDOM:
        case MCommand.Op.POPRANDOM:
        case MCommand.Op.CLEARRANDOM:
            break;

        case MCommand.Op.CLOSEPOPUP:
            {
                // Takes no arguments and closes whatever popup is open.
                Popup.CloseAnyPopup();
            }
            break;
        }
    }

    /// <summary>
    /// Records the message in MLog while a script state is running; otherwise it is dropped.
    /// </summary>
    public void LogError(string strMessage)
    {
        // Contexts pushed without a script or a state, which covers the spell, item and effect
        // cases, drop the message.
        if (scriptContext == null) {
            return;
        }
        if (stateContext == null) {
            return;
        }
        MLog.Instance.LogError(strMessage);
    }
    public static void LogErrorStatic(string strMessage)
    {
        // Uses the top context of the stack rather than any particular instance, so with nothing
        // pushed, or with no running script state on top, the message is dropped; ResolveContext
        // and the accessors report through this.
        var ectx = instance;
        if (ectx == null) {
            return;
        }
        ectx.LogError(strMessage);
    }
    #endregion
}
