/*
 * Holds game definitions loaded from JSON text, each kind kept in its own dictionary keyed by name
 * or id. Parse turns the text into a JSONObject, and ParseJson hands each known top-level section
 * to its own section parser in a fixed order, then bumps loadCount. The static Get/Is helpers read
 * the dictionaries through Instance and return null or false for unknown names. Scripts are built
 * into per-event states whose IF, QUEUE and ASIDE commands take the lines that follow them as
 * nested commands. Clear empties every dictionary between loads.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using System.Text;


public class ModelManager
{
	/// <summary>
	/// Parse state for one open IF, QUEUE or ASIDE command while a script event's lines are read;
	/// haveThen and haveElse apply only to IF.
	/// </summary>
	struct ScriptParseContext
	{
		public MCommand cmd;
		public bool haveThen;
		public bool haveElse;
	};

	static private ModelManager _instance;
    /// <summary>
    /// Created on first access; the static lookups all go through this one instance, even though
    /// the public constructor allows others.
    /// </summary>
    static public ModelManager Instance
    {
      get 
      {
         if (_instance == null)
           _instance = new ModelManager();
         
         return _instance;
      }
    }	
	public ModelManager()
	{
	}
	/// <summary>
	/// Counts ParseJson runs that got past every section parser; Clear does not reset it.
	/// </summary>
	public int loadCount { get; private set; }
	
	// shortcuts
	static public MScript GetScript(string strName)
	{
		MScript script;
		if (Instance.scripts.TryGetValue(strName, out script))
			return script;
		return null;
	}
	static public MWaa GetWaa(string strName)
	{
		MWaa waa;
		if (Instance.waas.TryGetValue(strName, out waa))
			return waa;
		return null;
	}
	static public MEffect GetEffect(string strName)
	{
		MEffect effect;
		if (Instance.effects.TryGetValue(strName, out effect))
			return effect;
		return null;
	}
	static public MItem GetItem(string strName)
	{
		MItem item;
		if (Instance.items.TryGetValue(strName, out item))
			return item;
		return null;
	}
	static public MSkill GetSkill(string strName)
	{
		MSkill skill;
		if (Instance.skills.TryGetValue(strName, out skill))
			return skill;
		return null;
	}
	static public MBucket GetBucket(string strName)
	{
		MBucket bucket;
		if (Instance.buckets.TryGetValue(strName, out bucket))
			return bucket;
		return null;
	}
	static public bool IsEffect(string strName)
	{
		return Instance.effects.ContainsKey(strName);
	}
	static public bool IsItem(string strName)
	{
		return Instance.items.ContainsKey(strName);
	}
	static public MParticleSystem GetPsys(string strName)
	{
		MParticleSystem psys;
		if (Instance.particles.TryGetValue(strName, out psys))
			return psys;
		return null;
	}
	static public MProjectile GetProjectile(string strName)
	{
		MProjectile projectile;
		if (Instance.projectiles.TryGetValue(strName, out projectile))
			return projectile;
		return null;

	}
	static public MActor GetActor(string strName)
	{
		MActor actor;
		if (Instance.actors.TryGetValue(strName, out actor))
			return actor;
		return null;
	}
	static public MSaveState GetSaveState(string strId)
	{
		MSaveState saveState;
		if (Instance.savestates.TryGetValue(strId, out saveState))
			return saveState;
		return null;
	}
	
	// gets "item" from items, "skill" from skills, etc
	static public MData GetNamespace(string strType, string strName)
	{
	   switch (strType)
	   {
		  case "item":
		      return GetItem(strName);
		  case "skill":
		      return GetSkill(strName);
	   }
	   return null;
	}


	// all sprite names across all waas
	// this could be used to see if we forgot to make a sprite or forgot to use a sprite
	public IEnumerable<string> spriteNames
	{
		get 
		{
			foreach (MWaa waa in waas.Values)
			{
				// Each of the six background fields may hold several comma-separated names, each
				// yielded separately and untrimmed, so "a, b" yields "a" and " b"; a field that
				// comes back null is skipped.
				string strAsset = waa.GetString("groundtexture", null, false);
				if (strAsset != null)
				{
				   var split = strAsset.Split(new char[] {','});
				   foreach(var strSub in split)
	                  yield return strSub;				 
				}
				strAsset = waa.GetString("horizon", null, false);
				if (strAsset != null)
				{
				   var split = strAsset.Split(new char[] {','});
				   foreach (var strSub in split)
	                  yield return strSub;				 
				}
				strAsset = waa.GetString("parallax1", null, false);
				if (strAsset != null)
				{
				   var split = strAsset.Split(new char[] {','});
				   foreach (var strSub in split)
	                  yield return strSub;				 
				}
				strAsset = waa.GetString("parallax2", null, false);
				if (strAsset != null)
				{
				   var split = strAsset.Split(new char[] {','});
				   foreach (var strSub in split)
	                  yield return strSub;				 
				}
				strAsset = waa.GetString("leftwall", null, false);
				if (strAsset != null)
				{
				   var split = strAsset.Split(new char[] {','});
				   foreach (var strSub in split)
	                  yield return strSub;				 
				}
								strAsset = waa.GetString("rightwall", null, false);
				if (strAsset != null)
				{
				   var split = strAsset.Split(new char[] {','});
				   foreach (var strSub in split)
	                  yield return strSub;				 
				}
				// Element assets are yielded whole, without comma splitting.
				foreach (MWaa.MElement e in waa.elements)
				{
					strAsset = e.GetString("asset", null, false);
					if (strAsset != null)
						yield return strAsset;
					strAsset = e.GetString("usedasset", null, false);
					if (strAsset != null)
						yield return strAsset;
				}
				
			}
		}
	}
	
	public void IncrementLoadCount()
	{
		loadCount++;
	}

	/// <summary>
	/// Clears the parsed dictionaries and also EnchantmentsLookup.
	/// </summary>
	public void Clear()
	{
		Purge();
		EnchantmentsLookup.Clear();
	}

	void Purge()
	{
		actors.Clear();
		buckets.Clear();
		combat_skills.Clear();
		effects.Clear();
		items.Clear();
		particles.Clear();
		projectiles.Clear();		
		savestates.Clear();		
		scripts.Clear();	
		skills.Clear();
		waas.Clear();		
	}

	// new parser for everything based on data goodies in controlroom
	public void Parse(string text)
	{
		JSONObject data;
		try
		{
		    data = new JSONObject(text);
		}
		catch (Exception e)
		{ 
			throw;
		}		
	
		ParseJson(data);
	}

	/// <summary>
	/// Sections run in this order whatever their order in the JSON. An exception in any section
	/// leaves the earlier sections loaded, skips the later ones and leaves loadCount unchanged.
	/// Dictionary.Add throws when a name is already present, so loading data again without Clear
	/// fails on the first repeated name.
	/// </summary>
	void ParseJson(JSONObject alldata)
	{
		try
		{
		if (alldata.keys.Contains("actors"))
		   ParseActors(alldata["actors"]);
		}
		catch (Exception e)
		{ 
			throw;
	    }
		try
		{
		if (alldata.keys.Contains("buckets"))
		   ParseBuckets(alldata["buckets"]);
		}
		catch (Exception e)
		{ 
			throw;
	    }
		try
		{
		if (alldata.keys.Contains("combat_skills"))
		   ParseCombatSkills(alldata["combat_skills"]);
		}
		catch (Exception e)
		{ 
			throw;
	    }
		try
		{
		if (alldata.keys.Contains("effects"))
		   ParseEffects(alldata["effects"]);
		}
		catch (Exception e)
		{ 
			throw;
	    }
		try
		{
		if (alldata.keys.Contains("items"))
		   ParseItems(alldata["items"]);
		}
		catch (Exception e)
		{ 
			throw;
	    }
		try
		{
		// The "emitters" section fills the particles dictionary.
		if (alldata.keys.Contains("emitters"))
		   ParseParticles(alldata["emitters"]);
		}
		catch (Exception e)
		{ 
			throw;
	    }
		try
		{
		if (alldata.keys.Contains("projectiles"))
		   ParseProjectiles(alldata["projectiles"]);
		}
		catch (Exception e)
		{ 
			throw;
	    }
		try
		{
		if (alldata.keys.Contains("scripts"))
		   ParseScripts(alldata["scripts"]);
		}
		catch (Exception e)
		{ 
			throw;
	    }
		try
		{
		if (alldata.keys.Contains("skills")) 
		   ParseSkills(alldata["skills"]);
		}
		catch (Exception e)
		{ 
			throw;
	    }
		try
		{
		if (alldata.keys.Contains("waas"))
		   ParseWaas(alldata["waas"]);
		}
		catch (Exception e)
		{ 
			throw;
	    }

		try
		{		
		if (alldata.keys.Contains("savestates"))
		   ParseSaveStates(alldata["savestates"]);		
		}
		catch (Exception e)
		{ 
			throw;
	    }


		ValidateEverything();

		IncrementLoadCount();

		// Summarises the raw input per top-level key, counting entries in that key's list and
		// writing 0 when it has none.
		string text = "Game input data:";
		foreach (string key in alldata.keys)
			text += " " + (alldata[key].list != null ? alldata[key].list.Count : 0) + " " + key + ",";

		var sb = new System.Text.StringBuilder();
		sb.Append("Loaded data:");
		sb.AppendFormat(" {0} actors", actors.Count);
		sb.AppendFormat(", {0} buckets", buckets.Count);
		sb.AppendFormat(", {0} combat_skills", combat_skills.Count);
		sb.AppendFormat(", {0} effects", effects.Count);
		sb.AppendFormat(", {0} emitters", particles.Count);
		sb.AppendFormat(", {0} projectiles", projectiles.Count);
		sb.AppendFormat(", {0} items", items.Count);		
		sb.AppendFormat(", {0} savestates", savestates.Count);
		sb.AppendFormat(", {0} scripts", scripts.Count);
		sb.AppendFormat(", {0} skills", skills.Count);
		sb.AppendFormat(", {0} waas", waas.Count);

	}
	
	// check for various oddities that we can compensate for now
	void ValidateEverything()
	{				
		foreach (MBucket bucket in buckets.Values)
		{
			if (bucket.lines.Count < 1)
			{
			}
		}
	}

	// read actors
	void ParseActors(JSONObject jsActors)
	{
		// A non-object actors section is ignored rather than treated as an error.
		if (jsActors.type != JSONObject.Type.OBJECT) 
			return;

        foreach (string strActorName in jsActors.keys)
        {
			JSONObject jo = jsActors[strActorName];
			MActor actor = new MActor(strActorName, jo.ToDictionary());
			actors.Add(strActorName, actor);
        }
	}

    // read buckets
	// really moved to scripts/buckets
    void ParseBuckets(JSONObject jsBuckets)
   {
	   foreach (string strName in jsBuckets.keys)
       {
		  JSONObject jo = jsBuckets[strName];
		  MBucket bucket = new MBucket (strName, jo);
		  buckets.Add(strName, bucket);		    
	   }
   }

	// read combat_skills
    void ParseCombatSkills(JSONObject jsCombatSkills)
   {
	   foreach (string strName in jsCombatSkills.keys)
       {
		  JSONObject jo = jsCombatSkills[strName];
		  MCombatSkill cs = new MCombatSkill (strName, jo.ToDictionary());
		  combat_skills.Add(strName, cs);		    
	   }
   }
	
	// read effects
	void ParseEffects(JSONObject jsEffects)
	{
	   foreach (string strName in jsEffects.keys)
       {
		  JSONObject jo = jsEffects[strName];
		  MEffect effect = new MEffect (strName, jo);
		  effects.Add(strName, effect);		    
	   }       
	}
	
	// read items
	void ParseItems(JSONObject jsItems)
	{
	   foreach (string strName in jsItems.keys)
       {
		  JSONObject jo = jsItems[strName];
		  MItem item = new MItem (strName, jo);
		  items.Add(strName, item);		    
	   }       
	}

	// read emitters
	void ParseParticles(JSONObject jsParticles)
	{
	   foreach (string strName in jsParticles.keys)
       {
		   JSONObject jo = jsParticles[strName];
		   // Non-object entries are skipped, so they cannot be looked up with GetPsys.
		   if (jo.type != JSONObject.Type.OBJECT) continue;
		  MParticleSystem psys = new MParticleSystem (strName, jo.ToDictionary());
		  particles.Add(strName, psys);		    
	   }       
	}

	// read projectiles
	void ParseProjectiles(JSONObject jsProjectiles)
	{
	   foreach (string strName in jsProjectiles.keys)
       {
		   JSONObject jo = jsProjectiles[strName];
		   if (jo.type != JSONObject.Type.OBJECT) continue;
		  MProjectile projectile = new MProjectile (strName, jo.ToDictionary());
		  projectiles.Add(strName, projectile);		    
	   }       
	}

	// read scripts
	void ParseScripts(JSONObject jsScripts)
	{	
	   foreach (string strName in jsScripts.keys)
       {
		  JSONObject jsScript = jsScripts[strName];
		  // A script entry with no keys (not an object) is skipped and never registered.
		  if (jsScript.keys == null)			 
		     continue;
		  var scriptdefs = jsScript.ToDictionary();
		  // Falls back to an empty definition map when the entry converts to null.
		  if (scriptdefs == null)
			 scriptdefs = new Dictionary<string, string>();
		  MScript script = new MScript(strName, scriptdefs);
      	  // Every key whose value has a list becomes one state named after that key; keys with no
      	  // list add no state.
      	  foreach (string eventname in jsScript.keys)
		  {
			  JSONObject arr = jsScript[eventname];
			  if (arr == null || arr.list == null)
				 continue;
			  MScript.State state = script.NewState(eventname);
		      // The stack is new for each event, so nesting never carries across events.
		      Stack<ScriptParseContext> stack 
				= new Stack<ScriptParseContext>();
			  foreach (JSONObject jsLine in arr.list)
			  {
					// Empty lines are skipped, but a line whose first element has no string op
					// ends this event's parsing at that point.
					if (jsLine.list == null || jsLine.list.Count == 0)
                       continue;
					string strOp = jsLine.list[0].str;
					if (string.IsNullOrEmpty(strOp))
				       break;
					MCommand cmd = new MCommand(strOp);
					if (cmd.op == MCommand.Op.INVALID)
					{							  						  
					}

                    // command arguments
                    for (int i = 1; i < jsLine.list.Count; i++)
                    {
                       if (jsLine.list[i] == null) continue;
                       if (jsLine.list[i].IsString)
                          cmd.AddArg(jsLine.list[i].str);
                       else if (jsLine.list[i].IsNumber)
                          cmd.AddArg(jsLine.list[i].n.ToString());
                       else if (jsLine.list[i].IsBool)
                          cmd.AddArg(jsLine.list[i].b? "1":"0");
                    }

					// The popped parent is pushed back only while it still expects a command, so
					// each branch takes exactly one command. Example: IF c, A, ELSE, B, C gives IF
					// in the state with A as its then-command, B as its else-command, and C back
					// in the state. The ELSE line itself is never stored.
					if (stack.Count > 0)
					{
					   ScriptParseContext parent = stack.Pop();
					   if (parent.cmd.op == MCommand.Op.IF)
					   {
					      // ELSE only switches the open IF to its else branch and keeps it open.
					      if (cmd.op == MCommand.Op.ELSE)
					      {
						     parent.haveElse = true;
						     stack.Push(parent);
					      }
					      else if (parent.haveElse)
						     parent.cmd.AddCommandElse(cmd);						
				          else
						  {
							 if (!parent.haveThen)
							 {
							    parent.cmd.AddCommand(cmd);
								parent.haveThen = true;
							    stack.Push(parent);
							 }
					         else
					            state.AddCommand(cmd);
						  }
				      }
					  else if (parent.cmd.op == MCommand.Op.QUEUE ||
					           parent.cmd.op == MCommand.Op.ASIDE)
					     parent.cmd.AddCommand(cmd);						
					  else
			             state.AddCommand(cmd);
					}
					else
				       state.AddCommand(cmd);

					// Pushed after the parent handling, so a nested IF, QUEUE or ASIDE first
					// becomes its parent's command and then waits for its own. Example: IF, QUEUE,
					// X nests X in QUEUE and QUEUE in IF's then-branch.
					if (cmd.op == MCommand.Op.IF)
				    {
					   var newContext = new ScriptParseContext();
					   newContext.cmd = cmd;
					   newContext.haveThen = false;
					   newContext.haveElse = false;
					   stack.Push(newContext);
					}
					else if (cmd.op == MCommand.Op.QUEUE || 
						     cmd.op == MCommand.Op.ASIDE)
				    {
					   var newContext = new ScriptParseContext();
					   newContext.cmd = cmd;
					   newContext.haveThen = false;
					   newContext.haveElse = false;
					   stack.Push(newContext);
					}

			  }// foreach jsLine
		   }// foreach eventname

		 // Added only after all its events are parsed, so a script that throws mid-parse is never
		 // registered.
		 scripts.Add(strName, script);
      }// foreach strName
	}

	// read skills
	void ParseSkills(JSONObject jsSkills)
	{
	   foreach (string strName in jsSkills.keys)
       {
		  JSONObject jo = jsSkills[strName];
		  MSkill skill = new MSkill (strName, jo);
		  skills.Add(strName, skill);		    
	   }       
	}

  	// read waas
	void ParseWaas(JSONObject jsWaas)
	{	
	   foreach (string strName in jsWaas.keys)
       {
		  JSONObject jsWaa = jsWaas[strName];
		  MWaa waa = new MWaa(strName, jsWaa);
		  waas.Add(strName, waa);
	   }
	}


	// for "save/continue"
	void ParseSaveStates(JSONObject jsSavestates)
	{	
	   foreach (string strId in jsSavestates.keys)
       {
		  JSONObject jsSaveState = jsSavestates[strId];
		  // Only string values become save states; entries of any other type are dropped.
		  if (jsSaveState.IsString)
		  {
			  MSaveState savestate = new MSaveState(strId, jsSaveState.str);
			  savestates.Add(strId, savestate);
		  }
	   }
	}
	
    // all input data - just data, does not need big processing		
	public Dictionary<string, MActor> actors = new Dictionary<string, MActor>();
	/// <summary>
	/// Filled only by the section parsers in ParseJson and emptied together by Purge.
	/// </summary>
	public Dictionary<string, MBucket> buckets = new Dictionary<string, MBucket>();
	public Dictionary<string, MCombatSkill> combat_skills = new Dictionary<string, MCombatSkill>();
	public Dictionary<string, MEffect> effects = new Dictionary<string, MEffect>();
	public Dictionary<string, MItem> items = new Dictionary<string, MItem>();
	public Dictionary<string, MParticleSystem> particles = new Dictionary<string, MParticleSystem>();
	public Dictionary<string, MProjectile> projectiles = new Dictionary<string, MProjectile>();
	public Dictionary<string, MSaveState> savestates = new Dictionary<string, MSaveState>();					
	public Dictionary<string, MScript> scripts = new Dictionary<string, MScript>();
	public Dictionary<string, MSkill> skills = new Dictionary<string, MSkill>();
	public Dictionary<string, MWaa> waas = new Dictionary<string, MWaa>();
		
}
