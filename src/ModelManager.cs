/*
 * Holds every parsed game definition in name-keyed dictionaries, one per category, behind a lazily
 * created singleton. Parse turns JSON text into a JSONObject, and ParseJson hands each known
 * top-level section to a parser that builds the model objects and stores them. m_fOverwriteOk, set
 * for the length of one Parse call, decides whether a repeated name replaces the old entry or
 * throws through Dictionary.Add. The static Get methods look names up and return null when absent.
 * Clear empties everything before a full reload, and ParseScripts also builds command trees,
 * nesting commands under IF, QUEUE and ASIDE.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;


// Provide singleton-like services
public class ModelManager
{
	/// <summary>
	/// Each dictionary is keyed by the entry's key in its JSON section; they are public and read
	/// directly by callers.
	/// </summary>
	public Dictionary<string, MActor> actors = new Dictionary<string, MActor>
		();
	public Dictionary<string, MBucket> buckets = new Dictionary<string, MBucket>
		();
	public Dictionary<string, MCombatSkill> combat_skills = new Dictionary<string, MCombatSkill>
		();
	public Dictionary<string, MEffect> effects = new Dictionary<string, MEffect>
		();
	public Dictionary<string, MItem> items = new Dictionary<string, MItem>
		();
	public Dictionary<string, MParticleSystem> particles = new Dictionary<string, MParticleSystem>
		();
	public Dictionary<string, MProjectile> projectiles = new Dictionary<string, MProjectile>
		();
	public Dictionary<string, MSaveState> savestates = new Dictionary<string, MSaveState>
		();
	public Dictionary<string, MScript> scripts = new Dictionary<string, MScript>
		();
	public Dictionary<string, MSkill> skills = new Dictionary<string, MSkill>
		();
	public Dictionary<string, MWaa> waas = new Dictionary<string, MWaa>
		();

	static ModelManager _instance;
	/// <summary>
	/// Read by every section parser instead of being passed as an argument.
	/// </summary>
	bool m_fOverwriteOk;

	/// <summary>
	/// Created on first access, so there is never a null instance to check.
	/// </summary>
	public static ModelManager Instance
	{
		get { if ( _instance == null ) _instance = new ModelManager(); return _instance; }
	}

	/// <summary>
	/// Goes up by one for each Parse that reaches the end of ParseJson, so it counts completed
	/// parses, not files or entries.
	/// </summary>
	public int loadCount { get; private set; }

	/// <summary>
	/// This and the other getters use TryGetValue and return null for an unknown name instead of
	/// throwing.
	/// </summary>
	public static MScript GetScript( string strName )
	{
		MScript script;
		if ( Instance.scripts.TryGetValue( strName, out script ) )
			return script;
		return null;
	}

	public static MWaa GetWaa( string strName )
	{
		MWaa waa;
		if ( Instance.waas.TryGetValue( strName, out waa ) )
			return waa;
		return null;
	}

	public static MEffect GetEffect( string strName )
	{
		MEffect effect;
		if ( Instance.effects.TryGetValue( strName, out effect ) )
			return effect;
		return null;
	}

	public static MItem GetItem( string strName )
	{
		MItem item;
		if ( Instance.items.TryGetValue( strName, out item ) )
			return item;
		return null;
	}

	public static MSkill GetSkill( string strName)
	{
		MSkill skill;
		if (Instance.skills.TryGetValue(strName, out skill))
			return skill;
		return null;
	}

	public static MBucket GetBucket( string strName )
	{
		MBucket bucket;
		if ( Instance.buckets.TryGetValue( strName, out bucket ) )
			return bucket;
		return null;
	}

	public static bool IsEffect( string strName )
	{
		return Instance.effects.ContainsKey(strName);
	}

	public static bool IsItem( string strName )
	{
		return Instance.items.ContainsKey(strName);
	}

	public static MParticleSystem GetPsys( string strName )
	{
		MParticleSystem particle;
		if ( Instance.particles.TryGetValue( strName, out particle ) )
			return particle;
		return null;
	}

	public static MProjectile GetProjectile( string strName )
	{
		MProjectile projectile;
		if ( Instance.projectiles.TryGetValue( strName, out projectile ) )
			return projectile;
		return null;
	}

	public static MActor GetActor( string strName )
	{
		MActor actor;
		if ( Instance.actors.TryGetValue( strName, out actor ) )
			return actor;
		return null;
	}

	public static MSaveState GetSaveState( string strId )
	{
		MSaveState saveState;
		if ( Instance.savestates.TryGetValue( strId, out saveState ) )
			return saveState;
		return null;
	}

	/// <summary>
	/// Only "item" and "skill" are mapped; any other type string returns null, as does an unknown
	/// name.
	/// </summary>
	public static MData GetNamespace( string strType, string strName )
	{
		switch (strType)
		{
		case "item":		return GetItem( strName );
		case "skill":		return GetSkill( strName );
		default:				return null;
		}
	}

	//=================================================================
	// Get all texture names
	public IEnumerable<string> spriteNames
	{
		// Lazily yields, for each waa, the comma-separated entries of six fields and then each
		// element's asset and usedasset. Split does no trimming or de-duplication, so
		// groundtexture "a, b" yields "a" and " b", and a name used by two waas is yielded twice.
		get
		{
			foreach ( var waa in waas.Values )
			{
				string strList = waa.GetString( "groundtexture" );
				if ( strList != null )
					foreach ( var item in strList.Split( new char[]{ ',' } ) )
						yield return item;
				strList = waa.GetString( "horizon" );
				if ( strList != null )
					foreach ( var item in strList.Split( new char[]{ ',' } ) )
						yield return item;
				strList = waa.GetString( "parallax1" );
				if ( strList != null )
					foreach ( var item in strList.Split( new char[]{ ',' } ) )
						yield return item;
				strList = waa.GetString( "parallax2" );
				if ( strList != null )
					foreach ( var item in strList.Split( new char[]{ ',' } ) )
						yield return item;
				strList = waa.GetString( "leftwall" );
				if ( strList != null )
					foreach ( var item in strList.Split( new char[]{ ',' } ) )
						yield return item;
				strList = waa.GetString( "rightwall" );
				if ( strList != null )
					foreach ( var item in strList.Split( new char[]{ ',' } ) )
						yield return item;
				foreach ( var element in waa.elements )
				{
					string strAsset = element.GetString( "asset" );
					if ( strAsset != null )
						yield return strAsset;
					strAsset = element.GetString( "usedasset" );
					if ( strAsset != null )
						yield return strAsset;
				}
			}
		}
	}

	public void IncrementLoadCount()
	{
		loadCount = loadCount + 1;
	}

	//=================================================================
	// Called when about to reload everything
	public void Clear()
	{
		// The enchantment lookup is cleared along with the dictionaries.
		Purge();
		EnchantmentsLookup.Clear();
	}

	private void Purge()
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

	//=================================================================
	// Parse json
	public void Parse( string text, bool fOverwriteOk=false )
	{
		// Stored in a field so the section parsers can see it without passing it down.
		m_fOverwriteOk = fOverwriteOk;

		JSONObject js;

		try
		{
			js = JSONObject.ParseStream( text );
		}
		catch ( System.Exception )
		{
			throw;
		}

		try
		{
			ParseJson( js );
		}
		finally
		{
			// Reset in finally so that a section parser that throws still leaves the next Parse in
			// Add-only mode.
			m_fOverwriteOk = false;
		}
	}

	void ParseJson( JSONObject alldata )
	{
		try
		{
			// Sections are parsed only when their key is present, in this fixed order. Entries
			// stored by earlier sections stay in place if a later section throws.
			if ( alldata.keys.Contains("actors") )
				ParseActors( alldata["actors"] );
		}
		catch ( System.Exception )
		{
			throw;
		}

		try
		{
			if ( alldata.keys.Contains("buckets") )
				ParseBuckets( alldata["buckets"] );
		}
		catch ( System.Exception )
		{
			throw;
		}

		try
		{
			if ( alldata.keys.Contains("combat_skills") )
				ParseCombatSkills( alldata["combat_skills"] );
		}
		catch ( System.Exception )
		{
			throw;
		}

		try
		{
			if ( alldata.keys.Contains("effects") )
				ParseEffects( alldata["effects"] );
		}
		catch ( System.Exception )
		{
			throw;
		}

		try
		{
			if ( alldata.keys.Contains("items") )
				ParseItems( alldata["items"] );
		}
		catch ( System.Exception )
		{
			throw;
		}

		try
		{
			// The JSON key is "emitters", but the entries go into the particles dictionary.
			if ( alldata.keys.Contains("emitters") )
				ParseParticles( alldata["emitters"] );
		}
		catch ( System.Exception )
		{
			throw;
		}

		try
		{
			if ( alldata.keys.Contains("projectiles") )
				ParseProjectiles( alldata["projectiles"] );
		}
		catch ( System.Exception )
		{
			throw;
		}

		try
		{
			if ( alldata.keys.Contains("scripts") )
				ParseScripts( alldata["scripts"] );
		}
		catch ( System.Exception )
		{
			throw;
		}

		try
		{
			if ( alldata.keys.Contains("skills") )
				ParseSkills( alldata["skills"] );
		}
		catch ( System.Exception )
		{
			throw;
		}

		try
		{
			if ( alldata.keys.Contains("waas") )
				ParseWaas( alldata["waas"] );
		}
		catch ( System.Exception )
		{
			throw;
		}

		try
		{
			if ( alldata.keys.Contains("savestates") )
				ParseSaveStates( alldata["savestates"] );
		}
		catch ( System.Exception )
		{
			throw;
		}

		// Runs only after every section parsed without throwing.
		ValidateEverything();

		IncrementLoadCount();

		string str = "Game input data:";
		// Records the child count of each top-level key, present or not among the parsed sections.
		foreach ( var strKey in alldata.keys )
			str += string.Format( " {0} {1}," , alldata[strKey].list.Count, strKey );

		var sb = new System.Text.StringBuilder();
		sb.Append( "Loaded data:" );
		sb.AppendFormat( " {0} actors", actors.Count );
		sb.AppendFormat( ", {0} buckets", buckets.Count );
		sb.AppendFormat( ", {0} combat_skills", combat_skills.Count );
		sb.AppendFormat( ", {0} effects", effects.Count );
		sb.AppendFormat( ", {0} emitters", particles.Count );
		sb.AppendFormat( ", {0} projectiles", projectiles.Count );
		sb.AppendFormat( ", {0} items", items.Count );
		sb.AppendFormat( ", {0} savestates", savestates.Count );
		sb.AppendFormat( ", {0} scripts", scripts.Count );
		sb.AppendFormat( ", {0} skills", skills.Count );
		sb.AppendFormat( ", {0} waas", waas.Count );
	}

	void ValidateEverything()
	{
		foreach ( var bucket in buckets.Values )
		{
			int n = bucket.lines.Count;
		}
	}

	/// <summary>
	/// Null or non-object sections are skipped by every parser rather than raising an error.
	/// </summary>
	static bool FIsObject( JSONObject js )
	{
		return ( js != null ) && ( js.type == JSONObject.Type.OBJECT );
	}

	void ParseActors( JSONObject jsActors )
	{
		if ( !FIsObject( jsActors ) )
			return;

		foreach ( var actor in jsActors.keys )
		{
			var jsFields = jsActors[actor];
			// The actor's fields are flattened with ToDictionary before construction, unlike
			// effects, items, skills and waas, which get the JSONObject itself.
			var newActor = new MActor( actor, jsFields.ToDictionary() );
			// With overwrite off, a name already stored makes Add throw ArgumentException, which
			// escapes Parse.
			if ( m_fOverwriteOk )
				actors[actor] = newActor;
			else
				actors.Add( actor, newActor );
		}
	}

	void ParseBuckets( JSONObject jsBuckets )
	{
		if ( !FIsObject( jsBuckets ) )
			return;

		foreach ( var bucket in jsBuckets.keys )
		{
			var jsCommands = jsBuckets[bucket];

			var newBucket = new MBucket( bucket, jsCommands );
			if ( m_fOverwriteOk )
				buckets[bucket] = newBucket;
			else
				buckets.Add( bucket, newBucket );
		}
	}

	void ParseCombatSkills( JSONObject jsCombatSkills )
	{
		if ( !FIsObject( jsCombatSkills ) )
			return;

		foreach ( var cs in jsCombatSkills.keys )
		{
			var jsFields = jsCombatSkills[cs];
			var newCombatSkill = new MCombatSkill( cs, jsFields.ToDictionary() );
			if ( m_fOverwriteOk )
				combat_skills[cs] = newCombatSkill;
			else
				combat_skills.Add( cs, newCombatSkill );
		}
	}

	void ParseEffects( JSONObject jsEffects )
	{
		if ( !FIsObject( jsEffects ) )
			return;

		foreach ( var effect in jsEffects.keys )
		{
			var jsFields = jsEffects[effect];
			var newEffect = new MEffect( effect, jsFields );
			if ( m_fOverwriteOk )
				effects[effect] = newEffect;
			else
				effects.Add( effect, newEffect );
		}
	}

	void ParseItems( JSONObject jsItems )
	{
		if ( !FIsObject( jsItems ) )
			return;

		foreach ( var item in jsItems.keys )
		{
			var jsFields = jsItems[item];
			var newItem = new MItem( item, jsFields );
			if ( m_fOverwriteOk )
				items[item] = newItem;
			else
				items.Add( item, newItem );
		}
	}

	void ParseParticles( JSONObject jsParticles )
	{
		if ( !FIsObject( jsParticles ) )
			return;

		foreach ( var particle in jsParticles.keys )
		{
			var jsFields = jsParticles[particle];
			// Entries whose value is not a JSON object are skipped.
			if ( jsFields.type == JSONObject.Type.OBJECT )
			{
				var newParticle = new MParticleSystem( particle, jsFields.ToDictionary() );
				if ( m_fOverwriteOk )
					particles[particle] = newParticle;
				else
					particles.Add( particle, newParticle );
			}
		}
	}

	void ParseProjectiles( JSONObject jsProjectiles )
	{
		if ( !FIsObject( jsProjectiles ) )
			return;

		foreach ( var projectile in jsProjectiles.keys )
		{
			var jsFields = jsProjectiles[projectile];
			if ( jsFields.type == JSONObject.Type.OBJECT )
			{
				var newProjectile = new MProjectile( projectile, jsFields.ToDictionary() );
				if ( m_fOverwriteOk )
					projectiles[projectile] = newProjectile;
				else
					projectiles.Add( projectile, newProjectile );
			}
		}
	}

	/// <summary>
	/// One open block command on the parse stack. haveThen and haveElse record an IF's progress. It
	/// is a struct, so a popped copy must be pushed back for its changes to last.
	/// </summary>
	struct ScriptParseContext
	{
		public MCommand cmd;
		public bool haveThen, haveElse;
	}

	/// <summary>
	/// Each script is an object whose keys are state names and whose values are lists of lines.
	/// Each line is an array whose first element is the command keyword and whose other elements
	/// are its arguments.
	/// </summary>
	void ParseScripts( JSONObject jsScripts )
	{
		if ( !FIsObject( jsScripts ) )
			return;

		foreach ( var jsScript in jsScripts.keys )
		{
			var jsFields = jsScripts[jsScript];
			// A script whose value has no keys is skipped and not stored.
			if ( jsFields.keys == null )
				continue;
			var fields = jsFields.ToDictionary();
			if ( fields == null )
				fields = new Dictionary<string, string>();
			var newScript = new MScript( jsScript, fields );
			foreach ( var state in jsFields.keys )
			{
				var jsState = jsFields[state];
				// Keys whose values are not lists, such as plain fields, create no state.
				if ( jsState == null || jsState.list == null )
					continue;
				var newState = newScript.NewState( state );
				var stackIf = new Stack<ScriptParseContext>();
				foreach ( var jsLine in jsState.list )
				{
					// Empty lines are skipped, but a line with an empty or non-string keyword
					// stops parsing the rest of that state.
					if ( jsLine.list == null || jsLine.list.Count == 0 )
						continue;
					var strKeyword = jsLine.list[0].str;
					if ( string.IsNullOrEmpty( strKeyword ) )
						break;
					var cmd = new MCommand( strKeyword );
					var op = cmd.op;
					// Numbers are stored through ToString and bools as "1" or "0"; nested objects,
					// arrays and other values are dropped.
					for ( int i = 1; i < jsLine.list.Count; i++ )
					{
						if ( jsLine.list[i] == null )
							continue;
						if ( jsLine.list[i].IsString )
							cmd.AddArg( jsLine.list[i].str );
						else if ( jsLine.list[i].IsNumber )
							cmd.AddArg( jsLine.list[i].n.ToString() );
						else if ( jsLine.list[i].IsBool )
							cmd.AddArg( jsLine.list[i].b ? "1" : "0" );
					}
					// An IF on top takes its first command as the then branch and stays on the
					// stack. A following ELSE only sets haveElse and is not stored, and the next
					// command becomes the else branch, closing the IF. If anything other than ELSE
					// follows the then command, the IF closes and that command goes to the state.
					// QUEUE and ASIDE take exactly one command. So IF, A, ELSE, B, C stores IF and
					// C in the state, with A as then and B as else.
					if ( stackIf.Count > 0 )
					{
						var ifcmd = stackIf.Pop();
						if ( ifcmd.cmd.op == MCommand.Op.IF )
						{
							if ( op == MCommand.Op.ELSE )
							{
								ifcmd.haveElse = true;
								stackIf.Push( ifcmd );
							}
							else if ( ifcmd.haveElse )
								ifcmd.cmd.AddCommandElse( cmd );
							else if ( !ifcmd.haveThen )
							{
								ifcmd.cmd.AddCommand( cmd );
								ifcmd.haveThen = true;
								stackIf.Push( ifcmd ); // put back for more
							}
							else
								newState.AddCommand( cmd );
						}
						else if ( ifcmd.cmd.op == MCommand.Op.QUEUE || ifcmd.cmd.op == MCommand.Op.ASIDE )
						{
							ifcmd.cmd.AddCommand( cmd );
						}
						else
							newState.AddCommand( cmd );
					}
					else
						newState.AddCommand( cmd );
					// Pushed after being placed, so a block command nested inside another one
					// first attaches to its parent and then waits for its own child.
					if ( op == MCommand.Op.IF )
					{
						ScriptParseContext ifcmd;
						ifcmd.cmd = cmd;
						ifcmd.haveThen = false;
						ifcmd.haveElse = false;
						stackIf.Push( ifcmd );
					}
					else if ( op == MCommand.Op.QUEUE || op == MCommand.Op.ASIDE )
					{
						ScriptParseContext ifcmd;
						ifcmd.cmd = cmd;
						ifcmd.haveThen = false;
						ifcmd.haveElse = false;
						stackIf.Push( ifcmd );
					}
				}
			}
			// Stored only after all of its states are built.
			if ( m_fOverwriteOk )
				scripts[jsScript] = newScript;
			else
				scripts.Add( jsScript, newScript );
		}
	}

	void ParseSkills( JSONObject jsSkills )
	{
		if ( !FIsObject (jsSkills ) )
			return;

		foreach ( var skill in jsSkills.keys )
		{
			var jsFields = jsSkills[skill];
			var newSkill = new MSkill( skill, jsFields );
			if ( m_fOverwriteOk )
				skills[skill] = newSkill;
			else
				skills.Add( skill, newSkill );
		}
	}

	void ParseWaas( JSONObject jsWaas )
	{
		if ( !FIsObject( jsWaas ) )
			return;

		foreach ( var waa in jsWaas.keys )
		{
			var jsFields = jsWaas[waa];
			var newWaa = new MWaa( waa, jsFields );
			if (m_fOverwriteOk)
				waas[waa] = newWaa;
			else
				waas.Add( waa, newWaa );
		}
	}

	void ParseSaveStates( JSONObject jsSavestates )
	{
		if ( !FIsObject( jsSavestates ) )
			return;

		foreach ( var savestate in jsSavestates.keys )
		{
			var jsFields = jsSavestates[savestate];
			// Only string-valued entries become save states; other values are skipped.
			if ( jsFields.IsString )
			{
				var newSaveState = new MSaveState( savestate, jsFields.str );
				if ( m_fOverwriteOk )
					savestates[savestate] = newSaveState;
				else
					savestates.Add( savestate, newSaveState );
			}
		}
	}
}
