/*
 * Runs a developer console and a set of debug overlay panels in a Unity scene. A single instance
 * registers itself in Awake; static members such as Show, Hide, SetInteractable and
 * showDebugScriptObjects reach it through that static reference, and they do nothing or fall back
 * to a default when it is absent. Typed text goes through RunString, which trims it and dispatches
 * on its first character to slash commands, expression evaluation or one dialog-script command.
 * Panel helpers poll Controls.dev hotkeys, toggle their GameObjects and fill Text fields, while
 * the visible and interactable properties drive a CanvasGroup and decide which characters the
 * input field accepts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DebugOverlay : MonoBehaviour
{
    public InputField commandLine;
    public GameObject playerPositionObject;
    public Text playerPositionText;
    public GameObject clutterInfoObject;
    public Text clutterInfoText;
    public GameObject debugInfoObject;
    public Text debugInfoText;
    public GameObject bugAlertObject;
    public Image bugAlertImage;
    public GameObject fpsInfoObject;
    public CanvasGroup consoleGroup;
    /// <summary>
    /// Starts true and is cleared whenever the console becomes interactable; IenFixCursor sets it
    /// again one frame later, and ChValidateCommandLineInput rejects typed characters until then.
    /// </summary>
    bool m_fFixedCursor = true;

    public const KeyCode TOGGLE_VISIBLE_KEY = KeyCode.BackQuote;
    private const KeyCode TOGGLE_POSITION_KEY = KeyCode.P;
    private const KeyCode TOGGLE_CLUTTER_KEY = KeyCode.C;
    private const KeyCode TOGGLE_HIDE_UI_KEY = KeyCode.H;
    private const KeyCode TOGGLE_FPS_KEY = KeyCode.F;
    private const KeyCode TELEPORT_TO_TWILIGHT_ZONE_KEYCODE = KeyCode.D;
    private const KeyCode MARK_EVERYTHING_UNUSED_KEYCODE = KeyCode.U;  // KeyCode.U for Unused
    private const KeyCode CLEAR_INPUT_KEYCODE = KeyCode.Escape;
    private const KeyCode TOGGLE_DEBUG_INFO_KEY = KeyCode.I;

    /// <summary>
    /// Tried first by RunMadlibs; RE_UNQUOTED_MADLIB is the fallback when this does not match.
    /// </summary>
    readonly Regex RE_QUOTED_MADLIB = new Regex("^\"([^\"]*)\"\\w,\\w(.*)$");
    /// <summary>
    /// Both groups are greedy, so the split falls on the last comma: "a,b,5" gives lib "a,b" and
    /// count "5".
    /// </summary>
    readonly Regex RE_UNQUOTED_MADLIB = new Regex("^(.+),(.+)$");

    /// <summary>
    /// Captures everything before the first "(" as the op name, so "give(hat)" yields "give".
    /// </summary>
    static readonly Regex RE_COMMAND = new Regex("(^[^\\(]+)\\(");
    /// <summary>
    /// Captures the text between the first "(" and a ")" that ends the string (trailing whitespace
    /// allowed), which RunCommand passes on as one argument.
    /// </summary>
    static readonly Regex RE_ARGS = new Regex("\\((.*)\\)\\s*$");

    KeyCode m_kcToggleVisible;
    const KeyCode TOGGLE_DOMELIGHTS_KEY = KeyCode.L;
    const int MAX_HISTORY = 100;
    bool m_fCommandKeyDown;
    const string DEBUG_ANIM_TRIGGER = "debug_anim";

    /// <summary>
    /// Set in Awake and cleared in OnDestroy; every static member checks it for null before
    /// touching the instance.
    /// </summary>
    private static DebugOverlay s_instance;

    public static bool showDebugScriptObjects
    {
        get
        {
            // no instance of DebugOverlay?
            // We haven't been created yet, or WOL has abandoned us.
            // Since point of this property is to prevent undesirable
            // behaviour reliant on DebugOverlay, show debug objects if
            // DebugOverlay is not active.
            if (s_instance == null)
                return true;

            // With no position object to consult, debug objects stay shown, as in the no-instance
            // case above.
            if (s_instance.playerPositionObject == null)
                return true;

            // Mirrors the position panel's own active state; Awake sets that panel inactive, so
            // this reads false until the panel is turned on.
            return s_instance.playerPositionObject.activeSelf;
        }
    }

    /// <summary>
    /// Flipped by Ctrl+L in UpdateDomeLights; only this class can write it.
    /// </summary>
    public static bool enableDomelights { get; private set; }

    void Awake()
    {
        // The assert expects one overlay at a time; a second Awake would overwrite the static
        // reference in any case.
        Debug.Assert(s_instance == null);
        s_instance = this;

        // Every typed character passes through ChValidateCommandLineInput before the field accepts
        // it.
        commandLine.onValidateInput += ChValidateCommandLineInput;
        // The console starts hidden and non-interactable, and each optional panel that is assigned
        // starts inactive.
        visible = false;
        interactable = false;
        if (playerPositionObject != null)
            playerPositionObject.SetActive(false);
        if (clutterInfoObject != null)
            clutterInfoObject.SetActive(false);
        if (debugInfoObject != null)
            debugInfoObject.SetActive(false);
        if (fpsInfoObject != null)
            fpsInfoObject.SetActive(false);
        if (bugAlertObject != null)
            bugAlertObject.SetActive(false);
    }

    private void OnDestroy()
    {
        s_instance = null;
    }

    void UpdateClutterInfo() {
        if (clutterInfoObject == null)
            return;

        // Shift+C toggles the panel; the text below is refreshed only while the panel is active in
        // the hierarchy.
        if (Controls.dev.GetKeycodeDown(TOGGLE_CLUTTER_KEY, Controls.MetaKey.Shift))
            clutterInfoObject.SetActive(!clutterInfoObject.activeSelf);

        if (!clutterInfoObject.activeInHierarchy)
            return;
        if (clutterInfoText == null)
            return;

        if (Waa.instance == null) {
            clutterInfoText.text = "clutter:\n<no WAA>";
            return;
        }

        // The ClutterSystem is looked up under the current Waa on each call, not cached, so the
        // text follows a Waa change.
        ClutterSystem clutter = Waa.instance.GetComponentInChildren<ClutterSystem>();
        if (clutter == null) {
            clutterInfoText.text = "clutter:\nnone in this WAA";
            return;
        }

        clutterInfoText.text = $"clutter:\n seed: {clutter.seed}\n count: {clutter.count}";
    }

    void UpdateDebugInfo()
    {
        if (debugInfoText == null)
            return;

        if (debugInfoObject != null)
        {
            if (Controls.dev.GetKeycodeDown(KeyCode.I, Controls.MetaKey.ControlAndShift))
                debugInfoObject.SetActive(!debugInfoObject.activeSelf);
            if (!debugInfoObject.activeInHierarchy)
                return;
        }

        StringBuilder sb = new StringBuilder();

        sb.Append("clock ratio:");
        // Casts 0 to 3 to ClockState.Clock and prints each clock's name with its Rdt value, one
        // indented line apiece.
        for (int i = 0; i < 4; i++) {
            sb.Append("\n  ");
            sb.Append(((ClockState.Clock)i).ToString());
            sb.Append(": ");
            sb.Append(ClockState.Rdt((ClockState.Clock)i));
        }

        sb.Append("\n\ninput enabled:");
        // Casts 0 to 5 to Controls.ControlClass and prints whether each class is currently
        // enabled.
        for (int i = 0; i < 6; i++) {
            sb.Append("\n  ");
            sb.Append(((Controls.ControlClass)i).ToString());
            sb.Append(": ");
            sb.Append(Controls.FIsControlClassEnabled((Controls.ControlClass)i));
        }

        debugInfoText.text = sb.ToString();
    }

    public void IncrementClutterSeed() {
        if (Waa.instance == null)
            return;

        ClutterSystem clutter = Waa.instance.GetComponentInChildren<ClutterSystem>();
        if (clutter == null)
            return;

        // Stops at uint.MaxValue so the seed never wraps round to 0.
        if (clutter.seed == uint.MaxValue)
            return;
        clutter.seed = clutter.seed + 1;
    }

    public void DecrementClutterSeed() {
        if (Waa.instance == null)
            return;

        ClutterSystem clutter = Waa.instance.GetComponentInChildren<ClutterSystem>();
        if (clutter == null)
            return;

        // Stops at 0 so the seed never wraps round to the maximum value.
        if (clutter.seed == 0)
            return;
        clutter.seed--;
    }

    public void IncrementClutterCount() {
        if (Waa.instance == null)
            return;

        ClutterSystem clutter = Waa.instance.GetComponentInChildren<ClutterSystem>();
        if (clutter == null)
            return;

        // Count has no upper bound here; only DecrementClutterCount clamps, at 0.
        clutter.count += 1;
    }

    public void DecrementClutterCount() {
        if (Waa.instance == null)
            return;

        ClutterSystem clutter = Waa.instance.GetComponentInChildren<ClutterSystem>();
        if (clutter == null)
            return;

        if (clutter.count == 0)
            return;

        clutter.count--;

    }

    // Simply toggle this visible utility object.
    void UpdateFpsInfo() {
        if (fpsInfoObject == null)
            return;
        if (Controls.dev.GetKeycodeDown(TOGGLE_FPS_KEY))
            fpsInfoObject.SetActive(!fpsInfoObject.activeSelf);
    }

    void UpdateBugNotification() {
        if (bugAlertObject == null) return;

        // The alert stays active while MLog reports errors and hides once it no longer does.
        if (MLog.Instance.containsErrors) {
            bugAlertObject.SetActive(true);
            if (bugAlertImage != null) {
                // Alpha follows sin(5T)*0.5+0.5 on the console clock, so it sweeps 0 to 1 and back
                // about every 1.26 clock units; T=0 gives 0.5.
                float t = Mathf.Sin((float)ClockState.T(ClockState.Clock.Console)*5)*.5f+.5f;
                bugAlertImage.color = bugAlertImage.color.WithAlpha(t);
            }
        } else {
            bugAlertObject.SetActive(false);
        }
    }

    void UpdateDomeLights() {
        // Ctrl+L flips the static enableDomelights flag.
        if (Controls.dev.GetKeycodeDown(TOGGLE_DOMELIGHTS_KEY, Controls.MetaKey.Control))
            enableDomelights = !enableDomelights;
    }

    /// <summary>
    /// Polls the two hotkeys below every frame; they share the D key and are told apart only by
    /// their modifiers.
    /// </summary>
    private void Update()
    {
        CheckForDeleteSavedGames();
        CheckForTwilightZoneTeleport();
    }

    private void CheckForDeleteSavedGames()
    {
        //  Both shifts + D
        if (Controls.dev.GetKeycodeDown(KeyCode.D, Controls.MetaKey.BothShifts)) {
            // Both Shift keys with D push a DeleteSavesState onto the game's state machine.
            WestOfLoathing.instance.state_machine.Push(new DeleteSavesState());
        }
    }

    private void CheckForTwilightZoneTeleport()
    {
        // Ctrl+D teleports to the "aaa_twilightzone" Waa.
        if (Controls.dev.GetKeycodeDown(TELEPORT_TO_TWILIGHT_ZONE_KEYCODE, Controls.MetaKey.Control)) {
            Waa.TeleportToWaa("aaa_twilightzone", false);
        }
    }

    /// <summary>
    /// Replaces the field's text, cycles its GameObject off and on, reactivates the field and puts
    /// the caret after the new text.
    /// </summary>
    void SetCommandLineText(string str)
    {
        commandLine.text = str;
        commandLine.gameObject.SetActive(false);
        commandLine.gameObject.SetActive(true);
        commandLine.ActivateInputField();
        commandLine.MoveTextEnd(false);
    }

    /// <summary>
    /// Example: "/save" runs the slash command "save", "=x+1" evaluates "x+1", and "give(hat)" runs
    /// as a script command.
    /// </summary>
    public void RunString(string strCommand)
    {
        strCommand = strCommand.Trim();
        if (string.IsNullOrEmpty(strCommand))
            return;

        // command
        if (strCommand[0] == '/')
            RunSlashCommand(strCommand.Substring(1));
        // condition
        else if (strCommand[0] == '?')
            RunCondition(strCommand.Substring(1));
        // expression
        else if (strCommand[0] == '=')
            RunExpression(strCommand.Substring(1));
        // script command
        else
            RunCommand(strCommand);
    }

    void DoReload(bool fDownload, bool fPartialJson, bool fReloadSprites, bool fReloadSounds)
    {
    }

    /// <summary>
    /// Builds a title followed by quoted key/value lines. When no keys follow index iStr0, every
    /// pair is listed; otherwise each key acts as a case-insensitive prefix under the current
    /// culture. Example: "/flags gold" yields aStr ["flags","gold"], and with iStr0 1 every entry
    /// whose key starts with "gold" is listed, or a line saying "gold" is not present.
    /// </summary>
    static void LogData(string strTitle, MData data, string[] aStrKey, int iStr0)
    {
        StringBuilder sb = new StringBuilder(strTitle);
        sb.Append(":");
        if (aStrKey == null || aStrKey.Length <= iStr0)
        {
            foreach (KeyValuePair<string,string> kv in data.data)
            {
                sb.AppendFormat("\n    \"{0}\": \"{1}\"", kv.Key, kv.Value);
            }
        }
        else
        {
            for (int iStr = iStr0; iStr < aStrKey.Length; iStr++)
            {
                string strKey = aStrKey[iStr];
                int cMatch = 0;
                foreach (KeyValuePair<string,string> kv in data.data)
                {
                    if (kv.Key.StartsWith(strKey, StringComparison.CurrentCultureIgnoreCase))
                    {
                        cMatch++;
                        sb.AppendFormat("\n    \"{0}\": \"{1}\"", kv.Key, kv.Value);
                    }
                }

                if (cMatch <= 0)
                    sb.Append("\n    \"" + strKey + "\" is not present");
            }
        }
    }

    void RunSlashCommand(string strCommandOrig)
    {
        // Splitting on single spaces and tabs means two spaces in a row leave an empty entry. Only
        // the command word is lowercased; arguments keep their case.
        string[] aStr = strCommandOrig.Split(new char[] {' ', '\t'});
        string strCommand = aStr[0].ToLower();
        switch (strCommand)
        {
            case "reload":
                break;
            case "cls":
                MLog.Instance.Clear();
                break;
            case "commands": {
                StringBuilder sb = new StringBuilder();
                sb.Append("These commands are supported in dialog scripts:");
                foreach (string str in Enum.GetNames(typeof(MCommand.Op)))
                {
                    sb.Append('\n');
                    sb.Append('\t');
                    sb.Append(str);
                }
                break;
            }
            case "save":
                SavedGame.Save();
                break;
            case "load":
                // The character name is the rest of the original text after the command word,
                // trimmed, so inner spaces survive: "load Big Jim" loads "Big Jim". Either way,
                // the Waa then refreshes its elements.
                if (aStr.Length > 1) {
                    SavedGame.LoadCharacter(strCommandOrig.Substring(aStr[0].Length).Trim());
                } else {
                    SavedGame.Load();
                }
                if (Waa.instance != null) {
                    Waa.instance.UpdateElementsAfterScript();
                }
                break;
            case "resave_all":
                SavedGame.LoadAndSaveEveryone();
                break;
            case "screeninfo": {
                int displayIndex = 0;
                Camera cm = UpRender.mainCamera;
                if (cm != null) {
                    displayIndex = cm.targetDisplay;
                }
                for (int i = 0; i < Display.displays.Length; i++) {
                    Display d = Display.displays[i];
                    if (displayIndex >= 0 && displayIndex < Display.displays.Length) {
                    }
                }
                break;
            }
            case "states":
                if (WestOfLoathing.instance != null) {
                    WestOfLoathing.instance.state_machine.LogStates();
                }
                break;
            case "dump":
            case "du":
            case "dum":
            case "d":
                {
                    MPlayer.instance.Serialize().ToString(true);
                }
                break;
            case "flags":
            case "flag":
            case "fla":
            case "fl":
            case "f":
            {
                LogData("flags", MPlayer.instance, aStr, 1);
            }
            break;
            case "dailyflag":
            case "dailyflags":
            {
                LogData("dailyflags", MPlayer.instance.dailyflags, aStr, 1);
            }
            break;
            case "permaflag":
            case "permaflags":
            {
                LogData("permaflags", MPlayer.instance.permaflags, aStr, 1);
            }
            break;
            case "madlib":
            case "ml":
            {
                RunMadlibs(aStr);
            }
            break;
            case "clearinventory":
            case "clearinv":
            case "robme":
            {
                MPlayer.instance.items.Clear();
                // The gear keys are copied to a list first, so each value is zeroed without
                // writing into the collection being enumerated. Items are cleared outright, while
                // gear entries are kept with a value of 0.
                List<string> mpGearKeys = new List<string>();  // wee bit hacky
                foreach (string k in MPlayer.instance.gear.Keys) {
                    mpGearKeys.Add(k);
                }
                foreach (string k in mpGearKeys) {
                    MPlayer.instance.gear[k] = 0;
                }
                break;
            }
            case "queue":
            case "queu":
            case "que":
            case "qu":
            case "q":
                break;
            case "achievements":
            case "achievement":
            case "achievemen":
            case "achieveme":
            case "achievem":
            case "achieve":
            case "achiev":
            case "achie":
            case "achi":
            case "ach":
            case "ac":
            case "a":
                // With no argument this lists achievements. The sub-command is lowercased and
                // matched by prefix, "give" and "take"/"remove" need a third token naming the
                // achievement, and an unknown sub-command does nothing.
                if (aStr.Length == 1) {
                    Achievements.LogAchievements();
                } else {
                    string opArg = aStr[1].ToLower().Trim();
                    switch (opArg) {
                        case "list":
                        case "lis":
                        case "li":
                        case "l":
                        case "log":
                        case "lo":
                            Achievements.LogAchievements();
                            break;
                        case "clear":
                        case "clea":
                        case "cle":
                        case "cl":
                        case "c":
                            Achievements.ClearAchievements();
                            break;
                        case "give":
                        case "giv":
                        case "gi":
                        case "g":
                            if (aStr.Length >= 3) {
                                Achievements.GiveAchievement(aStr[2].Trim());
                            }
                            break;
                        case "take":
                        case "tak":
                        case "ta":
                        case "t":
                        case "remove":
                        case "remov":
                        case "remo":
                        case "rem":
                        case "re":
                        case "r":
                            if (aStr.Length >= 3) {
                                Achievements.TakeAchievement(aStr[2].Trim());
                            }
                            break;
                    }
                }
                break;
            case "dlc":
                // Unlike the achievement sub-commands, "report" and "refresh" are matched
                // case-sensitively.
                if (aStr.Length == 1) {
                    DLC.ReportAllDLC();
                } else {
                    string dlcArg = aStr[1];
                    switch (dlcArg) {
                        case "report":
                            DLC.ReportAllDLC();
                            break;
                        case "refresh":
                            DLC.Refresh();
                            break;
                    }
                }
                break;
            case "logcache":
                SpriteLoader.LogCache();
                SoundLoader.LogCache();
                break;
            case "log":
                if (aStr.Length == 1) {
                    MLog.LogCategorySettings();
                } else {
                    // Each remaining token is uppercased and toggles that log category; with no
                    // tokens the current settings are printed.
                    for (int n = 1; n < aStr.Length; ++n) {
                        string categoryCode = aStr[n].Trim();
                        MLog.ToggleCategorySetting(categoryCode.ToUpper());
                    }
                }
                break;
            case "clockratio":
            case "clockrati":
            case "clockrate":
            case "clockrat":
            case "clockra":
            case "clockr":
            case "clock":
            case "cloc":
            case "clo":
            case "cl":
            case "c":
                {
                    // With no argument the Dialog clock ratio resets to 1.0. Unparsable or
                    // negative values are ignored and values above 100 are clamped: "/clock 250"
                    // sets 100, "/clock -1" changes nothing.
                    if (aStr.Length == 1) {
                        ClockState.SetClockRatio(1.0, ClockState.Clock.Dialog);
                    } else {
                        if (double.TryParse(aStr[1].Trim(), out double arg)) {
                            if (!(arg < 0.0)) {
                                if (arg > 100.0)
                                    arg = 100.0;
                                ClockState.SetClockRatio(arg, ClockState.Clock.Dialog);
                            }
                        }
                    }
                }
                break;
        }
    }

    void RunMadlibs(string[] aStr)
    {
        // Needs at least one token after the command word; the tokens are joined back with single
        // spaces before matching.
        if (aStr.Length < 2)
            return;

        string strCount = null;
        string strLib = string.Join(" ", aStr, 1, aStr.Length - 1).Trim();
        Match m = RE_QUOTED_MADLIB.Match(strLib);
        if (m.Success)
        {
            strLib = m.Groups[0].Value;
            strCount = m.Groups[1].Value;
        }
        else
        {
            m = RE_UNQUOTED_MADLIB.Match(strLib);
            if (m.Success)
            {
                strLib = m.Groups[1].Value;
                strCount = m.Groups[2].Value;
            }
        }

        // Defaults to 10 entries when no count was given or it does not parse as an int.
        int cEntries = 10;
        if (strCount != null)
        {
            if (int.TryParse(strCount, out int n))
                cEntries = n;
        }

        for (int i = 0; i < cEntries; i++)
        {
        }
    }

    void RunCondition(string strCondition)
    {
        MExpression.Evaluate(strCondition);
    }

    void RunExpression(string strExpression)
    {
        MExpression.Evaluate(strExpression);
    }

    void RunCommand(string strCommand)
    {
        // parse the command into a string and a list of args
        string strOpName;
        string[] aStrArgs;
        // The parenthesised form takes priority; without "(" the op name ends at the first space
        // or tab and the rest becomes one argument, so "give hat" runs op "give" with argument
        // "hat".
        Match m = RE_COMMAND.Match(strCommand);
        if (m == null || !m.Success)
        {
            int iArg = strCommand.IndexOfAny(new char[] {' ', '\t'});
            aStrArgs = null;
            // iArg must be above 0, so text without whitespace is taken whole as the op name with
            // no arguments.
            if (iArg > 0)
            {
                aStrArgs = new string[1];
                aStrArgs[0] = strCommand.Substring(iArg+1, strCommand.Length-(iArg+1));
                strOpName = strCommand.Substring(0, iArg);
            }
            else
                strOpName = strCommand;
        }
        else
        {
            strOpName = m.Groups[1].Value;
            m = RE_ARGS.Match(strCommand);
            if (m != null)
            {
                // Whatever sits inside the parentheses becomes one argument: "give(hat, 2)" yields
                // op "give" and argument "hat, 2".
                aStrArgs = new string[1];
                aStrArgs[0] = m.Groups[1].Value;
            }
            else
                aStrArgs = null;
        }

        // parse the command and its arguments
        MCommand cmd = new MCommand(strOpName);
        // Op names MCommand does not recognise produce INVALID and are dropped without running.
        if (cmd.op != MCommand.Op.INVALID)
        {
            if (aStrArgs != null)
            {
                foreach (string strArg in aStrArgs)
                {
                    cmd.AddArg(strArg);
                }
            }

            ScriptContext.DebugRunOneCommand(cmd);
        }
    }

    public void ShowInstance()
    {
    }

    /// <summary>
    /// Does nothing without an instance or when the console is already in the requested state.
    /// </summary>
    public static void Show()
    {
        if (s_instance != null && !s_instance.visible) {
            s_instance.visible = true;
        }
    }

    public static void Hide()
    {
        if (s_instance != null && s_instance.visible) {
            s_instance.visible = false;
        }
    }

    public static void SetInteractable(bool fInteractable)
    {
        if (s_instance != null) {
            s_instance.interactable = fInteractable;
        }
    }

    IEnumerator IenFixCursor()
    {
        // Waiting one frame before moving the caret to the end, then reopening input.
        yield return null;
        commandLine.MoveTextEnd(false);
        m_fFixedCursor = true;
    }

    /// <summary>
    /// Setting the current value returns early, so the coroutine is not started again. Enabling
    /// focuses the field and blocks typing until IenFixCursor runs; disabling removes focus.
    /// </summary>
    bool interactable {
        get {
            return consoleGroup.interactable;
        }
        set {
            if (consoleGroup.interactable == value)
                return;
            consoleGroup.interactable = value;

            if (value) {
                s_instance.commandLine.ActivateInputField();
                s_instance.m_fFixedCursor = false;
                s_instance.StartCoroutine(s_instance.IenFixCursor());
            } else {
                s_instance.commandLine.DeactivateInputField();
            }
        }
    }

    /// <summary>
    /// Visibility is defined by the CanvasGroup's alpha, so anything else that sets alpha to 0 also
    /// reads as hidden.
    /// </summary>
    bool visible {
        get {
            return consoleGroup.alpha > 0f;
        }
        set {
            // Showing activates the group's GameObject, makes it opaque and lets it catch
            // raycasts; hiding reverses all three.
            if (value) {
                consoleGroup.gameObject.SetActive(true);
                consoleGroup.alpha = 1f;
                consoleGroup.blocksRaycasts = true;
            } else {
                consoleGroup.gameObject.SetActive(false);
                consoleGroup.alpha = 0f;
                consoleGroup.blocksRaycasts = false;
            }
        }
    }

    public void OnSubmitInput(string strInput)
    {
    }

    /// <summary>
    /// Returning '\0' makes the InputField discard the character. The backquote is rejected because
    /// it is the console's toggle key, so pressing that key never types into the field.
    /// </summary>
    char ChValidateCommandLineInput(string str, int iCh, char ch)
    {
        // Don't accept input if the system says not to.
        if (!Controls.allowDevKeys)
            return '\0';
        // Don't accept input if the console is not ready.
        if (!interactable)
            return '\0';
        // Don't accept tildes.
        if (ch == '`')
            return '\0';
        // Don't accept input unless fixed the cursor.
        if (!m_fFixedCursor)
            return '\0';
        // Don't accept input if not visible.
        if (!visible)
            return '\0';
        // User acknowledged the command a key, not a ch.
        if (m_fCommandKeyDown)
            return '\0';
        return ch;
    }

}
