/*
 * Holds the evaluation contexts that script code runs against, and carries out the commands that
 * scripts produce. A static stack decides which context is active. The static key accessors split
 * a key such as "skill:id.key" or "namespace.key" into a data object and a remaining key. They try
 * a typed model lookup first, then the top context's namespaces and default data, then the player,
 * and finally follow each data's own forwarding. Each context owns a default data object plus a
 * table of named namespaces, which starts with player, dailyflags and permaflags. CommandCallback
 * plays the command's sound, offers the command to an optional handler delegate, and otherwise
 * runs world, sound, combat and queue commands itself; since every static lookup reads only the
 * top of the stack, callers push a context before evaluation and pop it after.
 */
using System.Collections.Generic;
using UnityEngine;

using Random = UnityEngine.Random;

////////////////////////////////////////////////////////////////////////////////////////////////////
public class MEvalContext
{
	// a stack used to simulate a (virtual) call stack, for environment contexts.
	// requires the hard-coded "current player" data unless modified by the code
	// that pushes onto this stack.
	private static Stack<MEvalContext> s_stackEctx;

	// used by ganked commands: returns true when the delegate handled the command.
	public delegate bool HandleCommand(MEvalContext ectx, MCommand cmd);
	/// <summary>
	/// Consulted by CommandCallback after the command sound has played; returning true skips the
	/// built-in switch entirely. Clone leaves it null, while CloneChild and CloneAside copy it
	/// across.
	/// </summary>
	public HandleCommand handleCommand = null;

	/// <summary>
	/// Creates the stack lazily on first use. The pushed context becomes the one that instance,
	/// data and every static key lookup use until it is popped.
	/// </summary>
	public static void Push(MEvalContext ectx)
	{
		if (null == s_stackEctx)
		{
			s_stackEctx = new Stack<MEvalContext>();
		}

		s_stackEctx.Push(ectx);
	}

	/// <summary>
	/// Pushes a fresh context whose default data is the current player.
	/// </summary>
	public static void PushPlayer()
	{
		Push(new MEvalContext(MPlayer.instance));
	}

	/// <summary>
	/// Wraps the data in a new context before pushing, so it also gets the player, dailyflags and
	/// permaflags namespaces from the constructor.
	/// </summary>
	public static void Push(MData data)
	{
		Push(new MEvalContext(data));
	}

	/// <summary>
	/// Returns null instead of throwing when nothing is on the stack, so an extra Pop goes
	/// unnoticed; each Push should be paired with one Pop.
	/// </summary>
	public static MEvalContext Pop()
	{
		if (null == s_stackEctx || s_stackEctx.Count == 0)
		{
			return null;
		}

		return s_stackEctx.Pop();
	}

	/// <summary>
	/// The active context is the top of the stack, or null when none has been pushed; unlike data,
	/// there is no player fallback here.
	/// </summary>
	public static MEvalContext instance
	{
		get
		{
			if (null == s_stackEctx || s_stackEctx.Count == 0)
			{
				return null;
			}

			return s_stackEctx.Peek();
		}
	}

	// return either the default namespace of the active context or null if there's none (no context or no default)
	public static MData GetNamespaceStatic(string strName)
	{
		// Only the top context is asked; contexts lower on the stack are never searched.
		MEvalContext ectx = instance;

		if (ectx == null)
		{
			return null;
		}

		return ectx.GetNamespace(strName);
	}

	// return the active context's data or the player data if there are no contexts on the environment stack.
	public static MData data
	{
		get
		{
			if (null == s_stackEctx || s_stackEctx.Count == 0)
			{
				// hack hack hack: if there are no data environment contexts, just use the hard
				// coded current player.
				return MPlayer.instance;
			}

			// Returns the top context's default data even when that data is null; the player
			// fallback applies only to an empty stack.
			return s_stackEctx.Peek().m_dataContext;
		}
	}

