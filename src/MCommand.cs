using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class MCommand
{
	public enum Op : byte
	{
		NOP,		// [NOP]
		INVALID,	// [whatever a person typed that isn't a valid op]

		LOG,		// [log(<string>)] (Note: SAY is the standard-command for putting text on the screen)
		TRACKING,	// [tracking(label[,count])] Note: Analytics -- bumps this variable up by one (one is the default-count)
					//				 (This lets us see how many people actually DO a given thing)

		STOP,		// STOP processing the current queue, but keep it around for later (don't throw it away)
		EXIT,		// [exit([arg])] stops processing, arg is a string that gets stored for the caller
		GOTO,		// [goto(<stateName>)] jump to the set of commands in state "<stateName>"
		RUNSCRIPT,	// [runscript(<scriptname>)] Run the script named "<scriptname>"

		IF,				// [if(expression)], where an expression is something like "sizeof(item)" or "size(component)-1"
		NOGUTTERS,		// The next state-file should be displayed without "gutters" on the left and right
		ELSE,			// [else]

		// Dialog options
		CLOSEPOPUP,		// [closepopup()] -- close the dialog, cancel any menu or prompt, etc
		OPTION,			// [option(label, enabled)], where label is a string and enabled is an optional expression or 1 by default
		SAYOPTION,		// [sayoption(label, enabled)], where label is a string and enabled is an optional expression or 1 by default
		GREYOPTION,		// gray-out a given dialog option (enabled=0 also does this, as does just not declaring one)
		GRAYOPTION,		// gray-out a given dialog option (enabled=0 also does this, as does just not declaring one)
		GREYSAYOPTION,	// variant of SAYOPTION that greys the dialog option
		GRAYSAYOPTION,	// variant of SAYOPTION that greys the dialog option
		ANYKEYOPTION,	// [anykeyoption(label,target)], where label is a string and target is the state to switch to when the user presses a key
						// Anykeyoptions are always greyed-out in the dialog. Is similar to an OPTION, in that it gets added to the menu, but is greyed
						// out, and turns into a GOTO(target) as soon as anything is pressed

		SAY,			// Acceptable forms:	say(string)				// Just say a thing
												// say(pic,string)			// Say a thing, accompanied by a picture on the LEFT side of the dialog box (non-persistent)
												// say(pic,portrait,string)	// Say a thing, with a picture and a portrait (both of which
												//							   // are persistent--persist until changed, and appear on a dialog-specific basis)

		SAYCENTER,		// similar to SAY, but centers the string you're saying
		SAYCENTERED,	// variant of SAYCENTER
		SAYCOLUMN,		// like SAY, but says at a specific column, for drawing a face
		SAYCOLUMNS,		// variant of SAYCOLUMN
		LEFTSAY,		// Like SAY, but ensures the picture is on the left.
		RIGHTSAY,		// Like LEFTSAY, but forces the portrait to the right.
		SAYLEFT,		// variant of LEFTSAY because the names are kind of interchangeable
		SAYRIGHT,		// variant of RIGHTSAY because the names are kind of interchangeable
		LEFTSPEAK,		// variant of LEFTSAY because the names are kind of interchangeable
		RIGHTSPEAK,		// variant of RIGHTSAY because the names are kind of interchangeable
		SPEAKLEFT,		// variant of LEFTSAY because the names are kind of interchangeable
		SPEAKRIGHT,		// variant of RIGHTSAY because the names are kind of interchangeable

		PICTURE,		// set picture to the named picture
		LEFTPICTURE,	// variant of PICTURE that explicitly sets it on the left
		RIGHTPICTURE,	// variant of PICTURE that explicitly sets it on the right
		PICTURELEFT,	// duplicates LEFTPICTURE
		PICTURERIGHT,	// duplicates RIGHTPICTURE

		LEFTPORTRAIT,	// set the portrait to the named picture
		RIGHTPORTRAIT,	// set the portrait to the named picture, and put it on the right side

		CLEAR,		// Clear what's been said on-screen
		CLS,		// Variant of CLEAR
		PROMPT,		// [prompt(title, message, fCancellable), state] Displays a dialog-box prompt, waits for a YES or NO response,
					// then stores the result in "promptvalue" as "yes" or "no", and dialog-transitions to |state|
		PROMPTDIALS,// [promptdials(count,statePrefix)] Does a bunch of prompted GOTOs for states starting with the name of statePrefix,
					// the answer is stored in dialvalue.

		DELFLAG,	// [delflag(<flagName>)], removes the flag entirely from the game-state.
		ADDFLAG,	// [addflag(<flagName>,<newValue>)], sets <flagname> to <newValue>.
		INCFLAG,	// [incflag(<flagName>,<newValue>)], INCREMENTS <flagname> by <newValue>.
		DELDAILYFLAG,	// [deldailyflag(<flagName>)], removes the flag entirely from the game-state.
		ADDDAILYFLAG,	// [adddailyflag(<flagName>,<newValue>)], sets <flagname> to <newValue>.
		INCDAILYFLAG,	// [incdailyflag(<flagName>,<newValue>)], INCREMENTS <flagname> by <newValue>.
		DELPERMAFLAG,	// [delpermaflag(<flagName>)], removes the flag entirely from the game-state.
		ADDPERMAFLAG,	// [addpermaflag(<flagName>,<newValue>)], sets <flagname> to <newValue>.
		INCPERMAFLAG,	// [incpermaflag(<flagName>,<newValue>)], INCREMENTS <flagname> by <newValue>.

		GIVEACHIEVEMENT, // [giveachievement(<name>)]  Gives an achievement

		ADDEFFECT,	// [addeffect(<effectID>)]  Adds an effect (buff/status effect) to the player
		REMOVEEFFECT,	// [removeeffect(<effectID>)]   Removes an effect from the player
		REMOVEDAILYFLAGS, // [removedailyflags] removes all daily flags from the player
		REMOVEALLEFFECTS, // [removealleffects] removes all effects from the player

		ADDSTATE,	// [addstate(prefix.flag,newvalue)] Sets a flag in the player's dialog state
		INCSTATE,	// [incstate(prefix.flag,newvalue)] adds to a flag in the player's dialog state, just like a behavior flag.

		ADDITEM,	// [additem(itemName[,count[, equip]])]
		REMOVEITEM, // [removeitem(<itemname>[,count])]
		ADDPROPERTY,// [addproperty(<propName>[,<propValue>])], sets <propName> to be <propValue>, where <propName> is something like <item>.equipped

		ADDSKILL,	// [addskill(<skillname>[,<level>])], if the level is unspecified the skill gets level 1
		LEVELSKILL,	// plugin-specific (not meant for scripts)
		PROGRESSSKILL, // plugin-specific (not meant for scripts)
		REMOVESKILL,// [removeskill(<skillname>)]

		ADDXP,		// [addxp(<xpvalue>)],		gives the player <xpvalue> experience points.
		ADDMUSXP,	// Variant of ADDXP
		ADDMYSXP,	// Variant of ADDXP
		ADDMYSTXP,	// Variant of ADDXP
		ADDMOXXP,	// Variant of ADDXP

		ADDMEAT,	// [addmeat(<value>)]		adds (or removes if <value> is negative) meat from the player.

		CONSUME,	// [consume([source])]
		MARKUSED,	// [markused(component[,count)] counts the component as having been used. COUNT's default is 1.

		ANIMATE,	// [animate(unitName,animName[,wait])] Plays the named animation on the given unit, where unitName is one of either:
					// MAINACTOR, TARGETACTOR, ACTIONSPACE, ACTIONSOURCE, *, NODENAME
		ANIMATESNAP,// [animatesnap(unitName,animName,frame#)] Same as above essentially, but doesn't blend in-and-out with a stationary frame
		IDLE,		// [idle(unitName,isLocked)] Makes the node named unitName idle. "isLocked" is a boolean that will
					// result in the idle animation not kicking in ever.
		RESETANIMATION,  // [resetanimation(unitName)] Cancels all animation from the named unit.
		RESETANIMATIONS, // variant of RESETANIMATION

		SOUND,		// [sound(file[,loop[,vol]])]	plays the desired sound file
		PLAYSOUND,	// [playsound(file samevol playrate)] plays a sound on the player's unit
		PLAYSOUNDLOCAL, // [playsound(file samevol playrate)] plays a sound on the current unit (ActionSpace)

		PLAYSOUNDS,	// [playsounds(name,...)] Plays each of these sounds sequentially.

		PLAYEREXPRESSION, // [playerexpression(exp, ?duration)] Changes the player's facial expression

		SCREENSHAKE, // [screenshake(duration, decay, mag)] Shakes the screen based on the duration/decay/mag

		DISABLEPLAYERINPUT, // [disableplayerinput(sound)] Prevents players from submitting choices or interacting with the game until the specified
							// sound has completed, then re-enables input automatically

		REFRESHWAA,			// [refreshwaa()] Attempts to rebuild the current WAA

		CHANGEWAAPROPERTY,	// [changewaaproperty(name, property, value)] changes the given property for the current waa to the given value.
		
		CHANGEELEMENTPROPERTY,	// [changeelementproperty(waaname, elementname, property, value)] sets the script property named for all of the
								// given named elements of the given waa.
		REMOVEELEMENTPROPERTY,	// [removeelementproperty(waaname, elementname propname)] removes the named script property from the named element

		PUSHRANDOM,			// [pushrandom(v0[,v1[,v2[...]]]) Adds the given set of values to a random-values stack for use with poprandom()
		POPRANDOM,			// [poprandom()] Selects and removes a value from the pushrandom stack
		CLEARRANDOM,		// [clearrandom()] clears the random pushstack

		MOVEELEMENT,		// [moveelement(name,x,y,count,space)] Moves a given element on the map

		TELEPORTELEMENT,	// [teleportelement(name, space, x,y)] Like move-element, but warps to the given space

		INITFIGHT,	// [initfight]	plugin-specific (not meant for scripts) sets up actors for a fight
		WINFIGHT,	// plugin-specific (not meant for scripts)
		LOSEFIGHT,	// plugin-specific (not meant for scripts)
		RUNAWAYFIGHT,// plugin-specific (not meant for scripts)

		ADDCOMBATANT, //[addcombatant(actor, properties)] Adds the given actor to the combat fight.
		ADDCOMBATANTPROPERTY, // [addcombatantproperty(actor, prop, value)] adds the given property and value to the actor on the combat fight.
		REMOVECOMBATANTPROPERTY, // [removecombatantproperty(actor, prop)] removes the given property on the actor on the combat fight.
		REMOVECOMBATANT, // [removecombatant(actor)] removes the actor from the fight
		STARTFIGHT,	// plugin-specific (not meant for scripts)

		CONTINUETURN, // plugin-specific, [continueturn] signifies the turn is not over yet and may continue
		ENDTURN,		// plugin-specific, [endturn] signifies the turn is over
		DISABLESKILL, // [disableskill(skillname, ?fxname)] disables the given skill on the target
		SUPERDISABLESKILL, // [superdisableskill(skillname, ?fxname)] disables the given skill on the target
		TARGET,			// [target(selector)] Sets the targeted actor for the current move to the specified selector
		TARGETFRIENDLY,	// [targetfriendly(selector)] Sets the targeted actor for the current move to the specified selector, where that selector is a friendly target slot
		DAMAGETARGET,	// [damagetarget(amount[,skillname,?effectsuffix])] applies the given amount of damage to the target
		DAMAGESELF,	// [damageself(amount[,skillname,?effectsuffix])] applies the given amount of damage to the caster.
		ADDACTOR,	// [addactor(actorname, ?space)] adds the actor named to the party
		REPLACEME,		// [replaceme(templatename)] rebuilds the current actor from the named template
		POPTEXT,		// [poptext(actorselector,text)] pops text above the actor specified by selector
		SPEECHBUBBLE,	// [speechbubble(actor,text[,duration])] pops a speech bubble above the given actor saying the given text
		THOUGHTBUBBLE,	// [thoughtbubble(actor,text[,duration])] same as speechbubble, but with a thought balloon

		WAA,		// [waa(waaname,...)] Plays the given WAA.
		WAAFORCE,	// plugin-specific (not meant for scripts) same as WAA except FORCES the mainactor to attack

		SHOWCLASSCHOOSER, // shows the class chooser UI.

		MAPUNLOCK,	// MAPUNLOCK(unlockFlag) unlocks a map location
		ADDJOURNAL,	// ADDJOURNAL(entryID) makes an entry show up in the Journal, stored as permaflag journal_<id>

		NPCSTORE,	// [npcstore(storename,?creditPercentage,?sellPercentage)] brings up the given store
		ADDNPCSTOREITEM, // [addnpcstoreitem(storename, itemName, stocklevel, ?value)] adds the given item + stocklevel onto the given store
		REMOVENPCSTOREITEM, // [removenpcstoreitem(storename, itemName, stocklevel)] removes the given item + stocklevel from the given store

		TELEPORTPLAYER, // [teleportplayer(regionname, cellx, celly)] teleports the player to the given place

		QUEUE,		// [queue{ cmd; cmd; ... }]	queues its sub-commands for delayed processing.
		DELAY,		// plugin-specific, [delay(duration)]
		ASIDE,		// [aside{ cmd; cmd; ... }]  same as queue, but doesn't alter the current move-target

		FIREPROJECTILE, // [fireprojectile(waaname)] fires the projectile from the given WAA

		MOVETO,		// [moveto(x, y, ?space)] Sets the named unit/actor to move to the proposed coordinate
		MOVETOTARGET,	// [movetotarget(unit)] Sets the given actor to moveto the current actor's target
		MOVETOSPACE,	// [movetospace(unit,space,cellx,celly)] Sets the given actor to move to the given space on the current map

		MOVEHOME,	// [movehome()] shortcut for resetting the unit to its original position
		TELEPORTTO,	// [teleportto(x, y, ?space)] Sets the named unit/actor to immediately jump to the proposed coordinate
		TELEPORTTOTARGET, // [teleporttotarget(unit)] teleports the given unit to the current actor's target
		TELEPORTTOSPACE, // [teleporttospace(unit,space,cellx,celly)] Teleports the named unit to the given map-space.
		TELEPORTHOME,// [teleporthome()] shortcut for resetting the unit to its original position

		LOOPOVERTARGETS, // -- useful for waas that target ALL enemies, for instance, AOE damage

		PARTICLEBURST,		// [particleburst(particlesystem,?target,?offset.xyz)]	
		PARTICLEBURSTWAA,	// [particleburstwaa(particlesystem,parameterstring,?target,?offset.xyz)]

		RIPPLE,		// [ripple(name, centersource,?endoffset , duration, ?radius, ?amplitude, ?rate)]

		SWAPSPRITE,	// [swapsprite(node,sprite,?asset,?margin)] changes the given pic to the given sprite. If asset is provided, sprite is its index. 
		SWAMPSPRITE,// [swampsprite(node,sprite)] variant of SWAPSPRITE

		ADDACTORPROP,// [addactorprop(actor,listprop,listvalue)] - Adds a behavior list element of type prop with value "listvalue"
		REMOVEACTORPROP,// [removeactorprop(actor,listprop)] - removes from behavior list property the element named "listprop" (with whatever listvalue if any)

		SETCURRENTACTOR, // [setcurrentactor(actor)] -- operate on a different node/actor other than the main one.

		ADDELEMENTPROP,// [addelementprop(actor,listprop,listvalue,offset,duration,appendorreplace)] - Adds a behavior list element of type prop with value "listvalue"
		ADDELEMENTDECAL,// [addelementdecal(actor,listprop,path,offset,duration,appendorreplace)] - Adds a behavior list element of type prop with actor pic "path"
		REMOVEELEMENTPROP,// [removeelementprop(actor,listprop)] - removes from behavior list property the element named "listprop" (with whatever listvalue if any)
		REMOVEELEMENTDECAL,// [removeelementdecal(actor,decalpath)]
		WINSOUND,	// [winsound(name)] Defines the sound play when you win a fight or other situation like that
		LOSESOUND,	// [losesound(name)] Defines the sound played when you lose a fight or other situation

		STATESHARE,	// [stateshare(source,prefix,dest)]
		MOVEP, MOVEPTOTARGET, MOVEPBYAREACIRCLE, MOVEPBYAREARECT, MOVEPHOME, ANIMATEP, ANIMATEELEMENT,	// named by ScriptQueue only; no handler runs them
	}

	private const bool LEVEL_ONE_SKILL_PER_ADDXP = true;

	public static bool isCombatGoingOn = false;

	public static int invidLastAdded { get; private set; }	// Set by ADDITEM

	// MEvalContext-specific keys:

	public const string KEY_COMMAND_ARGUMENT_NAMESPACE	= "__command_args";
	public const string KEY_GOTO_BUFFER			= KEY_COMMAND_ARGUMENT_NAMESPACE + ".__GOTO";
	public const string KEY_RUNSCRIPT_BUFFER	= KEY_COMMAND_ARGUMENT_NAMESPACE + ".__RUNSCRIPT";
	public const string KEY_EXIT_FLAG			= KEY_COMMAND_ARGUMENT_NAMESPACE + ".__EXIT";
	public const string KEY_EXIT_ARGUMENT		= KEY_COMMAND_ARGUMENT_NAMESPACE + ".__EXIT_ARG";
	public const string KEY_PUSHRANDOM_QUEUE	= KEY_COMMAND_ARGUMENT_NAMESPACE + ".__PUSHRANDOM_QUEUE";
	public const string KEY_SIZEOFRANDOM		= "sizeofrandom";
	public const string KEY_SIZEOFRANDOM_FULL	= "dialog_state" + "." + KEY_SIZEOFRANDOM;
	public const string KEY_NUM_OPTIONS			= "numoptions";
	public const string KEY_NUM_OPTIONS_FULL	= "dialog_state" + "." + KEY_NUM_OPTIONS;
	public const string KEY_LAST_OPTION			= "lastoption";
	public const string KEY_PROMPT_RESPONSE		= "promptvalue";
	public const string KEY_PROMPT_RESPONSE_INDEX = "dialvalue";

	public Op op { get; private set; }
	public bool isQueuified { get; private set; }

	List<MCommand> m_aryCmdBlock;		// list of commands inside a [queue {block}]
	List<MCommand> m_aryCmdElseBlock;	// list of commands inside a [queue {block} else {block2}]

	// Arg-parsing:
	// The first raw arg is a comma-delimited chunk; a second raw arg, if given, is the "say" string.

	List<string> m_aryStrArg = new List<string>();
	string[] m_aStrArgSplit;	// derived from the above
	string m_strSayArg;			// derived from the above
	string[] m_aStrArgResolved;	// after splitting, for each split node, the resolved string version
	int[] m_aNArgResolved;		// for each resolved arg, the last known evaluated value

	private static readonly string s_strVowels = "AEIOUaeiou";

	private const int MAX_MADLIB_DEPTH = 100;	// don't go too crazy resolving these things

	public MCommand(Op o)
	{
		op = o;
	}
	public MCommand(Op o, string[] aStr)
	{
		op = o;
		for(int iStr = 0; iStr < aStr.Length; iStr++)
		{
			AddArg(aStr[iStr]);
		}
	}

	public MCommand(string o) : this(StringToOp(o))
	{
	}

	public MCommand(string o, string[] inargs) : this(StringToOp(o), inargs)
	{
	}

	public void Clear()
	{
		op = Op.NOP;
		m_aryCmdBlock = null;
		m_aryCmdElseBlock = null;
		isQueuified = false;
		ClearArgs();
	}

	public void AddArg(string a)
	{
		string strValue = MData.TrimMore(a);
		m_aryStrArg.Add(strValue);
	}
	public void ClearArgs()
	{
		m_aryStrArg.Clear();
		UnresolveArgs();
	}

	private void ResolveArgs()
	{
		// Resolution is cached until UnresolveArgs runs. Execute always clears the cache at its
		// end, so each run re-evaluates arguments against the current state.
		if(m_aStrArgSplit != null || m_strSayArg != null || m_aryStrArg.Count == 0)
			return;	// already resolved these arguments since last time at least

		// Store up for later the split string and the say-string if specified
		if(m_aryStrArg.Count >= 2)
		{
			// With two raw args, the first is always split and the second always becomes the say
			// text, whatever the op is.
			m_aStrArgSplit = SplitArgs(m_aryStrArg[0]);	// First part is comma-delimited
			m_strSayArg = StrSay(m_aryStrArg[1]);		// Second part is the "say" string, which is always processed
		}
		else
		{
			// Check if this op should take a say-arg or not.  If it's not sayslike, use splitargs instead
			switch(op)
			{
			case Op.LOG:
			case Op.SAY:
			case Op.SAYCENTER:
			case Op.SAYCENTERED:
			case Op.SAYCOLUMN:
			case Op.SAYCOLUMNS:
			case Op.LEFTSAY:
			case Op.RIGHTSAY:
			case Op.SAYLEFT:
			case Op.SAYRIGHT:
			case Op.LEFTSPEAK:
			case Op.RIGHTSPEAK:
			case Op.SPEAKLEFT:
			case Op.SPEAKRIGHT:
			case Op.DISABLESKILL:
			case Op.SUPERDISABLESKILL:
			case Op.SPEECHBUBBLE:
			case Op.THOUGHTBUBBLE:
				// Say-like ops with a single raw arg take it whole as text, so commas in it do not
				// split and argCount stays 0.
				m_strSayArg = StrSay(m_aryStrArg[0]);		// This is like just saying, all string and no params
				break;
			default:
				m_aStrArgSplit = SplitArgs(m_aryStrArg[0]);	// This is a normal comma-separated command
				break;
			}
		}

		if(m_aStrArgSplit != null && m_aStrArgSplit.Length > 0)
		{
			m_aStrArgResolved = new string[m_aStrArgSplit.Length];
			m_aNArgResolved = new int[m_aStrArgSplit.Length];
			for(int ii = 0; ii < m_aStrArgSplit.Length; ii++)
			{
				m_aStrArgResolved[ii] = null;
				// int.MaxValue marks "not yet evaluated". An expression that really evaluates to
				// int.MaxValue is simply re-evaluated on each call.
				m_aNArgResolved[ii] = int.MaxValue;
			}
		}
	}

	private void UnresolveArgs()
	{
		m_aStrArgSplit = null;
		m_strSayArg = null;

		m_aNArgResolved = null;
		m_aStrArgResolved = null;
	}

	string[] argsSplit
	{
		get { ResolveArgs(); return m_aStrArgSplit; }
	}

	string sayArg
	{
		get { ResolveArgs(); return m_strSayArg; }
	}

	public int argCount 
	{
		get 
		{ 
			if(argsSplit == null)
				return 0;
			return argsSplit.Length;
		}
	}

	public string argChunk
	{
		get
		{
			if(m_aryStrArg.Count <= 0)
				return null;
			return m_aryStrArg[0];
		}
	}

	public string StrArg(int iStr)
	{
		if(iStr < 0 || iStr >= argCount)
		{
			LogError("tried to get argument " + iStr + " from [" + this + "], which has " + argCount + " arguments");
			return null;	// Should be specified
		}

		// Both caches are filled lazily, one slot at a time. Callers must check argCount before
		// indexing, which StrArg does.
		string str = m_aStrArgResolved[iStr];
		if(str == null)
		{
			// Lazy resolve
			str = MadlibString(StrProcessArgFunctions(argsSplit[iStr]));
			m_aStrArgResolved[iStr] = str;
		}

		return str;
	}
	public string StrArgRaw(int iStr)
	{
		if(iStr < 0 || iStr >= argCount)
		{
			LogError("tried to get argument " + iStr + " from [" + this + "], which has " + argCount + " arguments");
			return null;	// Should be specified
		}

		return argsSplit[iStr];
	}

	public string StrArgRest(int iStrFirst)
	{
		string str = StrArg(iStrFirst);
		for(int iStr = iStrFirst + 1; iStr < argCount; iStr++)
		{
			str += "," + StrArg(iStr);
		}
		return str;
	}

	public string StrArgRestRaw(int iStrFirst)
	{
		string str = StrArgRaw(iStrFirst);
		for(int iStr = iStrFirst + 1; iStr < argCount; iStr++)
		{
			str += "," + StrArgRaw(iStr);
		}
		return str;
	}

	public string StrArgRestSay(int iStrFirst)
	{
		string strRaw = argChunk;
		if(strRaw == null)
			return "";
		// An index below 1 madlibs the whole raw chunk, commas included.
		if(iStrFirst < 1)
		{
			return MadlibString(StrProcessArgFunctions(strRaw));
		}

		// Counts only commas outside double quotes. Unlike SplitArgs, it does not respect
		// parentheses, so a comma inside a function call counts here.
		bool fInQuote = false;
		int cStr = 0;
		for(int ich = 0; ich < strRaw.Length; ich++)
		{
			char ch = strRaw[ich];
			if(ch == '\"')
				fInQuote = !fInQuote;
			else if(ch == ',' && !fInQuote)
			{
				cStr++;
				if(cStr == iStrFirst)
				{
					return MadlibString(StrProcessArgFunctions(strRaw.Substring(ich + 1)));
				}
			}
		}
		// Asking for more commas than exist returns an empty string, not null.
		return "";
	}

	public int NArg(int iStr)
	{
		if(iStr < 0 || iStr >= argCount)
		{
			LogError("tried to get argument " + iStr + " from [" + this + "], which has " + argCount + " arguments");
			return 0;
		}

		int n = m_aNArgResolved[iStr];
		if(n == int.MaxValue)
		{
			n = MExpression.Evaluate(StrProcessArgFunctions(argsSplit[iStr]));
			m_aNArgResolved[iStr] = n;
		}
		return n;
	}

	public bool FArg(int iStr)
	{
		return NArg(iStr) != 0;
	}

	public float DtArg(int iStr)	// Arg intended for durations only -- can specify in milliseconds (int) or floating point seconds
	{
		string str = StrArg(iStr);
		if(str == null)
			return 0.0f;

		float dt;
		// A value with a '.' is read as seconds and anything else as milliseconds: "1.5" gives 1.5
		// s and "1500" also gives 1.5 s, but "2" gives 0.002 s.
		if(str.IndexOf('.') >= 0 && float.TryParse(str, out dt))
			return dt;

		int dtms = NArg(iStr);
		return dtms * 0.001f;
	}

	public float GArg(int iStr)	// Arg intended for a floating-pt number
	{
		string str = StrArg(iStr);
		if(str == null)
			return 0.0f;
		
		float g;
		if(float.TryParse(str, out g))
		{
			return g;
		}
		LogError("tried to read argument [" + str + "] as a number, didn't work");
		return 0.0f;
	}

	public string StrArgSay(string strDef = " ")
	{
		string str = sayArg;
		if(string.IsNullOrEmpty(str))
			return strDef;
		return str;
	}

	// Tries to parse a location in the style "strLocationPart x y z" where strLocationPart is specified,
	// or just a number-offset in the style "x y z".  In the former, iStr0 is the string index, in the latter it's arg 0
	public bool FTryParsePartAndOffset(int iStr0, out string strPart, out Vector3 dPos)
	{
		strPart = null;
		dPos = Vector3.zero;

		// Returns false only when there are no args from iStr0 on. A bad coordinate logs an error
		// and still returns true, with dPos partly filled.
		if(iStr0 >= argCount)
			return false;

		int dCoord = iStr0;
		// dCoord shifts by one when the first arg is a part name, so coordinates fill x, y, z from
		// the next arg. At most three coordinates are read.
		for(int i = iStr0; i < argCount && i-dCoord < 3; i++)
		{
			int n;
			string strParam = StrArg(i);
			if(!int.TryParse(strParam, out n))
			{
				if(i == iStr0)
				{
					strPart = strParam;
					dCoord++;
					continue;
				}
				else
				{
					MEvalContext.LogErrorStatic("Command [" + this + "]: parameter " + i + " should be an integer, but is [" + strParam + "].");
					return true;
				}
			}
			dPos[i-dCoord] = n;
		}

		return true;
	}

	public void AddCommand(MCommand c)
	{
		if(m_aryCmdBlock == null)
			m_aryCmdBlock = new List<MCommand>();
		m_aryCmdBlock.Add(c);
	}
	public void AddCommandElse(MCommand c)
	{
		if(m_aryCmdElseBlock == null)
			m_aryCmdElseBlock = new List<MCommand>();
		m_aryCmdElseBlock.Add(c);
	}

	public int blockSize
	{
		get
		{
			if(m_aryCmdBlock == null)
				return 0;
			return m_aryCmdBlock.Count;
		}
	}
	public MCommand CmdBlock(int iCmd)
	{
		if(iCmd < 0 || iCmd >= blockSize)
		{
			LogError("tried to get block-command " + iCmd + ", this command has " + blockSize);
			return null;
		}

		return m_aryCmdBlock[iCmd];
	}
	public int elseBlockSize
	{
		get
		{
			if(m_aryCmdElseBlock == null)
				return 0;
			return m_aryCmdElseBlock.Count;
		}
	}
	public MCommand CmdElseBlock(int iCmd)
	{
		if(iCmd < 0 || iCmd >= elseBlockSize)
		{
			LogError("tried to get else-block-command " + iCmd + ", this command has " + elseBlockSize);
			return null;
		}

		return m_aryCmdElseBlock[iCmd];
	}
	
	static string StrPickOne(string strIn, int iChStart)
	{
		int cChPicked = 0;
		int iChPicked = iChStart;
		int cChes = 0;
		int iChStartCurrentEntry = iChStart;
		int dent = 0;
		int ich = iChStart;
		for(; ich < strIn.Length; ich++)
		{
			switch(strIn[ich])
			{
				case '(':
					dent += 1;
					break;
				case ')':
					dent -= 1;
					break;
				case ',':
					if(dent <= 0)
					{
						// Comma: this is the end of a word in the random string
						cChes++;

						// Reservoir sampling over the comma-separated entries: the k-th entry
						// replaces the pick with chance 1/k, so each of n entries ends up chosen
						// with chance 1/n without counting them first. Commas inside parentheses
						// are not separators.
						if(Random.Range(0, cChes) == 0)
						{
							iChPicked = iChStartCurrentEntry;
							cChPicked = ich - iChPicked;
						}

						iChStartCurrentEntry = ich + 1;
					}
					break;
			}
			// A close paren that drops the depth below zero ends the pickone list; text after it
			// is ignored.
			if (dent < 0)
				break;
		}
		// The last entry has no trailing comma, so it takes part in the draw here. For "a,b,c)"
		// the entries a, b and c are each kept with chance 1/3.
		if(ich > iChStartCurrentEntry)
		{
			// Trailing text
			cChes++;
			if(Random.Range(0, cChes) == 0)
			{
				iChPicked = iChStartCurrentEntry;
				cChPicked = ich - iChPicked;
			}
		}

		// If no entry was found (for example "pickone()"), the count stays 0 and this returns an
		// empty string.
		return strIn.Substring(iChPicked, cChPicked);
	}

	static string StrProcessPickOne(string strIn)
	{
		// Skip Whitespace:

		int ich = 0;
		while(ich < strIn.Length && char.IsWhiteSpace(strIn[ich]))
			ich++;

		// The keyword must match exactly and in lower case; anything else returns the input
		// unchanged.
		for(int ichKeyword = 0; ichKeyword < "pickone".Length; ichKeyword++)
		{
			if(ich >= strIn.Length)
				return strIn;	// not a pickone() command, end of string

			if(strIn[ich] != "pickone"[ichKeyword])
				return strIn;	// not a pickone() command, word didn't match
			ich++;
		}

		// Skip whitespace:
		while(ich < strIn.Length && char.IsWhiteSpace(strIn[ich]))
			ich++;

		if(ich >= strIn.Length || strIn[ich] != '(')
			return strIn;	// not a pickone() command, no open paren

		ich++;

		return StrPickOne(strIn, ich);	// Pick one! Just returns a substring
	}

	static int IchSkipWhitespace(string str, int iChStart)
	{
		for(int i = iChStart; i < str.Length; i++)
		{
			if(!char.IsWhiteSpace(str[i]))
				return i;
		}
		return str.Length;
	}

	static bool FTrySkipWord(string str, string strWord, int iChStart, out int iChAfter)
	{
		int z = iChStart;
		for(int w = 0; w <= strWord.Length; w++)
		{
			if(w == strWord.Length)
			{
				iChAfter = z;
				return true;
			}
			else if(z >= str.Length || str[z] != strWord[w])
			{
				break;
			}
			z++;
		}

		iChAfter = iChStart;
		return false;
	}

	// poprandom()  -- $poprandom()
	// returns one of the pushed random values at random (and then removes it)
	public static string StrProcessPopRandom(string strIn)
	{
		// Skip Whitespace:

		int ich = IchSkipWhitespace(strIn, 0);
		if(!FTrySkipWord(strIn, "poprandom", ich, out ich))
			return strIn;

		ich = IchSkipWhitespace(strIn, ich);

		// A bare "poprandom" with nothing after it also counts as a call, as does "poprandom()"
		// with surrounding whitespace. Any trailing text after the close paren rejects it.
		if(ich < strIn.Length)
		{
			if(strIn[ich] != '(')
				return strIn;	// not a poprandom() command, no open paren

			ich = IchSkipWhitespace(strIn, ich + 1);
			if(ich == strIn.Length || strIn[ich] != ')')
				return strIn;	// not a poprandom() command, no close paren

			ich = IchSkipWhitespace(strIn, ich + 1);
			if(ich < strIn.Length)
				return strIn;	// not a poprandom() command, end of string wasn't where the close paren was..
		}

		List<string> arystrRandom = MEvalContext.GetArray(KEY_PUSHRANDOM_QUEUE);
		if(arystrRandom == null || arystrRandom.Count == 0)
		{
			// An empty or missing pushrandom stack yields the literal text "none", not null.
			return "none";
		}

		int iRand = Random.Range(0, arystrRandom.Count);

		// Pull it out of the list, replacing it with the item from the end of the list:
		string str = arystrRandom[iRand];
		// Swap-with-last removal is O(1) but does not keep order; this is fine because picks are
		// random anyway.
		arystrRandom[iRand] = arystrRandom[arystrRandom.Count - 1];
		arystrRandom.RemoveAt(arystrRandom.Count - 1);

		MEvalContext.SetArray(KEY_PUSHRANDOM_QUEUE, arystrRandom);

		// Keeps the script-visible size counter in step with the stack, so scripts can test
		// sizeofrandom before popping.
		MEvalContext.SetInt(KEY_SIZEOFRANDOM_FULL, arystrRandom.Count);

		return str;
	}

	// translate(label, default) -- $translate(label,default)
	// Pass the label and the default text
	public static string StrProcessTranslate(string strIn)
	{
		int ich = IchSkipWhitespace(strIn, 0);
		if(!FTrySkipWord(strIn, "translate(", ich, out ich))
			return strIn;

		int iChStartToken = IchSkipWhitespace(strIn, ich);
		// The label ends at the first comma and the default at the first ')' after it, so a
		// default text that holds ')' is cut short there.
		int iChEndToken = strIn.IndexOf(',', iChStartToken);
		if(iChEndToken < 0)
			return strIn;	// no separator, not a translate command

		// A missing comma or close paren leaves the text untouched, so a plain argument that
		// starts with "translate(" passes through as written.
		int iChCloseParen = strIn.IndexOf(')', iChEndToken);
		if(iChCloseParen < 0)
			return strIn; // no closeparen, not a translate command

		string strToken = strIn.Substring(iChStartToken, iChEndToken - iChStartToken).Trim();
		string strDefault = strIn.Substring(iChEndToken+1, iChCloseParen - (iChEndToken + 1));

		return MLanguage.TranslateString(strToken, strDefault);
	}


	public static string[] SplitArgs(string strIn)
	{
		List<string> lstrOut = new List<string>();
		int iChStart = 0;	// char-index of the start of this arg chunk

		int dent = 0;
		int ich = 0;
		for(; ich < strIn.Length; ich++)
		{
			switch(strIn[ich])
			{
				case '(':
					dent += 1;
					break;
				case ')':
					dent -= 1;
					break;
				case ',':
					// Only top-level commas split. For "a,f(b,c),d" the result is
					// ["a","f(b,c)","d"].
					if(dent <= 0)
					{
						lstrOut.Add(strIn.Substring(iChStart, ich - iChStart));
						iChStart = ich + 1;
					}
					break;
			}
		}
		// A trailing empty chunk after a final comma is dropped. Empty chunks between commas are
		// kept: "a,,b" gives three args.
		if(iChStart < ich)
		{
			lstrOut.Add(strIn.Substring(iChStart, ich - iChStart));
		}

		for(int iArg = 0; iArg < lstrOut.Count; iArg++)
		{
			// Arg functions are applied here and again on lazy resolve. Running them twice can
			// pick or pop twice if the first pass produces another call.
			lstrOut[iArg] = StrProcessArgFunctions(lstrOut[iArg]);
		}

		return lstrOut.ToArray();
	}

	static string StrProcessArgFunctions(string str)
	{
		// Order matters: pickone runs first, so a chosen entry that is itself poprandom() or
		// translate(...) still gets expanded.
		str = StrProcessPickOne(str);
		str = StrProcessPopRandom(str);
		str = StrProcessTranslate(str);
		return str;
	}

	public void LogError(string str)
	{
		MEvalContext.LogErrorStatic("Command [" + this + "] " + str);
	}

	public bool Execute(Action<MCommand> callback = null)	// Returns true if we should keep executing afterward
	{
		bool fKeepExecuting = true;
		switch(this.op)
		{
			case Op.TRACKING:
			{
				// A wrong count logs an error but still runs whenever there is at least one
				// argument; extra arguments are ignored.
				if(argCount != 1 && argCount != 2)
				{
					LogError("expects 1 or 2 arguments, got [" + argChunk + "]");
					if(argCount < 1)
						break;
				}

				string strTrackingEvent = StrArg(0);
				int cEvents = argCount > 1 ? NArg(1) : 1;
				Tracking.Log(strTrackingEvent, cEvents);
				break;
			}
			case Op.STOP:
			{
				fKeepExecuting = false;
				break;
			}
			case Op.EXIT:
			{
				// Exit, goto and runscript only leave a value in the eval context and stop
				// execution. The caller reads these keys and acts on them.
				MEvalContext.SetString(MCommand.KEY_EXIT_FLAG, "1");
				if(argCount > 0)
					MEvalContext.SetString(MCommand.KEY_EXIT_ARGUMENT, StrArg(0));
				fKeepExecuting = false;
				break;
			}
			case Op.GOTO:
			{
				string str;
				if(argCount == 0)
				{
					LogError("requires 1 argument (the state to goto to), but didn't get it!");
					fKeepExecuting = false;
				}
				else
				{
					str = StrArg(0);
					MEvalContext.SetString(MCommand.KEY_GOTO_BUFFER, str);
					fKeepExecuting = false;
				}
				break;
			}
			case Op.RUNSCRIPT:
			{
				string str;
				if(argCount == 0)
				{
					LogError("requires arguments (the script to run), didn't get any.");
					fKeepExecuting = false;
				}
				else
				{
					str = StrArg(0);
					MEvalContext.SetString(MCommand.KEY_RUNSCRIPT_BUFFER, str);
					fKeepExecuting = false;	// Bail to our caller, our caller will pick up and process it
				}
				break;
			}
				
			case Op.IF:
			{
				if(argCount == 0)
				{
					LogError("requires a condition, for checking.");
					break;
				}

				// The condition is evaluated once. The first child that returns false stops the
				// rest of the block and passes the stop upward.
				if(FArg(0))
				{
					if(m_aryCmdBlock != null)
					{
						for(int iCmd = 0; iCmd < m_aryCmdBlock.Count; iCmd++)
						{
							MCommand cmd = m_aryCmdBlock[iCmd];

							if(!cmd.Execute(callback))
							{
								fKeepExecuting = false;
								break;
							}
						}
					}
				}
				else
				{
					if(m_aryCmdElseBlock != null)
					{
						for(int iCmd = 0; iCmd < m_aryCmdElseBlock.Count; iCmd++)
						{
							MCommand cmd = m_aryCmdElseBlock[iCmd];

							if(!cmd.Execute(callback))
							{
								fKeepExecuting = false;
								break;
							}
						}
					}
				}
				break;
			}


			case Op.NOGUTTERS:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.ELSE:
			{
				LogError("should not have reached Execute, this is an internal error!");
				break;
			}

			case Op.CLOSEPOPUP:
			case Op.OPTION:
			case Op.SAYOPTION:
			case Op.GREYOPTION:
			case Op.GRAYOPTION:
			case Op.GREYSAYOPTION:
			case Op.GRAYSAYOPTION:
			case Op.ANYKEYOPTION:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.SAY:
			case Op.SAYCENTER:
			case Op.SAYCENTERED:
			case Op.SAYCOLUMN:
			case Op.SAYCOLUMNS:
			{
				if(callback != null)
					callback(this);
				break;
			}
			case Op.LEFTSAY:
			case Op.RIGHTSAY:
			case Op.SAYLEFT:
			case Op.SAYRIGHT:
			case Op.LEFTSPEAK:
			case Op.RIGHTSPEAK:
			case Op.SPEAKLEFT:
			case Op.SPEAKRIGHT:
			{
				if(callback != null)
					callback(this);
				break;
			}
			case Op.PICTURE:
			case Op.LEFTPICTURE:
			case Op.RIGHTPICTURE:
			case Op.PICTURELEFT:
			case Op.PICTURERIGHT:
			{
				if(callback != null)
					callback(this);
				break;
			}
			case Op.LEFTPORTRAIT:
			case Op.RIGHTPORTRAIT:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.CLEAR:
			case Op.CLS:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.PROMPT:
			{
				if(callback != null)
					callback(this);
				break;
			}
			case Op.PROMPTDIALS:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.ADDITEM:
			{
				if(argCount == 0)
				{
					LogError("needs at least an item ID, got no arguments.");
				}
				else
				{
					string itemID = StrArg(0);
					int cItem = argCount > 1 ? NArg(1) : 1;
					if(cItem <= 0)
					{
						LogError("needs a positive 'count' argument, got " + cItem + " [" + StrArgRaw(1) + "]");
					}
					else
					{
						// Three-way value: no third arg leaves the equip choice to AddItem;
						// otherwise the arg decides yes or no.
						TFN fEquip = argCount > 2 ? (FArg(2) ? TFN.True : TFN.False) : TFN.Nil;
						if(ModelManager.IsItem(itemID))
						{
							invidLastAdded = MPlayer.instance.AddItem(itemID, cItem, fEquip);
							if(callback != null)
								callback(this);
						}
						else
						{
							LogError("got [" + itemID + "] for an item name, but that item isn't in the data.");
						}
					}
				}
				break;
			}
			case Op.REMOVEITEM:
			{
				if(argCount == 0)
				{
					LogError("requires arguments, such as [removeitem(item)] or [removeitem(item,count)]");
				}
				else
				{
					string itemID = StrArg(0);
					int cItem = argCount > 1 ? NArg(1) : 1;
					if(cItem <= 0)
					{
						LogError("needs a positive 'count' argument, got " + cItem + " [" + StrArgRaw(1) + "]");
					}
					else
					{
						MPlayer.instance.RemoveItem(itemID, cItem);
					}
				}
				break;
			}

			case Op.ADDXP:
			case Op.ADDMUSXP:
			case Op.ADDMYSXP:
			case Op.ADDMYSTXP:
			case Op.ADDMOXXP:
			{
				if(argCount == 0)
				{
					LogError("requires one argument, the amount of XP to give.");
				}
				else
				{
					int cXP = NArg(0);
					MPlayer.instance.AddXP(cXP);

					if(callback != null)
						callback(this);
					// Auto-level runs after the callback, so the XP gain is reported before any
					// skill level-ups it pays for.
					if(MPlayer.instance.autoLevel)
					{
						// Automatically level the player if that's what he asked us to do.
						AutoLevel(callback);
					}
				}
				break;
			}
			case Op.ADDMEAT:
			{
				if(argCount == 0)
				{
					LogError("requires one or two arguments, the amount of meat to add/remove and a flag to indicate whether the player's \"meatbonus\" should be applied.");
				}
				else
				{
					int cMeat = NArg(0);
					// The bonus only applies to gains and rounds up. With 15% on 10 meat:
					// (150+99)/100 = 2, so 12 is added.
					if(cMeat > 0 && argCount > 1 && FArg(1))
					{
						int pctMeatBonus = MPlayer.instance.meatbonus;
						cMeat += (pctMeatBonus * cMeat + 99) / 100;
					}
					MPlayer.instance.AddMeat(cMeat);
					if(callback != null)
						callback(this);
				}
				break;
			}

			case Op.ADDSKILL:
			{
				if(argCount == 0)
				{
					LogError("requires arguments, either [addskill(skill)] or [addskill(skill,level)].");
				}
				else
				{
					if(argCount > 1)
					{
						MPlayer.instance.AddSkill(StrArg(0), NArg(1));
					}
					else
					{
						// Defaults to level 1
						MPlayer.instance.AddSkill(StrArg(0), 1);
					}
					if(callback != null)
						callback(this);
				}
				break;
			}

			case Op.REMOVESKILL:
			{
				if(argCount != 1)
				{
					LogError("requires one argument, the skill ID to remove, got [" + argChunk + "]");
					if(argCount < 1)
						break;
				}

				// The callback runs before removal so the handler can still see the skill.
				if(callback != null)
					callback(this);
				MPlayer.instance.RemoveSkill(StrArg(0));
				break;
			}

			case Op.DELFLAG:
			{
				if(argCount == 0)
				{
					LogError("requires a flag name, for deleting");
				}
				else
				{
					DeleteFlag(StrArg(0));
				}
				break;
			}

			case Op.ADDFLAG:
			{
				if(argCount == 0)
				{
					LogError("requires a flag name, and optionally a value (defaults to '1').");
				}
				else
				{
					SetFlagFromArgs(0, false);
				}
				break;
			}

			case Op.INCFLAG:
			{
				if(argCount == 0)
				{
					LogError("requires a flag name, and optionally a value (defaults to '1').");
				}
				else
				{
					SetFlagFromArgs(0, true);
				}
				break;
			}

			case Op.DELDAILYFLAG:
			{
				if(argCount == 0)
				{
					LogError("requires a flag name, for deleting");
				}
				else
				{
					DeleteFlag(StrArg(0), "dailyflags");
				}
				break;
			}

			case Op.ADDDAILYFLAG:
			{
				if(argCount == 0)
				{
					LogError("requires a flag name, and optionally a value (defaults to '1').");
				}
				else
				{
					SetFlagFromArgs(0, false, "dailyflags");
				}
				break;
			}

			case Op.INCDAILYFLAG:
			{
				if(argCount == 0)
				{
					LogError("requires a flag name, and optionally a value (defaults to '1').");
				}
				else
				{
					SetFlagFromArgs(0, true, "dailyflags");
				}
				break;
			}

			case Op.REMOVEDAILYFLAGS:
			{
				MPlayer.instance.RemoveDailyFlags();
				break;
			}

			case Op.DELPERMAFLAG:
			{
				if(argCount == 0)
				{
					LogError("requires a flag name, for deleting.");
				}
				else
				{
					DeleteFlag(StrArg(0), "permaflags");
				}
				break;
			}

			case Op.ADDPERMAFLAG:
			{
				if(argCount == 0)
				{
					LogError("requires a flag name, and optionally a value (defaults to '1').");
				}
				else
				{
					SetFlagFromArgs(0, false, "permaflags");
				}
				break;
			}

			case Op.INCPERMAFLAG:
			{
				if(argCount == 0)
				{
					LogError("requires a flag name, and optionally a value (defaults to '1').");
				}
				else
				{
					SetFlagFromArgs(0, true, "permaflags");
				}
				break;
			}


			case Op.ADDPROPERTY:
			{
				if(argCount == 0)
				{
					LogError("requires a property name and optionally a value for it.");
				}
				else
				{
					SetPropertyFromArgs(0);
				}
				break;
			}


			case Op.ADDSTATE:
			{
				if(argCount == 0)
				{
					LogError("requires a state and an optional value.");
				}
				else
				{
					SetPropertyFromArgs(0, "dialog_state");
				}
				break;
			}

			case Op.INCSTATE:
			{
				if(argCount == 0)
				{
					LogError("requires a state and an optional value.");
				}
				else
				{
					SetFlagFromArgs(0, true, "dialog_state");
				}
				break;
			}

			case Op.GIVEACHIEVEMENT:
			{
				if(argCount != 1)
				{
					LogError("requires an achievement name, got [" + argChunk + "]");
					if(argCount < 1)
						break;
				}

				Achievements.GiveAchievement(StrArg(0));

				break;
			}

			case Op.ADDEFFECT:
			{
				if(argCount == 0)
				{
					LogError("requires an effect name");
				}
				else
				{
					string strEffect = StrArg(0);
					if(!ModelManager.IsEffect(strEffect))
					{
						LogError("got effect name [" + strEffect + "], which isn't in the data!");
					}
					else
					{
						MPlayer.instance.AddEffect(strEffect);

						if(callback != null)
							callback(this);
					}
				}

				break;
			}

			case Op.REMOVEEFFECT:
			{
				if(argCount == 0)
				{
					LogError("requires an effect name");
				}
				else
				{
					string strEffect = StrArg(0);
					if(!ModelManager.IsEffect(strEffect))
					{
						LogError("got effect name [" + strEffect + "], which isn't in the data!");
					}
					else
					{
						MPlayer.instance.RemoveEffect(strEffect);
					}
				}
				break;
			}
				
			case Op.REMOVEALLEFFECTS:
			{
				MPlayer.instance.RemoveAllEffects();
				break;
			}

			case Op.CONSUME:
			{
				if(callback != null)
				{
					callback(this);
				}
				break;
			}

			case Op.MARKUSED:
			{
				if(callback != null)
				{
					callback(this);
				}
				break;
			}

			case Op.SOUND:		// sound(assetname.fromstrings,?shouldloop,?volume)
			case Op.PLAYSOUND:			// same-as SOUND:
			case Op.PLAYSOUNDLOCAL:		// same-as SOUND:
			case Op.PLAYSOUNDS:
					if(callback != null)
						callback(this);
					break;

			case Op.PLAYEREXPRESSION:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.SCREENSHAKE:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.DISABLEPLAYERINPUT:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.ANIMATE:
			case Op.ANIMATESNAP:
			case Op.IDLE:
			case Op.RESETANIMATION:
			case Op.RESETANIMATIONS:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.REFRESHWAA:
			case Op.CHANGEWAAPROPERTY:
			case Op.CHANGEELEMENTPROPERTY:
			case Op.REMOVEELEMENTPROPERTY:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.PUSHRANDOM:
			{
				if(argCount == 0)
				{
					LogError("requires a value to add to the random queue");
				}
				else
				{
					// Args are resolved now, so each value on the stack is fixed text and is not
					// re-evaluated at pop time.
					List<string> arystrRandom = MEvalContext.GetArray(KEY_PUSHRANDOM_QUEUE);
					for(int iArg = 0; iArg < argCount; iArg++)
					{
						arystrRandom.Add(StrArg(iArg));
					}
					MEvalContext.SetArray(KEY_PUSHRANDOM_QUEUE, arystrRandom);
					MEvalContext.SetInt(KEY_SIZEOFRANDOM_FULL, arystrRandom.Count);
				}
				break;
			}
			case Op.CLEARRANDOM:
			{
				MEvalContext.RemoveKey(KEY_PUSHRANDOM_QUEUE);
				MEvalContext.SetInt(KEY_SIZEOFRANDOM_FULL, 0);
				break;
			}

			case Op.MOVEELEMENT:
			case Op.TELEPORTELEMENT:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.INITFIGHT:
			case Op.WINFIGHT:
			case Op.LOSEFIGHT:
			case Op.RUNAWAYFIGHT:
			case Op.ADDCOMBATANT:
			case Op.ADDCOMBATANTPROPERTY:
			case Op.REMOVECOMBATANTPROPERTY:
			case Op.REMOVECOMBATANT:
			case Op.STARTFIGHT:
				// Unlike the other ops, these call the callback with no null check, so a fight op
				// run without a callback throws.
				callback(this);
				break;

			case Op.CONTINUETURN:
			case Op.ENDTURN:
			case Op.DISABLESKILL:
			case Op.SUPERDISABLESKILL:
			case Op.TARGET:
			case Op.TARGETFRIENDLY:
			case Op.DAMAGETARGET:
			case Op.DAMAGESELF:
			case Op.ADDACTOR:
			case Op.REPLACEME:
			case Op.POPTEXT:
			case Op.SPEECHBUBBLE:
			case Op.THOUGHTBUBBLE:
			{
				if(callback != null)
					callback(this);
				break;
			}
			case Op.WAA:
			case Op.WAAFORCE:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.SHOWCLASSCHOOSER:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.MAPUNLOCK:
			{
				if(argCount < 1)
				{
					LogError("expects a flag name and a location name, but got no arguments!");
				}
				else
				{
					if(MPlayer.instance.FTryMapUnlock(StrArg(0)))
					{
						if(callback != null)
							callback(this);
					}
				}
				break;
			}

			case Op.ADDJOURNAL:
			{
				if(argCount == 0)
				{
					LogError("expects a journal entry id, but got nothing!");
				}
				else
				{
					string key = "journal_" + StrArgRest(0);
					// The journal callback fires only the first time an entry is set. Repeat adds
					// do nothing.
					if(!MPlayer.instance.permaflags.GetBool(key, false))
					{
						MPlayer.instance.permaflags.SetBool(key, true);
						if(callback != null)
						{
							callback(this);
						}
					}
				}
				break;
			}


			case Op.NPCSTORE:
			{
				if(argCount == 0)
				{
					LogError("expects a store name as an argument, but got nothing.");
				}
				else
				{
					string strStore = StrArg(0);
					int pctCredit = argCount > 1 ? NArg(1) : 0;
					int pctSell = argCount > 2 ? NArg(2) : 0;
					Store.SetCurrent(strStore, pctCredit, pctSell);

					if(callback != null)
						callback(this);
				}
				break;
			}

			case Op.ADDNPCSTOREITEM:
			{
				if(argCount < 2)
				{
					LogError("expects at least a store name and an item name, but got " + argChunk);
				}
				else
				{
					string strStore = StrArg(0);
					string strItemName = StrArg(1);
					MItem item = ModelManager.GetItem(strItemName);
					if(item == null)
					{
						LogError("refers to item [" + strItemName + "], which wasn't found in the data.");
					}
					else
					{
						int cItems = argCount > 2 ? NArg(2) : 1;
						// Without a fourth arg, the stock value is the item's buy value.
						int dValueStockOut = argCount > 3 ? NArg(3) : item.buyValue;

						Store.AddStockItem(strStore, item, cItems, dValueStockOut);

						if(callback != null)
							callback(this);
					}
				}
				break;
			}

			case Op.REMOVENPCSTOREITEM:
			{
				if(argCount < 2)
				{
					LogError("expects at least a store name and an item name, but got " + argChunk);
				}
				else
				{
					string strStore = StrArg(0);
					string strItemName = StrArg(1);
					int cItems = argCount > 2 ? NArg(2) : 1;

					Store.RemoveItem(strStore, strItemName, cItems);
				}
				break;
			}

			case Op.TELEPORTPLAYER:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.QUEUE:
			case Op.ASIDE:
			{
				if(callback != null)
					callback(this);
				break;
			}

			case Op.FIREPROJECTILE:
			case Op.MOVETO:
			case Op.MOVETOTARGET:
			case Op.MOVETOSPACE:
			case Op.MOVEHOME:
			case Op.TELEPORTTO:
			case Op.TELEPORTTOTARGET:
			case Op.TELEPORTTOSPACE:
			case Op.TELEPORTHOME:
			case Op.LOOPOVERTARGETS:
			case Op.PARTICLEBURST:
			case Op.PARTICLEBURSTWAA:
			case Op.RIPPLE:
			case Op.SWAPSPRITE:
			case Op.SWAMPSPRITE:
			case Op.ADDACTORPROP:
			case Op.REMOVEACTORPROP:
			case Op.SETCURRENTACTOR:
			case Op.ADDELEMENTPROP:
			case Op.ADDELEMENTDECAL:
			case Op.REMOVEELEMENTPROP:
			case Op.REMOVEELEMENTDECAL:
			case Op.WINSOUND:
			case Op.LOSESOUND:
				if(callback != null)
					callback(this);
				break;

			case Op.NOP:
			case Op.INVALID:
			case Op.LOG:
			case Op.STATESHARE:
				break;
		}

		// Clears cached resolutions so the next Execute sees fresh state. Reading args after
		// Execute also re-resolves them.
		UnresolveArgs();
		return fKeepExecuting;
	}


	void AutoLevel(Action<MCommand> callback = null)
	{
		// Level up those skills!
		MCommand cmd = null;

		// Stored on the player so a skill that was partly paid for keeps priority across separate
		// addxp calls.
		string strLastSkill = MPlayer.instance.GetString("_autolevelskill_");
		int xpLast = MPlayer.instance.GetInt("_autolevellastxp_");


		bool fContinue = true;
		while(fContinue)
		{
			if(MPlayer.instance.xp <= 0)
				break;	// no xp left, abort

			// Looking for a new skill to level up or continue:

			MSkill skill = null;
			int nLevel = 0;
			int cXPCost = Int32.MaxValue;

			// First: look for the last skill again
			if(!string.IsNullOrEmpty(strLastSkill))
			{
				MSkill skillLast = ModelManager.GetSkill(strLastSkill);
				int nLevelSkill;
				if(MPlayer.instance.skills.TryGetValue(strLastSkill, out nLevelSkill))
				{
					// One level at a time: keep working on the next level of the last skill
					if (nLevelSkill < skillLast.levels.Count)
					{
						skill = skillLast;
						nLevel = nLevelSkill+1;
						cXPCost = skill.XpToUpgrade(nLevel);
					}
				}
			}

			// Only if we haven't already found a skill above in this loop
			if(skill == null)
			{
				// Among equally cheap skills pick one at random, but stick with the last skill once it's among them
				int cRandom = 0;
				bool fLastSkillIsRandomlyBest = false;
				foreach (KeyValuePair<string, int> pairSkill in MPlayer.instance.skills)
				{
					MSkill skillCheck = ModelManager.GetSkill(pairSkill.Key);
					if(skillCheck == null)
						continue;
					if(pairSkill.Value >= skillCheck.levels.Count)
						continue;	// This skill is maxed out

					int nLevelNext = pairSkill.Value+1;
					int cXPCostNext = skillCheck.XpToUpgrade(nLevelNext);
					// Picks the cheapest next level. Ties are settled by reservoir sampling
					// (chance 1/k for the k-th tie), except that the remembered skill wins any tie
					// it is part of.
					if(cXPCostNext <= cXPCost)
					{
						if(cXPCostNext == cXPCost)
						{
							// Cost is equal: maybe pick it, maybe not.
							cRandom++;

							// once we've selected the last skill, the random-weighting must not change the selection again
							if(fLastSkillIsRandomlyBest)
								continue;

							// Ensure that once the last skill happens to be one of our randomly selected "best" options,
							// it sticks, so as to avoid oscillating between skills on subsequent addxp() calls.
							if(skillCheck.id == strLastSkill)
							{
								fLastSkillIsRandomlyBest = true;
							}
							else
							{
								// RANDOM
								if(Random.Range(0, cRandom) != 0)
									continue;
							}
						}
						else
						{
							// The cost is lower than what we've seen before, so choose it unconditionally,
							// and reset the random-choice state to 1
							cRandom = 1;
							fLastSkillIsRandomlyBest = skillCheck.id == strLastSkill;
						}
						cXPCost = cXPCostNext;
						skill = skillCheck;
						nLevel = nLevelNext;
					}
				}
			}

			// Given the above search, one of these is true:
			//	a) we found no skill to level up, so we quit
			//	b) we found a skill to level up completely
			//	c) we found a skill to start upgrading

			if(skill != null)
			{
				Op opUpgrade = Op.NOP;
				// One skill level per call, by design
				fContinue = false;

				// We have a skill to level
				if(MPlayer.instance.FTryRemoveXP(cXPCost))
				{
					// Skill is complete!
					MPlayer.instance.AddSkill(skill.id, nLevel);
					opUpgrade = Op.LEVELSKILL;
					strLastSkill = null;
				}
				else
				{
					// Not enough XP to level it.. Save it off for the next pass:
					strLastSkill = skill.id;
					MPlayer.instance.SetString("_autolevelskill_", skill.id);

					opUpgrade = Op.PROGRESSSKILL;
					fContinue = false;	// Done with the skill search for now
				}
				
				if(callback != null && opUpgrade != Op.NOP)
				{
					// Args are skill id, target level, XP at the previous step, current XP and
					// cost, in that order, for the handler to parse.
					string strArg = string.Format("{0},{1},{2},{3},{4}", skill.id, nLevel, xpLast, MPlayer.instance.xp, cXPCost);
					// Time to feed skill upgrades into the fire
					if(cmd == null)
					{
						// The same synthetic command is reused for every report, so a handler must
						// not keep a reference to it.
						cmd = new MCommand(opUpgrade);
						cmd.AddArg(strArg);
					}
					else
					{
						cmd.op = opUpgrade;
						cmd.ClearArgs();
						cmd.AddArg(strArg);
					}
					callback(cmd);
				}

				xpLast = MPlayer.instance.xp;
			}
			else
			{
				// No skill found to level:
				fContinue = false;
			}
		}

		// We're done with skill search, cache the last one that was progressing:
		if(!string.IsNullOrEmpty(strLastSkill))
		{
			MPlayer.instance.SetString("_autolevelskill_", strLastSkill);
		}
		else
		{
			MPlayer.instance.RemoveKey("_autolevelskill_");
		}
		MPlayer.instance.SetInt("_autolevellastxp_", xpLast);
	}

	string StrArgInfo()
	{
		// Returns a comma-separated string where each chunk corresponds to an argument
		//	e = expression, must be evaluated
		//  c = evaluate as expression, and boil to a "0" or "1"
		//  s = "say" string, must be madlibified
		//  g = goto, special variant of s for GOTO and any other dialog-scripting contexts
		//  d = duration, in ms
		//  f = flag, never to be evaluated

		switch(this.op)
		{
			case Op.LOG:
				return "s,s";
			case Op.EXIT:
				return "s";
			case Op.GOTO:
				return "g";
			case Op.RUNSCRIPT:
				return "s";
			case Op.IF:
				return null;// Don't process arguments, pass in raw
			case Op.NOGUTTERS:
				return "e";
				
			case Op.OPTION:
			case Op.SAYOPTION:
			case Op.GREYOPTION:
			case Op.GRAYOPTION:
			case Op.GREYSAYOPTION:
			case Op.GRAYSAYOPTION:
			case Op.ANYKEYOPTION:
				return "ss,s";

			case Op.SAY:
			case Op.SAYCENTER:
			case Op.SAYCENTERED:
			case Op.SAYCOLUMN:
			case Op.SAYCOLUMNS:
				return "s,s";
			case Op.LEFTSAY:
			case Op.RIGHTSAY:
			case Op.SAYLEFT:
			case Op.SAYRIGHT:
			case Op.LEFTSPEAK:
			case Op.RIGHTSPEAK:
			case Op.SPEAKLEFT:
			case Op.SPEAKRIGHT:
				return "s";
				
			case Op.PICTURE:
			case Op.LEFTPICTURE:
			case Op.RIGHTPICTURE:
			case Op.PICTURELEFT:
			case Op.PICTURERIGHT:
				return "ss";
				
			case Op.LEFTPORTRAIT:
			case Op.RIGHTPORTRAIT:
				return "s";
				
			case Op.PROMPT:
				return "sss,s";
			case Op.PROMPTDIALS:
				return "se";
				
			case Op.ADDITEM:
				return "sec";
			case Op.REMOVEITEM:
				return "se";
				
			case Op.ADDPROPERTY:
				return "sssssssss";

			case Op.ADDXP:
			case Op.ADDMUSXP:
			case Op.ADDMYSXP:
			case Op.ADDMYSTXP:
			case Op.ADDMOXXP:
			case Op.ADDMEAT:
				return "e";
				
			case Op.ADDSKILL:
				return "s";
				
			case Op.DELFLAG:
			case Op.DELDAILYFLAG:
			case Op.DELPERMAFLAG:
				return "s";
				
			case Op.ADDFLAG:
			case Op.INCFLAG:
			case Op.ADDDAILYFLAG:
			case Op.INCDAILYFLAG:
			case Op.ADDPERMAFLAG:
			case Op.INCPERMAFLAG:
				return "se";
				
			case Op.ADDSTATE:
				return "ss";
			case Op.INCSTATE:
				return "se";

			case Op.ADDEFFECT:
			case Op.REMOVEEFFECT:
				return "s";

			case Op.ANIMATE:
			case Op.ANIMATESNAP:
			case Op.IDLE:
				return "ss";
			case Op.RESETANIMATION:
			case Op.RESETANIMATIONS:
				return "s";

			case Op.SOUND:  // sound(assetname.fromstrings,?shouldloop,?volume)
			case Op.PLAYSOUND:
			case Op.PLAYSOUNDLOCAL:
				return "ssse";

			case Op.PLAYSOUNDS:
				return "s*";

			case Op.PLAYEREXPRESSION:
				return "se";

			case Op.SCREENSHAKE:
				return "ees";

			case Op.DISABLEPLAYERINPUT:
				return "e";

			case Op.CHANGEWAAPROPERTY:
			case Op.CHANGEELEMENTPROPERTY:
			case Op.REMOVEELEMENTPROPERTY:
				return "sss";

			case Op.MOVEELEMENT:
			case Op.TELEPORTELEMENT:
				return "seees";

			case Op.PUSHRANDOM:
				return "s";

			case Op.NPCSTORE:
				return "s";
			case Op.ADDNPCSTOREITEM:
				return "ssee";
			case Op.REMOVENPCSTOREITEM:
				return "sse";

			case Op.TELEPORTPLAYER:
				return "eee";

			case Op.WINFIGHT:
			case Op.LOSEFIGHT:
			case Op.RUNAWAYFIGHT:
				return "s";

			case Op.ADDCOMBATANT:
				return "es";
			case Op.ADDCOMBATANTPROPERTY:
			case Op.REMOVECOMBATANTPROPERTY:
				return "ess";
			case Op.REMOVECOMBATANT:
				return "s";
				

			case Op.DISABLESKILL:
			case Op.SUPERDISABLESKILL:
				return "s,s";
			case Op.TARGET:
			case Op.TARGETFRIENDLY:
				return "s";
			case Op.DAMAGETARGET:
			case Op.DAMAGESELF:
				return "ess";
			case Op.REPLACEME:
				return "s";
			case Op.POPTEXT:
				return "ss";

			case Op.SPEECHBUBBLE:
			case Op.THOUGHTBUBBLE:
				// The argument format depends on a global combat flag read at queueify time, not
				// at execute time.
				if(isCombatGoingOn)
					return "ss,s";
				else
					return "sees,s";    // let the duration be expressed in milliseconds

			case Op.WAA:
			case Op.WAAFORCE:
				return "see";

			case Op.MOVETOSPACE:
			case Op.TELEPORTTOSPACE:
				return "e";

			case Op.MOVETO:
			case Op.TELEPORTTO:
				return "ee";

			case Op.FIREPROJECTILE:
				return "s";

			case Op.LOOPOVERTARGETS:
				return "s";

			case Op.PARTICLEBURST:
				return "ssseee";

			case Op.PARTICLEBURSTWAA:
				return "ssseee";

			case Op.RIPPLE:
				return "sseee";

			case Op.SWAPSPRITE:
			case Op.SWAMPSPRITE:
				return "sssee";

			case Op.ADDACTORPROP:
				return "sss";
			case Op.REMOVEACTORPROP:
				return "ss";

			case Op.SETCURRENTACTOR:
				return "e";

			case Op.ADDELEMENTPROP:
				return "ssseee";
			case Op.ADDELEMENTDECAL:
				return "ssseee";
			case Op.REMOVEELEMENTPROP:
			case Op.REMOVEELEMENTDECAL:
				return "ss";

			case Op.WINSOUND:
			case Op.LOSESOUND:
				return "s";

		}
		return null;
	}

	// This function queuifies the expressions in these arguments, 
	// running them through the desired argument-types before queuing.
	// That way we don't have to evaluate expressions later.
	public MCommand CmdQueuify()
	{
		string args = StrArgInfo();
		string[] aStrArg = m_aryStrArg.ToArray();

		if(args != null)
		{
			// Type groups are split by comma to match raw args: "ss,s" is type "ss" for the split
			// first arg and "s" for the say arg. A '*' suffix repeats the last letter across all
			// remaining pieces.
			string[] types = args.Split(MData.COMMA_DELIMITER);

			for(int iArg = 0; iArg < Mathf.Min(types.Length, aStrArg.Length); iArg++)
			{
				string strType = types[iArg];
				string[] aStrSplit = SplitArgs(aStrArg[iArg]);

				if(strType.Length > 0 && strType[strType.Length-1] == '*')
				{
					char chDefault = strType.Length > 1 ? strType[strType.Length-2] : 's';
					strType = strType.Substring(0, strType.Length-1).PadRight(aStrSplit.Length, chDefault);
				}

				// Pieces beyond the type string are left raw; extra type letters are ignored.
				int cArgsToResolve = Mathf.Min(aStrSplit.Length, strType.Length);

				for(int iStrType = 0; iStrType < cArgsToResolve; iStrType++)
				{
					string str = aStrSplit[iStrType];


					switch(strType[iStrType])
					{
						case 'e':		// Evaluate the expression into a number
							str = MExpression.Evaluate(str).ToString();
							break;

						case 'c':		// Evaluate an expression and boil it to a "0" if false or "1" if true
							str = MExpression.Evaluate(str) == 0 ? "0" : "1";
							break;

						case 's':		// Just a plain old "say" string
							str = MadlibString(str);
							break;

						case 'g':		// Goto: prefix with the current script-name
							MEvalContext ctx = MEvalContext.instance;
							if(ctx != null)
								str = ctx.strScriptContext + "," + MadlibString(str);
							else
								str = MadlibString(str);
							break;

						case 'd':		// Duration: left as is
							break;

						case 'f':		// Don't touch!
							break;
					}

					aStrSplit[iStrType] = str;
				}
				
				// Re-Join the split string, now that we've queuified it into execution-ready text
				aStrArg[iArg] = String.Join(",", aStrSplit);
			}
		}

		MCommand cmdQueuified = new MCommand(this.op, aStrArg);
		cmdQueuified.isQueuified = true;

		switch(this.op)
		{
			case Op.QUEUE:
			case Op.ASIDE:
				// Carry all blocks wholesale
				if(m_aryCmdBlock != null)
				{
					for(int iCmd = 0; iCmd < m_aryCmdBlock.Count; iCmd++)
					{
						MCommand cmd = m_aryCmdBlock[iCmd];
						cmdQueuified.AddCommand(cmd);
					}
				}
				if(m_aryCmdElseBlock != null)
				{
					for(int iCmd = 0; iCmd < m_aryCmdElseBlock.Count; iCmd++)
					{
						MCommand cmd = m_aryCmdElseBlock[iCmd];
						cmdQueuified.AddCommandElse(cmd);
					}
				}
				break;
			default:
				// Queuify each descendant
				if(m_aryCmdBlock != null)
				{
					for(int iCmd = 0; iCmd < m_aryCmdBlock.Count; iCmd++)
					{
						MCommand cmd = m_aryCmdBlock[iCmd];
						cmdQueuified.AddCommand(cmd.CmdQueuify());
					}
				}
				if(m_aryCmdElseBlock != null)
				{
					for(int iCmd = 0; iCmd < m_aryCmdElseBlock.Count; iCmd++)
					{
						MCommand cmd = m_aryCmdElseBlock[iCmd];
						cmdQueuified.AddCommandElse(cmd.CmdQueuify());
					}
				}
				break;
		}

		return cmdQueuified;
	}

	void SetFlagFromArgs(int iArg, bool fIncrement, string strPrefix = null)
	{
		if(iArg >= argCount)
		{
			LogError("requires more arguments, a name and an optional value.");
			return;
		}

		string strFlagArg = StrArg(iArg);
		if(strPrefix != null)
			strFlagArg = strPrefix + "." + strFlagArg;

		// The value defaults to 1. When incrementing, a missing flag counts as 0.
		int nValue = argCount > iArg+1 ? NArg(iArg+1) : 1;
		if(fIncrement)
			nValue += MEvalContext.GetInt(strFlagArg, 0);
		MEvalContext.SetInt(strFlagArg, nValue);
	}

	void SetPropertyFromArgs(int iArg, string strPrefix = null)
	{
		if(iArg >= argCount)
		{
			LogError("requires more arguments, a name and an optional value");
			return;
		}

		string strName = StrArg(iArg);
		if(strPrefix != null)
			strName = strPrefix + "." + strName;

		// The value is the rest of the arguments; "=expr" gets evaluated, anything else madlibified, default "1"
		int iArgNext = iArg+1;

		string value;
		if(iArgNext < argCount)
			value = MData.TrimMore(StrArgRestRaw(iArgNext));
		else
			value = "1";

		// A leading '=' stores the evaluated number. Otherwise the raw rest of the args, commas
		// included, is madlibbed as text.
		if (value.StartsWith('='))
			value = MExpression.Evaluate(value.Substring(1)).ToString();
		else
			value = MadlibString(value);

		string nameCtx;
		MData ctx = MEvalContext.ResolveContext(strName, out nameCtx);
		// Player properties go through AddProperty; other contexts store a plain string.
		if(ctx.category == MData.Category.PLAYER)
			((MPlayer)ctx).AddProperty(nameCtx, value);
		else
			ctx.SetString(nameCtx, value);
	}

	void DeleteFlag(string arg, string strPrefix = null)
	{
		string strName = MData.TrimMore(arg);
		if(strPrefix != null)
			strName = strPrefix + "." + strName;
		MEvalContext.RemoveKey(strName);
	}

	private static bool FIsVowel(char ch)
	{
		return s_strVowels.IndexOf(ch) >= 0;
	}

	public static string StrModifyText(string strIn)
	{
		int iChSlash = strIn.IndexOf('/');
		if(iChSlash < 0)	// No slash, no modification necessary
			return strIn;

		string strKey = strIn.Substring(0, iChSlash);
		string[] aStr = strIn.Substring(iChSlash+1).Split(new char[]{','});
		// The text to modify is the whole input, slash included, because the arguments are passed
		// in the order StrModify takes them.
		return StrModify(strIn, strKey, aStr, 0);
	}

	private static string StrModify(string strKey, string strOut, string[] aStr, int iStrFirstModifier)
	{
		for(int iStr = iStrFirstModifier; iStr < aStr.Length; iStr++)
		{
			string strModifier = aStr[iStr];
			if(strModifier == "")
				continue;

			if(strModifier.StartsWith("translate_"))
			{
				// /translate_<label>
				strOut = MLanguage.TranslateString(strModifier.Substring("translate_".Length), strOut);
				continue;
			}

			if(strModifier == "eval" || strModifier == "evaluate")
			{
				// convert expression to literal
				strOut = MExpression.Evaluate(strOut).ToString();
				continue;
			}

			if(strModifier == "aan")
			{
				if(strOut.Length == 0)
				{
					strOut = "[/aan was used on an empty string]";
					continue;
				}

				string strIndefiniteArticle = "a";
				// Only checks the first letter, so "hour" gets "a" and "unit" gets "an".
				if(FIsVowel(strOut[0]))	// Silent H's aren't covered in this system
					strIndefiniteArticle = "an";
				strOut = strIndefiniteArticle + " " + strOut;
				continue;
			}


			// Formatting/casing

			if(strModifier == "titlecase")
			{
				char[] achanOut = strOut.ToCharArray();
				bool fNextLetterCaps = true;
				// Capitalises the first character after any whitespace. Other letters are left as
				// they are, not lowered.
				for(int i = 0, c = achanOut.Length; i < c; i++)
				{
					char ch = achanOut[i];
					if (Char.IsWhiteSpace(ch))
					{
						fNextLetterCaps = true;
						continue;
					}
					if (fNextLetterCaps)
					{
						fNextLetterCaps = false;
						achanOut[i] = Char.ToUpper(ch);
					}				
				}
				strOut = new String(achanOut);
				continue;
			}
			if(strModifier == "uppercase")
			{
				strOut = strOut.ToUpper();
				continue;
			}
			if(strModifier == "lowercase")
			{
				strOut = strOut.ToLower();
				continue;
			}

			if(strModifier == "lcfirst")
			{
				if(strOut.Length > 0)
				{
					char[] achanOut = strOut.ToCharArray();
					achanOut[0] = Char.ToLower(achanOut[0]);
					strOut = new String(achanOut);
				}
				continue;
			}
			if(strModifier == "capitalize" || strModifier == "capitalze")
			{
				if(strOut.Length > 0)
				{
					char[] achanOut = strOut.ToCharArray();
					achanOut[0] = Char.ToUpper(achanOut[0]);
					strOut = new String(achanOut);
				}
				continue;
			}
		}
		return strOut;
	}

	private static MRegEx s_mreBucketIndexing = null;
	private static bool FTryParseBucketIndexing(string strIn, out int i, out bool fUnique)
	{
		if(strIn == "unique")
		{
			i = 0;
			fUnique = true;
			return true;
		}

		if(s_mreBucketIndexing == null)
		{
			MRegEx mre = new MRegEx();
			mre.AddState();	// 0

			// Matches optional leading whitespace, an optional '-', then digits ending at
			// whitespace or the end of the text. For example "-3" gives -3 and "abc" is rejected.
			mre.AddTransition(MRegEx.CharacterClass.Whitespace, -1, 0);
			mre.AddTransition('-', 0, 1);
			mre.AddTransition(MRegEx.CharacterClass.Digit, 0, 2);

			mre.AddState();	// 1
				mre.AddTransition(MRegEx.CharacterClass.Digit, 0, 2);
			mre.AddState();	// 2
				mre.AddTransition(MRegEx.CharacterClass.Digit, 0, 2);
				mre.AddTransition(MRegEx.CharacterClass.Whitespace, -1, -1);
				mre.AddTransition(MRegEx.CharacterClass.EOF, -1, -1);

			s_mreBucketIndexing = mre;
		}

		i = 0;
		fUnique = false;

		if(string.IsNullOrEmpty(strIn))
			return false;

		int iParse = 0;
		bool fNegate = false;
		if(s_mreBucketIndexing.FTryMatch(strIn, (char ch, int nGroup) => {
			if(ch == '-')
			{
				fNegate = !fNegate;
			}
			else
			{
				iParse = iParse*10 + ch - '0';
			}
		}))
		{
			i = iParse;
			if(fNegate)
				i = -i;
			return true;
		}

		return false;
	}

	// The following normally return a randomly selected record
	// from the named bucket in the model, optionally modifying
	// the text returned -- this is called from StrMadlibInternal.
	private static string StrBucket(string strKey)
	{
		// Each key can be optionally modified by chopping gobs of meaning
		// off the end, separated by slashes

		string[] aStr = strKey.Split(new char[]{',', '/'});

		int iStrFirstModifier = 1;
		string strOut;
		MBucket bucket = ModelManager.GetBucket(aStr[0]);
		if(bucket == null)
		{
			strOut = "Unknown bucket [" + aStr[0] + "]";
		}
		else
		{
			int i;
			bool fUnique;
			// A second piece that is an index or "unique" picks the entry, and modifiers start
			// after it. Otherwise the entry is random and modifiers start at piece 1.
			if(aStr.Length > 1 && FTryParseBucketIndexing(aStr[1], out i, out fUnique))
			{
				iStrFirstModifier = 2;
				if(fUnique)
				{
					strOut = bucket.StrUnique();
				}
				else
				{
					strOut = bucket.StrIndex(i);
				}
			}
			else
			{
				strOut = bucket.StrRandom();
			}
		}

		// Bucket text is madlibbed before modifiers, so nested references resolve first and
		// modifiers such as aan see the final words.
		strOut = StrMadlibInternal(strOut);

		return StrModify(strKey, strOut, aStr, iStrFirstModifier);
	}


	// Given the above format, these return the literal text of the corresponding state or property
	// These two JUST LOOK UP THE KEY IN THE RELATED MDATA DICTIONARY.
	private static string StrState(string strKey)
	{
		string[] aStr = strKey.Split(new char[]{',', '/'});

		// A missing state is shown as a visible placeholder rather than as empty text.
		string strOut = MEvalContext.GetString("dialog_state." + aStr[0]);
		if(strOut == null)
			return "[state " + strKey + "]";

		strOut = StrMadlibInternal(strOut);
		return StrModify(strKey, strOut, aStr, 1);
	}

	private static string StrProperty(string strKey)
	{
		string[] aStr = strKey.Split(new char[]{',', '/'});

		string strOut = MEvalContext.GetString(aStr[0]);
		if(strOut == null)
			return "[property " + strKey + "]";

		strOut = StrMadlibInternal(MData.UnescapeQuote(MData.UnescapeWhitespace(strOut)));

		return StrModify(strKey, strOut, aStr, 1);
	}
	

	// PassThrough leaves the text alone apart from its modifiers
	private static string StrPassThrough(string strIn)
	{
		int iChSlash = strIn.IndexOf('^');
		if(iChSlash < 0)	// No separator, no modification necessary
			return strIn;

		string[] aStr = strIn.Substring(iChSlash+1).Split(new char[]{','});
		return StrModify(strIn, strIn.Substring(0,iChSlash), aStr, 0);
	}

	private enum MadlibType
	{
		None,
		Bucket,
		Property,
		State,
		PassThrough
	}

	// This middleman function figures out what we've got, reads up to the end of it, then returns what we're dealing
	// with, and the bounds of it, for the dialog-machine to do the replacement and move on
	private static MadlibType MtFind(string strIn, int iCh0, out int iChStart, out int cCh)
	{
		iChStart = -1;
		cCh = 0;

		const char chUnset = 'X';
		char chStartingDelimiter = chUnset;
		const char chBuckets = '%';
		const char chStates = '$';
		const char chProperties = '@';
		const char chPassThrough = '^';

		int dChPassThr = 0;	// the layer of ^'s with a passthrough

		// A key runs from an opening delimiter to the same delimiter. Any other character outside
		// letters, digits and . _ / : cancels it, so text like "50% off" is not taken as a key.
		for(int ich = iCh0; ich < strIn.Length; ich++)
		{
			char ch = strIn[ich];
			if(ch == chBuckets || ch == chStates || ch == chProperties || ch == chPassThrough)
			{
				if(iChStart >= 0 && chStartingDelimiter == ch)
				{
					// ie "$bleh$" is a state ref ;)
					cCh = ich + 1 - iChStart;
					if(ch == chBuckets)
						return MadlibType.Bucket;
					if(ch == chProperties)
						return MadlibType.Property;
					if(ch == chStates)
						return MadlibType.State;
					if(ch == chPassThrough)
					{
						// This needs to balance with another ^
						dChPassThr++;
						// A passthrough needs two closing carets after the opener. Everything
						// between is taken as the key, with no character limits.
						if(dChPassThr > 1)
							return MadlibType.PassThrough;
					}
				}
				else
				{
					// Reset to start here
					iChStart = ich;
					chStartingDelimiter = ch;
					dChPassThr = 0;
				}
			}
			else if(chStartingDelimiter != chPassThrough)
			{
				if(!char.IsLetterOrDigit(ch) && ch != '.' && ch != '_' && ch != '/' && ch != ':')
				{
					iChStart = -1;
					chStartingDelimiter = chUnset;
				}
			}
		}

		if(iChStart >= 0)
			MEvalContext.LogErrorStatic("Madlib string [" + strIn + "] doesn't seem to have matching bucket/property/state delimiters!");

		return MadlibType.None;
	}

	// Matches: (\$|%|@)(a-zA-Z_0-9.,/:)(\$|%|@)
	public static string MadlibString(string strOriginal)
	{
		// The depth counter is static and reset once for each top-level call. It limits the total
		// number of substitutions across all nesting, not the nesting depth.
		s_nMadlibDepth = 0;
		s_strMadlibOriginal = strOriginal;
		string str = StrMadlibInternal(MData.TrimMore(MData.UnescapeQuote(strOriginal)))
			.Replace("<pct>", "%");
		s_strMadlibOriginal = null;
		return str;
	}

	private static int s_nMadlibDepth = 0;
	private static string s_strMadlibOriginal = null;

	private static string StrMadlibInternal(string strIn)
	{
		// Called to resolve madlibs within the string.
		if(s_nMadlibDepth > MAX_MADLIB_DEPTH)
		{
			// Recursion overload: bail out rather than recurse forever
			return strIn;
		}

		string strOut = strIn;
		for(;;)
		{
			int iChStart, cCh;

			MadlibType mt = MtFind(strOut, 0, out iChStart, out cCh);
			if(mt == MadlibType.None)
				break;

			// Past the limit, the whole string is replaced by an error marker, which also stops
			// self-referencing entries from looping forever.
			if(++s_nMadlibDepth > MAX_MADLIB_DEPTH)
			{
				strOut = "[MADLIB RECURSION ERROR]";
				break;
			}

			string strKey = strOut.Substring(iChStart + 1, cCh - 2);

			string strOutInsert;
			if(mt == MadlibType.Bucket)
			{
				strOutInsert = StrBucket(strKey);
			}
			else if(mt == MadlibType.Property)
			{
				strOutInsert = StrProperty(strKey);
			}
			else if(mt == MadlibType.State)
			{
				strOutInsert = StrState(strKey);
			}
			else // if(mt == MadlibType.PassThrough)
			{
				strOutInsert = StrPassThrough(strKey);
				// The inner contents are deliberately not resolved here
			}
				
			if(strOutInsert == null)
				strOutInsert = "";
			else
				strOutInsert = MData.UnescapeQuote(strOutInsert);

			// replace the substring between/inc. the captured indices with strOutInsert:
			strOut = strOut.Substring(0, iChStart) + strOutInsert + strOut.Substring(iChStart + cCh);
		}

		return strOut;
	}

	// Textual "say" formatting incoming...

	public static string StrSay(string strArg)
	{
		// Substitute newline for "<p>" (paragraph), dropping a leading one
		string str = strArg;
		// Only a leading <p> is dropped; any other <p> becomes a newline.
		if(str.StartsWith("<p>"))
		{
			str = str.Substring("<p>".Length);
		}
		str = str.Replace("<p>", "\n");

		// Iterate through madlibs
		// and returns the result.

		return MadlibString(str);
	}


	private string OpString()
	{
		string str = op.ToString();
		if(m_aryStrArg.Count > 0)
		{
			str += ("("+m_aryStrArg[0]+")");
			for(int i = 1; i < m_aryStrArg.Count; i++)
			{
				str += " "+m_aryStrArg[i];
			}
		}
		return str;
	}

	public override string ToString()
	{
		string str = OpString();

		if(m_aryCmdBlock != null && m_aryCmdBlock.Count > 0)
		{
			str += "{";
			for(int i = 0; i < m_aryCmdBlock.Count; i++)
			{
				str += " " + m_aryCmdBlock[i].ToString();
			}
			str += " }";
		}
		if(m_aryCmdElseBlock != null && m_aryCmdElseBlock.Count > 0)
		{
			str += " else { ";
			for(int i = 0; i < m_aryCmdElseBlock.Count; i++)
			{
				str += " " + m_aryCmdElseBlock[i].ToString();
			}
			str += " }";
		}
		return str;
	}

	public string DumpIndented(string strIndent = "")
	{
		string strOut = strIndent + OpString() + "\n";

		if(m_aryCmdBlock != null && m_aryCmdBlock.Count > 0)
		{
			string strIndentSub = strIndent + "\t";
			for(int i = 0; i < m_aryCmdBlock.Count; i++)
			{
				strOut += m_aryCmdBlock[i].DumpIndented(strIndentSub);
			}
		}
		if(m_aryCmdElseBlock != null && m_aryCmdElseBlock.Count > 0)
		{
			strOut += strIndent;
			strOut += "else\n";

			string strIndentSub = strIndent + "\t";
			for(int i = 0; i < m_aryCmdElseBlock.Count; i++)
			{
				strOut += m_aryCmdElseBlock[i].DumpIndented(strIndentSub);
			}
		}
		return strOut;

	}

	public static Op StringToOp(string s)
	{
		Op eOut = Op.NOP;
		try
		{
			// Matching ignores case and surrounding space. Unknown names become INVALID rather
			// than throwing.
			eOut = (Op) Enum.Parse(typeof(Op), MData.TrimMore(s).ToUpper());
		}
		catch (System.ArgumentException)
		{
			eOut = Op.INVALID;
		}
		return eOut;
	}
}
