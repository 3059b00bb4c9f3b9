/*
 * Runs a turn-based fight on a grid of positions 1 to 18, with 1 to 9 on the party side and 10 to
 * 18 on the enemy side, each side laid out as three rows of three. Static methods fill a pending
 * fight description (combatants, per-position properties, scripts and sounds) that the scene
 * instance reads when its state machine leaves Nil and uses to place actors when it leaves
 * ReadyToStart. Each OnUpdate steps the State machine through turn, side, actor, wake, status
 * effects, action and end-of-actor, and pauses wherever queued scripts are still pending. Scripts
 * run in MEvalContexts whose commands HandleCommand interprets: targeting, damage, movement,
 * projectiles and effects. The player picks a target grid position and an action button, and DO IT
 * queues that action's script until the fight reaches Done and then Exit, where onCompleteCombat
 * gets the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class CombatManager : MonoBehaviour
{
	/// <summary>
	/// Pending setup for the next fight, held in s_combatdesc from InitFight until the combat scene
	/// reads it. PlaceActors walks the combatants list in order, so that order is the placement
	/// order.
	/// </summary>
	private class CombatDescription
	{
		public string waaid;
		public string winscript;
		public string winscriptState;
		public string losescript;
		public string losescriptState;
		public string runawayscript;
		public string runawayscriptState;
		public string winsound;
		public string losesound;
		public List<CombatantDescription> combatants = new List<CombatantDescription>();
	}

	/// <summary>
	/// A struct, so any edit to an entry in the combatants list must copy it out, change the copy
	/// and write it back into the list.
	/// </summary>
	private struct CombatantDescription
	{
		public int gridpos;
		public string strActor;
		/// <summary>
		/// Stays null until the first property is added. PlaceActorAt applies the entries in order,
		/// so a later entry for the same key wins, and an entry with a null or empty value removes
		/// the key instead.
		/// </summary>
		public List<CombatantProperty> properties;
	}

	private struct CombatantProperty
	{
		public string key;
		public string val;
	}

	/// <summary>
	/// Null until InitFight runs. Every static setter and getter below does nothing or returns null
	/// while it is null, and SetState dereferences it when leaving Nil.
	/// </summary>
	private static CombatDescription s_combatdesc;

	public const string DEFAULT_WAAID = "c_desert";

	public const string DEFAULT_WIN_STATE = "win";

	public const string DEFAULT_LOSE_STATE = "lose";

	public const string DEFAULT_RUNAWAY_STATE = "runaway";

	/// <summary>
	/// Grid positions below this number are the party side and the rest, up to LAST_GRIDPOS, are
	/// the enemy side. On the party side the front column is (gridpos-1)%3 == 2 (positions 3, 6,
	/// 9). On the enemy side the front column is (gridpos-10)%3 == 0 (positions 10, 13, 16).
	/// </summary>
	private const int FIRST_ENEMY_GRIDPOS = 10;

	private const int LAST_GRIDPOS = 18;

	private const float MAX_ANIMATION_TIME = 1f;

	/// <summary>
	/// Added to the z of the destination in MOVETOTARGET and MOVETOSPACE, so the mover stands
	/// slightly off the tile's own depth.
	/// </summary>
	private const float DEFAULT_MOVETOTARGET_Z_OFFSET = -5f;

	private const string KEY_ISPARDNER = "ispardner";

	private const string KEY_GRID_POSITION = "combatposition";

	/// <summary>
	/// Written into the dialog_state namespace for player-controlled actors, so scripts can read
	/// the grid position the cursor is on.
	/// </summary>
	private const string KEY_TARGET_GRID_POSITION = "dialog_state.targetposition";

	private const string KEY_TARGET_IS_MULTIPLE = "multiple";

	private const string KEY_DAMAGE_ELEMENT = "dialog_state.damageelement";

	private const string KEY_DAMAGE_RANGE = "dialog_state.damagerange";

	private const string KEY_DAMAGE_AMOUNT = "dialog_state.damageamount";

	/// <summary>
	/// Prefixed to a skill id to form an actor flag. Once that flag is set, a skill marked "once"
	/// is shown disabled in later turns.
	/// </summary>
	private const string KEY_PREFIX_USE_ONCE = "__combat_skill_used_once_";

	/// <summary>
	/// OnDoItButton stores the chosen action id here. SetupActionButtons reads it back to preselect
	/// the same button on the actor's next turn.
	/// </summary>
	private const string KEY_PREVIOUS_ACTION = "__previous_action";

	public const string KEY_IS_CURRENT_ACTOR = "__is_current_actor";

	public const string KEY_IS_TARGET_ACTOR = "__is_target_actor";

	public const string KEY_EXTRA_FREE_COMBAT_ITEM = "extrafreecombatitem";

	/// <summary>
	/// UpdateCover sets this key to the name of the actor providing cover, and removes it when
	/// there is none.
	/// </summary>
	public const string KEY_COVEREDBY = "coveredby";

	public const string PREFIGHT_SCRIPT = "c_prefight";

	public KeyCode KEY_DEBUG_AUTO_WIN_COMBAT = KeyCode.W;

	public KeyCode KEY_DEBUG_AUTO_LOSE_COMBAT = KeyCode.L;

	public KeyCode KEY_DEBUG_ABORT_COMBAT = KeyCode.Escape;

	public CanvasGroup playerActionGroup;

	public CombatActionGrid skillActionGrid;

	public CombatActionGrid itemActionGrid;

	public Text itemsLabel;

	/// <summary>
	/// Seconds on the Dialog clock spent in StartDelay before the prefight script runs.
	/// </summary>
	public float startDelay = 0.5f;

	public Text totalApText;

	/// <summary>
	/// {0} is the AP count and {1} is "s" or empty. For example, 1 gives "You have 1 Action Point."
	/// and 3 gives "You have 3 Action Points."
	/// </summary>
	public string totalApFormat = "You\u00A0have {0}\u00A0Action\u00A0Point{1}.";

	public string noApFormat = "You\u00A0have no\u00A0Action\u00A0Points\u00A0left.";

	public Text doItButtonActionText;

	public Text doItButtonApText;

	public Button doItButton;

	/// <summary>
	/// Shown instead of the AP cost while m_fShowDoItHelp is set, which is for the player's first
	/// three fights.
	/// </summary>
	public GameObject doItButtonFirstThreeFights;

	public Image doItDisabledOverlay;

	public GameObject endCombat;

	public GameObject endCombatWin;

	public GameObject endCombatLose;

	/// <summary>
	/// Deactivated on entering Done so the end panel stands alone. They are reactivated only when
	/// the state leaves Done or Exit for some other state.
	/// </summary>
	public GameObject[] endCombatHide;

	public string defaultWinSound;

	public string defaultLoseSound;

	public string doItButtonDefaultActionText = "DO IT";

	public string doItButtonApCost = "({0} AP)";

	public Text targetDescriptionText;

	public Text actionDescriptionText;

	public PopText poptextPrefab;

	public CombatSpeechBubble speechBubblePrefab;

	public CombatSpeechBubble thoughtBubblePrefab;

	/// <summary>
	/// Invoked with the final result when the state enters Exit.
	/// </summary>
	public Action<CombatResult> onCompleteCombat;

	public GameObject actorRootPrefab;

	public GameObject genericActorPrefab;

	public Projectile defaultProjectilePrefab;

	public CombatActorDisplay actorInfoPrefab;

	public GameObject targetIndicatorPrefab;

	/// <summary>
	/// The current step of the turn machine. SetState changes it and runs the exit work of the old
	/// step and the entry work of the new one.
	/// </summary>
	private State m_state;

	/// <summary>
	/// Dialog-clock time of the last state change. StartDelay and Done measure their waits from it.
	/// </summary>
	private double m_tState;

	private int m_iTurnCur;

	private bool m_fPlayerSideFirst;

	/// <summary>
	/// Index of the side acting within a turn. It is 0 or 1 while a side acts, -1 just after
	/// NextTurn, and 2 once both sides have finished.
	/// </summary>
	private int m_iSideCur;

	/// <summary>
	/// The grid position being walked, not an index into a side list. Every position on a side is
	/// visited, and empty ones pass straight through EndActor.
	/// </summary>
	private int m_iActorCur;

	/// <summary>
	/// Exclusive end of m_iActorCur for the current side: 10 for the party, 19 for the enemies.
	/// </summary>
	private int m_iActorSideMax;

	/// <summary>
	/// Status effects found on the current actor. Null means the next entry into NextEffect
	/// rebuilds the list.
	/// </summary>
	private List<StatusEffectInfo> m_arySei;

	private int m_iEffectCur;

	/// <summary>
	/// The target chosen by the latest TARGET command or player action. It keeps only MActor
	/// values, so a multi-target selection leaves it null.
	/// </summary>
	private MData m_dataTarget;

	private CombatResult m_combatresult;

	/// <summary>
	/// Set by ForceSurrender, WINFIGHT and LOSEFIGHT. OnUpdate checks it every unpaused frame and
	/// jumps to Done with this result.
	/// </summary>
	private CombatResult m_combatresultForce;

	/// <summary>
	/// Asks the next OnUpdate to rebuild target markers, the target description and the DO IT
	/// button. Set after every state change and script run.
	/// </summary>
	private bool m_fTargetDirty;

	/// <summary>
	/// These four fields cache the last SetupDoItButton arguments, so UpdateDoItButton can redraw
	/// the button whenever the target changes.
	/// </summary>
	private string m_strTextDoIt;

	private string m_strActionDoIt;

	private int m_apCostDoIt;

	private bool m_fAvailableDoIt;

	/// <summary>
	/// True at the start of each actor. ENDTURN clears it and CONTINUETURN sets it. AI and
	/// PlayerInput also clear it, so an actor acts again only if its script sends CONTINUETURN.
	/// </summary>
	private bool m_fReadyForAction;

	private bool m_fShowDoItHelp;

	private string m_strWinSound;

	private string m_strLoseSound;

	private MData m_dataCombatNamespace;

	/// <summary>
	/// Scripts deferred until UpdateEvents runs them after UpdateState. While it is non-empty, the
	/// waiting states do not advance.
	/// </summary>
	private Queue<QueuedScript> m_queueQs = new Queue<QueuedScript>();

	/// <summary>
	/// The grid position under the player's cursor. It starts at -1, which FIsValidGridpos rejects.
	/// </summary>
	private int m_gridposPlayerTarget = -1;

	public const string EMPTYSPACE_MIDDLE = "middle";

	private const string EMPTYSPACE_FRONT = "front";

	private const string EMPTYSPACE_BACK = "back";

	private const string EMPTYSPACE_TOP = "top";

	private const string EMPTYSPACE_BOTTOM = "bottom";

	/// <summary>
	/// Collects SAY output while StrDescribeTarget runs a description script. Null means nothing
	/// has been said yet.
	/// </summary>
	private StringBuilder m_strbButtonDescription;

	private List<MActor> m_aryActorPlayerSide = new List<MActor>();

	private List<MActor> m_aryActorEnemySide = new List<MActor>();

	/// <summary>
	/// Maps a grid position to its actor. A key present with a null value counts as empty in
	/// FIsSpaceEmpty but as occupied in ADDACTOR.
	/// </summary>
	private Dictionary<int, MActor> m_mpGridposActor = new Dictionary<int, MActor>();

	/// <summary>
	/// Maps actor ids to actors, so the comma-joined ids of a multi-target can be resolved back to
	/// actors.
	/// </summary>
	private Dictionary<string, MActor> m_mpActoridActorData = new Dictionary<string, MActor>();

	/// <summary>
	/// The scene Actor component for each actor id. Commands that index it directly expect the
	/// actor to have been placed by CreateActorPrefab.
	/// </summary>
	private Dictionary<string, Actor> m_mpActoridActorGobj = new Dictionary<string, Actor>();

	private Dictionary<int, GridTile> m_mpGridposGridtile = new Dictionary<int, GridTile>();

	/// <summary>
	/// Target indicators active this frame, by grid position. ClearTargets moves them into the
	/// hidden pool below for reuse.
	/// </summary>
	private Dictionary<int, GameObject> m_mpGridposGobjTargetIndicator = new Dictionary<int, GameObject>();

	private List<GameObject> m_aryGobjTargetDisplayHidden = new List<GameObject>();

	/// <summary>
	/// Target scores are minimised. A "highest" rule scores 1000 minus the stat, so for hp 30
	/// against hp 50 the scores are 970 and 950, and the hp 50 actor is picked.
	/// </summary>
	private const int MAX_LEGITIMATE_SCORE = 1000;

	/// <summary>
	/// Added to the score of corpses and of non-animate actors that are not cover. Any live or
	/// cover target then outranks them while scores stay within MAX_LEGITIMATE_SCORE.
	/// </summary>
	private const int UNDESIRABLE_TARGET_SCORE_OFFSET = 2000;

	private const string TARGET_HIGHESTHP = "highesthp";

	private const string TARGET_LOWESTHP = "lowesthp";

	private const string TARGET_MOSTDAMAGED = "mostdamaged";

	private const string TARGET_LEASTDAMAGED = "leastdamaged";

	private const string TARGET_HIGHESTMUSCLE = "highestmuscle";

	private const string TARGET_LOWESTMUSCLE = "lowestmuscle";

	private const string TARGET_HIGHESTMYSTICALITY = "highestmysticality";

	private const string TARGET_LOWESTMYSTICALITY = "lowestmysticality";

	private const string TARGET_HIGHESTMOXIE = "highestmoxie";

	private const string TARGET_LOWESTMOXIE = "lowestmoxie";

	private const string TARGET_PRIMARY = "primary";

	private const string TARGET_PLAYER = "player";

	private const string TARGET_PARDNER = "pardner";

	private const string TARGET_FRONT = "front";

	private const string TARGET_REAR = "rear";

	private const string TARGET_RANDOM = "random";

	private const string TARGET_TARGETS_ROW = "targetsrow";

	private const string TARGET_ALL = "all";

	/// <summary>
	/// Builds the pardner's actor id from the player's pardner id and level; for an id "x" at level
	/// 2 this gives "pardner_x_2". Returns null when the player has no pardner.
	/// </summary>
	private static string StrActorPardner()
	{
		var idPardner = MPlayer.instance.pardnerId;
		if (idPardner == null)
			return null;
		var nPardnerLevel = MPlayer.instance.pardnerLevel;
		return string.Format("pardner_{0}_{1}", idPardner, nPardnerLevel);
	}

	/// <summary>
	/// Starts a fresh description, replacing any earlier one, and uses DEFAULT_WAAID when no scene
	/// name is given. The player is added at position 5, the middle of the party side. The pardner
	/// is added at the saved position and flagged with KEY_ISPARDNER.
	/// </summary>
	public static void InitFight(string strWaaid)
	{
		s_combatdesc = new CombatDescription();
		if (strWaaid == null)
			s_combatdesc.waaid = DEFAULT_WAAID;
		else
			s_combatdesc.waaid = strWaaid;

		AddCombatant(TARGET_PLAYER, 5);
		var strActorPardner = StrActorPardner();
		if (strActorPardner != null)
		{
			var nPosPardner = MPlayer.instance.pardnerPosition;
			AddCombatant(strActorPardner, nPosPardner);
			AddCombatantProperty(nPosPardner, KEY_ISPARDNER, "1");
		}
	}

	/// <summary>
	/// The first combatant at a position wins. A later request for an occupied position, or for a
	/// position outside 1 to 18, is dropped silently. The same actor id may be added at several
	/// positions.
	/// </summary>
	public static void AddCombatant(string strActor, int gridpos)
	{
		if (s_combatdesc == null)
			return;
		if (gridpos < 1 || gridpos > LAST_GRIDPOS)
			return;

		foreach (var combatant in s_combatdesc.combatants)
		{
			if (combatant.gridpos == gridpos)
				return;
		}

		CombatantDescription combatant2;
		combatant2.gridpos = gridpos;
		combatant2.strActor = strActor;
		combatant2.properties = null;
		s_combatdesc.combatants.Add(combatant2);
	}

	/// <summary>
	/// Removes only the first entry whose actor id matches. The word "pardner" is turned into the
	/// current pardner's id first, and nothing happens if there is no pardner.
	/// </summary>
	public static void RemoveCombatant(string strActor)
	{
		if (s_combatdesc == null)
			return;

		if (strActor == TARGET_PARDNER)
		{
			strActor = StrActorPardner();
			if (strActor == null)
				return;
		}

		for (int i = 0; i < s_combatdesc.combatants.Count; i++)
		{
			if (s_combatdesc.combatants[i].strActor == strActor)
			{
				s_combatdesc.combatants.RemoveAt(i);
				break;
			}
		}
	}

	/// <summary>
	/// Adds the property to the combatant at that position, or does nothing if no combatant stands
	/// there. Since AddCombatant refuses duplicate positions, at most one entry can match.
	/// </summary>
	public static void AddCombatantProperty(int gridpos, string strKey, string strValue)
	{
		if (s_combatdesc == null)
			return;

		for (int i = 0; i < s_combatdesc.combatants.Count; i++)
		{
			var combatant = s_combatdesc.combatants[i];
			if (combatant.gridpos != gridpos)
				continue;

			if (combatant.properties == null)
				combatant.properties = new List<CombatantProperty>();

			CombatantProperty combatantProperty;
			combatantProperty.key = strKey;
			combatantProperty.val = strValue;
			combatant.properties.Add(combatantProperty);
			// Writes the edited struct copy back; without this, the new properties list on a
			// previously null entry would be lost.
			s_combatdesc.combatants[i] = combatant;
			break;
		}
	}

	/// <summary>
	/// Does not delete anything from the list. It appends an entry with a null value, which
	/// PlaceActorAt turns into RemoveKey, so even a key from the actor's own data is removed at
	/// placement.
	/// </summary>
	public static void RemoveCombatantProperty(int gridpos, string strKey)
	{
		if (s_combatdesc == null)
			return;

		for (int i = 0; i < s_combatdesc.combatants.Count; i++)
		{
			var combatant = s_combatdesc.combatants[i];
			if (combatant.gridpos != gridpos)
				continue;

			if (combatant.properties == null)
				combatant.properties = new List<CombatantProperty>();

			var combatantProperty = default(CombatantProperty);
			combatantProperty.key = strKey;
			combatantProperty.val = null;
			combatant.properties.Add(combatantProperty);
			s_combatdesc.combatants[i] = combatant;
			break;
		}
	}

	public static void SetWinScript(string strScript, string strState)
	{
		if (s_combatdesc == null)
			return;
		s_combatdesc.winscript = strScript;
		s_combatdesc.winscriptState = strState;
	}

	public static void SetLoseScript(string strScript, string strState)
	{
		if (s_combatdesc == null)
			return;
		s_combatdesc.losescript = strScript;
		s_combatdesc.losescriptState = strState;
	}

	public static void SetRunawayScript(string strScript, string strState)
	{
		if (s_combatdesc == null)
			return;
		s_combatdesc.runawayscript = strScript;
		s_combatdesc.runawayscriptState = strState;
	}

	public static void SetWinSound(string strSound)
	{
		if (s_combatdesc == null)
			return;
		s_combatdesc.winsound = strSound;
	}

	public static void SetLoseSound(string strSound)
	{
		if (s_combatdesc == null)
			return;
		s_combatdesc.losesound = strSound;
	}

	/// <summary>
	/// Does nothing unless InitFight has run. Otherwise it switches the game into its "combat"
	/// state, and the fight itself begins when the scene's CombatManager is told to start.
	/// </summary>
	public static void StartFight()
	{
		if (s_combatdesc == null)
			return;

		WestOfLoathing.instance.PushStateByName("combat");
	}

	public static string waaid
	{
		get
		{
			if (s_combatdesc == null)
				return null;
			return s_combatdesc.waaid;
		}
	}

	public static string winscript
	{
		get
		{
			if (s_combatdesc == null)
				return null;
			return s_combatdesc.winscript;
		}
	}

	public static string winscriptState
	{
		get
		{
			if (s_combatdesc == null)
				return null;
			return s_combatdesc.winscriptState;
		}
	}

	public static string losescript
	{
		get
		{
			if (s_combatdesc == null)
				return null;
			return s_combatdesc.losescript;
		}
	}

	public static string losescriptState
	{
		get
		{
			if (s_combatdesc == null)
				return null;
			return s_combatdesc.losescriptState;
		}
	}

	public static string runawayscript
	{
		get
		{
			if (s_combatdesc == null)
				return null;
			return s_combatdesc.runawayscript;
		}
	}

	/// <summary>
	/// Positions 1 to 18 inclusive. 0 and the unset cursor value -1 fail.
	/// </summary>
	public static bool FIsValidGridpos(int gridpos)
	{
		return gridpos >= 1 && gridpos <= LAST_GRIDPOS;
	}

	/// <summary>
	/// Set in Awake and cleared in OnDestroy only if it still points at the object being destroyed.
	/// </summary>
	public static CombatManager instance
	{
		get;
		private set;
	}

	/// <summary>
	/// Finds a free grid position on the side currently acting, near a named column (front, back,
	/// otherwise middle) and row (top, bottom, otherwise middle). With "front" and no row, the
	/// start cell is column 2, row 1: gridpos 6 for the party, 13 for the enemies. One random
	/// value, 0 to 3, fixes the search direction, and five steps of growing distance are tried.
	/// Returns -1 only when all nine cells of the side are taken, and 0 after logging an error when
	/// no fight is running.
	/// </summary>
	public static int EmptySpace(string strCol, string strRow)
	{
		if (instance == null)
		{
			MEvalContext.LogErrorStatic("Tried to use emptyspace when not in combat!");
			return 0;
		}

		int nColBase;
		if (strCol == "front") nColBase = 2;
		else if (strCol == EMPTYSPACE_BACK) nColBase = 0;
		else nColBase = 1;

		int nRowBase;
		if (strRow == EMPTYSPACE_BOTTOM) nRowBase = 2;
		else if (strRow == EMPTYSPACE_TOP) nRowBase = 0;
		else nRowBase = 1;

		var nRand = UnityEngine.Random.Range(0, 4);
		for (int dN = 0; dN <= 4; dN++)
		{
			var n1 = instance.NEmptySpace(nColBase, nRowBase, dN, nRand);
			if (n1 >= 0)
				return n1;
		}
		return -1;
	}

	/// <summary>
	/// With d1 and d0 each 1 or 2 (both coprime to 3), the cells visited are column base+k*d1 and
	/// row base+j*d0 mod 3 for k, j in 0..2, where dN = k+j. So the five steps cover all nine cells
	/// exactly once, nearest first. For example, dN 1 tries (k=1, j=0) and (k=0, j=1). When several
	/// cells at one distance are free, one is picked at random.
	/// </summary>
	private int NEmptySpace(int nColBase, int nRowBase, int dN, int nRand)
	{
		if (dN == 0)
			return NSpaceIfEmpty(nColBase, nRowBase);

		var d0 = 1 + (nRand % 2);
		var d1 = 1 + (nRand / 2);
		var nColOffset0 = (nColBase + d1) % 3;
		var nRowOffset0 = (nRowBase + d0) % 3;

		if (dN == 1)
		{
			var n0 = NSpaceIfEmpty(nColOffset0, nRowBase);
			var n1 = NSpaceIfEmpty(nColBase, nRowOffset0);
			return NSpaceValid(n0, n1);
		}
		else if (dN == 2)
		{
			var n0 = NSpaceIfEmpty(nColOffset0, nRowOffset0);
			var n1 = NSpaceIfEmpty(nColBase, (nRowOffset0 + d0) % 3);
			var n2 = NSpaceIfEmpty((nColOffset0 + d1) % 3, nRowBase);
			if (n0 < 0)
				return NSpaceValid(n1, n2);
			if (n1 < 0)
				return NSpaceValid(n0, n2);
			if (n2 < 0)
				return NSpaceValid(n0, n1);
			switch (UnityEngine.Random.Range(0, 3))
			{
				case 0:
					return n0;
				case 1:
					return n1;
				default:
					return n2;
			}
		}
		else if (dN == 3)
		{
			var n0 = NSpaceIfEmpty(nColOffset0, (nRowOffset0 + d0) % 3);
			var n1 = NSpaceIfEmpty((nColOffset0 + d1) % 3, nRowOffset0);
			return NSpaceValid(n0, n1);
		}
		else
		{
			return NSpaceIfEmpty((nColOffset0 + d1) % 3, (nRowOffset0 + d0) % 3);
		}
	}

	/// <summary>
	/// -1 means taken. If only one side is free, it is returned; if both are free, a coin flip
	/// chooses.
	/// </summary>
	private int NSpaceValid(int n0, int n1)
	{
		if (n0 < 0)
			return n1;
		if (n1 < 0 || UnityEngine.Random.Range(0, 2) == 0)
			return n0;
		return n1;
	}

	/// <summary>
	/// Turns a column and row into a grid position for the acting side: the party gets 1+col+row*3
	/// and the enemies get 12-col+row*3. So (0,0) is 1 on the party side and 12 on the enemy side,
	/// and column 2 is the front on both.
	/// </summary>
	private int NSpaceIfEmpty(int nCol, int nRow)
	{
		int nFinal;
		if ((m_iSideCur == 0) == m_fPlayerSideFirst)
		{
			nFinal = 1 + nCol + (nRow * 3);
		}
		else
		{
			nFinal = (12 - nCol) + (nRow * 3);
		}
		if (FIsSpaceEmpty(nFinal))
			return nFinal;
		return -1;
	}

	private bool FIsSpaceEmpty(int gridpos)
	{
		MActor actor;
		if (m_mpGridposActor.TryGetValue(gridpos, out actor) && actor != null)
			return false;
		return true;
	}

	public MActor ActorAtGridPosition(int gridpos)
	{
		MActor actor;
		if (m_mpGridposActor.TryGetValue(gridpos, out actor) && actor != null)
			return actor;
		return null;
	}

	private void Awake()
	{
		instance = this;
	}

	/// <summary>
	/// Leaving the last state through Nil runs its exit work; for example, from Done or Exit this
	/// reactivates hidden objects and pops the blur. Entering Nil also destroys any speech bubbles.
	/// </summary>
	private void OnDestroy()
	{
		SetState(State.Nil);
		if (instance == this)
			instance = null;
	}

	/// <summary>
	/// Side 0 acts first in each turn. So the party list is the current side when the party goes
	/// first and side 0 is acting, or the enemies go first and side 1 is acting.
	/// </summary>
	private List<MActor> aryActorCurrentSide
	{
		get
		{
			if (m_fPlayerSideFirst != (m_iSideCur == 0))
				return m_aryActorEnemySide;
			return m_aryActorPlayerSide;
		}
	}

	private bool isCurrentSidePlayer
	{
		get
		{
			return m_fPlayerSideFirst == (m_iSideCur == 0);
		}
	}

	private bool isCurrentSideEnemy
	{
		get
		{
			return !isCurrentSidePlayer;
		}
	}

	private MActor actorCur
	{
		get
		{
			MActor actor;
			m_mpGridposActor.TryGetValue(m_iActorCur, out actor);
			return actor;
		}
	}

	private MActor actorPlayer
	{
		get;
		set;
	}

	/// <summary>
	/// Picks which list to search: the acting side for friendly actions, the opposite side
	/// otherwise. The first actor in placement order is used if it is alive. Otherwise the search
	/// falls back to the frontmost actor by NScoreTargetFront, where the corpse penalty pushes
	/// living actors ahead.
	/// </summary>
	private MActor ActorDefaultTarget(bool fTargetFriendly)
	{
		var aryActorTarget = fTargetFriendly == isCurrentSidePlayer ? m_aryActorPlayerSide : m_aryActorEnemySide;
		if (aryActorTarget.Count == 0)
			return null;

		var actorTargetNaive = aryActorTarget[0];
		if (!actorTargetNaive.isCorpse)
			return actorTargetNaive;

		var actorCloser = DataTarget(fTargetFriendly, NScoreTargetFront) as MActor;
		if (actorCloser != null)
		{
			return actorCloser;
		}

		// Cannot find any alive target...
		return null;
	}

	/// <summary>
	/// The mirror of aryActorCurrentSide: whichever list is not acting.
	/// </summary>
	private List<MActor> aryActorOtherSide
	{
		get
		{
			if (m_fPlayerSideFirst != (m_iSideCur == 1))
				return m_aryActorEnemySide;
			return m_aryActorPlayerSide;
		}
	}

	/// <summary>
	/// If the player actor is on the side, the side is defeated exactly when the player is a
	/// corpse, whatever the others' state. Without the player, the first animate actor in list
	/// order decides. An empty list, or one with no animate actors, counts as defeated.
	/// </summary>
	private bool isPlayerSideDefeated
	{
		get
		{
			if (m_aryActorPlayerSide.Count == 0)
				return true;
			var fallen = TFN.Nil;
			foreach (var actor in m_aryActorPlayerSide)
			{
				if (actor.isPlayer)
					return actor.isCorpse;
				if (fallen == TFN.Nil && actor.isAnimate)
					fallen = (actor.isCorpse) ? TFN.True : TFN.False;
			}

			if (fallen == TFN.False)
				return false;
			return true;
		}
	}

	/// <summary>
	/// Lost once no animate actor is left alive, so an empty enemy list or one holding only objects
	/// counts as beaten.
	/// </summary>
	private bool isEnemySideDefeated
	{
		get
		{
			foreach (var actor in m_aryActorEnemySide)
			{
				if (actor.isAnimate && !actor.isCorpse)
					return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Looks up to two cells forward in the actor's row, checking the farther cell first, for a
	/// cover object or a living animate actor. Example: a party actor at 1 with a live ally at 3 is
	/// covered by the ally at 3 before the cell at 2 is checked. The row check (gridpos-1)/3 stops
	/// the search at a side's edge; enemy 10 would look at 8 and 9, which are in other rows.
	/// Returns the actor itself when nothing covers it or it is off the grid.
	/// </summary>
	private MActor ActorCoverForActor(MActor actor)
	{
		if (actor == null)
			return null;

		var gridposActor = actor.GetInt(KEY_GRID_POSITION, 0);
		if (gridposActor < 1)
			return actor;

		for (int dgridpos = 2; dgridpos >= 1; dgridpos--)
		{
			int gridposAdjacent;
			if (gridposActor < FIRST_ENEMY_GRIDPOS)
				gridposAdjacent = gridposActor + dgridpos;
			else
				gridposAdjacent = gridposActor - dgridpos;

			if (((gridposAdjacent - 1) / 3) != ((gridposActor - 1) / 3))
				continue;

			MActor actorCover;
			if (!m_mpGridposActor.TryGetValue(gridposAdjacent, out actorCover) || actorCover == null)
				continue;

			if (actorCover.isCover || (actorCover.isAnimate && !actorCover.isCorpse))
			{
				return actorCover;
			}
		}

		return actor;
	}

	/// <summary>
	/// Runs on entering ReadyToStart, before PlaceActors runs when that state is left. So the tile
	/// map is already filled when actors are positioned on their tiles. Each scene element "grid_N"
	/// that is shootable selects position N when shot.
	/// </summary>
	private void SetupGridShootables()
	{
		var waa = Waa.instance;
		if (waa == null)
		{
			Debug.LogError("Expected to be in a WAA (maybe \"combat_default\"?) at this point!");
			return;
		}

		for (int gridpos = 1; gridpos <= LAST_GRIDPOS; gridpos++)
		{
			var element = waa.ElementForId("grid_" + gridpos);
			if (element == null)
				continue;

			var shootable = element.GetComponentInChildren<Shootable>();
			if (shootable != null)
			{
				var gridposCapture = gridpos;
				shootable.onShoot += (v) =>
				{
					SelectGridpos(gridposCapture);
				};
			}
			// Stores the tile even when the element has no GridTile component, so lookups can
			// return a null tile.
			m_mpGridposGridtile[gridpos] = element.GetComponentInChildren<GridTile>();
		}
	}

	/// <summary>
	/// Clicks on tiles or actors count only while waiting for player input. The new target is
	/// applied at the next OnUpdate through the dirty flag.
	/// </summary>
	private void SelectGridpos(int gridpos)
	{
		if (m_state != State.PlayerInput)
			return;

		m_gridposPlayerTarget = gridpos;
		m_fTargetDirty = true;
	}

	/// <summary>
	/// Places combatants in description order. Entries with no actor id, an invalid position, or a
	/// position already filled (for example by an earlier actor's init script) are skipped.
	/// </summary>
	private void PlaceActors()
	{
		if (s_combatdesc == null)
			return;
		if (s_combatdesc.combatants.Count == 0)
			return;

		foreach (var combatant in s_combatdesc.combatants)
		{
			if (string.IsNullOrEmpty(combatant.strActor))
				continue;
			if (combatant.gridpos < 1 || combatant.gridpos > LAST_GRIDPOS)
				continue;
			if (m_mpGridposActor.ContainsKey(combatant.gridpos))
				continue;
			PlaceActorAt(combatant.gridpos, combatant.strActor, combatant.properties);
		}
	}

	/// <summary>
	/// The player entry gets an empty actor if no definition exists, takes its name from MPlayer
	/// and becomes actorPlayer. Any other id without a definition is skipped. Other actors without
	/// "maxap" get 1. AP is filled before the position properties are applied, while hp is filled
	/// after, so a property can change starting hp but not starting AP. The side is decided by grid
	/// position.
	/// </summary>
	private void PlaceActorAt(int gridpos, string strActor, List<CombatantProperty> aryCp = null)
	{
		if (gridpos < 1 || gridpos > LAST_GRIDPOS) return;

		// Create the new combat instance from data.
		var actor = MActor.CreateInstance(strActor);
		if (strActor == TARGET_PLAYER)
		{
			var player = MPlayer.instance;
			if (actor == null)
				actor = new MActor(TARGET_PLAYER, new Dictionary<string, string>());
			actor.SetString("name", player.name);
			actor.isPlayer = true;
			actorPlayer = actor;
		}
		else
		{
			if (actor == null) return;

			if (!actor.HasKey("maxap"))
				actor.maxap = 1;
		}
		actor.ap = actor.maxap;

		if (aryCp != null)
		{
			// Set position-specific properties from combat description configuration
			for (int i = 0; i < aryCp.Count; i++)
			{
				var cp = aryCp[i];
				if (string.IsNullOrEmpty(cp.val))
				{
					actor.RemoveKey(cp.key);
				}
				else
				{
					actor.SetString(cp.key, cp.val);
				}
			}
		}

		actor.SetInt(KEY_GRID_POSITION, gridpos);
		m_mpGridposActor[gridpos] = actor;
		actor.hp = actor.maxhp;

		// Assign players to player side. Monsters are all on the opponent side.
		if(gridpos < FIRST_ENEMY_GRIDPOS) m_aryActorPlayerSide.Add(actor);
		else m_aryActorEnemySide.Add(actor);
		m_mpActoridActorData[actor.actorid] = actor;

		// The init script runs at once with actor and combat namespaces. During setup, an ADDACTOR
		// it issues is refused for positions the description still reserves.
		var strInitscript = actor.initscript;
		if (!string.IsNullOrEmpty(strInitscript))
		{
			// Run any initialization scripts here
			var ectx = new MEvalContext(MPlayer.instance);
			ectx.AddNamespace("actor", actor);
			ectx.AddNamespace("combat", m_dataCombatNamespace);
			ectx.handleCommand = HandleCommand;
			RunScript(strInitscript, ectx);
		}

		CreateActorPrefab(actor, gridpos);
	}

	/// <summary>
	/// Does nothing unless the actor at that position is the one given. A stale reference therefore
	/// cannot remove a newer occupant.
	/// </summary>
	private void RemoveActorAt(int gridpos, MActor actorPrev)
	{
		MActor actor;
		m_mpGridposActor.TryGetValue(gridpos, out actor);
		if (actor != actorPrev)
			return;

		m_mpGridposActor.Remove(gridpos);
		if (gridpos < FIRST_ENEMY_GRIDPOS)
		{
			m_aryActorPlayerSide.Remove(actorPrev);
		}
		else
		{
			m_aryActorEnemySide.Remove(actorPrev);
		}
		m_mpActoridActorData.Remove(actorPrev.actorid);

		Actor gobj;
		if (m_mpActoridActorGobj.TryGetValue(actorPrev.actorid, out gobj))
		{
			Destroy(gobj.gameObject);
			m_mpActoridActorGobj.Remove(actorPrev.actorid);
		}
	}

	/// <summary>
	/// Chooses a visual in this order: a prefab named by "prefab", then a sprite from "asset" with
	/// a shootable built from its triangles, then the generic actor prefab. Anything without an
	/// Actor component is parented under a new root. Existing visuals for the same actor id are
	/// destroyed first. The root gets an info display and hooks that select this position when
	/// shot, and is placed at the tile's stand position.
	/// </summary>
	private void CreateActorPrefab(MActor actor, int gridpos)
	{
		Actor gobj;
		if (m_mpActoridActorGobj.TryGetValue(actor.actorid, out gobj))
		{
			Destroy(gobj.gameObject);
		}

		GameObject root = null;
		var strPrefab = actor.GetString("prefab", "");
		var strAsset = actor.GetString("asset", "");
		GameObject gobjSingle = null;

		// Prefab specified
		if (!string.IsNullOrEmpty(strPrefab))
		{
			var gobjExists = PrefabLoader.Load<GameObject>("prefabs/" + strPrefab);
			if (gobjExists != null)
				gobjSingle = Instantiate(gobjExists);
		}
		if (gobjSingle == null && !string.IsNullOrEmpty(strAsset))
		{
			// Fallback to an blank sprite with a collision triangle defined by the sprite's vertices
			var spr = SpriteLoader.SpriteCenterBottomForName(strAsset, -1);
			if (spr != null)
			{
				gobjSingle = new GameObject("sprite", new Type[] { typeof(SpriteRenderer), typeof(BodyBuilder) });
				gobjSingle.GetComponent<SpriteRenderer>().sprite = spr;
				var aTriangles = spr.triangles;
				if (aTriangles.Length >= 3)
				{
					var gobjShoot = new GameObject("shootable_" + actor.id, new Type[] { typeof(Shootable) });
					var shootable = gobjShoot.GetComponent<Shootable>();
					var transShRoot = gobjShoot.transform;
					var transRoot = gobjSingle.transform;
					transShRoot.SetParent(gobjSingle.transform, worldPositionStays: false);
					shootable.SetTriangles(spr.vertices, aTriangles, transRoot.localScale);
				}
			}
		}
		if (gobjSingle == null)
		{
			// Fallback to a generic prefab
			gobjSingle = Instantiate(genericActorPrefab);
		}
		if (gobjSingle.GetComponent<Actor>() != null)
		{
			// This gobj was root
			root = gobjSingle;
		}
		else
		{
			// Isn't root, need a root!
			root = Instantiate(actorRootPrefab);
			gobjSingle.transform.SetParent(root.transform, worldPositionStays: false);

			if (gobjSingle.GetComponent<DepthSortingElement>() == null)
			{
				// Ensure depth sorting
				var dse = gobjSingle.AddComponent<DepthSortingElement>();
				dse.depthGroup = DepthSortingElement.DepthGroup.Elements;
			}
		}

		var actorComponent = root.GetComponent<Actor>();
		actorComponent.actor = actor;
		m_mpActoridActorGobj[actor.actorid] = actorComponent;

		// Create the info display that goes under the character.
		CombatActorDisplay info = Instantiate(actorInfoPrefab);
		info.transform.SetParent(root.transform, false);
		info.actor = actor;

		// Set the onShoot actions for GridTiles containing this target.
		foreach (var shootable in root.GetComponentsInChildren<Shootable>())
		{
			shootable.onShoot += (v) => {
				SelectGridpos(gridpos);
			};
		}

		// Move Actor prefab into the scene
		if (Waa.instance != null)
		{
			root.transform.SetParent(Waa.instance.elementParent, false);

			GridTile gridTile;
			if (m_mpGridposGridtile.TryGetValue(gridpos, out gridTile))
			{
				root.transform.position = gridTile.standPosition;
				actorComponent.gridtile = gridTile;
			}
		}

		actorComponent.Setup();
	}

	/// <summary>
	/// From Nil, this leaves Nil, reading the description, and enters ReadyToStart. The next
	/// UpdateState then moves on, placing actors as ReadyToStart is left.
	/// </summary>
	public void StartCombat()
	{
		// Place intended actors into the combat scene and setup the combat turn order
		SetState(State.ReadyToStart);
	}

	public void RefreshOptions()
	{
		foreach (var gt in m_mpGridposGridtile.Values)
		{
			if (gt != null)
				gt.RefreshGridVisibility();
		}

		CombatLog.RefreshVisible();
	}

	/// <summary>
	/// Applied on the next unpaused OnUpdate, unless the state is already Exit.
	/// </summary>
	public void ForceSurrender()
	{
		m_combatresultForce = CombatResult.Lost;
	}

	/// <summary>
	/// The order within a frame matters. A forced result is applied first, then action-grid
	/// navigation and DO IT, then UpdateState. UpdateEvents comes after UpdateState, so scripts
	/// queued on entering a state run in that same frame. Keyboard targeting and the redraw of
	/// dirty targets come last.
	/// </summary>
	public void OnUpdate()
	{
		var state = m_state;
		if (state > State.PrefightScript && state != State.Done && state != State.Exit)
			WestOfLoathing.HandleMenuKeys();

		// A paused World clock freezes combat, including the state machine and queued scripts.
		// Only the menu keys above are still handled.
		if (ClockState.IsPaused(ClockState.Clock.World))
			return;

		if (m_state == State.Exit)
			return;

		if (m_combatresultForce != CombatResult.None)
		{
			m_combatresult = m_combatresultForce;
			SetState(State.Done);
		}

		if (haveOptions && m_state == State.PlayerInput)
		{
			var dir = NavDirection.None;

			if (Controls.ui.GetKeyDown(Key.Combat_Action_Left))
			{
				dir = NavDirection.Left;
			}
			else if (Controls.ui.GetKeyDown(Key.Combat_Action_Right))
			{
				dir = NavDirection.Right;
			}
			else if (Controls.ui.GetKeyDown(Key.Combat_Action_Down))
			{
				dir = NavDirection.Down;
			}
			else if (Controls.ui.GetKeyDown(Key.Combat_Action_Up))
			{
				dir = NavDirection.Up;
			}

			CombatActionGrid.TryNavigate(dir);

			if (doItButton.interactable && Controls.ui.GetKeyDown(Key.Combat_Action))
			{
				OnDoItButton();
			}
		}

		UpdateState();
		UpdateEvents();

		// The cursor is mapped to six columns by three rows. Party positions keep x = col, and
		// enemy positions ((gridpos-1)/3 >= 3) move to x = col+3. For gridpos 13, index 12 gives y
		// 4, x 0, which becomes y 1, x 3. Columns 2 and 3 are then the two front lines facing each
		// other.
		if (m_state == State.PlayerInput)
		{
			// Choose new target
			var gridPos = m_gridposPlayerTarget - 1;
			var gridY = gridPos / 3;
			var gridX = gridPos % 3;
			if (gridY >= 3)
			{
				gridY -= 3;
				gridX += 3;
			}

			if (Controls.ui.GetKeyDown(Key.Combat_Target_Left))
			{
				gridX = Mathf.Max(gridX - 1, 0);
			}
			if (Controls.ui.GetKeyDown(Key.Combat_Target_Right))
			{
				gridX = Mathf.Min(gridX + 1, 5);
			}
			if (Controls.ui.GetKeyDown(Key.Combat_Target_Up))
			{
				gridY = Mathf.Max(0, gridY - 1);
			}
			if (Controls.ui.GetKeyDown(Key.Combat_Target_Down))
			{
				gridY = Mathf.Min(gridY + 1, 2);
			}
			// Turns the six-column x back into a grid position. Example: from 6 (x 2, y 1), Right
			// makes x 3, which maps to y 4, x 0, so the new position is 13.
			if (gridX >= 3)
			{
				gridX -= 3;
				gridY += 3;
			}

			var gridPosNew = (gridY * 3) + gridX + 1;
			// Walks forward from the new position, wrapping 18 back to 1, to the first occupied
			// position the selected action accepts as a target. If it comes round to the start
			// without a hit, the position stays as it was.
			if (Controls.ui.GetKeyDown(Key.Combat_Target_Next))
			{
				var act = CombatActionButton.selected;
				if (act != null)
				{
					for (int gridPosIter = gridPosNew; true;)
					{
						gridPosIter = (gridPosIter % LAST_GRIDPOS) + 1;
						MActor actorIter;
						if (m_mpGridposActor.TryGetValue(gridPosIter, out actorIter) && actorIter != null)
						{
							if (act.FIsTargetOK(actorCur, actorIter))
							{
								gridPosNew = gridPosIter;
								break;
							}
						}

						if (gridPosIter == gridPosNew)
							break;
					}
				}
			}

			if (gridPosNew != m_gridposPlayerTarget)
			{
				m_gridposPlayerTarget = gridPosNew;
				m_fTargetDirty = true;
			}
		}

		// Rebuilds markers, remembers this target against the selected action on the current
		// actor, and redraws DO IT.
		if (m_fTargetDirty)
		{
			m_fTargetDirty = false;
			UpdateTargets();

			var act = CombatActionButton.selected;
			if (act != null)
			{
				var actorCur = this.actorCur;
				if (actorCur != null)
				{
					actorCur.SetPreviousTarget(act.action_id, m_gridposPlayerTarget);
				}
				UpdateCombatAction(act);
			}
			else
			{
				UpdateDoItButton();
			}
		}
	}

	/// <summary>
	/// Asking for the current state is a no-op. Otherwise exit work for the old state runs, the new
	/// state and its time are stored, cover is recomputed, and entry work runs. Finally the action
	/// panel's look is refreshed and targets are marked dirty.
	/// </summary>
	private void SetState(State state)
	{
		if (m_state == state)
			return;

		var stateLast = m_state;
		switch (stateLast)
		{
			case State.Nil:
				// A null sound in the description falls back to the inspector default. An empty
				// string is kept, and Done then plays nothing.
				m_strWinSound = s_combatdesc.winsound;
				if (m_strWinSound == null)
					m_strWinSound = defaultWinSound;
				m_strLoseSound = s_combatdesc.losesound;
				if (m_strLoseSound == null)
					m_strLoseSound = defaultLoseSound;
				endCombat.SetActive(false);
				m_dataCombatNamespace = new MData(MData.Category.FLAGS, "combat");
				break;
			case State.ReadyToStart:
				// -1 so that the first NextTurn makes it 0.
				m_iTurnCur = -1;
				PlaceActors();

				if (m_aryActorEnemySide.Count == 0)
				{
					m_fPlayerSideFirst = true;
				}
				else if (m_aryActorPlayerSide.Count == 0)
				{
					m_fPlayerSideFirst = false;
				}
				else
				{
					// Initiative compares only the first actor on each list, by placement order,
					// and a tie goes to the party. The cursor starts on the first enemy's
					// position.
					var dSpeedEnemy0 = m_aryActorEnemySide[0].speed;
					var dSpeedPlayer0 = m_aryActorPlayerSide[0].speed;
					m_fPlayerSideFirst = (dSpeedPlayer0 >= dSpeedEnemy0);
					m_gridposPlayerTarget = m_aryActorEnemySide[0].GetInt(KEY_GRID_POSITION, 0, true);

					SetupActionButtons(m_aryActorPlayerSide[0]);
				}

				var strTitleCard = MPlayer.StrParagraph("ui_titlecard_combat", MPlayer.instance, null);
				LogLine(strTitleCard);
				break;
			case State.NextEffect:
				// The effect list survives only the NextEffect-to-HandleEffect trip, so each new
				// actor gets a fresh list.
				if (state != State.HandleEffect)
					m_arySei = null;
				break;
			case State.PlayerInput:
				var actorCurr = actorCur;
				if (actorCurr != null)
				{
					actorCurr.RemoveKey(KEY_IS_CURRENT_ACTOR);
				}
				ClearTargets();
				break;
			case State.Done:
			case State.Exit:
				// Going from Done to Exit keeps the end panel and the blur. Only leaving to
				// another state, such as Nil, undoes the work done on entering Done.
				if (state != State.Done && state != State.Exit)
				{
					endCombat.SetActive(false);
					if (endCombatHide != null)
					{
						for (int i = 0; i < endCombatHide.Length; i++)
						{
							var gobj = endCombatHide[i];
							if (gobj != null)
								gobj.SetActive(true);
						}
					}
					Blur.Pop();
				}
				break;
		}
		m_state = state;
		// The time is not refreshed on entering Nil.
		if (m_state != State.Nil)
		{
			m_tState = ClockState.T(ClockState.Clock.Dialog);
		}
		UpdateCover();

		var states = m_state;
		switch (states)
		{
			// The help is shown while the counter read before the increment is below 3, which
			// means counts 0, 1 and 2, the first three fights.
			case State.ReadyToStart:
				// How many times has the player been in a fight?
				int nFights = MPlayer.instance.GetInt("__internal_fight_counter", 0, false);
				m_fShowDoItHelp = (nFights < 3);

				doItButtonActionText.text = "WAIT";
				doItButtonApText.gameObject.SetActive(false);

				MPlayer.instance.SetInt("__internal_fight_counter", nFights + 1);
				SetupGridShootables();
				break;
			// Each side's "getready" scripts run immediately in list order, party first, rather
			// than being queued.
			case State.OnStartFight:
				for (int i = 0; i < m_aryActorPlayerSide.Count; i++)
				{
					var actor = m_aryActorPlayerSide[i];
					var strGetReady = actor.GetString("getready", null, false);
					if (!string.IsNullOrEmpty(strGetReady))
						RunScript(strGetReady, actor, null);
				}

				for (int i = 0; i < m_aryActorEnemySide.Count; i++)
				{
					var actor = m_aryActorEnemySide[i];
					var strGetReady = actor.GetString("getready", null, false);
					if (!string.IsNullOrEmpty(strGetReady))
						RunScript(strGetReady, actor, null);
				}
				break;
			// Runs the prefight script with the first party actor as me and the first enemy, if
			// any, as target. The script can read and rewrite dialog_state.playergoesfirst, and
			// the value is read back afterwards to settle who starts.
			case State.PrefightScript:
				if (m_aryActorPlayerSide.Count > 0)
				{
					MActor playerActor = m_aryActorPlayerSide[0];
					MActor enemyActor = m_aryActorEnemySide.Count > 0 ? m_aryActorEnemySide[0] : null;
					var ectxPrefight = EctxPrepare(playerActor, enemyActor);

					ectxPrefight.GetNamespace("dialog_state").SetBool("playergoesfirst", m_fPlayerSideFirst);
					RunScript(PREFIGHT_SCRIPT, ectxPrefight);
					m_fPlayerSideFirst = ectxPrefight.GetNamespace("dialog_state").GetBool("playergoesfirst", m_fPlayerSideFirst);
				}
				break;
			case State.NextTurn:
				m_iTurnCur++;
				m_iSideCur = -1;
				break;
			case State.NextSide:
				m_iSideCur++;
				// NextActor increments before checking, so the index starts one below the side's
				// first position: 0 gives 1 to 9, and 9 gives 10 to 18.
				if ((m_iSideCur == 0) == m_fPlayerSideFirst)
				{
					// Party
					m_iActorCur = -1;
					m_iActorSideMax = FIRST_ENEMY_GRIDPOS;
				}
				else
				{
					// Monsters
					m_iActorCur = FIRST_ENEMY_GRIDPOS - 1;
					m_iActorSideMax = LAST_GRIDPOS + 1;
				}
				break;
			case State.NextActor:
				m_iActorCur++;
				m_iEffectCur = -1;
				m_fReadyForAction = true;
				break;
			case State.Wake:
				var actorWake = actorCur;
				if (actorWake != null)
				{
					var strWake = actorWake.GetString("wakeup", null, false);
					if (!string.IsNullOrEmpty(strWake))
						QueueScript(strWake, actorCur, null);
				}
				break;
			// The first entry builds the list, in StatusEffects.effects order, of every effect
			// whose id is a key on the actor. Later entries, coming back from HandleEffect,
			// advance the index.
			case State.NextEffect:
				if (m_arySei == null)
				{
					m_arySei = new List<StatusEffectInfo>();
					foreach (var sei in StatusEffects.effects)
					{
						if (actorCur.HasKey(sei.id))
							m_arySei.Add(sei);
					}
					m_iEffectCur = 0;
				}
				else
				{
					m_iEffectCur++;
				}
				break;
			case State.HandleEffect:
				var strScript = m_arySei[m_iEffectCur].scriptName;
				if (!string.IsNullOrEmpty(strScript))
				{
					QueueScript(strScript, actorCur, null, null, null);
				}
				break;
			// The ready flag is cleared before the AI script is queued. After the script,
			// NextAction sends the actor to Sleep unless the script issued CONTINUETURN, which
			// sends it back to AI for another action.
			case State.AI:
				var actorAI = actorCur;
				m_fReadyForAction = false;
				ClearTargets();
				var strAi = actorAI.GetString("ai", "");
				if (!string.IsNullOrEmpty(strAi))
				{
					QueueScript(strAi, actorAI, null, null, null);
				}
				break;
			// Flags the actor as current and clears the ready flag, so the same CONTINUETURN rule
			// as for AI decides whether another input round follows the action.
			case State.PlayerInput:
				var actorPlayer = actorCur;
				actorPlayer.SetBool(KEY_IS_CURRENT_ACTOR, true);
				m_fReadyForAction = false;

				if (totalApText != null)
				{
					// The AP line is shown for the player and for actors with more than 1 max AP.
					// With 2 AP it reads "You have 2 Action Points."
					if (actorPlayer.isPlayer || actorPlayer.maxap > 1)
					{
						var nAP = actorPlayer.ap;
						if (nAP < 1)
						{
							totalApText.text = noApFormat;
						}
						else
						{
							totalApText.text = string.Format(totalApFormat, nAP, (nAP > 1) ? "s" : "");
						}
						totalApText.gameObject.SetActive(true);
					}
					else
					{ // Probably a Monster / has only 1 AP per turn
						totalApText.gameObject.SetActive(false);
					}
				}

				SetupActionButtons(actorPlayer);
				break;
			case State.Sleep:
				var actorSleep = actorCur;
				var strSleep = actorSleep.GetString("sleep", "", false);
				if (!string.IsNullOrEmpty(strSleep))
				{
					// The sleep script gets whatever target the actor's last action left in
					// m_dataTarget.
					QueueScript(strSleep, actorSleep, m_dataTarget);
				}
				break;
			case State.Done:
				// Drops every pending script so nothing keeps acting after the fight ends. The
				// sound follows the result: Won uses the win sound, any other result the lose
				// sound. The scene's "music" key is removed only when a sound is played.
				ScriptQueue.ClearAllQueues();
				Blur.Push();
				if (endCombatHide != null)
				{
					for (int i = 0; i < endCombatHide.Length; i++)
					{
						var gobj = endCombatHide[i];
						if (gobj != null)
							gobj.SetActive(false);
					}
				}
				endCombat.SetActive(true);
				endCombatWin.SetActive(m_combatresult == CombatResult.Won);
				endCombatLose.SetActive(m_combatresult == CombatResult.Lost);

				var strSound = (m_combatresult == CombatResult.Won) ? m_strWinSound : m_strLoseSound;
				if (!string.IsNullOrEmpty(strSound))
				{
					Waa.instance.waa.RemoveKey("music");
					SoundPlayer.instance.PlaySoundUI(strSound);
				}
				break;
			case State.Exit:
				CombatSpeechBubble.DestroyAll();
				if (onCompleteCombat != null)
					onCompleteCombat(m_combatresult);
				break;
			case State.Nil:
				CombatSpeechBubble.DestroyAll();
				break;
		}

		if (itemsLabel != null)
		{
			var color = itemsLabel.color;
			// The items label is at half opacity when the item grid has no buttons.
			color.a = itemActionGrid.actionParent.childCount > 0 ? 1.0f : 0.5f;
			itemsLabel.color = color;
		}

		var state0 = m_state;
		switch (state0)
		{
			// The action panel accepts input only in PlayerInput. In every other state it is
			// half-transparent and ignores clicks.
			case State.PlayerInput:
				playerActionGroup.alpha = 1.0f; ;
				playerActionGroup.interactable = true;
				playerActionGroup.blocksRaycasts = true;
				break;
			default:
				playerActionGroup.alpha = 0.5f;
				playerActionGroup.interactable = false;
				playerActionGroup.blocksRaycasts = false;
				break;
		}

		m_fTargetDirty = true;
	}

	/// <summary>
	/// Loops until a pass leaves the state unchanged, so several instant transitions happen in one
	/// frame. Waiting states (StartDelay, queue waits, PlayerInput without a queued action, Done)
	/// end the loop.
	/// </summary>
	private void UpdateState()
	{
		State state0;
		do
		{
			state0 = m_state;
			switch (m_state)
			{
				// Defeat is checked only in the bookkeeping states, so a fight ends between
				// actions rather than in the middle of a script. The loss check comes first, so if
				// both sides are down the fight is lost.
				case State.NextTurn:
				case State.NextSide:
				case State.NextActor:
				case State.NextEffect:
				case State.NextAction:
				case State.EndActor:
					if (isPlayerSideDefeated)
					{
						m_combatresult = CombatResult.Lost;
						SetState(State.Done);
					}
					else if (isEnemySideDefeated)
					{
						m_combatresult = CombatResult.Won;
						SetState(State.Done);
					}
					break;
			}
			switch (m_state)
			{
				case State.ReadyToStart:
					SetState(State.OnStartFight);
					break;
				case State.OnStartFight:
					SetState(State.StartDelay);
					break;
				case State.StartDelay:
					if (ClockState.T(ClockState.Clock.Dialog) > (m_tState + startDelay))
						SetState(State.PrefightScript);
					break;
				case State.PrefightScript:
					if (FIsEventQueueEmpty())
						SetState(State.NextTurn);
					break;
				case State.NextTurn:
					SetState(State.NextSide);
					break;
				case State.NextSide:
					// 2 means both sides have acted this turn.
					if (m_iSideCur == 2)
					{
						// Start over
						SetState(State.NextTurn);
					}
					else
					{
						SetState(State.NextActor);
					}
					break;
				case State.NextActor:
					if (m_iActorCur >= m_iActorSideMax)
					{
						SetState(State.NextSide);
					}
					else
					{
						var actor = actorCur;
						// Empty positions and corpses skip straight to EndActor, with no wake-up
						// or effects.
						if (actor == null || actor.isCorpse)
						{
							SetState(State.EndActor);
						}
						else
						{
							SetState(State.Wake);
						}
					}
					break;
				case State.Wake:
					if (FIsEventQueueEmpty())
						SetState(State.NextEffect);
					break;
				case State.NextEffect:
					var actor2 = actorCur;
					if (actor2 == null || actor2.isCorpse)
					{
						SetState(State.EndActor);
					}
					else if (m_iEffectCur >= m_arySei.Count)
					{
						SetState(State.NextAction);
					}
					else
					{
						SetState(State.HandleEffect);
					}
					break;
				case State.HandleEffect:
					if (FIsEventQueueEmpty())
						SetState(State.NextEffect);
					break;
				case State.NextAction:
					var actor3 = actorCur;
					if (actor3 == null || actor3.isCorpse)
					{
						SetState(State.EndActor);
					}
					else if (!m_fReadyForAction)
					{
						SetState(State.Sleep);
					}
					else
					{
						if (actorCur.isPlayerControlled)
						{
							SetState(State.PlayerInput);
						}
						else
						{
							SetState(State.AI);
						}
					}
					break;
				case State.AI:
					if (FIsEventQueueEmpty())
						SetState(State.NextAction);
					break;
				case State.PlayerInput:
					// A queued script (from DO IT) starts the action. With no buttons at all, the
					// actor sleeps instead of waiting forever.
					if (!FIsEventQueueEmpty())
						SetState(State.PlayerAction);
					else if (!haveOptions)
						SetState(State.Sleep);
					break;
				case State.PlayerAction:
					if (FIsEventQueueEmpty())
						SetState(State.NextAction);
					break;
				case State.Sleep:
					if (FIsEventQueueEmpty())
						SetState(State.EndActor);
					break;
				case State.EndActor:
					SetState(State.NextActor);
					break;
				case State.Done:
					// Needs half a second in Done and then any key. OnEndCombatButton can also
					// move on to Exit.
					if (ClockState.T(ClockState.Clock.Dialog) - m_tState > 0.5 && Controls.ui.anyKeyDown)
						SetState(State.Exit);
					break;
				case State.Exit:
					break;
			}
		} while (m_state != state0);
	}

	/// <summary>
	/// Clears the target flag on both sides and moves active indicators to the hidden pool for
	/// TargetGridpos to reuse.
	/// </summary>
	private void ClearTargets()
	{
		m_dataTarget = null;
		foreach (var actor in aryActorCurrentSide)
		{
			actor.RemoveKey(KEY_IS_TARGET_ACTOR);
		}
		foreach (var actor in aryActorOtherSide)
		{
			actor.RemoveKey(KEY_IS_TARGET_ACTOR);
		}
		foreach (var gobj in m_mpGridposGobjTargetIndicator.Values)
		{
			gobj.SetActive(false);
			m_aryGobjTargetDisplayHidden.Add(gobj);
		}
		m_mpGridposGobjTargetIndicator.Clear();
	}

	/// <summary>
	/// Reuses the most recently hidden indicator if there is one. The indicator is placed at the
	/// tile's stand position, which must have been registered by SetupGridShootables.
	/// </summary>
	private void TargetGridpos(int gridpos)
	{
		if (gridpos < 1 || gridpos > LAST_GRIDPOS)
		{
			MEvalContext.LogErrorStatic("can't target invalid grid position [" + gridpos + "]!");
			return;
		}

		GameObject gobjTarget;
		if (!m_mpGridposGobjTargetIndicator.TryGetValue(gridpos, out gobjTarget))
		{
			if (m_aryGobjTargetDisplayHidden.Count > 0)
			{
				gobjTarget = m_aryGobjTargetDisplayHidden[m_aryGobjTargetDisplayHidden.Count - 1];
				m_aryGobjTargetDisplayHidden.RemoveAt(m_aryGobjTargetDisplayHidden.Count - 1);
			}
			else
			{
				gobjTarget = Instantiate(targetIndicatorPrefab);
				gobjTarget.transform.SetParent(Waa.instance.elementParent, false);
			}
			m_mpGridposGobjTargetIndicator[gridpos] = gobjTarget;
			gobjTarget.transform.position = m_mpGridposGridtile[gridpos].standPosition;
		}
		gobjTarget.SetActive(true);
	}

	private void TargetActor(MActor actor)
	{
		actor.SetBool(KEY_IS_TARGET_ACTOR, true);
	}

	/// <summary>
	/// Recomputed after every state change and every handled command, so the "coveredby" keys
	/// follow deaths and moves.
	/// </summary>
	private void UpdateCover()
	{
		foreach (var actor in m_aryActorPlayerSide)
		{
			UpdateCover(actor);
		}
		foreach (var actor in m_aryActorEnemySide)
		{
			UpdateCover(actor);
		}
	}

	private void UpdateCover(MActor actor)
	{
		var actorCover = ActorCoverForActor(actor);
		if (actorCover != null && actorCover != actor)
		{
			actor.SetString(KEY_COVEREDBY, actorCover.name);
		}
		else
		{
			actor.RemoveKey(KEY_COVEREDBY);
		}
	}

	/// <summary>
	/// A player-controlled actor's target is whatever stands at the cursor, and an empty cell still
	/// gets an indicator. Other actors show m_dataTarget. A single target is described by the
	/// "ui_desctarget" script's SAY output, or by a built-in text. A multi-target's name holds
	/// comma-separated actor ids, each of which gets marked.
	/// </summary>
	private void UpdateTargets()
	{
		ClearTargets();

		MData dataTarget;
		var fTargetGridposValid = false;
		var actorCur = this.actorCur;
		if (actorCur != null && actorCur.isPlayerControlled)
		{
			fTargetGridposValid = true;
			MActor actor;
			m_mpGridposActor.TryGetValue(m_gridposPlayerTarget, out actor);
			if (actor == null)
				TargetGridpos(m_gridposPlayerTarget);
			dataTarget = actor;
		}
		else
		{
			dataTarget = m_dataTarget;
		}

		string strTargetDescrption;
		if (dataTarget == null)
		{
			if (m_state == State.PlayerInput)
			{
				strTargetDescrption = "No target";
			}
			else
			{
				strTargetDescrption = "";
			}
		}
		else if (!dataTarget.GetBool(KEY_TARGET_IS_MULTIPLE, false))
		{
			var actorTarget = dataTarget as MActor;
			TargetActor(actorTarget);
			if (fTargetGridposValid)
			{
				// int.MinValue as the fallback fails the range check in TargetGridpos and is
				// logged rather than drawn.
				TargetGridpos(dataTarget.GetInt(KEY_GRID_POSITION, int.MinValue, true));
			}

			// Target description
			strTargetDescrption = StrDescribeTarget("ui_desctarget", actorCur, dataTarget);
			if (string.IsNullOrEmpty(strTargetDescrption))
			{
				if (actorTarget.isCorpse)
				{
					strTargetDescrption = string.Format("{0} (a corpse)", actorTarget.name);
				}
				else
				{
					if (actorTarget.isAnimate)
					{
						strTargetDescrption = string.Format("{0}\n\nmus: {1}\nmyst: {2}\nmox: {3}\nhp: {4}", actorTarget.name, actorTarget.muscle, actorTarget.mysticality, actorTarget.moxie, actorTarget.hp);
					}
					else
					{
						strTargetDescrption = string.Format("{0}\n\n(an object)", actorTarget.name);
					}
				}
				strTargetDescrption = MCommand.MadlibString(strTargetDescrption);
			}
		}
		else
		{
			var aryStrTargetIds = dataTarget.name.Split(',');
			for (int i = 0; i < aryStrTargetIds.Length; i++)
			{
				MActor actorTarget;
				if (m_mpActoridActorData.TryGetValue(aryStrTargetIds[i], out actorTarget))
				{
					TargetActor(actorTarget);
					if (fTargetGridposValid)
					{
						TargetGridpos(actorTarget.GetInt(KEY_GRID_POSITION, 0, true));
					}
				}
			}

			strTargetDescrption = "Multiple targets";
		}

		targetDescriptionText.text = strTargetDescrption;

		var state0 = m_state;
		switch (state0)
		{
			case State.PlayerInput:
				// Button enabled states depend on actor and target and are refreshed only while
				// waiting for the player.
				CombatActionButton.UpdateAllStates(actorCur, dataTarget);
				break;
			default:
				break;
		}
	}

	/// <summary>
	/// Binds me, target (when given), player and combat. For a player-controlled actor it also
	/// writes the cursor position into dialog_state, using a pushed context so the static setter
	/// reaches this context.
	/// </summary>
	public MEvalContext EctxPrepare(MActor actor, MData dataTarget, MEvalContext.HandleCommand handleCommand = null)
		{ // Set up functions for character actions in combat.
		var ectx = new MEvalContext(actor);
		ectx.AddNamespace("me", actor);
		if (dataTarget != null)
			ectx.AddNamespace("target", dataTarget);
		ectx.AddNamespace(TARGET_PLAYER, actorPlayer);
		ectx.AddNamespace("combat", m_dataCombatNamespace);
		if (handleCommand == null)
			handleCommand = HandleCommand;
		ectx.handleCommand = handleCommand;

		ScriptContext.EnsureContextNamespaces(ectx);

		if (actor != null && actor.isPlayerControlled)
		{
			using (new MEvalContextPusher(ectx))
			{
				MEvalContext.SetInt(KEY_TARGET_GRID_POSITION, m_gridposPlayerTarget);
			}
		}

		return ectx;
	}

	/// <summary>
	/// Runs the script now, not queued, and marks targets dirty because the script may have changed
	/// them. The extra namespace is added only when both its name and its data are given.
	/// </summary>
	private void RunScript(string strScript, MActor actor, MData dataTarget, string strContextExtra = null, MData dataContextExtra = null)
	{
		var sc = new ScriptContext(strScript, EctxPrepare(actor, dataTarget));
		if (strContextExtra != null && dataContextExtra != null)
			sc.evalContext.AddNamespace(strContextExtra, dataContextExtra);
		sc.Run();
		m_fTargetDirty = true;
	}

	private void RunScript(string strScript, MEvalContext ectx)
	{
		var sc = new ScriptContext(strScript, ectx);
		sc.Run();
		m_fTargetDirty = true;
	}

	private bool haveOptions
	{
		get
		{
			return skillActionGrid.actionCount > 0 || itemActionGrid.actionCount > 0;
		}
	}

	private void ClearOptions()
	{
		skillActionGrid.Clear();
		itemActionGrid.Clear();
		CombatActionButton.ClearAll();
	}

	/// <summary>
	/// Rebuilds the buttons for an actor. The player gets items equipped in the "combatitem" slot
	/// (cost 0 AP) and combat skills at their learned rank; monsters get their "skills" list at
	/// level 1 with a default cost of 1 AP. A level script wins over the skill script, and skills
	/// with neither are skipped. The previous action is preselected if it still exists, otherwise
	/// the first skill, otherwise the first item.
	/// </summary>
	private void SetupActionButtons(MActor actorCur)
	{
		ClearOptions();
		var strActionID = actorCur.GetString(KEY_PREVIOUS_ACTION, null);

		CombatActionButton actionBest = null;
		// Call player scripts
		if (actorCur.isPlayer)
		{
			// Load combat item skills actions
			var player = MPlayer.instance;
			foreach (var itemFromInv in player.items.Values)
			{
				// Only allow items that are put into the COMBATITEM slot for usage in battle
				var strSlot = itemFromInv.GetString("slot", null);
				if (!string.IsNullOrEmpty(strSlot) && string.Equals(strSlot, "combatitem", StringComparison.CurrentCultureIgnoreCase))
				{
					var item = itemFromInv;
					var actText = itemActionGrid.AddAction((cabIn) => {
						OnCombatActionButton(cabIn);
					}, () => {
						OnDoUseItem(item);
					}, itemFromInv.GetString("icon", null), true);
					actText.item = itemFromInv;
					actText.action_id = item.id;
					actText.apCost = 0;
					if (actText.action_id == strActionID)
						actionBest = actText;
				}
			}
			// Load combat skills actions
			foreach (var kvpSkillRank in player.skills)
			{
				var skill = ModelManager.GetSkill(kvpSkillRank.Key);
				if (skill == null || !skill.isCombat)
					continue;

				// Check if skill is maxed out, use only the highest skill level
				var level = skill.Level(kvpSkillRank.Value);
				if (level == null)
					continue;

				// Skill parameters
				var strScript = level.enchantments.GetString("script", null); // Check skill level script
				if (strScript == null)
				{
					strScript = skill.GetString("script", null); // Default to the skill's script
					if (strScript == null)
						continue; // No script found
				}

				// AP cost check
				var apCost = level.enchantments.GetInt("apcost", 0); // Default to zero

				// Skill only usable <once> measure
				var strUseOnce = KEY_PREFIX_USE_ONCE + skill.id;
				var fUseOnce = level.enchantments.GetBool("once", false); // Default to false
				var isAllowed = true;
				if (fUseOnce && actorCur.GetBool(strUseOnce))
				{
					isAllowed = false;
				}

				// Skill stuff
				string strIcon = null;
				// The two basic attacks use the icon of the equipped weapon or pistol, and fall
				// back to the skill's own icon.
				if (skill.id == "attack_melee")
				{
					var item = MPlayer.instance.ItemGetGear("weapon");
					if (item != null)
						strIcon = item.GetString("icon");
				}
				else if (skill.id == "attack_ranged")
				{
					var item = MPlayer.instance.ItemGetGear("pistol");
					if (item != null)
						strIcon = item.GetString("icon");
				}
				if (strIcon == null)
					strIcon = skill.StrIcon(kvpSkillRank.Value);

				var skillCapture = skill;
				var valueCapture = kvpSkillRank.Value;
				// The DO IT callback marks a once-only skill as used before queuing it, so the
				// next SetupActionButtons shows it disabled.
				var actText = skillActionGrid.AddAction((cabIn) => {
					OnCombatActionButton(cabIn);
				}, () => {
					// Handle use skill button press
					if (fUseOnce)
					{
						actorCur.SetBool(strUseOnce, true);
					}

					OnDoSkill(strScript, level.enchantments);
				}, strIcon, isAllowed);
				actText.skill = skillCapture;
				actText.level = valueCapture;
				actText.action_id = skillCapture.id;
				actText.apCost = apCost;
				if (actText.action_id == strActionID)
					actionBest = actText;
			}
		}
		else
		{ // Monster?
			foreach (var strSkillId in actorCur.GetArray("skills"))
			{
				var skill = ModelManager.GetSkill(strSkillId);
				if (skill == null)
					continue;

				// Skills are combat by default
				var level = skill.Level(1); // Assume first tier of skill level
				if (level == null)
					continue;

				// Skill parameters
				var strScript = level.enchantments.GetString("script", null); // Check skill level script
				if (strScript == null)
				{
					strScript = skill.GetString("script", null); // Default to the skill's script
					if (strScript == null)
						continue; // No script found
				}

				// AP cost check
				var apCost = level.enchantments.GetInt("apcost", 1); // Default to one AP

				// Skill only usable <once> measure
				var strUseOnce = KEY_PREFIX_USE_ONCE + skill.id;
				var fUseOnce = level.enchantments.GetBool("once", false); // Default to false
				var isAllowed = true;
				if (fUseOnce && actorCur.GetBool(strUseOnce))
				{
					isAllowed = false;
				}

				string strIcon = null;
				if (strIcon == null)
					strIcon = skill.StrIcon(1);

				var skillCapture = skill;
				var nLevelCapture = 1;
				var actText = skillActionGrid.AddAction((cabIn) => {
					OnCombatActionButton(cabIn);
				}, () => {
					// Handle use skill button press
					if (fUseOnce)
					{
						actorCur.SetBool(strUseOnce, true);
					}

					OnDoSkill(strScript, level.enchantments);
				}, strIcon, isAllowed);
				actText.skill = skillCapture;
				actText.level = nLevelCapture;
				actText.action_id = skillCapture.id;
				actText.apCost = apCost;
				if (actText.action_id == strActionID)
					actionBest = actText;
			}
		}

		skillActionGrid.AutoSortCombatSkills();

		if (actionBest == null)
		{
			actionBest = skillActionGrid.firstButton;
			if (actionBest == null)
				actionBest = itemActionGrid.firstButton;
		}

		if (actionBest != null)
		{
			CombatActionButton.SetSelected(actionBest);
		}
	}

	/// <summary>
	/// Used only while describing a target. Each SAY becomes a line in the description, and any
	/// other command is logged but still reported as handled.
	/// </summary>
	private bool HandleCommandButtonDescription(MEvalContext ectx, MCommand cmd)
	{
		var op = cmd.op;
		switch (op)
		{
			case MCommand.Op.SAY:
				var strDescriptionToken = cmd.StrArgSay("");
				if (m_strbButtonDescription == null)
					m_strbButtonDescription = new StringBuilder();
				else
					m_strbButtonDescription.Append('\n');
				m_strbButtonDescription.Append(strDescriptionToken);
				break;
			default:
				ectx.LogError("Unhandled script command [" + cmd + "]!");
				break;
		}
		return true;
	}

	/// <summary>
	/// Returns the collected SAY lines, or "" when nothing was said, which makes UpdateTargets use
	/// its built-in text. The builder is reset to null so the next description starts empty. A
	/// script error adds a message line instead of failing.
	/// </summary>
	private string StrDescribeTarget(string strScript, MActor actorMe, MData dataTarget)
	{
		var ectx = EctxPrepare(actorMe, dataTarget, HandleCommandButtonDescription);
		using (var sc = new ScriptContext(strScript, ectx))
		{
			sc.Run();
			if (sc.isError)
			{
				if (m_strbButtonDescription == null)
					m_strbButtonDescription = new StringBuilder();
				m_strbButtonDescription.Append("Error running target description script [" + strScript + "]");
			}
		}

		if (m_strbButtonDescription == null)
			return "";
		var strRet = m_strbButtonDescription.ToString();
		m_strbButtonDescription = null;
		return strRet;
	}

	private void OnCombatActionButton(CombatActionButton cab)
	{
		UpdateCombatAction(cab);
		SelectPreviousTarget(cab);
	}

	private void UpdateCombatAction(CombatActionButton cab)
	{
		SetupDoItButton(cab.buttonText, cab.description, cab.apCost, cab.isAllowed);
	}

	/// <summary>
	/// The current cursor is kept if it is on the side the action wants and the action accepts the
	/// actor there. Otherwise the target last used with this action is tried, then the default
	/// target. isFriendlyFound is true when the cursor is on the acting side; for example, on the
	/// party's turn a cursor at 13 is not friendly, so an attack keeps it.
	/// </summary>
	private void SelectPreviousTarget(CombatActionButton cab)
	{
		var actor = actorCur;
		if (actor != null)
		{
			var isFriendly = false;
			if (cab.skill != null)
			{
				isFriendly = cab.skill.GetBoolAtLevel(cab.level, "friendly", false);
			}
			else if (cab.item != null)
			{
				isFriendly = cab.item.GetBool("friendly", false);
			}

			var gridpos = int.MinValue;
			if (FIsValidGridpos(m_gridposPlayerTarget))
			{
				var isFriendlyFound = m_gridposPlayerTarget < FIRST_ENEMY_GRIDPOS == isCurrentSidePlayer;
				MActor actorTarget;
				if (isFriendly == isFriendlyFound && m_mpGridposActor.TryGetValue(m_gridposPlayerTarget, out actorTarget) && cab.FIsTargetOK(actor, actorTarget))
				{
					m_fTargetDirty = true;
					return;
				}
			}

			gridpos = actor.GetPreviousTarget(cab.action_id);
			if (FIsValidGridpos(gridpos))
			{
				MActor actorTarget;
				m_mpGridposActor.TryGetValue(gridpos, out actorTarget);
				if (!cab.FIsTargetOK(actor, actorTarget))
					gridpos = int.MinValue;
			}
			if (!FIsValidGridpos(gridpos))
			{
				var actorDefault = ActorDefaultTarget(isFriendly);
				if (actorDefault != null)
					gridpos = actorDefault.GetInt(KEY_GRID_POSITION, 0, false);
			}

			if (FIsValidGridpos(gridpos))
			{
				if (gridpos != m_gridposPlayerTarget)
				{
					m_gridposPlayerTarget = gridpos;
					m_fTargetDirty = true;
				}
			}
		}
	}

	private void SetupDoItButton(string strButtonText, string strAction, int apCost, bool fAvailable)
	{
		m_strTextDoIt = strButtonText;
		m_strActionDoIt = strAction;
		m_apCostDoIt = apCost;
		m_fAvailableDoIt = fAvailable;
		UpdateDoItButton();
	}

	/// <summary>
	/// Interactability is always updated. The texts are touched only in PlayerInput. The AP cost is
	/// hidden during the help fights, for 0-cost actions and for one-AP non-player actors; a cost
	/// of 2 reads "(2 AP)". The texts are madlibbed inside a pushed context, so their tokens
	/// resolve against the actor and the target at the cursor.
	/// </summary>
	private void UpdateDoItButton()
	{
		doItButton.interactable = m_fAvailableDoIt;
		doItDisabledOverlay.enabled = !m_fAvailableDoIt;

		if (m_state != State.PlayerInput)
		{
			// Don't update, we aren't the player for gosh sakes
			actionDescriptionText.text = null;
			return;
		}

		var actor = actorCur;
		if (doItButtonApText != null)
		{
			if (m_fShowDoItHelp)
			{
				doItButtonApText.gameObject.SetActive(false);
			}
			else
			{
				if(actor != null && (actor.isPlayer || actor.maxap > 1))
				{
					if (m_apCostDoIt == 0)
					{
						doItButtonApText.gameObject.SetActive(false);
					}
					else
					{
						doItButtonApText.text = string.Format(doItButtonApCost, m_apCostDoIt);
						doItButtonApText.gameObject.SetActive(true);
					}
				}
				else
				{ // Monsters / single action AP actors don't get this UI
					doItButtonApText.gameObject.SetActive(false);
				}
			}
		}

		if (doItButtonFirstThreeFights != null)
		{
			doItButtonFirstThreeFights.SetActive(m_fShowDoItHelp);
		}

		MData dataTarget = null;
		if (actor != null && actor.isPlayer)
		{
			MActor actorTarget;
			if (m_mpGridposActor.TryGetValue(m_gridposPlayerTarget, out actorTarget) && actorTarget != null)
			{
				dataTarget = actorTarget;
			}
		}
		else
		{
			dataTarget = m_dataTarget;
		}

		using (var mec = new MEvalContextPusher(EctxPrepare(actor, dataTarget)))
		{
			// Involves madlibbing
			if (doItButtonActionText != null)
			{
				var str1 = MCommand.MadlibString((m_strTextDoIt != null) ? m_strTextDoIt : doItButtonDefaultActionText);
				doItButtonActionText.text = str1;
			}

			actionDescriptionText.text = (m_strActionDoIt != null) ? MCommand.MadlibString(m_strActionDoIt) : null;
		}
	}

	/// <summary>
	/// An actor at the cursor becomes the target; an empty cursor leaves the previous m_dataTarget
	/// in place. The skill's level data reaches the script as the "skill" namespace.
	/// </summary>
	private void OnDoSkill(string strScript, MData dataContext)
	{
		MActor actorTarget;
		if (m_mpGridposActor.TryGetValue(m_gridposPlayerTarget, out actorTarget) && actorTarget != null)
		{
			m_dataTarget = actorTarget;
		}
		QueueScript(strScript, actorCur, m_dataTarget, "skill", dataContext);
	}

	private void OnDoUseItem(MItem item)
	{
		MActor actorTarget;
		if (m_mpGridposActor.TryGetValue(m_gridposPlayerTarget, out actorTarget) && actorTarget != null)
		{
			m_dataTarget = actorTarget;
		}

		// Consumables are removed from the inventory before the item's script is queued. The item
		// itself reaches the script as the "item" namespace.
		if (string.Equals(item.cat, "consumable", StringComparison.CurrentCultureIgnoreCase))
		{
			// Remove used consumable item
			MPlayer.instance.RemoveItem(item.invid, 1);
		}

		QueueScript(item.GetString("script", "", true), actorCur, m_dataTarget, "item", item);
	}

	/// <summary>
	/// Records the action for next turn's preselection and runs the button's callback, which queues
	/// a script. The next UpdateState then moves PlayerInput on to PlayerAction.
	/// </summary>
	public void OnDoItButton()
	{
		var act = CombatActionButton.selected;
		if (act == null)
		{
			Debug.LogError("The player clicked \"DO IT\", but there's no combat action selection. This should not happen!");
			return;
		}

		var actorCur = this.actorCur;
		actorCur.SetString(KEY_PREVIOUS_ACTION, act.action_id);
		act.actionDo();
	}

	public void OnEndCombatButton()
	{
		SetState(State.Exit);
	}

	private void LogLine(string str)
	{
		CombatLog.Log(MCommand.MadlibString(str));
	}

	/// <summary>
	/// Uses the actor's scene object position if there is one, otherwise the tile of its grid
	/// position. The grid position is passed as the pop-text group.
	/// </summary>
	private void PopText(MActor actor, string strText)
	{
		if (actor == null)
			return;

		var gridposActor = actor.GetInt(KEY_GRID_POSITION, 0, false);
		Actor gobjActor;
		if (m_mpActoridActorGobj.TryGetValue(actor.actorid, out gobjActor) && gobjActor != null)
		{
			PopText(gobjActor.transform.position, strText, gridposActor);
			return;
		}

		if (gridposActor < 1)
			return;
		GridTile gtActor;
		if (!m_mpGridposGridtile.TryGetValue(gridposActor, out gtActor))
			return;
		PopText(gtActor.standPosition, strText, gridposActor);
	}

	private void PopText(Vector3 pos, string strText, int nGroup)
	{
		var pt = Instantiate(poptextPrefab);
		pt.Trigger(pos, MCommand.MadlibString(strText), nGroup);
	}

	/// <summary>
	/// Does nothing for actors with no scene object. The bubble follows the actor's transform,
	/// offset by dPos, until dT runs out.
	/// </summary>
	private void Bubble(MActor actor, string strText, float dT, Vector3 dPos, CombatSpeechBubble bubblePrefab)
	{
		Actor gobjActor;
		if (!m_mpActoridActorGobj.TryGetValue(actor.actorid, out gobjActor) || gobjActor == null)
		{
			// Doesn't exist in this combat scene.
			return;
		}

		var transform = gobjActor.transform;
		var bubble = Instantiate(bubblePrefab);
		bubble.timeout = dT;
		bubble.Trigger(transform, strText, dPos);
	}

	/// <summary>
	/// Scores a candidate target; DataTarget picks the lowest score.
	/// </summary>
	private delegate int NScoreTarget(MActor actor);

	private int NScoreTargetHighestHealth(MActor actor)
	{
		return MAX_LEGITIMATE_SCORE - NScoreTargetLowestHealth(actor);
	}

	private int NScoreTargetLowestHealth(MActor actor)
	{
		return actor.hp;
	}

	private int NScoreTargetMostDamaged(MActor actor)
	{
		return MAX_LEGITIMATE_SCORE - NScoreTargetLeastDamaged(actor);
	}

	private int NScoreTargetLeastDamaged(MActor actor)
	{
		return actor.maxhp - actor.hp;
	}

	private int NScoreTargetHighestMuscle(MActor actor)
	{
		return MAX_LEGITIMATE_SCORE - NScoreTargetLowestMuscle(actor);
	}

	private int NScoreTargetLowestMuscle(MActor actor)
	{
		return actor.muscle;
	}

	private int NScoreTargetHighestMoxie(MActor actor)
	{
		return MAX_LEGITIMATE_SCORE - NScoreTargetLowestMoxie(actor);
	}

	private int NScoreTargetLowestMoxie(MActor actor)
	{
		return actor.moxie;
	}

	private int NScoreTargetHighestMysticality(MActor actor)
	{
		return MAX_LEGITIMATE_SCORE - NScoreTargetLowestMysticality(actor);
	}

	private int NScoreTargetLowestMysticality(MActor actor)
	{
		return actor.mysticality;
	}

	/// <summary>
	/// Lower means closer to the front. Party column 2 scores 1 and column 0 scores 3; enemy column
	/// 0 scores 0 and column 2 scores 2. Only one side is scored per search, so the different
	/// ranges never compete.
	/// </summary>
	private int NScoreTargetFront(MActor actor)
	{
		var gridpos = actor.GetInt(KEY_GRID_POSITION, 0, true);
		if (gridpos < FIRST_ENEMY_GRIDPOS)
		{
			return 3 - ((gridpos - 1) % 3);
		}
		else
		{
			return ((gridpos - FIRST_ENEMY_GRIDPOS) % 3);
		}
	}

	/// <summary>
	/// The mirror of NScoreTargetFront: party column 0 scores 0, and enemy column 2 scores 1 while
	/// column 0 scores 3.
	/// </summary>
	private int NScoreTargetRear(MActor actor)
	{
		var gridpos = actor.GetInt(KEY_GRID_POSITION, 0, true);
		if (gridpos < FIRST_ENEMY_GRIDPOS)
		{
			return ((gridpos - 1) % 3);
		}
		else
		{
			return 3 - ((gridpos - FIRST_ENEMY_GRIDPOS) % 3);
		}
	}

	private int NScoreTargetPardner(MActor actor)
	{
		if (actor.GetBool(KEY_ISPARDNER, false))
			return 0;
		else
			return 1;
	}

	/// <summary>
	/// Every animate actor ties at 0, so the tie-break in DataTarget picks one of them uniformly.
	/// </summary>
	private int NScoreTargetRandom(MActor actor)
	{
		if (actor.isAnimate)
			return 0;
		else
			return 1;
	}

	/// <summary>
	/// Scans the chosen side's positions in order and keeps the lowest score, penalising corpses
	/// and inert non-cover objects. A tie is kept by reservoir sampling: the k-th tied actor
	/// replaces the pick with chance 1/k (1, 1/2, 1/3 for three ties), so each tied actor is
	/// equally likely. Returns null when the side has no actors.
	/// </summary>
	private MData DataTarget(bool fTargetFriendly, NScoreTarget nScoreFn)
	{
		var fFriendlySide = fTargetFriendly == isCurrentSidePlayer;
		var gridposStart = fFriendlySide ? 0 : FIRST_ENEMY_GRIDPOS;
		var gridposEnd = fFriendlySide ? FIRST_ENEMY_GRIDPOS : (LAST_GRIDPOS + 1);
		int nBestScore = int.MaxValue;
		MActor actorFinal = null;
		int gridposActorsTiedForBestScore = 0;
		for (int gridpos = gridposStart; gridpos < gridposEnd; gridpos++)
		{
			MActor actor;
			if (!m_mpGridposActor.TryGetValue(gridpos, out actor))
				continue;
			if (actor == null)
				continue;
			var nScore = nScoreFn(actor);
			if (actor.isCorpse || (!actor.isAnimate && !actor.isCover))
			{
				nScore += UNDESIRABLE_TARGET_SCORE_OFFSET;
			}
			if (nScore > nBestScore)
				continue;
			if (nScore == nBestScore)
			{
				gridposActorsTiedForBestScore++;
				if (UnityEngine.Random.Range(0, gridposActorsTiedForBestScore) != 0)
					continue;
			}
			else
			{
				nBestScore = nScore;
				gridposActorsTiedForBestScore = 1;
			}

			actorFinal = actor;
		}
		return actorFinal;
	}

	/// <summary>
	/// Returns false only for ops not listed. Listed ops with empty cases are accepted and ignored
	/// in combat. Every handled command is followed by a cover update.
	/// </summary>
	private bool HandleCommand(MEvalContext ectx, MCommand cmd)
	{
		var fProgress = true;

		var op = cmd.op;
		switch (op)
		{
			case MCommand.Op.SAY:
				var strText = cmd.StrArgSay(" ");
				LogLine(strText);
				break;
			// Only records the result; the next OnUpdate moves to Done.
			case MCommand.Op.WINFIGHT:
				m_combatresultForce = CombatResult.Won;
				break;
			case MCommand.Op.LOSEFIGHT:
				m_combatresultForce = CombatResult.Lost;
				break;
			case MCommand.Op.RUNAWAYFIGHT:
				break;
			case MCommand.Op.ADDCOMBATANT:
				break;
			case MCommand.Op.ADDCOMBATANTPROPERTY:
				break;
			case MCommand.Op.REMOVECOMBATANTPROPERTY:
				break;
			case MCommand.Op.REMOVECOMBATANT:
				break;
			case MCommand.Op.STARTFIGHT:
				break;
			// CONTINUETURN and ENDTURN set the flag NextAction reads after the current script
			// finishes: act again, or go to Sleep.
			case MCommand.Op.CONTINUETURN:
				m_fReadyForAction = true;
				break;
			case MCommand.Op.ENDTURN:
				m_fReadyForAction = false;
				break;
			case MCommand.Op.DISABLESKILL:
				break;
			case MCommand.Op.SUPERDISABLESKILL:
				break;
			// The argument may be a grid position, primary or player (first actor of a side), all,
			// targetsrow, or a scoring keyword; unknown words score randomly. TARGETFRIENDLY, or a
			// "_friendly" suffix, picks the acting side instead of the other one. That side is the
			// one whose turn it is, not the side of the script's me. The result is bound as the
			// script's target namespace.
			case MCommand.Op.TARGET:
			case MCommand.Op.TARGETFRIENDLY:
				{
					if (cmd.argCount == 0)
					{
						ectx.LogError("Command [" + cmd + "] expects a target name, got nothing");
						break;
					}

					var strTarget = cmd.StrArg(0);
					bool fTargetFriendly;
					if (op == MCommand.Op.TARGETFRIENDLY)
					{
						fTargetFriendly = true;
					}
					else if (strTarget.EndsWith("_friendly"))
					{
						strTarget = strTarget.Substring(0, strTarget.Length - "_friendly".Length);
						fTargetFriendly = true;
					}
					else
					{
						fTargetFriendly = false;
					}

					MData dataTarget;
					// Text starting with a digit is read as a grid position. "12" targets the
					// actor at 12, or null if the cell is empty. Text that fails to parse gives no
					// target. A player-controlled actor's cursor also moves to a valid position.
					if (strTarget.Length > 0 && char.IsDigit(strTarget[0]))
					{
						dataTarget = null;
						int nTargetGridPos;
						if (int.TryParse(strTarget, out nTargetGridPos))
						{
							MActor gridposActor;
							if (m_mpGridposActor.TryGetValue(nTargetGridPos, out gridposActor) && gridposActor != null)
							{
								dataTarget = gridposActor;
							}
							var actorCur = this.actorCur;
							if (actorCur != null && actorCur.isPlayerControlled && FIsValidGridpos(nTargetGridPos))
								m_gridposPlayerTarget = nTargetGridPos;
						}
					}
					else if (strTarget == TARGET_PRIMARY || strTarget == TARGET_PLAYER)
					{
						if (fTargetFriendly)
							dataTarget = aryActorCurrentSide[0];
						else
							dataTarget = aryActorOtherSide[0];
					}
					else if (strTarget == TARGET_ALL)
					{
						// One actor is targeted directly. Several become a multi-target whose name
						// collects every actor id.
						var arytarget = fTargetFriendly ? aryActorCurrentSide : aryActorOtherSide;
						if (arytarget.Count == 0)
						{
							ectx.LogError("Command [" + cmd + "] tried to target 'all', but there's nobody on the target side...");
							break;
						}
						else if (arytarget.Count == 1)
						{
							dataTarget = arytarget[0];
						}
						else
						{
							dataTarget = new MData(MData.Category.FLAGS, "target");
							dataTarget.SetBool(KEY_TARGET_IS_MULTIPLE, true);
							for (int i = 0; i < arytarget.Count; i++)
							{
								var actor = arytarget[i];
								dataTarget.AddToArray("name", actor.actorid);
							}
						}
					}
					else if (strTarget == TARGET_TARGETS_ROW)
					{
						dataTarget = null;
						if (m_dataTarget != null)
						{
							dataTarget = m_dataTarget;
						}
						else
						{
							var actorCur = this.actorCur;
							if (actorCur.isPlayerControlled)
							{
								var gridposPlayerTarget = m_gridposPlayerTarget;
								MActor actorTarget;
								if (m_mpGridposActor.TryGetValue(gridposPlayerTarget, out actorTarget) && actorTarget != null)
								{
									dataTarget = actorTarget;
								}
							}
						}

						if (dataTarget != null && !dataTarget.GetBool(KEY_TARGET_IS_MULTIPLE, false))
						{
							var gridposTarget = dataTarget.GetInt(KEY_GRID_POSITION, -1);
							if (gridposTarget != -1)
							{
								var cActor = 0;
								int gridposFront;
								int dgridposPerpendicular;
								if (gridposTarget < FIRST_ENEMY_GRIDPOS)
								{
									gridposFront = (((gridposTarget - 1) / 3) * 3) + 3;
									dgridposPerpendicular = -1;
								}
								else
								{
									gridposFront = (((gridposTarget - FIRST_ENEMY_GRIDPOS) / 3) * 3) + (FIRST_ENEMY_GRIDPOS);
									dgridposPerpendicular = 1;
								}
								for (int i = 0; i < 3; i++)
								{
									var gridposIter = gridposFront + (dgridposPerpendicular * i);
									MActor actorTarget;
									if (m_mpGridposActor.TryGetValue(gridposIter, out actorTarget) && actorTarget != null)
										cActor++;
								}
								if (cActor > 1)
								{
									dataTarget = new MData(MData.Category.FLAGS, "target");
									dataTarget.SetBool(KEY_TARGET_IS_MULTIPLE, true);

									for (int i = 0; i < 3; i++)
									{
										var gridposIter = gridposFront + (dgridposPerpendicular * i);
										MActor actorTarget;
										if (m_mpGridposActor.TryGetValue(gridposIter, out actorTarget) && actorTarget != null)
											dataTarget.AddToArray("name", actorTarget.actorid);
									}
								}
							}
						}
					}
					else
					{
						NScoreTarget nScoreFn;
						if (strTarget == TARGET_RANDOM)
						{
							nScoreFn = NScoreTargetRandom;
						}
						else if (strTarget == TARGET_HIGHESTHP)
						{
							nScoreFn = NScoreTargetHighestHealth;
						}
						else if (strTarget == TARGET_LOWESTHP)
						{
							nScoreFn = NScoreTargetLowestHealth;
						}
						else if (strTarget == TARGET_MOSTDAMAGED)
						{
							nScoreFn = NScoreTargetMostDamaged;
						}
						else if (strTarget == TARGET_LEASTDAMAGED)
						{
							nScoreFn = NScoreTargetLeastDamaged;
						}
						else if (strTarget == TARGET_HIGHESTMUSCLE)
						{
							nScoreFn = NScoreTargetHighestMuscle;
						}
						else if (strTarget == TARGET_LOWESTMUSCLE)
						{
							nScoreFn = NScoreTargetLowestMuscle;
						}
						else if (strTarget == TARGET_HIGHESTMYSTICALITY)
						{
							nScoreFn = NScoreTargetHighestMysticality;
						}
						else if (strTarget == TARGET_LOWESTMYSTICALITY)
						{
							nScoreFn = NScoreTargetLowestMysticality;
						}
						else if (strTarget == TARGET_HIGHESTMOXIE)
						{
							nScoreFn = NScoreTargetHighestMoxie;
						}
						else if (strTarget == TARGET_LOWESTMOXIE)
						{
							nScoreFn = NScoreTargetLowestMoxie;
						}
						else if (strTarget == TARGET_FRONT)
						{
							nScoreFn = NScoreTargetFront;
						}
						else if (strTarget == TARGET_REAR)
						{
							nScoreFn = NScoreTargetRear;
						}
						else if (strTarget == TARGET_PARDNER)
						{
							nScoreFn = NScoreTargetPardner;
						}
						else
						{
							nScoreFn = NScoreTargetRandom;
						}
						dataTarget = DataTarget(fTargetFriendly, nScoreFn);
					}

					// The script sees the multi-target data, while m_dataTarget keeps only single
					// actors.
					ectx.AddNamespace("target", dataTarget);
					m_dataTarget = dataTarget as MActor;

					m_fTargetDirty = true;
					break;
				}
			// With more than one argument the error is logged but the first name is still played.
			// The snap variant is passed through as a flag to the actor's animation call.
			case MCommand.Op.ANIMATE:
			case MCommand.Op.ANIMATESNAP:
				{
					if (cmd.argCount != 1)
					{
						ectx.LogError("Command [" + cmd + "] expects an animation name, got [" + cmd.argChunk + "]");
						if (cmd.argCount < 1)
							break;
					}

					var strAnimName = cmd.StrArg(0);
					var actorMe = ectx.GetNamespace("me") as MActor;
					if (!m_mpActoridActorGobj[actorMe.actorid].FTryAnimate(strAnimName, cmd.isQueuified, cmd.op == MCommand.Op.ANIMATESNAP))
					{
						ectx.LogError("Command [" + cmd + "] tried to run animation [" + strAnimName + "] on actor [" + actorMe.id + "], but something went wrong!");
					}
					break;
				}
			// DAMAGESELF swaps me and target, so the hit lands on me and the other party is passed
			// as the attacker to "ondamage". Arguments are hp, then optional element (default
			// physical) and range (default melee); a bad count is logged but still processed. A
			// ranged hit goes to whoever covers the target.
			case MCommand.Op.DAMAGETARGET:
			case MCommand.Op.DAMAGESELF:
				{
					if (cmd.argCount < 1 || cmd.argCount > 3)
					{
						ectx.LogError("Command [" + cmd + "] expects hp and maybe element and range, got [" + cmd.argChunk + "]");
					}

					MActor actorMe = ectx.GetNamespace("me") as MActor;
					MActor actorTarget = ectx.GetNamespace("target") as MActor;
					if (cmd.op == MCommand.Op.DAMAGESELF)
					{
						var tmp = actorMe;
						actorMe = actorTarget;
						actorTarget = tmp;
					}

					if (actorTarget == null)
					{
						// Nobody's home! They probably forgot to target someone, so just be silent.
						break;
					}

					int nAmt = 0;
					string strElement = "physical";
					string strRange = "melee";
					if (cmd.argCount > 0)
					{
						nAmt = cmd.NArg(0);
					}

					if (cmd.argCount > 1)
					{
						strElement = cmd.StrArg(1);
					}

					if (cmd.argCount > 2)
					{
						strRange = cmd.StrArg(2);
					}
					// Get in between ranged attackers and the actual target
					if (string.Equals(strRange, "ranged"))
					{
						actorTarget = ActorCoverForActor(actorTarget);
					}

					// AdjustDamage clamps to at least 0 and the result is negated for ApplyDhp.
					// With 5 damage on 3 hp, hp becomes -2, dHp is 3 and nAmt is -5. So the pop
					// text reads "-5 hp", and the script variable holds -5.
					nAmt = -AdjustDamage(actorTarget, nAmt, strElement, strRange);
					var dHp = ApplyDhp(actorTarget, nAmt);

					// Handle post-damage scripts on the target actor
					var strOnDamage = actorTarget.GetString("ondamage", "");
					// An "ondamage" script replaces the default pop text. It is queued with its
					// own context, in which the damage element, range and amount were written into
					// dialog_state beforehand.
					if (!string.IsNullOrEmpty(strOnDamage))
					{
						var ectx2 = EctxPrepare(actorTarget, actorMe);
						using (new MEvalContextPusher(ectx2))
						{
							// Set local dialog state variables
							MEvalContext.SetString(KEY_DAMAGE_ELEMENT, strElement);
							MEvalContext.SetString(KEY_DAMAGE_RANGE, strRange);
							MEvalContext.SetInt(KEY_DAMAGE_AMOUNT, nAmt);
						}
						QueueScript(strOnDamage, ectx2);
					}
					else if (dHp > 0)
					{
						// Regular damage, pop red text
						PopText(actorTarget, string.Format("{0} hp", nAmt));
					}
					break;
				}
			// Takes a grid position and an actor id. During setup, positions the description still
			// reserves are refused, and any existing key at the position blocks placement.
			// PlaceActorAt itself ignores invalid positions.
			case MCommand.Op.ADDACTOR:
				if (cmd.argCount != 2)
				{
					ectx.LogError("Command [" + cmd + "] expects (space,actor), got [" + cmd.argChunk + "]");
					if (cmd.argCount < 2)
						break;
				}
				var gridposNew = cmd.NArg(0);
				var strActorNew = cmd.StrArg(1);
				var fCanPlace = true;
				//HACK: because placement happens when you start combat, character info not loaded yet...
				if (m_state <= State.ReadyToStart && s_combatdesc != null && s_combatdesc.combatants != null)
				{
					foreach (var combatant in s_combatdesc.combatants)
					{
						if (combatant.gridpos == gridposNew)
						{
							ectx.LogError("Command [" + cmd + "] wants to place actor [" + strActorNew + "] at [" + gridposNew + "], but we're still setting up and [" + combatant.strActor + "] is going to be placed there");
							fCanPlace = false;
							break;
						}
					}
				}
				MActor actorPrev;
				if (m_mpGridposActor != null && m_mpGridposActor.TryGetValue(gridposNew, out actorPrev))
				{
					ectx.LogError("Command [" + cmd + "] wants to place actor [" + strActorNew + "] at [" + gridposNew + "], but actor [" + actorPrev.id + "] is there!");
					fCanPlace = false;
				}

				if (!fCanPlace)
					break;
				PlaceActorAt(gridposNew, strActorNew);
				break;
			// Removes me from the grid and scene. If an actor id is given, that actor is placed at
			// the same position and rebound as me, so the rest of the script acts as the newcomer.
			// The new actor runs its own init script.
			case MCommand.Op.REPLACEME:
				if (cmd.argCount > 1)
				{
					ectx.LogError("Command [" + cmd + "] expects an actor id, got [" + cmd.argChunk + "]");
				}

				var actorRemove = ectx.GetNamespace("me") as MActor;
				if (actorRemove == null)
					break;
				var gridposRemove = actorRemove.GetInt(KEY_GRID_POSITION, 0, true);
				if (gridposRemove < 1)
					break;
				var strActorAdd = (cmd.argCount > 0) ? cmd.StrArg(0) : null;
				RemoveActorAt(gridposRemove, actorRemove);
				ectx.RemoveNamespace("me");
				if (string.IsNullOrEmpty(strActorAdd))
					break;
				PlaceActorAt(gridposRemove, strActorAdd);
				if (!m_mpGridposActor.TryGetValue(gridposRemove, out actorRemove) || actorRemove == null)
					break;
				ectx.AddNamespace("me", actorRemove);
				break;
			case MCommand.Op.MOVETO:
			case MCommand.Op.MOVETOTARGET:
			case MCommand.Op.MOVETOSPACE:
			case MCommand.Op.MOVEHOME:
			case MCommand.Op.TELEPORTTO:
			case MCommand.Op.TELEPORTTOTARGET:
			case MCommand.Op.TELEPORTTOSPACE:
			case MCommand.Op.TELEPORTHOME:
				{
					switch (op)
					{
						case MCommand.Op.MOVETO:
						case MCommand.Op.TELEPORTTO:
							{
								// Arguments are X and Z in script units: Z is scaled by 1.5 and Y
								// is kept at 0. Optional speed (default -1) and a moving animation
								// state may follow.
								if (cmd.argCount < 2 || cmd.argCount > 4)
								{
									cmd.LogError("expects two arguments, X and Z, plus optional speed and animation arguments, got [" + cmd.argChunk + "]");
									if (cmd.argCount < 2)
										break;
								}
								var actorMove = ectx.GetNamespace("me") as MActor;
								if (actorMove == null)
								{
									cmd.LogError("not sure who is moving...");
									break;
								}

								var gobjActor = m_mpActoridActorGobj[actorMove.actorid];
								var posTarget = default(Vector3);
								posTarget.x = cmd.NArg(0);
								posTarget.y = 0; // don't move vertically
								posTarget.z = cmd.NArg(1) * 1.5f;
								// Arg3 (optional): travel speed
								var speedOfTravel = (cmd.argCount > 2) ? cmd.NArg(2) : -1f;
								// Arg4 (optional): Animation state to perform while moving
								var strAnimState = (cmd.argCount > 3) ? cmd.StrArg(3) : null;

								// Handle move command
								if (cmd.op == MCommand.Op.MOVETO)
									gobjActor.MoveTo(posTarget, speedOfTravel, strAnimState, cmd.isQueuified);
								else
									gobjActor.TeleportTo(posTarget, cmd.isQueuified);
								break;
							}
						case MCommand.Op.MOVETOTARGET:
						case MCommand.Op.TELEPORTTOTARGET:
							{
								var actorMe = ectx.GetNamespace("me") as MActor;
								if (actorMe == null)
								{
									cmd.LogError("not sure who is moving...");
									break;
								}
								var actorTarget = ectx.GetNamespace("target") as MActor;
								if (actorTarget == null)
								{
									cmd.LogError("no target to move to...");
									break;
								}

								var gobjMe = m_mpActoridActorGobj[actorMe.actorid];
								var gobjTarget = m_mpActoridActorGobj[actorTarget.actorid];
								var posTarget = gobjTarget.transform.position;
								// Stops short of the target by its front-edge offset plus the
								// given distance or the mover's melee distance, on the side the
								// mover comes from. With the target at x 10, the mover at x 2 and
								// a total of 3, the destination x is 7.
								var dPos = gobjTarget.frontEdgeOffset;
								dPos += (cmd.argCount > 0) ? cmd.NArg(0) : gobjMe.meleeDistance;
								posTarget.x -= Mathf.Sign(posTarget.x - gobjMe.transform.position.x) * dPos;
								posTarget.z += DEFAULT_MOVETOTARGET_Z_OFFSET;
								if (cmd.op == MCommand.Op.MOVETOTARGET)
									gobjMe.MoveTo(posTarget, -1, null, cmd.isQueuified);
								else
									gobjMe.TeleportTo(posTarget, cmd.isQueuified);
								break;
							}
						case MCommand.Op.MOVETOSPACE:
						case MCommand.Op.TELEPORTTOSPACE:
							{
								if (cmd.argCount < 1 || cmd.argCount > 2)
								{
									cmd.LogError("expects a grid position and maybe an offset, got [" + cmd.argChunk + "]");
									if (cmd.argCount < 1)
										break;
								}
								var gridpos = cmd.NArg(0);
								GridTile gridtile;
								if (!m_mpGridposGridtile.TryGetValue(gridpos, out gridtile))
								{
									cmd.LogError("can't find tile " + gridpos);
									break;
								}

								var dPos = (cmd.argCount > 1) ? cmd.NArg(1) : 0;

								var actorMove = ectx.GetNamespace("me") as MActor;
								if (actorMove == null)
								{
									cmd.LogError("not sure who is moving...");
									break;
								}

								var gobjMove = m_mpActoridActorGobj[actorMove.actorid];
								var posTarget = gridtile.standPosition;
								// The optional offset moves the destination away from the tile
								// toward the mover's current x.
								posTarget.x += Mathf.Sign(gobjMove.transform.position.x - posTarget.x) * dPos;
								posTarget.z += DEFAULT_MOVETOTARGET_Z_OFFSET;
								if (cmd.op == MCommand.Op.MOVETOSPACE)
									gobjMove.MoveTo(posTarget, -1, null, cmd.isQueuified);
								else
									gobjMove.TeleportTo(posTarget, cmd.isQueuified);
								break;
							}
						case MCommand.Op.MOVEHOME:
						case MCommand.Op.TELEPORTHOME:
							{
								var actorMove = ectx.GetNamespace("me") as MActor;
								if (actorMove == null)
								{
									cmd.LogError("not sure who is moving...");
									break;
								}

								var gobjMove = m_mpActoridActorGobj[actorMove.actorid];
								if (cmd.op == MCommand.Op.MOVEHOME)
									gobjMove.MoveTo(gobjMove.posHome, -1, null, cmd.isQueuified);
								else
									gobjMove.TeleportTo(gobjMove.posHome, cmd.isQueuified);
								break;
							}
						default:
							break;
					}
					break;
				}
			// The source point comes from the source's body part and offset, parsed from argument
			// 1 on, or from its projectile source transform. The end point is the target's
			// projectile point or head. With no target, a player-controlled source fires at the
			// cursor tile. A data-defined projectile is used as created; a prefab or the default
			// is instantiated first. A start event is raised now and the matching end event on
			// landing, both keyed by name plus instance id.
			case MCommand.Op.FIREPROJECTILE:
				{
					var nsSource = ectx.GetNamespace("me");
					if (!(nsSource is MActor))
						break;
					var nsTarget = ectx.GetNamespace("target");
					Actor actorSource;
					if (!m_mpActoridActorGobj.TryGetValue((nsSource as MActor).actorid, out actorSource))
						break;

					Vector3 posOrigin;
					var bodyBuilderSource = actorSource.bodybuilder;
					if (bodyBuilderSource != null)
					{
						string strPartSource;
						Vector3 dPosSource;
						if (cmd.FTryParsePartAndOffset(1, out strPartSource, out dPosSource))
						{
							posOrigin = bodyBuilderSource.PosProjectileSource(strPartSource, dPosSource);
						}
						else
						{
							posOrigin = bodyBuilderSource.PosProjectileSource(null, Vector3.zero);
						}
					}
					else
					{
						posOrigin = actorSource.projectileSource.position;
					}

					Vector3 posDest;
					if (nsTarget != null)
					{
						var actorTarget = nsTarget as MActor;
						if (actorTarget == null)
							break;
						Actor actorActualTarget;
						if (!m_mpActoridActorGobj.TryGetValue(actorTarget.actorid, out actorActualTarget))
							break;

						var bodyBuilderTarget = actorActualTarget.bodybuilder;
						if (bodyBuilderTarget != null)
						{
							posDest = bodyBuilderTarget.PosProjectileTarget();
						}
						else
						{
							posDest = actorActualTarget.headTransform.position;
						}
					}
					else
					{
						if (!FIsValidGridpos(m_gridposPlayerTarget))
						{
							break;
						}

						if (!actorSource.actor.isPlayerControlled)
							break;
						posDest = m_mpGridposGridtile[m_gridposPlayerTarget].standPosition;
					}

					Projectile projectilePrefab = null;
					bool fDestroy = true;
					if (cmd.argCount > 0)
					{
						// First, check if there's a projectile resource by that name
						var strProjectileName = cmd.StrArg(0);
						var data = ModelManager.GetProjectile(strProjectileName);
						if (data != null)
						{
							projectilePrefab = Projectile.Create(data);
							fDestroy = false;
						}
						else
						{ // No? Check the combat-specific prefabs.
							projectilePrefab = PrefabLoader.Load<Projectile>("prefabs/" + strProjectileName);
						}
					}

					if (projectilePrefab == null)
					{
						projectilePrefab = defaultProjectilePrefab;
						if (projectilePrefab == null)
							break;
					}

					if (fDestroy)
					{
						projectilePrefab = Instantiate(projectilePrefab);
					}

					var camWorld = UpRender.worldCamera;
					if (camWorld != null)
					{
						// $hack- rotate projectiles to always face camera
						projectilePrefab.transform.eulerAngles = camWorld.transform.right * camWorld.transform.eulerAngles.x;
					}

					// Set up drop script to run after projectile lands
					// Projectile is guaranteed unique among scripts.
					string strProjectileEvent = projectilePrefab.name + projectilePrefab.GetInstanceID();
					projectilePrefab.onLand += delegate () {
						ScriptQueue.HandleEndEvent(strProjectileEvent);
					};
					ScriptQueue.HandleStartEvent(strProjectileEvent);

					// Finally, fire projectile
					projectilePrefab.Fire(posOrigin, posDest);
					break;
				}
			// Runs the given label of the current script once per target, each in a cloned context
			// with that target bound, and does so right away rather than queued. Ids in a
			// multi-target that are no longer in combat are skipped.
			case MCommand.Op.LOOPOVERTARGETS:
				{
					if (cmd.argCount != 1)
					{
						ectx.LogError("Command [" + cmd + "] expects a script label, got [" + cmd.argChunk + "]");
						if (cmd.argCount < 1)
							break;
					}

					var strLabel = cmd.StrArg(0);
					var dataTarget = ectx.GetNamespace("target");
					if (dataTarget.GetBool(KEY_TARGET_IS_MULTIPLE, false))
					{
						var aryStrTarget = dataTarget.name.Split(',');
						for (int i = 0; i < aryStrTarget.Length; i++)
						{
							MActor actorTarget;
							if (m_mpActoridActorData.TryGetValue(aryStrTarget[i], out actorTarget))
							{
								var ectxChild = ectx.CloneChild();
								ectxChild.handleCommand = HandleCommand;
								ectxChild.AddNamespace("target", actorTarget);
								var wec = new ScriptContext(ectx.strScriptContext, ectxChild);
								wec.RunState(strLabel);
							}
						}
					}
					else
					{
						var actorTarget = dataTarget as MActor;
						if (actorTarget != null)
						{
							var ectxChild = ectx.CloneChild();
							ectxChild.handleCommand = HandleCommand;
							ectxChild.AddNamespace("target", actorTarget);
							var wec = new ScriptContext(ectx.strScriptContext, ectxChild);
							wec.RunState(strLabel);
						}
					}

					m_fTargetDirty = true;
					break;
				}
			// The first argument is either a grid position (1 to 18), which targets its tile, or a
			// namespace name holding an actor. The remaining arguments name the particle emitter.
			// A BodyBuilder is added if the target has none, and the emitter is keyed by the
			// command's hash code.
			case MCommand.Op.PARTICLEBURST:
				{
					if (cmd.argCount < 2)
					{
						cmd.LogError("expects at least a grid position and a particle emitter name, got [" + cmd.argChunk + "]");
						break;
					}
					GameObject gobjTarget = null;
					int gridpos = cmd.NArg(0);
					if (gridpos >= 1 && gridpos <= LAST_GRIDPOS)
					{
						GridTile gridtile;
						if (!m_mpGridposGridtile.TryGetValue(gridpos, out gridtile))
						{
							cmd.LogError("got invalid grid position " + gridpos + ", it should be in the range 1-" + LAST_GRIDPOS);
							break;
						}
						gobjTarget = gridtile.gameObject;
					}
					else
					{
						var actor = ectx.GetNamespace(cmd.StrArg(0)) as MActor;
						Actor gobjActor;
						if (actor != null && m_mpActoridActorGobj.TryGetValue(actor.actorid, out gobjActor) && gobjActor != null)
						{
							gobjTarget = gobjActor.gameObject;
						}
					}

					if (gobjTarget == null)
					{
						cmd.LogError("couldn't find target [" + cmd.StrArg(0) + "]");
						break;
					}

					var nameParticle = cmd.StrArgRest(1);
					var bodyBuilder = gobjTarget.GetComponentInChildren<BodyBuilder>();
					if (bodyBuilder == null)
					{
						bodyBuilder = gobjTarget.AddComponent<BodyBuilder>();
					}
					bodyBuilder.AddParticleEmitter(cmd.GetHashCode().ToString(), nameParticle, true);
					break;
				}
			case MCommand.Op.PARTICLEBURSTWAA:
				break;
			// Arguments are an actor namespace and a prop name. Anything from the third argument
			// on becomes the extra value, which otherwise repeats the prop name.
			case MCommand.Op.ADDACTORPROP:
				{
					if (cmd.argCount < 2)
					{
						ectx.LogError("Command [" + cmd + "] expects at least an actor name and a prefab name, got [" + cmd.argChunk + "].");
						break;
					}

					var strActorName = cmd.StrArg(0);
					var nsTarget = ectx.GetNamespace(strActorName);
					if (nsTarget == null)
					{
						ectx.LogError("Command [" + cmd + "]: object [" + strActorName + "] doesn't exist!");
						break;
					}

					var actorTarget = nsTarget as MActor;
					if (actorTarget == null)
					{
						ectx.LogError("Command [" + cmd + "]: object [" + strActorName + "] is not an actor!");
						break;
					}

					var strProp = cmd.StrArg(1);
					var strPropExtra = strProp;
					if (cmd.argCount > 2)
					{
						strPropExtra = cmd.StrArgRest(2);
					}
					m_mpActoridActorGobj[actorTarget.actorid].AddProp(strProp, strPropExtra);
					break;
				}
			// Without an actor argument, the prop is removed from the actor whose turn it is, not
			// from the script's me.
			case MCommand.Op.REMOVEACTORPROP:
				{
					if (cmd.argCount == 0)
					{
						ectx.LogError("Command [" + cmd + "] expects a prop name, got nothing");
						break;
					}
					var strProp = cmd.StrArg(0);
					MActor actorMe;
					if (cmd.argCount > 1)
					{
						var actorName = cmd.StrArg(1);
						var nsActorMe = ectx.GetNamespace(actorName);
						if (nsActorMe == null)
						{
							ectx.LogError("command [" + cmd + "]: object [" + actorName + "] doesn't exist!");
							break;
						}

						actorMe = nsActorMe as MActor;
						if (actorMe == null)
						{
							ectx.LogError("command [" + cmd + "]: object [" + actorName + "] is not an actor!");
							break;
						}
					}
					else
					{
						actorMe = actorCur;
					}
					m_mpActoridActorGobj[actorMe.actorid].RemoveProp(strProp);
					break;
				}
			// Rebinds only this script context's default namespace and me to the actor at a
			// position. The turn's current actor stays the same.
			case MCommand.Op.SETCURRENTACTOR:
				{
					if (cmd.argCount != 1)
					{
						ectx.LogError("Command [" + cmd + "] expects 1 argument (a grid position), got [" + cmd.argChunk + "]");
						if (cmd.argCount < 1)
							break;
					}
					var gridpos = cmd.NArg(0);
					MActor actor;
					if (!m_mpGridposActor.TryGetValue(gridpos, out actor))
					{
						ectx.LogError("command [" + cmd + "]: didn't find an actor in that position");
						break;
					}
					if (actor == null)
					{
						ectx.LogError("command [" + cmd + "]: found nothing instead of an actor in that position; this is not a scripting error, something's wrong in the engine.");
						break;
					}
					ectx.SetDefaultNamespace(actor);
					ectx.AddNamespace("me", actor);
					break;
				}
			case MCommand.Op.ADDELEMENTPROP:
				break;
			case MCommand.Op.ADDELEMENTDECAL:
				break;
			case MCommand.Op.REMOVEELEMENTPROP:
				break;
			case MCommand.Op.REMOVEELEMENTDECAL:
				break;
			case MCommand.Op.SWAPSPRITE:
			case MCommand.Op.SWAMPSPRITE:
				{
					if (cmd.argCount != 3)
					{
						ectx.LogError("Command [" + cmd + "] expects 3 (target actor, body part name, image name), got [" + cmd.argChunk + "]");
						if (cmd.argCount < 3)
							break;
					}

					var strTarget = cmd.StrArg(0);
					var strPart = cmd.StrArg(1);
					var strImage = cmd.StrArgRest(2);

					var nsTarget = ectx.GetNamespace(strTarget);
					if (nsTarget == null)
					{
						ectx.LogError("command [" + cmd + "]: object [" + strTarget + "] doesn't exist!");
						break;
					}
					var actorTarget = nsTarget as MActor;
					if (actorTarget == null)
					{
						ectx.LogError("command [" + cmd + "]: object [" + strTarget + "] isn't an actor!");
						break;
					}

					var gobj = m_mpActoridActorGobj[actorTarget.actorid];
					gobj.SwapSprite(strPart, strImage);
					break;
				}
			// The first argument is a namespace name or a grid position. A position resolves to
			// its actor, or to its tile when no actor key exists. Optional x, y and z offsets come
			// from arguments 2 to 4 and are turned from the chosen transform's local space into
			// world space before the ripple fires.
			case MCommand.Op.RIPPLE:
				if (cmd.argCount < 2)
				{
					ectx.LogError("command [" + cmd + "]: needs at least two arguments (actor, ripplename), but got " + cmd.argChunk);
					break;
				}

				var strWho = cmd.StrArg(0);
				MActor actorRipple = null;
				GridTile gridtileRipple = null;
				var nsWho = ectx.GetNamespace(strWho);
				if (nsWho != null)
				{
					actorRipple = nsWho as MActor;
				}
				Vector3 posRipple;
				Transform transRipple;
				if (actorRipple == null)
				{
					var gridPos = cmd.NArg(0);

					if (!FIsValidGridpos(gridPos))
					{
						ectx.LogError("command [" + cmd + "]: actor or gridpos [" + strWho + "] wan't found");
						break;
					}

					if (!m_mpGridposActor.TryGetValue(gridPos, out actorRipple))
					{
						if (!m_mpGridposGridtile.TryGetValue(gridPos, out gridtileRipple))
						{
							ectx.LogError("command [" + cmd + "]: can't resolve ripple position from [" + strWho + "]");
							break;
						}
					}
				}

				if (actorRipple != null)
				{
					Actor actorBubble;
					if (!m_mpActoridActorGobj.TryGetValue(actorRipple.actorid, out actorBubble))
					{
						ectx.LogError("command [" + cmd + "]: found actor [" + strWho + "], but not where they are on the combat grid");
						break;
					}

					var bodyBuilderBubble = actorBubble.bodybuilder;
					if (bodyBuilderBubble != null)
					{
						transRipple = bodyBuilderBubble.transform;
						posRipple = bodyBuilderBubble.PosProjectileTarget();
					}
					else
					{
						transRipple = actorBubble.transform;
						posRipple = actorBubble.headTransform.position;
					}
				}
				else if (gridtileRipple != null)
				{
					transRipple = gridtileRipple.transform;
					posRipple = gridtileRipple.standPosition;
				}
				else
				{
					ectx.LogError("command [" + cmd + "]: shouldn't get to this line; some location for the ripple should have been found by now.");
					break;
				}

				var strRippleName = cmd.StrArg(1);
				var offsetRipple = Vector3.zero;
				if (cmd.argCount > 2)
				{
					offsetRipple.x += cmd.NArg(2);
				}
				if (cmd.argCount > 3)
				{
					offsetRipple.y += cmd.NArg(3);
				}
				if (cmd.argCount > 4)
				{
					offsetRipple.z += cmd.NArg(4);
				}

				posRipple += transRipple.transform.TransformVector(offsetRipple);
				Ripple.instance.Trigger(posRipple, strRippleName);
				break;
			case MCommand.Op.WAA:
				break;
			case MCommand.Op.WAAFORCE:
				break;
			case MCommand.Op.ASIDE:
				break;
			case MCommand.Op.ADDJOURNAL:
				break;
			case MCommand.Op.QUEUE:
				break;
			case MCommand.Op.DELAY:
				break;
			case MCommand.Op.SHOWCLASSCHOOSER:
				break;
			case MCommand.Op.NPCSTORE:
				break;
			case MCommand.Op.ADDNPCSTOREITEM:
				break;
			case MCommand.Op.REMOVENPCSTOREITEM:
				break;
			case MCommand.Op.MAPUNLOCK:
				break;
			case MCommand.Op.TELEPORTPLAYER:
				break;
			// The message comes from the say argument. The speaker is the context's default
			// namespace unless argument 0 names a grid position (1 to 18) or a namespace. Optional
			// x and y offsets and a timeout follow, with a default timeout of 2 seconds.
			case MCommand.Op.SPEECHBUBBLE:
			case MCommand.Op.THOUGHTBUBBLE:
				{
					var strMessage = cmd.StrArgSay(null);
					if (string.IsNullOrEmpty(strMessage))
					{
						cmd.LogError("expects at least a message argument, got nothing");
						break;
					}
					MActor actorIdea = ectx.defaultNamespace as MActor;
					if (cmd.argCount > 0)
					{
						var gridposSource = cmd.NArg(0);
						if (gridposSource >= 1 && gridposSource <= LAST_GRIDPOS)
						{
							m_mpGridposActor.TryGetValue(gridposSource, out actorIdea);
						}
						else
						{
							actorIdea = ectx.GetNamespace(cmd.StrArg(0)) as MActor;
						}
					}
					if (actorIdea == null)
					{
						cmd.LogError("needs a target combat actor, didn't find one.");
						break;
					}

					var xOffset = (cmd.argCount > 1) ? cmd.NArg(1) : 0;
					var yOffset = (cmd.argCount > 2) ? cmd.NArg(2) : 0;
					var tTimeout = (cmd.argCount > 3) ? cmd.DtArg(3) : 2.0f;
					Bubble(actorIdea, strMessage, tTimeout, new Vector3(xOffset, yOffset, 0), (cmd.op == MCommand.Op.SPEECHBUBBLE) ? WestOfLoathing.instance.speechBubblePrefab : WestOfLoathing.instance.thoughtBubblePrefab);
					break;
				}
			case MCommand.Op.POPTEXT:
				{
					if (cmd.argCount != 2)
					{
						cmd.LogError("expects an actor and a string, got [" + cmd.argChunk + "]");
						if (cmd.argCount < 2)
							break;
					}

					var strAction = cmd.StrArg(0);
					var actor = ectx.GetNamespace(strAction) as MActor;
					if (actor == null)
					{
						cmd.LogError("couldn't find actor [" + strAction + "].");
						break;
					}
					PopText(actor, cmd.StrArg(1));
					break;
				}
			// Overrides the sound for this fight only. The description's value was copied into
			// these fields when the fight left Nil.
			case MCommand.Op.WINSOUND:
				if (cmd.argCount != 1)
				{
					ectx.LogError("Command [" + cmd + "] expects a sound name, got [" + cmd.argChunk + "]");
					if (cmd.argCount < 1)
						break;
				}

				m_strWinSound = cmd.StrArg(0);
				break;
			case MCommand.Op.LOSESOUND:
				if (cmd.argCount != 1)
				{
					ectx.LogError("Command [" + cmd + "] expects a sound name, got [" + cmd.argChunk + "]");
					if (cmd.argCount < 1)
						break;
				}

				m_strLoseSound = cmd.StrArg(0);
				break;
			default:
				fProgress = false;
				break;
		}

		if (fProgress)
		{
			UpdateCover();
		}
		return fProgress;
	}

	/// <summary>
	/// The result depends only on dHpBase, clamped at 0, so a negative amount never turns into
	/// healing here.
	/// </summary>
	private int AdjustDamage(MData dataTarget, int dHpBase, string strElement, string strRange)
	{
		var dHpAdjusted = Mathf.Max(0, dHpBase);
		return dHpAdjusted;
	}

	/// <summary>
	/// Stores the new hp even below zero, and returns the hp actually lost, counting only down to
	/// 0. With hp 3 and dHp -5, hp becomes -2 and 3 is returned. Healing returns a negative number,
	/// so hp 3 plus 4 returns -4.
	/// </summary>
	private int ApplyDhp(MActor actor, int dHp)
	{
		var hpBefore = actor.hp;
		var hpAfter = (int)(hpBefore + dHp);
		actor.SetInt("hp", hpAfter);
		var dHpActual = (double)hpBefore - Mathf.Max(0, hpAfter);
		return (int)dHpActual;
	}

	/// <summary>
	/// Runs queued scripts first in, first out. Scripts they queue, such as "ondamage", are drained
	/// in the same loop, in the same frame.
	/// </summary>
	private void UpdateEvents()
	{
		while (m_queueQs.Count > 0)
		{
			var qs = m_queueQs.Dequeue();
			if (qs.ectx != null)
			{
				RunScript(qs.script, qs.ectx);
			}
			else
			{
				RunScript(qs.script, qs.actor, qs.target, qs.extraName, qs.extraData);
			}
		}
	}

	/// <summary>
	/// A waiting state advances only when both this queue and the shared ScriptQueue are idle.
	/// </summary>
	private bool FIsEventQueueEmpty()
	{
		return m_queueQs.Count == 0 && !ScriptQueue.hasQueue;
	}

	/// <summary>
	/// Deferred until UpdateEvents, with the context built when the script runs. The overload below
	/// instead keeps a context prepared now, such as one holding the damage values written into
	/// dialog_state.
	/// </summary>
	private void QueueScript(string strScript, MActor actor, MData dataTarget, string strContextExtra = null, MData dataContextExtra = null)
	{
		QueuedScript queuedEvent;
		queuedEvent.script = strScript;
		queuedEvent.actor = actor;
		queuedEvent.target = dataTarget;
		queuedEvent.extraName = strContextExtra;
		queuedEvent.extraData = dataContextExtra;
		queuedEvent.ectx = null;
		m_queueQs.Enqueue(queuedEvent);
	}

	private void QueueScript(string strScript, MEvalContext ectx)
	{
		QueuedScript queuedEvent;
		queuedEvent.script = strScript;
		queuedEvent.actor = null;
		queuedEvent.target = null;
		queuedEvent.extraName = null;
		queuedEvent.extraData = null;
		queuedEvent.ectx = ectx;
		m_queueQs.Enqueue(queuedEvent);
	}

	/// <summary>
	/// A non-null ectx means a prepared context; otherwise actor, target and the extra namespace
	/// build one at run time.
	/// </summary>
	private struct QueuedScript
	{
		public string script;

		public MActor actor;

		public MData target;

		public string extraName;

		public MData extraData;

		public MEvalContext ectx;
	}

	/// <summary>
	/// The declaration order matters: OnUpdate handles menu keys only in states after
	/// PrefightScript, and ADDACTOR treats states up to ReadyToStart as setup.
	/// </summary>
	private enum State
	{
		Nil,
		ReadyToStart,
		OnStartFight,
		StartDelay,
		PrefightScript,
		NextTurn,
		NextSide,
		NextActor,
		Wake,
		NextEffect,
		HandleEffect,
		NextAction,
		AI,
		PlayerInput,
		PlayerAction,
		Sleep,
		EndActor,
		Done,
		Exit
	}
}