	/// <summary>
	/// Writes to strKeyOut the key to use on the returned data. Stages run in order: a typed prefix
	/// "type:id.rest", then the active context's namespaces, then a fallback to the player or
	/// dataDefault, then the data's own forwarding. For example, "item:rope.count" looks up item
	/// rope and leaves "count", while "dailyflags.x" with a context on the stack resolves to that
	/// namespace and leaves "x".
	/// </summary>
	public static MData ResolveContext(string strKey, out string strKeyOut, MData dataDefault = null)
	{
		MData data = null;
		// The colon must have at least three characters after it (id, dot, key). So "a:b.c"
		// qualifies, but "a:b." does not.
		int nName = strKey.IndexOf(':');

		if (nName >= 0 && nName < strKey.Length - 3)
		{
			// nColon holds the first dot after the colon; it must not be the last character, so
			// the remaining key is never empty. The id can be empty when the dot directly follows
			// the colon, as in "a:.bc".
			int nColon = strKey.IndexOf('.', nName + 1);
			if (nColon >= 0 && nColon < strKey.Length-1)
			{
				// For "effect:burn.turns" this yields type "effect", id "burn" and new key
				// "turns". strKey is replaced only when a lookup succeeds, so a failed lookup
				// passes the whole original key to the later stages.
				string strDataType = strKey.Substring(0, nName);
				string strId = strKey.Substring(nName + 1, nColon - 1 - nName);
				string strKeyNew = strKey.Substring(nColon + 1);

				if (strDataType == "skill")
				{
					MSkill skill = ModelManager.GetSkill(strId);

					if (skill != null)
					{
						strKey = strKeyNew;
						data = skill;
					}
				}
				else if (strDataType == "item")
				{
					MItem item = ModelManager.GetItem(strId);

					if (item != null)
					{
						strKey = strKeyNew;
						data = item;
					}
				}
				else if (strDataType == "effect")
				{
					MEffect eff = ModelManager.GetEffect(strId);

					if (eff != null)
					{
						strKey = strKeyNew;
						data = eff;
					}
				}
				else if (strDataType == "element")
				{
					// Elements come only from the currently loaded WAA, so this prefix resolves
					// nothing when no WAA is loaded.
					if (Waa.instance != null && Waa.instance.waa != null)
					{
						var element = Waa.instance.waa.ElementForId(strId);

						if (element != null)
						{
							strKey = strKeyNew;
							data = element;
						}
					}
				}
				else if (strDataType == "waa")
				{
					// If the id names the loaded WAA, that instance's waa object is used; any
					// other id goes through ModelManager.GetWaa.
					if (Waa.instance != null && Waa.instance.waaid == strId)
					{
						strKey = strKeyNew;
						data = Waa.instance.waa;
					}
					else
					{
						MWaa waa = ModelManager.GetWaa(strId);

						if (waa != null)
						{
							strKey = strKeyNew;
							data = waa;
						}
					}
				}
				else if (strDataType == "actor")
				{
					// Actor ids are combat grid positions parsed as integers, and resolve only
					// while a CombatManager exists. A non-numeric id, or being out of combat, logs
					// an error and leaves data null, so the original key falls through unchanged.
					if (CombatManager.instance != null)
					{
						int id;

						if (int.TryParse(strId, out id))
						{
							MActor actor = CombatManager.instance.ActorAtGridPosition(id);

							if (actor != null)
							{
								data = actor;
								strKey = strKeyNew;
							}
						}
						else
						{
							LogErrorStatic("property [" + strKey + "] should have a combat postition number instead of [" + strId + "]");
						}
					}
					else
					{
						LogErrorStatic("property [" + strKey + "] isn't available because we're not in combat");
					}
				}
				else if (strDataType == "projectile")
				{
					MProjectile proj = ModelManager.GetProjectile(strId);

					if (proj != null)
					{
						strKey = strKeyNew;
						data = proj;
					}
				}
				else if (strDataType == "emitter")
				{
					MParticleSystem psys = ModelManager.GetPsys(strId);

					if (psys != null)
					{
						strKey = strKeyNew;
						data = psys;
					}
				}
				else
				{
					// An unrecognised type also falls through. The namespace stage then sees the
					// text before the first dot, such as "foo:x" in "foo:x.y", as a namespace
					// name.
					LogErrorStatic("unknown data type [" + strDataType + "] in property [" + strKey + "]");
				}
			}
		}

		// Reached when there was no typed prefix or its lookup found nothing.
		if (data == null)
		{
			MEvalContext ectx = instance;

			if (ectx != null)
			{
				string strKeyNew;

				// When a context is on the stack, this returns its matching namespace or else its
				// default data. So the player and dataDefault branches below run only when that
				// default data is null.
				data = ectx.ResolveContextInternal(strKey, out strKeyNew);
				strKey = strKeyNew;
			}

			// With an empty stack, "player.gold" becomes the player with key "gold". Any other key
			// goes to dataDefault when one was given, or else to the player, with the key
			// unchanged.
			if (data == null)
			{
				if (strKey.StartsWith("player."))
				{
					// (this is the most common reason we'd get here)
					data = MPlayer.instance;
					strKey = strKey.Substring("player.".Length);
				}
				else if (dataDefault != null)
				{
					data = dataDefault;
				}
				else
				{
					// default to the player.
					data = MPlayer.instance;
				}
			}
		}

		// ResolveSubData runs at least once and sets the final strKeyOut. The loop has no other
		// exit, so it ends only when some data answers with itself; each hop replaces both the
		// data and the key.
		for (;;)
		{			
			// see if that data wants to forward to another data...
			MData newdata = data.ResolveSubData(strKey, out strKeyOut);

			if (newdata == data)
			{
				break;
			}
			else
			{
				data = newdata;
				strKey = strKeyOut;
			}
		}

		return data;
	}

	/// <summary>
	/// Logs and returns false when no data resolves; otherwise reports whether the resolved data
	/// holds the remaining key.
	/// </summary>
	public static bool FIsSet(string strKey)
	{
		string strKeyResolved;
		MData data = ResolveContext(strKey, out strKeyResolved);

		if (data == null)
		{
			LogErrorStatic("Key [" + strKeyResolved + "] doesn't refer to any known context!");
			return false;
		}

		return data.HasKey(strKeyResolved);
	}

	/// <summary>
	/// Like FIsSet, logs and returns strDefault when resolution gives null; fWarnIfNotFound is
	/// passed on to the data's own lookup.
	/// </summary>
	public static string GetString(string strKey, string strDefault = null, bool fWarnIfNotFound = true)
	{
		string strKeyResolved;
		MData data = ResolveContext(strKey, out strKeyResolved);

		if (data == null)
		{
			LogErrorStatic("Key [" + strKeyResolved + "] doesn't refer to any known context!");
			return strDefault;
		}

		return data.GetString(strKeyResolved, strDefault, fWarnIfNotFound);
	}

	/// <summary>
	/// Resolves the key, then passes the default and the warning flag to the owning data's GetInt.
	/// </summary>
	public static int GetInt(string strKey, int nDefault = 0, bool fWarnIfNotFound = true)
	{
		string strKeyResolved;
		
		return ResolveContext(strKey, out strKeyResolved).GetInt(strKeyResolved, nDefault, fWarnIfNotFound);
	}

	public static bool GetBool(string strKey, bool fDefault = false, bool fWarnIfNotFound = true)
	{
		string strKeyResolved;

		return ResolveContext(strKey, out strKeyResolved).GetBool(strKeyResolved, fDefault, fWarnIfNotFound);
	}

	/// <summary>
	/// Writes land on whichever data the key resolves to. An unprefixed key with a context on the
	/// stack therefore writes into that context's default data, not the player.
	/// </summary>
	public static void SetString(string strKey, string strValue)
	{
		string strKeyResolved;

		ResolveContext(strKey, out strKeyResolved).SetString(strKeyResolved, strValue);
	}

	public static void SetInt(string strKey, int nValue)
	{
		string strKeyResolved;

		ResolveContext(strKey, out strKeyResolved).SetInt(strKeyResolved, nValue);
	}

	public static void SetBool(string strKey, bool fValue)
	{
		string strKeyResolved;

		ResolveContext(strKey, out strKeyResolved).SetBool(strKeyResolved, fValue);
	}

	/// <summary>
	/// The list returned is whatever the resolved data's GetArray returns for the remaining key.
	/// </summary>
	public static List<string> GetArray(string strKey)
	{
		string strKeyResolved;

		return ResolveContext(strKey, out strKeyResolved).GetArray(strKeyResolved);
	}

	public static void SetArray(string strKey, List<string> aryStr)
	{
		string strKeyResolved;

		ResolveContext(strKey, out strKeyResolved).SetArray(strKeyResolved, aryStr);
	}

	/// <summary>
	/// Appends through the resolved data, so the same prefix rules decide which object's array
	/// grows.
	/// </summary>
	public static void AddToArray(string strKey, string strValue)
	{ 
		string strKeyResolved; 

		ResolveContext(strKey, out strKeyResolved).AddToArray(strKeyResolved, strValue);
	}

	/// <summary>
	/// The read and the removal both happen on the resolved data with the resolved key.
	/// </summary>
	public static string GetAndRemoveString(string strKey, string strDefault)
	{
		string strKeyResolved; 
		
		return ResolveContext(strKey, out strKeyResolved).GetAndRemoveString(strKeyResolved, strDefault);
	}

