/*
 * Keeps an in-memory log of lines for the editor and development builds and echoes them to the
 * Unity console according to verbosity. A single lazily created instance holds the lines, a count
 * of warnings and errors since the last reset, and records of bad keys and ids. The static
 * category methods read and flip per-category ignore flags stored in the player's permaflags.
 * Calls to the methods marked Conditional are removed from builds that define neither UNITY_EDITOR
 * nor DEVELOPMENT_BUILD.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class MLog {
	
	// data categories
	public const string DATA = "DATA";
	public const string ENGINE = "ENGINE";
	public const string SAVED_GAME = "SAVE";

    // in-log error prefix/suffix
    const string ERROR_PREFIX = "<color=red>";
    const string ERROR_SUFFIX = "</color>";
    const string WARNING_PREFIX = "<color=red>";
    const string WARNING_SUFFIX = "</color>";

    /// <summary>
    /// When the list reaches 800 lines AddLine removes the oldest 500, leaving 300.
    /// </summary>
    const int CLEANUP_OLD_LINES_THRESHOLD = 800;
    const int CLEANUP_TARGET_LINES = 300;

    private static MLog _instance;
	public static MLog Instance {
		get {
			if (_instance == null) {
				_instance = new MLog ();
			}
			return _instance;
		}
	}

    /// <summary>
    /// Keyed by category name followed by the id; each list holds the distinct keys reported for
    /// that entry.
    /// </summary>
    Dictionary<string, List<string>> badKeys = new Dictionary<string, List<string>>();
    Dictionary<MData.Category, List<string>> badIDs = new Dictionary<MData.Category, List<string>>();

    List<string> logLines = new List<string>();
    public int verbosity = 1;
    /// <summary>
    /// Counts warnings and errors since the last Clear or ResetErrors; containsErrors reads it.
    /// </summary>
    int m_cErrorSinceLastLoad = 0;

    public void Clear() {
		badKeys.Clear ();
		badIDs.Clear ();
		logLines.Clear ();

        ResetErrors();
        cleanupVersion++;
	}
    public void ResetErrors() {
        m_cErrorSinceLastLoad = 0;
    }

    /// <summary>
    /// Joins all lines with no separator, unlike the paged overload, which puts a newline between
    /// them.
    /// </summary>
    public string GetLog() {
        return String.Concat(logLines.ToArray());
    }
    public int lines {
        get { return logLines.Count; }
    }
    /// <summary>
    /// Clamps the range to the stored lines: with 10 lines, (-2, 5) becomes (0, 3) and (8, 5)
    /// becomes (8, 2). A start past the end, or a count that ends up zero or negative, gives an
    /// empty string.
    /// </summary>
    public string GetLog(int firstLine, int lineCount) {
        if (firstLine >= logLines.Count) {
            return "";
        }
        if (firstLine < 0) {
            lineCount += firstLine;
            firstLine = 0;
        }
        if (firstLine + lineCount >= logLines.Count) {
            lineCount = logLines.Count - firstLine;
        }
        if (lineCount == 0) {
            return "";
        }
        if (lineCount == 1) {
            return logLines[firstLine];
        }
        var sb = new StringBuilder();
        for (int i = 0; i < lineCount; i++) {
            if (i > 0) {
                sb.Append("\n");
            }
            sb.Append(logLines[firstLine + i]);
        }
        return sb.ToString();
    }

    public bool containsErrors {
        get { return m_cErrorSinceLastLoad > 0; }
    }
    /// <summary>
    /// Bumped by every trim and by Clear, so a reader that cached line indices can tell they now
    /// point elsewhere.
    /// </summary>
    public int cleanupVersion { get; private set; }

    void AddLine(string s, string strPrefix = null, string strSuffix = null) {
        if (strPrefix == null && strSuffix == null) {
            logLines.Add(s);
        } else if (strPrefix == null) {
            logLines.Add(s + strSuffix);
        } else if (strSuffix == null) {
            logLines.Add(strPrefix + s);
        } else {
            logLines.Add(strPrefix + s + strSuffix);
        }
        if (logLines.Count >= CLEANUP_OLD_LINES_THRESHOLD) {
            cleanupVersion++;
            logLines.RemoveRange(0, logLines.Count - CLEANUP_TARGET_LINES);
        }
    }
    
    // Logging functions

	[Conditional ("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public void Log(string s) {
        AddLine(s);			
        // Plain lines reach the console only at verbosity 2 or above, while warnings and errors
        // already reach it at 1.
        if (verbosity > 1) {
			Debug.Log(s);
		}
	}

    [Conditional ("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
    public void LogEngineInfo(string s) {
		if (FIgnoreCategory (ENGINE)) {
			return;
		}
    }	

    [Conditional ("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public void LogFromScript(string s) {
		var strNew = "[log] " + s;
		AddLine(strNew);
		if (verbosity > 1) {
				Debug.Log (strNew);
		}
	}	

    [Conditional ("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
    public void LogEngineWarning(string s) {
    }
	
    [Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public void LogWarningInternal (string strCat, string strContext, string strErr) {
		// An ignored category drops the warning: nothing is stored, echoed or counted. Warnings
		// share the error counter, so containsErrors also reports them.
		if (FIgnoreCategory (strCat)) {
			return;
		}

        m_cErrorSinceLastLoad++;

        string strNew;
        if (!string.IsNullOrEmpty(strContext)) {
            strNew = strCat + " WARNING [" + strContext + "]: " + strErr;
        }
        else {
            strNew = strCat + " WARNING: " + strErr;
        }

        AddLine(strNew, WARNING_PREFIX, WARNING_SUFFIX);
		if (verbosity > 0) {
			Debug.Log(strNew);
		}
	}

	[Conditional ("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public void LogError(string s) {
        ScriptContext context = ScriptContext.current;
    }
	
    [Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public void LogEngineError(string s) {
	}

    [Conditional ("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public void LogSaveError(string s) {
	}
	
	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public void LogErrorInternal (string strCat, string strContext, string strErr) {
		// Errors in an ignored category are still stored and echoed; the category only decides
		// whether they are counted.
		if (!FIgnoreCategory (strCat)) {
			m_cErrorSinceLastLoad++;
		}

        string strNew;
        if (!String.IsNullOrEmpty(strContext)) {
            strNew = strCat + " ERROR [" + strContext +  "]: " + strErr;
        }
        else {
            strNew = strCat + " ERROR: " + strErr;
        }

        AddLine(strNew, ERROR_PREFIX, ERROR_SUFFIX);
        if (verbosity > 0) {
			Debug.Log(strNew);
		}
	}
		
	static string StrIgnoreCategoryFlag(string strCat) {
		return "ignore_errors_" + strCat;
	}
	public static void LogCategorySettings() {
		LogCategorySetting (DATA);
		LogCategorySetting (ENGINE);
		LogCategorySetting (SAVED_GAME);
	}
	public static void LogCategorySetting (string strCat) {
		Instance.AddLine ("Logging category [" + strCat + "] is " + (FIgnoreCategory (strCat) ? "disabled" : "enabled"));
	}
	public static void ToggleCategorySetting (string strCat) {
		bool fDisabled = FToggleIgnoreCategory (strCat);
		Instance.AddLine ("Logging category [" + strCat + "] changed to " + (fDisabled ? "disabled" : "enabled"));

        SavedGame.SavePermaflags ();
	}
	/// <summary>
	/// Returns the new ignored state, true meaning disabled. The GetBool fallback matches
	/// FIgnoreCategory, so the first toggle of an unset ENGINE flag stores false and enables it.
	/// </summary>
	public static bool FToggleIgnoreCategory (string str) {
		var strFlag = StrIgnoreCategoryFlag (str);
		bool f = !MPlayer.instance.permaflags.GetBool (strFlag, str == DATA ? false : true);
		MPlayer.instance.permaflags.SetBool (strFlag, f);
		return f;
	}
	public static bool FIgnoreCategory(string str) {
		var strFlag = StrIgnoreCategoryFlag (str);
		// GetBool gets false as the fallback for DATA and true for every other category, so only
		// DATA is logged while its flag is unset.
		return MPlayer.instance.permaflags.GetBool (strFlag, str == DATA ? false : true);
	}
		
	[Conditional ("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
    public void LogBadKey(MData.Category cat, string key, string id) {
        bool fNew = false;
        string strID = cat.ToString() + id;
        if (badKeys.ContainsKey(strID)) {
            if (badKeys[strID].Contains(key)) {
                fNew = true;
            }
            else {
                badKeys[strID].Add(key);
            }
        } else {
            badKeys[strID] = new List<string>();
            badKeys[strID].Add(key);
        }
    }
    
	[Conditional ("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
    public void LogBadID(MData.Category cat, string id) {
        bool fNew = false;
        if (badIDs.ContainsKey(cat)) {
            if (badIDs[cat].Contains(id)) {
                fNew = true;
            }
            else {
                badIDs[cat].Add(id);
            }
        }
        else {
            badIDs[cat] = new List<string>();
            badIDs[cat].Add(id);
        }
    }
        
    /// <summary>
    /// Only the editor keeps these calls. The expression tree is compiled and run on every call;
    /// when it is false, the report is echoed to the console and the exception is thrown on to the
    /// caller.
    /// </summary>
    [Conditional ("UNITY_EDITOR")]
	public static void Assert(Expression<Func<bool>> exp, string msg = "", MData caller = null, MData context = null) {
		if (!exp.Compile ()()) {
			try {
				throw new MLogAssertException (exp.Body.ToString (), msg, caller, context);
			} catch (MLogAssertException e) {
				e.UpdateReport ();
                Debug.Log("Assert! [" + exp.Body.ToString() + "] [" + msg + "]\n" + e.report);
                throw e;
			}
		}
	}

	public class MLogAssertException : Exception {
		public string report;
		public string dumps;
		public MLogAssertException(string exp, string msg, MData caller, MData context) : base("Model Assertion Failed") {
			report = "---- MODEL ASSERT ----\n";
			report += "Expression [" + exp + "]\n";
			report += "Message [" + msg + "]\n";
		
			// Frame 0 is this constructor and frame 1 is Assert, so frame 2 is the code that
			// called Assert.
			var st = new StackTrace ();
			if (st.FrameCount > 2) {
				report += "  IN [" + st.GetFrame(2).ToString() + "]\n";
			}
			if (caller != null) {
				report += "-------- CALLER --------\n" + caller.Dump () + "\n";
			}
			if (context != null) {
				report += "-------- CONTEXT --------\n" + context.Dump () + "\n";
			}
			UpdateReport ();
		}
		/// <summary>
		/// Appends dumps; while dumps is null this adds nothing.
		/// </summary>
		public void UpdateReport() {
			report += dumps;
		}
	}
}
