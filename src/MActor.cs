/*
 * Models a game actor as an MData record whose typed properties read and write keys in its data
 * dictionary, using fixed defaults and no warning when a key is missing. CreateInstance looks up a
 * template in ModelManager, clones it and stamps a per-instance actorid. When isPlayer is set,
 * string, int and key lookups that miss in the actor's own data fall back to MPlayer.instance, so
 * player-wide values show through on the player's actor. isPlayer lives in a field rather than in
 * the data, so a clone always starts with it false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class MActor : MData {
	public MActor(string id, Dictionary<string, string> data)
		: base(MData.Category.ACTOR, id, data) {
	}

	public static MActor	CreateInstance(string strName) {
		MActor	mactorTemplate = ModelManager.GetActor(strName);
		if (mactorTemplate == null) {
			return	null;
		}

		MActor	actorInstance = mactorTemplate.Clone();
		// Gives each clone of the same template its own id of name plus hash code, for example
		// "goblin_12345".
		actorInstance.SetString(MActor.ACTORID_KEY, string.Format("{0}_{1}", actorInstance.name, actorInstance.GetHashCode()));
		return	actorInstance;
	}

	public MActor	Clone() {
		// Builds a new actor from the same id and a cloned data dictionary; isPlayer is not passed
		// on.
		return new MActor(id, data.Clone());
	}

	public const string ACTORID_KEY = "actorid";
	public string	actorid {
		get {
			return GetString(ACTORID_KEY);
		}
	}

	//start derived properties
	public bool	isPlayer {
		get; set;
	}

	public bool	isPlayerControlled {
		get {
			return GetBool("playercontrolled", false, false);
		}
	}

	public bool	isAnimate {
		get {
			return GetBool("animate", false, false);
		}
	}

	public bool	isCover {
		get {
			return GetBool("cover", false, false);
		}
	}

	public bool	isCorpse {
		get {
			return GetBool("corpse", false, false);
		}
		set {
			SetBool("corpse", value);
		}
	}

	public int	hp {
		get {
			return GetInt("hp", 0, false);
		}
		set {
			SetInt("hp", value);
		}
	}

	public int	maxhp {
		get {
			return GetInt("maxhp", 0, false);
		}
		set {
			SetInt("maxhp", value);
		}
	}

	public int	ap {
		get {
			return GetInt("ap", 0, false);
		}
		set {
			SetInt("ap", value);
		}
	}

	/// <summary>
	/// maxap and the three stats below default to 1 when the key is missing, while hp, maxhp, ap
	/// and speed default to 0.
	/// </summary>
	public int	maxap {
		get {
			return GetInt("maxap", 1, false);
		}
		set {
			SetInt("maxap", value);
		}
	}

	public int	muscle {
		get {
			return GetInt("muscle", 1, false);
		}
		set {
			SetInt("muscle", value);
		}
	}

	public int	mysticality {
		get {
			return GetInt("mysticality", 1, false);
		}
		set {
			SetInt("mysticality", value);
		}
	}

	public int	moxie {
		get {
			return GetInt("moxie", 1, false);
		}
		set {
			SetInt("moxie", value);
		}
	}

	public int	speed {
		get {
			return GetInt("speed", 0, false);
		}
	}

	public string	initscript {
		get {
			return GetString("initscript", null, false);
		}
	}

	//end derived properties


	public const string PREFIX_PREVIOUS_ACTION_TARGET_KEY = "lasttarget_";
	/// <summary>
	/// Targets are stored per action under the prefix plus the action id, so "punch" uses
	/// "lasttarget_punch"; -1 means none has been recorded.
	/// </summary>
	public int	GetPreviousTarget(string actionid) {
		return GetInt(PREFIX_PREVIOUS_ACTION_TARGET_KEY + actionid, -1, false);
	}

	public void	SetPreviousTarget(string actionid, int gridpos) {
		SetInt(PREFIX_PREVIOUS_ACTION_TARGET_KEY + actionid, gridpos);
	}



	/// <summary>
	/// For the player actor, resolution goes through MPlayer; if it lands on the player object
	/// itself, this actor is returned in its place.
	/// </summary>
	override public MData	ResolveSubData(string strKey, out string strKeyOut) {
		if (!this.isPlayer) {
			return	base.ResolveSubData(strKey, out strKeyOut);
		}

		//fallback. it might be player
		MData	mdata = MPlayer.instance.ResolveSubData(strKey, out strKeyOut);
		if (mdata == MPlayer.instance) {
			return	this;
		}
		else {
			return	mdata;
		}
	}

	override public bool		HasKey(string strKey) {
		if (base.HasKey(strKey)) {
			return true;
		}

		if (this.isPlayer) {
			if (MPlayer.instance.HasKey(strKey)) {
				return	true;
			}
		}

		return	false;
	}

	override public string	GetString(string strKey, string strDef = null, bool fWarnIfMissing = true) {
		if (!this.isPlayer) {
			return	base.GetString(strKey, strDef, fWarnIfMissing);
		}

		// The actor's own value is read silently first, and only the player lookup uses the
		// caller's default and warning flag.
		string	str = base.GetString(strKey, null, false);
		if (str != null) {
			return	str;
		}

		return	MPlayer.instance.GetString(strKey, strDef, fWarnIfMissing);
	}

	override public int	GetInt(string strKey, int nDef = 0, bool fWarnIfMissing = true) {
		if (!this.isPlayer) {
			return	base.GetInt(strKey, nDef, fWarnIfMissing);
		}

		// Int32.MinValue marks a missing key, so a stored value of exactly Int32.MinValue also
		// falls through to the player.
		int	n = base.GetInt(strKey, Int32.MinValue, false);
		if (n != Int32.MinValue) {
			return	n;
		}

		return	MPlayer.instance.GetInt(strKey, nDef, fWarnIfMissing);
	}
}