	/// <summary>
	/// Gives the same answer as FIsSet when resolution succeeds, but without FIsSet's null check
	/// and error message.
	/// </summary>
	public static bool HasKey(string strKey)
	{
		string strKeyResolved;

		return ResolveContext(strKey, out strKeyResolved).HasKey(strKeyResolved);
	}

	/// <summary>
	/// Removes the key only from the data it resolves to; other data holding the same key name keep
	/// it.
	/// </summary>
	public static void RemoveKey(string strKey)
	{
		string strKeyResolved;

		ResolveContext(strKey, out strKeyResolved).RemoveKey(strKeyResolved);
	}

	/// <summary>
	/// True only when there is an active context, it has a script, and that script has a state with
	/// this name; each missing piece gives false.
	/// </summary>
	public static bool FDoesScriptNodeExistInCurrentContext(string strNode)
	{
		MEvalContext ectx = instance;

		if (ectx == null) { return false; }
		if (ectx.scriptContext == null) { return false; }
		if (!ectx.scriptContext.FHasState(strNode)) { return false; }

		return true;
	}

	// holds the last output line in the context, for "from script");
	public string strScriptContext { get; set; }
	/// <summary>
	/// INITFIGHT and the fight-ending commands read scriptContext's id to name fight endings; Clone
	/// copies both this and stateContext.
	/// </summary>
	public MScript scriptContext { get; set; }
	public MScript.State stateContext { get; set; }

	// the last one to be created in a chain of queue eval contexts.
	public MEvalContext ectxQueue { get; private set; }

	// set to true if we should reload the waa upon finishing this context.
	public bool reloadWaaAfter { get; set; }

	// for profiling contexts
	static uint s_uidNext = 1;
	/// <summary>
	/// Taken from a static counter that rises with every constructed context, starting at 1, so
	/// clones get new ids too.
	/// </summary>
	public uint uid { get; private set; }
	
	public MEvalContext(MData data)
	{
		uid = s_uidNext++;
		// A new context heads its own queue chain until CloneChild points ectxQueue at a parent.
		ectxQueue = this;

		m_dataContext = data;

		MPlayer player = data as MPlayer;

		// NOTE: all MEvalContext have to have player, daily, and permaflags namespaces.
		if (player == null)
		{
			player = MPlayer.instance;
		}

		// These three entries are added first, so a later AddNamespace with the same name replaces
		// them.
		AddNamespace("player", player);
		AddNamespace("dailyflags", player.dailyflags);
		AddNamespace("permaflags", player.permaflags);
	}

	// returns a full copy
	public MEvalContext Clone()
	{
		// The constructor re-adds player, dailyflags and permaflags from the same default data,
		// and the loop then overwrites them with this context's entries, so replaced and extra
		// namespaces carry over. The table is new, but the MData objects are shared references;
		// handleCommand is not carried over, and ectxQueue points at the clone itself.
		MEvalContext clonedContext = new MEvalContext(m_dataContext);

		if (m_mpStrNamespaceData != null)
		{
			foreach (KeyValuePair<string, MData> kvp in m_mpStrNamespaceData)
			{
				clonedContext.AddNamespace(kvp.Key, kvp.Value);
			}
		}

		clonedContext.reloadWaaAfter = this.reloadWaaAfter;
		clonedContext.strScriptContext = this.strScriptContext;
		clonedContext.scriptContext = this.scriptContext;
		clonedContext.stateContext = this.stateContext;

		return clonedContext;
	}

	// returns a child copy, from queue-ified commands
	public MEvalContext CloneChild()
	{
		// Unlike Clone, this keeps the handler and links ectxQueue back to this context, so the
		// child records which context queued it.
		MEvalContext clonedContext = Clone();

		clonedContext.handleCommand = this.handleCommand;

		// we still have the parent, as well.
		clonedContext.ectxQueue = this;

		return clonedContext;
	}

	// returns an evaluation context that's off on its own.  needed for passing
	// real eval contexts around to the minigame commands and such.
	public MEvalContext CloneAside()
	{
		// Keeps the handler but leaves ectxQueue pointing at the clone itself, so no link back to
		// this context is made.
		MEvalContext clonedContext = Clone();

		clonedContext.handleCommand = this.handleCommand;

		// in-line blocks do not have a fresh queue.
		return clonedContext;
	}

	/// <summary>
	/// Replaces only the default data. The namespace table, including the player entries built from
	/// the old data, is untouched.
	/// </summary>
	public void SetDefaultNamespace(MData data)
	{
		m_dataContext = data;
	}

	public void AddNamespace(string strName, MData data)
	{
		// The table is created on first use; an existing entry with the same name is overwritten.
		if (m_mpStrNamespaceData == null)
		{
			m_mpStrNamespaceData = new Dictionary<string, MData>();
		}

		m_mpStrNamespaceData[strName] = data;
	}

	public void RemoveNamespace(string strName)
	{
		if (m_mpStrNamespaceData != null)
		{
			// Removing a name that is not present does nothing.
			m_mpStrNamespaceData.Remove(strName);
		}
	}

	// returns the data associated with the given namespace, or null if none match.
	// when specified as null, returns the default context.
	public MData GetNamespace(string strName)
	{
		if (strName == null)
		{
			return m_dataContext;
		}
		else
		{
			MData data;

			// Entries in the table take priority over model lookups.
			if (m_mpStrNamespaceData != null && m_mpStrNamespaceData.TryGetValue(strName, out data))
			{
				return data;
			}

			// Names like "item:rope" need a non-empty type before the colon and something after
			// it. They are fetched from ModelManager and cached in this context's table, so later
			// lookups hit the dictionary; a failed lookup is not cached and is retried each time.
			int nIndex = strName.IndexOf(':');

			if (nIndex > 0 && nIndex < (strName.Length-1))
			{
				MData dataModel = ModelManager.GetNamespace(strName.Substring(0, nIndex), strName.Substring(nIndex + 1));

				if (dataModel != null)
				{
					AddNamespace(strName, dataModel);

					return dataModel;
				}
			}
		}

		return null;
	}

	public MData defaultNamespace
	{
		get { return m_dataContext; }
	}

	public void EnsureNamespace(string strName)
	{
		// An existing namespace is left alone, including a model one that GetNamespace has just
		// loaded and cached.
		MData data = GetNamespace(strName);

		if (data != null)
		{
			return;
		}

		// The new data is an empty FLAGS object named after the namespace, with removeZeroes
		// turned off.
		data = new MData(MData.Category.FLAGS, strName);
		data.removeZeroes = false;

		AddNamespace(strName, data);
		return;
	}

	////////////////////////////////////////////////////////////////////////////////////////////////////

	private MData ResolveContextInternal(string strKey, out string strKeyOut)
	{
		// Splits only when the first dot has a non-empty prefix and key, so "permaflags.met" gives
		// namespace permaflags and key "met", while ".x" and "x." are not split. An unknown prefix
		// is not an error: the whole key, dots included, goes to the default data.
		int nDot = strKey.IndexOf('.');

		if (nDot > 0 && nDot < (strKey.Length-1))
		{
			MData dataContext = GetNamespace(strKey.Substring(0, nDot));

			if (dataContext != null)
			{
				strKeyOut = strKey.Substring(nDot + 1);
				return dataContext;
			}
		}

		strKeyOut = strKey;
		return m_dataContext;
	}

	////////////////////////////////////////////////////////////////////////////////////////////////////

	// hack: routes static calls to a valid context without marking it all static.
	public static void LogErrorStatic(string strMessage)
	{
		// With no active context, the message is dropped.
		if (instance != null)
		{
			instance.LogError(strMessage);
		}
	}

	public void LogError(string strMessage)
	{
		if (scriptContext != null && stateContext != null)
		{
		}
	}

	public void CommandCallback(MCommand cmd)
	{
		// Whether a popup is showing is read from ScriptContext.current once; it is used for the
		// command sound and for every sound command below.
		bool fPopupSound = (ScriptContext.current != null && ScriptContext.current.type == ScriptType.Popup);

		// sound should happen no matter if the command is queuified or not, if it's ganked, or whatever.
		SoundPlayer.instance.PlayCommandSound(cmd.op, fPopupSound);

		// The handler sees every command, including ops the switch ignores, and only after the
		// sound has played.
		if (handleCommand != null && handleCommand.Invoke(this, cmd))
		{
			// the delegate handled the command, just ignore it.
			return;
		}

		// Ops with no case here do nothing, since there is no default branch.
		switch (cmd.op)
		{
		case MCommand.Op.CONSUME:
			{
				// The item comes from the script-context data namespace of the top stacked
				// context, which may not be this one; one unit of its id is removed from the
				// player.
				MData data = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_DATA);

				if (data == null)
				{
					LogError("Tried to 'consume', but there's no item to consume");
					break;
				}

				MPlayer.instance.RemoveItem(data.id, 1);
			}
			break;

		case MCommand.Op.MARKUSED:
			{
				MData data = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_DATA);

				if (data == null)
				{
					LogError("Tried to 'markused', but there's no item to mark");
					break;
				}

				// The used-id joins the WAA id and the data id with a dot, so WAA "w1" and data
				// "e2" give "w1.e2". Without a WAA namespace, it is the data id alone.
				MData waa = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_WAA);
				string id;

				if (waa != null)
				{
					id = waa.id + "." + data.id;
				}
				else
				{
					id = data.id;
				}

				MPlayer.instance.MarkUsed(id);
			}
			break;

		case MCommand.Op.SOUND:
		case MCommand.Op.PLAYSOUND:
		case MCommand.Op.PLAYSOUNDLOCAL:
			{
				// Arguments are name, then optional volume, optional pitch and optional variant
				// count.
				if (cmd.argCount == 0)
				{
					cmd.LogError("expected at least <soundname>, got no arguments");
					break;
				}

				string strSoundName = cmd.StrArg(0);
				float flVolume = 1;
				float flPitch = 1;

				if (cmd.argCount > 1)
				{
					flVolume = cmd.GArg(1);
					// An out-of-range volume is logged but still used. A volume below 0.00001,
					// including any negative value, cancels the sound.
					if (flVolume < 0 || flVolume > 1)
					{
						cmd.LogError("volume argument [" + cmd.StrArgRaw(2) + "] is invalid, expected a value between 0 and 1");
					}

					if (flVolume < 0.00001f)
					{
						break;
					}
				}

				if (cmd.argCount > 2)
				{
					flPitch = cmd.GArg(2);
					// A negative pitch is logged, and any pitch below 0.0001 cancels the sound.
					if (flPitch < 0)
					{
						cmd.LogError("pitch argument [" + cmd.StrArgRaw(3) + "] is invalid, expected a value greater than zero");
					}

					if (flPitch < 0.0001f)
					{
						break;
					}
				}

				if (cmd.argCount > 3)
				{
					// The count is at least 1, and Random.Range with ints excludes its upper
					// bound, so n runs from 1 to the count. Name "hit" with count 3 becomes
					// "hit01", "hit02" or "hit03"; a count of 0 still gives "hit01".
					int c = Mathf.Max(cmd.NArg(3), 1);
					int n = Random.Range(0, c) + 1;

					// Append n to the sound name to support 2-digit random sounds.
					strSoundName = string.Format("{0}{1:00}", strSoundName, n);
				}

				bool fPopup = false;

				// menu sounds:
				//   if we're in goto popup or whatever, play sounds non positionally
				// note that the menu state can play sound commands, so, no need to check to start
				if (fPopupSound)
				{
					fPopup = true;
				}

				// The positional variant needs the context data to be a WAA element, and a live
				// Element with the same id in the loaded world; any missing step logs and plays
				// nothing.
				if (cmd.op == MCommand.Op.PLAYSOUNDLOCAL)
				{
					if (Waa.instance == null)
					{
						cmd.LogError("There's no current WAA, I can't find any elements like this!");
						break;
					}

					MWaa.MElement element = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_DATA) as MWaa.MElement;

					if (element == null)
					{
						cmd.LogError("Not currently running \"from\" any element, I don't know where to play the sound!");
						break;
					}

					Element elementInWaa = Waa.instance.ElementForId(element.id);

					if (elementInWaa == null)
					{
						cmd.LogError("Element [" + element.id + "] is the context for this command, but wasn't found in the world.");
						break;
					}

					elementInWaa.PlaySoundPositional(strSoundName, flVolume, flPitch, fPopup);
				}
				else
				{
					SoundPlayer.instance.PlaySound(strSoundName, flVolume, flPitch, fPopup);
				}
			}
			break;

		case MCommand.Op.PLAYSOUNDS:
			{
				// Each argument from the third on may hold several space-separated suffixes, all
				// given the prefix. Prefix "step" with arguments "1 2" and "3" plays step1, step2,
				// step3, spaced by the delay in the second argument.
				if (cmd.argCount < 3)
				{
					cmd.LogError("expected at least <prefix>,<offset>,<firstsuffix>, got [" + cmd.argChunk + "]");
					break;
				}

				string strPrefix = cmd.StrArg(0);
				float flDelay = cmd.GArg(1);

				var listAry = new List<string>();

				for (int i = 2; i < cmd.argCount; i++)
				{
					var ary = cmd.StrArg(i).Split(' ');
					for (int j = 0; j < ary.Length; j++)
					{
						listAry.Add(strPrefix + ary[j]);
					}
				}

				bool fPopup = false;

				// menu sounds:
				//   if we're in goto popup or whatever, play sounds non positionally
				// note that the menu state can play sound commands, so, no need to check to start
				if (fPopupSound)
				{
					fPopup = true;
				}

				SoundPlayer.instance.PlaySoundSequence(listAry, flDelay, fPopup);
			}
			break;

		case MCommand.Op.PLAYEREXPRESSION:
			{
				if (PlayerController.instance == null)
				{
					LogError("Command [" + cmd + "] expects a current PlayerController, but there isn't one!");
					break;
				}

				// Exactly two arguments are required: the expression name, and a duration read
				// through DtArg.
				if (cmd.argCount != 2)
				{
					LogError("Comand [" + cmd + "] has " + cmd.argCount + (cmd.argCount < 2 ? " argument" : " arguments") + ", should have 2.");
					break;
				}

				string strExpression = cmd.StrArg(0);
				float flSeconds = cmd.DtArg(1);

				PlayerController.instance.RequestFace(strExpression, flSeconds);
			}
			break;

		case MCommand.Op.SCREENSHAKE:
			{
				if (Waa.instance == null)
				{
					LogError("Command [" + cmd + "] requires a current WAA, but there isn't one!");
					break;
				}

				CameraShake follow = CameraShake.instance;

				if (follow == null)
				{
					LogError("Command [" + cmd + "] requires a follow camera, but there isn't one!");
					break;
				}

				// Omitted arguments default to intensity 20 and half a second. The direction is
				// matched case-insensitively after trimming; an unknown direction is logged, but
				// the shake still runs as Anywhere.
				ShakeStyle style = ShakeStyle.Anywhere;
				float flIntensity = 20f;
				float flTime = 0.5f;

				if (cmd.argCount > 0)
				{
					flIntensity = cmd.NArg(0);
				}

				if (cmd.argCount > 1)
				{
					flTime = cmd.DtArg(1);
				}

				if (cmd.argCount > 2)
				{
					string strParam = cmd.StrArg(2).Trim();

					switch (strParam.ToLower())
					{
					case "anywhere":
					case "any":
						break;

					case "horizontal":
					case "horiz":
						style = ShakeStyle.Horizontal;
						break;

					case "vertical":
					case "vert":
						style = ShakeStyle.Vertical;
						break;

					default:
						LogError("Command [" + cmd + "] has the 'direction' parameter [" + strParam + "], which I don't understand.");
						break;
					}
				}

				follow.Shake(flIntensity, flTime, style);
			}
			break;

		case MCommand.Op.DISABLEPLAYERINPUT:
			{
				if (cmd.argCount < 1)
				{
					LogError("Command [" + cmd + "] requires one argument, the time in milliseconds");
					break;
				}

				// Zero or negative times do nothing. Larger ones are capped at 20000 ms and passed
				// on in seconds, so 25000 logs an error and becomes 20 seconds.
				int nMilliseconds = cmd.NArg(0);

				if (nMilliseconds > 0)
				{
					if (nMilliseconds > 20000)
					{
						LogError("Command [" + cmd + "] tried to disable the player for more than the maximum allowed time (" + 20000 + " milliseconds)");
						nMilliseconds = 20000;
					}

					Controls.PushDisablePlayerKeys(nMilliseconds * 0.001f);
				}
			}
			break;

		case MCommand.Op.RESETANIMATION:
		case MCommand.Op.RESETANIMATIONS:
			{
				// More than one argument is logged, but the first is still used; only zero
				// arguments stop here.
				if (cmd.argCount != 1)
				{
					cmd.LogError("expects one argument, got [" + cmd.argChunk + "]");

					// but still play the stop animation, so if they drop a resetanimation and use a playanimation, it won't look dumb.
					if (cmd.argCount < 1)
					{
						break;
					}
				}

				if (Waa.instance == null)
				{
					cmd.LogError("needs a WAA to be loaded, but one isn't.");
					break;
				}

				string strId = cmd.StrArg(0);
				Element e = Waa.instance.ElementForId(strId);

				if (e == null)
				{
					cmd.LogError("wants element [" + strId + "], which wasn't found in the WAA.");
					break;
				}

				e.ResetAnimationState(cmd.isQueuified);
			}
			break;

		case MCommand.Op.ANIMATE:
		case MCommand.Op.ANIMATESNAP:
		case MCommand.Op.IDLE:
			{
				if (cmd.argCount < 1)
				{
					LogError("Command [" + cmd + "] requires arguments.");
					break;
				}

				// IDLE needs only the element, and its animation name stays null unless a second
				// argument is given.
				if (cmd.op != MCommand.Op.IDLE && cmd.argCount < 2)
				{
					LogError("Command [" + cmd + "] needs two arguments (an element and an animation).");
					break;
				}

				if (Waa.instance == null)
				{
					LogError("Command [" + cmd + "] needs a WAA to be loaded, but one isn't.");
					break;
				}

				string strId = cmd.StrArg(0);
				Element e = Waa.instance.ElementForId(strId);

				if (e == null)
				{
					LogError("Command [" + cmd + "] wants element [" + strId + "], which wasn't found in the WAA.");
					break;
				}

				string strAnimation = cmd.argCount < 2 ? null : cmd.StrArg(1);

				if (cmd.op == MCommand.Op.IDLE)
				{
					if (!e.FTryIdle(strAnimation))
					{
						LogError("Command [" + cmd + "] tried to idle element + [" + strId + "], but failed...somehow.");
						break;
					}
				}
				else if (!e.FTryTriggerAnimation(strAnimation, cmd.isQueuified, (cmd.op == MCommand.Op.ANIMATESNAP)))
				{
					LogError("Command [" + cmd + "] tried to run animation [" + strAnimation + "] on element [" + strId + "], but something went wrong!");
					break;
				}
			}
			break;

		case MCommand.Op.REFRESHWAA:
			{
				if (Waa.instance == null)
				{
					LogError("Command [" + cmd + "] needs a WAA to refresh, but there isn't one around...");
					break;
				}

				Waa.instance.UpdateElementsAfterScript();
			}
			break;

		case MCommand.Op.CHANGEWAAPROPERTY:
			{
				// Uses only the WAA in the top context's script-context namespace; there is no
				// fallback to the loaded WAA.
				MWaa waa = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_WAA) as MWaa;

				if (waa == null)
				{
					LogError("Command [" + cmd + "] expects a current WAA, but there isn't one!");
					break;
				}

				if (cmd.argCount < 2)
				{
					LogError("Comand [" + cmd + "] has " + cmd.argCount + " arguments, should have 2.");
					break;
				}

				string strProperty = cmd.StrArg(0);
				string strValue = cmd.StrArgRest(1);

				waa.SetString(strProperty, strValue);					
			}
			break;

		case MCommand.Op.CHANGEELEMENTPROPERTY:
			{
				// Unlike REMOVEELEMENTPROPERTY, this falls back to the loaded WAA's data when the
				// script context has no WAA.
				MWaa waa = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_WAA) as MWaa;
				if (waa == null)
				{
					if (Waa.instance != null)
					{
						waa = Waa.instance.waa;
					}

					if (waa == null)
					{
						LogError("Command [" + cmd + "] expects a loaded WAA, but there isn't one!");
						break;
					}
				}

				if (cmd.argCount < 3)
				{
					LogError("Comand [" + cmd + "] should have 3 arguments, has " + cmd.argCount + ".");
					break;
				}

				string strElement = cmd.StrArg(0);
				string strProperty = cmd.StrArg(1);
				string strValue = cmd.StrArgRest(2);

				MWaa.MElement element = waa.ElementForId(strElement);

				if (element == null)
				{
					LogError("Command [" + cmd + "] wants to change properties on element [" + strElement + "], but that element doesn't seem to be in the data!");
					break;
				}

				element.SetString(strProperty, strValue);

				// hack hack hack: if someone changes the visual appearance of the waa, touch lets us re-render.
				element.Touch();
			}
			break;

		case MCommand.Op.REMOVEELEMENTPROPERTY:
			{
				// Only the script-context WAA is used here; a loaded WAA alone is not enough.
				MWaa waa = GetNamespaceStatic(ScriptContext.KEY_SCRIPT_CONTEXT_WAA) as MWaa;
				if (waa == null)
				{
					LogError("Command [" + cmd + "] expects a loaded WAA, but there isn't one!");
					break;
				}

				if (cmd.argCount < 2)
				{
					LogError("Comand [" + cmd + "] should have 2 arguments, has " + cmd.argCount + ".");
					break;
				}

				string strElement = cmd.StrArg(0);
				string strProperty = cmd.StrArg(1);

				MWaa.MElement element = waa.ElementForId(strElement);

				if (element == null)
				{
					LogError("Command [" + cmd + "] wants to change properties on element [" + strElement + "], but that element doesn't seem to be in the data!");
					break;
				}

				element.RemoveKey(strProperty);

				// hack hack hack: if someone changes the visual appearance of the waa, touch lets us re-render.
				element.Touch();
			}
			break;

		case MCommand.Op.MOVEELEMENT:
		case MCommand.Op.TELEPORTELEMENT:
			{
				Waa waa = Waa.instance;
				if (waa == null)
				{
					LogError("Command [" + cmd + "] expects a loaded WAA, but there isn't one!");
					break;
				}

				// Takes three to five arguments: element, x, y, an optional time defaulting to
				// 100, and an optional move animation. More than five is logged, but the first
				// five are still used.
				if (cmd.argCount < 3 || cmd.argCount > 5)
				{
					LogError("Command [" + cmd + "] has " + cmd.argCount + " arguments, should have 3 to 5");
					if (cmd.argCount < 3)
					{
						break;
					}
				}

				string strElement = cmd.StrArg(0);
				Element e = waa.ElementForId(strElement);

				if (e == null)
				{
					LogError("Command [" + cmd + "] wants to move element [" + strElement + "], but that element wasn't found in the current WAA");
					break;
				}

				Vector2 v2Position;
				v2Position.x = cmd.NArg(1);
				v2Position.y = cmd.NArg(2);
				float flTime = cmd.argCount > 3 ? cmd.NArg(3) : 100f;
				string strMoveAnimation = cmd.argCount > 4 ? cmd.StrArg(4) : null;

				if (cmd.op == MCommand.Op.MOVEELEMENT)
				{
					e.MoveTo(v2Position, flTime, strMoveAnimation, cmd.isQueuified);
				}
				else
				{
					// if they specified a move animation for a teleport, that doesn't make any sense.
					if (strMoveAnimation != null)
					{
						LogError("Command [" + cmd + "] is a teleport, but specified a move animation [" + strMoveAnimation + "] that won't get used!");
					}

					e.TeleportTo(v2Position, cmd.isQueuified);
				}
			}
			break;

		case MCommand.Op.SHOWCLASSCHOOSER:
			{
				// Does nothing when there is no game instance.
				if (WestOfLoathing.instance != null)
				{
					WestOfLoathing.instance.ShowClassChooser();
				}
			}
			break;

		case MCommand.Op.NPCSTORE:
			{
				WestOfLoathing.instance.PushStateByName("store");
			}
			break;

		case MCommand.Op.TELEPORTPLAYER:
			{
				if (cmd.argCount < 2)
				{
					LogError("Command [" + cmd + "] expects at least (x,y) as arguments, got " + cmd.argCount + " arguments.");
					break;
				}

				// Grid x maps straight to world x, and grid y to world z times 1.5, with world y
				// pinned to 0. For example, (4, 2) puts the player at (4, 0, 3).
				Vector3 v3PlayerPosition;
				v3PlayerPosition.x = cmd.NArg(0);
				v3PlayerPosition.y = 0;
				v3PlayerPosition.z = cmd.NArg(1)*1.5f;

				PlayerController.instance.transform.position = v3PlayerPosition;

				int nFacing = 1;
				if (cmd.argCount > 2)
				{
					nFacing = cmd.NArg(2);
				}

				// Only a facing of 0 turns left; the default 1, and any other value, faces right.
				if (nFacing == 0)
				{
					PlayerController.instance.FaceLeft();
				}
				else
				{
					PlayerController.instance.FaceRight();
				}
			}
			break;

		case MCommand.Op.INITFIGHT:
			{
				// This default combat WAA id is also used when the requested id is missing from
				// the model data.
				string strWaa = "c_desert";

				if (cmd.argCount > 0)
				{
					string strWaaTemp = cmd.StrArg(0);
					if (ModelManager.GetWaa(strWaaTemp) != null)
					{
						strWaa = strWaaTemp;
					}
					else
					{
						LogError("Command [" + cmd + "] asked for WAA [" + strWaaTemp + "], which wasn't found in the data. The default combat waa will be used instead.");
					}
				}

				CombatManager.InitFight(strWaa);

				// set up the default goto endings
				CombatManager.SetWinScript(scriptContext.id, "win");
				CombatManager.SetLoseScript(scriptContext.id, "lose");
				CombatManager.SetRunawayScript(scriptContext.id, "runaway");
			}
			break;

		case MCommand.Op.WINFIGHT:
			{
				if (cmd.argCount < 1)
				{
					LogError("Command [" + cmd + "] expects 1 argument, the name of a script label.");
					break;
				}

				string strScript = cmd.StrArg(0);
				string strState = null;

				// A label that names a state in the running script becomes that state of the
				// current script; otherwise the argument is taken as a script id with no state.
				// "victory", present in the script, gives (current id, "victory").
				if (scriptContext != null && scriptContext.FHasState(strScript))
				{
					strState = strScript;
					strScript = scriptContext.id;
				}

				CombatManager.SetWinScript(strScript, strState);
			}
			break;

		case MCommand.Op.LOSEFIGHT:
			{
				if (cmd.argCount < 1)
				{
					LogError("Command [" + cmd + "] expects 1 argument, the name of a script label.");
					break;
				}

				string strScript = cmd.StrArg(0);
				string strState = null;

				// Same label-or-script rule as WINFIGHT.
				if (scriptContext != null && scriptContext.FHasState(strScript))
				{
					strState = strScript;
					strScript = scriptContext.id;
				}

				CombatManager.SetLoseScript(strScript, strState);
			}
			break;

		case MCommand.Op.RUNAWAYFIGHT:
			{
				if (cmd.argCount < 1)
				{
					LogError("Command [" + cmd + "] expects 1 argument, the name of a script label.");
					break;
				}

				string strScript = cmd.StrArg(0);
				string strState = null;

				// Same label-or-script rule as WINFIGHT.
				if (scriptContext != null && scriptContext.FHasState(strScript))
				{
					strState = strScript;
					strScript = scriptContext.id;
				}

				CombatManager.SetRunawayScript(strScript, strState);
			}
			break;

		case MCommand.Op.ADDCOMBATANT:
			{
				// Extra arguments are logged and ignored, and fewer than two stop here; the first
				// argument is read as a number, the second as text.
				if (cmd.argCount != 2)
				{
					LogError("Command [" + cmd + "] expects 2 arguments, got (" + cmd.argCount + ")");
					if (cmd.argCount < 2)
					{
						break;
					}
				}

				int nColumn = cmd.NArg(0);
				CombatManager.AddCombatant(cmd.StrArg(1), nColumn);
			}
			break;

		case MCommand.Op.ADDCOMBATANTPROPERTY:
			{
				// The first argument is the same grid position number that "actor:" keys use in
				// ResolveContext; extra arguments are logged and ignored.
				if (cmd.argCount != 3)
				{
					LogError("Command [" + cmd + "] expects 3 arguments, got " + cmd.argCount);
					if (cmd.argCount < 3)
					{
						break;
					}
				}

				int nGridPosition = cmd.NArg(0);
				string strProp = cmd.StrArg(1);
				string strValue = cmd.StrArg(2);

				CombatManager.AddCombatantProperty(nGridPosition, strProp, strValue);
			}
			break;

		case MCommand.Op.REMOVECOMBATANTPROPERTY:
			{
				// Same argument rule as ADDCOMBATANTPROPERTY, without the value.
				if (cmd.argCount != 2)
				{
					LogError("Command [" + cmd + "] expects 2 arguments, got " + cmd.argCount);
					if (cmd.argCount < 2)
					{
						break;
					}
				}

				int nGridPosition = cmd.NArg(0);
				string strProp = cmd.StrArg(1);

				CombatManager.RemoveCombatantProperty(nGridPosition, strProp);
			}
			break;

		case MCommand.Op.REMOVECOMBATANT:
			{
				if (cmd.argCount != 1)
				{
					LogError("Command [" + cmd + "] expects 1 argument, got " + cmd.argCount + ".");
					if (cmd.argCount < 1)
					{
						break;
					}
				}

				CombatManager.RemoveCombatant(cmd.StrArg(0));
			}
			break;

		case MCommand.Op.WINSOUND:
			{
				if (cmd.argCount < 1)
				{
					LogError("Command [" + cmd + "] expects one argument, the name of a sound.");
					break;
				}

				CombatManager.SetWinSound(cmd.StrArg(0));
			}
			break;

		case MCommand.Op.LOSESOUND:
			{
				if (cmd.argCount < 1)
				{
					LogError("Command [" + cmd + "] expects one argument, the name of a sound.");
					break;
				}

				CombatManager.SetLoseSound(cmd.StrArg(0));
			}
			break;

		case MCommand.Op.STARTFIGHT:
			{
				CombatManager.StartFight();
			}
			break;

		case MCommand.Op.QUEUE:
		case MCommand.Op.ASIDE:
			{
				// for the "aside" command we need a fresh new context; "queue" keeps this one.
				MEvalContext ectxNew = (cmd.op == MCommand.Op.ASIDE ? CloneAside() : this);

				// A positive delay goes first as a wait command built on DELAY, so the block's
				// commands run after it.
				if (cmd.argCount > 0 && cmd.DtArg(0) > 0)
				{
					MCommand cmdWait = new MCommand(MCommand.Op.DELAY);
					cmdWait.AddArg(cmd.StrArg(0));

					ScriptQueue.StartOrAppendQueue(cmdWait, ectxNew);
				}

				// Each block command is queuified and appended in order to the same target
				// context, after the optional delay, so they run in sequence.
				int nBlockSize = cmd.blockSize;

				// A block size of zero or less queues nothing beyond the optional delay.
				if (nBlockSize > 0)
				{
					for (int i = 0; i < nBlockSize; i++)
					{
						ScriptQueue.StartOrAppendQueue(cmd.CmdBlock(i).CmdQueuify(), ectxNew);
					}
				}
			}
			break;

		case MCommand.Op.CLOSEPOPUP:
			Popup.CloseAnyPopup();
			break;

		case MCommand.Op.PARTICLEBURSTWAA:
			{
				if (cmd.argCount < 2)
				{
					LogError("command [" + cmd + "]: needs at least two arguments (element, emitter), but got " + cmd.argChunk);
					break;
				}

				if (Waa.instance == null)
				{
					LogError("command [" + cmd + "]: there's no WAA instance around for to show these particles on.");
					break;
				}

				string strId = cmd.StrArg(0);
				Element element = Waa.instance.ElementForId(strId);

				if (element == null)
				{
					LogError("command [" + cmd + "]: element [" + strId + "] doesn't seem to be in the WAA.");
					break;
				}

				string strKey = cmd.StrArg(1);
				string strEmitter = cmd.StrArgRest(1);

				element.AddParticleEmitter(strKey, strEmitter, true);
			}
			break;

		case MCommand.Op.RIPPLE:
			{
				if (cmd.argCount < 2)
				{
					LogError("command [" + cmd + "]: needs at least two arguments (element, ripplename), but got " + cmd.argChunk);
					break;
				}

				if (Waa.instance == null)
				{
					LogError("command [" + cmd + "]: there's no WAA instance around to find the element for that ripple");
					break;
				}

				string strId = cmd.StrArg(0);
				Element element = Waa.instance.ElementForId(strId);

				if (element == null)
				{
					LogError("command [" + cmd + "]: element [" + strId + "] doesn't seem to be in the WAA.");
					break;
				}

				// Optional offsets are added in the element's local space, starting from its
				// sprite centre. TransformPoint then turns the point into world space for the
				// ripple.
				Vector3 v3Position = element.centerSprite;
				string strRipple = cmd.StrArg(1);

				if (cmd.argCount > 2)
				{
					v3Position.x += cmd.NArg(2);
				}

				if (cmd.argCount > 3)
				{
					v3Position.y += cmd.NArg(3);
				}

				if (cmd.argCount > 4)
				{
					v3Position.z += cmd.NArg(4);
				}

				v3Position = element.transform.TransformPoint(v3Position);

				Ripple.instance.Trigger(v3Position, strRipple);
			}
			break;

		case MCommand.Op.ADDELEMENTPROP:
			{
				if (cmd.argCount < 3)
				{
					LogError("command [" + cmd + "] expects (element, keyname, prefab), but got [" + cmd.argChunk + "].");
					break;
				}

				string strElementId = cmd.StrArg(0);
				string strKey = cmd.StrArg(1);
				string strPrefab = cmd.StrArgRest(2);

				Element element = Waa.instance.ElementForId(strElementId);

				if (element == null)
				{
					LogError("command [" + cmd + "]: requested element [" + strElementId + "] wasn't found!");
					break;
				}

				if (!element.condition)
				{
					// element isn't visible, skip it quietly
					break;
				}

				element.AddProp(strKey, strPrefab);
			}
			break;

		case MCommand.Op.ADDELEMENTDECAL:
			{
				if (cmd.argCount < 3)
				{
					LogError("command [" + cmd + "] expects at least (element, keyname, spritename), got [" + cmd.argChunk + "]");

					break;
				}

				string strId = cmd.StrArg(0);
				Element element = Waa.instance.ElementForId(strId);

				if (element == null)
				{
					LogError("command [" + cmd + "]: requested element [" + strId + "] wasn't found!");
					break;
				}

				if (!element.condition)
				{
					// element isn't visible, skip it quietly
					break;
				}

				string strKey = cmd.StrArg(1);
				string strSprite = cmd.StrArgRest(2);

				element.AddDecal(strKey, strSprite);
			}
			break;

		case MCommand.Op.REMOVEELEMENTPROP:
		case MCommand.Op.REMOVEELEMENTDECAL:
			{
				if (cmd.argCount < 2)
				{
					LogError("command [" + cmd + "] expects (element, keyname), got [" + cmd.argChunk + "].");
					break;
				}

				string strId = cmd.StrArg(0);
				Element element = Waa.instance.ElementForId(strId);

				if (element == null)
				{
					LogError("command [" + cmd + "]: requested element [" + strId + "] wasn't found!");
					break;
				}

				string strKey = cmd.StrArg(1);
				// Props and decals are both removed by key through the same RemoveProp call.
				element.RemoveProp(strKey);
			}
			break;

		case MCommand.Op.WAA:
		case MCommand.Op.WAAFORCE:
			{
				// A wrong argument count or an unknown WAA id is only logged, and the teleport is
				// still attempted. With three arguments, the second and third are grid x and y.
				if (cmd.argCount != 1 && cmd.argCount != 3)
				{
					cmd.LogError("has arguments [" + cmd.argChunk + "], should be [<waaid>] or [<waaid>, <x>, <y>]");
				}

				string strId = cmd.StrArg(0);
				if (!ModelManager.Instance.waas.ContainsKey(strId))
				{
					cmd.LogError("waaid [" + strId + "] wasn't found!");
				}

				if (cmd.argCount != 3)
				{
					Waa.TeleportToWaa(strId, true);
				}
				else
				{
					int nGridX = cmd.NArg(1);
					int nGridY = cmd.NArg(2);

					Waa.TeleportWithPoint(strId, nGridX, nGridY, true);
				}

				// The force flag is set after the teleport request has been made.
				if (cmd.op == MCommand.Op.WAAFORCE)
				{
					Waa.ForceNextTeleport();
				}
			}
			break;

		case MCommand.Op.SPEECHBUBBLE:
		case MCommand.Op.THOUGHTBUBBLE:
			{
				// [<from element>, [<x>, <y>]], "say"

				string strSay = cmd.StrArgSay(null);

				// Bubbles are skipped without logging when there is no text, no element argument,
				// or no such element.
				if (cmd.argCount < 1 || string.IsNullOrEmpty(strSay))
				{
					break;
				}

				string strId = cmd.StrArg(0);

				Element element = Waa.instance.ElementForId(strId);

				if (element == null)
				{
					break;
				}

				Transform t = element.positionTransform;
				// Offsets default to 0 and the timeout to 2 seconds; the offset is passed to
				// Trigger together with the element's position transform.
				int nG2PlayerOffsetX = (cmd.argCount > 1) ? cmd.NArg(1) : 0;
				int nG2PlayerOffsetY = (cmd.argCount > 2) ? cmd.NArg(2) : 0;
				float flTimeout = (cmd.argCount > 3) ? cmd.DtArg(3) : 2.0f;

				CombatSpeechBubble speechBubble = Object.Instantiate<CombatSpeechBubble>(cmd.op == MCommand.Op.SPEECHBUBBLE ? WestOfLoathing.instance.speechBubblePrefab : WestOfLoathing.instance.thoughtBubblePrefab);
				speechBubble.timeout = flTimeout;
				speechBubble.Trigger(t, strSay, new Vector3(nG2PlayerOffsetX, nG2PlayerOffsetY, 0));
			}
			break;

		case MCommand.Op.PUSHRANDOM:
		case MCommand.Op.POPRANDOM:
		case MCommand.Op.CLEARRANDOM:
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
		case MCommand.Op.POPTEXT:
		case MCommand.Op.MAPUNLOCK:
		case MCommand.Op.ADDJOURNAL:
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
		case MCommand.Op.LOOPOVERTARGETS:
		case MCommand.Op.PARTICLEBURST:
		case MCommand.Op.SWAPSPRITE:
		case MCommand.Op.SWAMPSPRITE:
		case MCommand.Op.ADDACTORPROP:
		case MCommand.Op.REMOVEACTORPROP:
		case MCommand.Op.SETCURRENTACTOR:
			// on purpose: handled elsewhere
			break;
		}
	}

	// the data part of our evaluation context.  this is always in the environment stack, but we
	// can choose not to use it when figuring out property accesses (for purposes other than
	// queuification).
	MData m_dataContext;

	// other namespaces we'll look in before using the data context.
	Dictionary<string, MData> m_mpStrNamespaceData;
}
