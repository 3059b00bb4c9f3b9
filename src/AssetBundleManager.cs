/*
 * Loads a fixed list of asset bundles from the streaming assets folder and looks up assets and
 * scenes in them by name. First access to the instance starts async loads for the listed bundles,
 * and callers then poll FTryCompleteInit until it returns true; finished bundles are moved from
 * the pending list into the map of loaded bundles only there. Bundles with a DLC name are skipped
 * when that DLC isn't owned, and failures of required DLC bundles go to DLC.ReportMissingData.
 * Object lookups search only non-scene bundles, and scene loads search only scene bundles.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public class AssetBundleManager
{
    #region Singleton

    const string ASSET_BUNDLE_SUBDIRECTORY = "StreamingAssets";

    private static AssetBundleManager s_abm = null;
    /// <summary>
    /// Reading instance creates the manager on first use, and the constructor starts bundle loads,
    /// so even a lookup can begin loading.
    /// </summary>
    public static AssetBundleManager instance
    {
        get
        {
            EnsureInstance();
            return s_abm;
        }
    }

    #endregion // Singleton

    public static AudioClip ClipLoadSound(string strName)
    {
        return instance.LoadObject<AudioClip>(strName);
    }

    public static Sprite SprLoad(string strName)
    {
        return instance.LoadObject<Sprite>(strName);
    }

    /// <summary>
    /// For component types, the GameObject of that name is loaded and the component is taken from
    /// it, giving null if either is missing; other types are loaded directly.
    /// </summary>
    public static T Load<T>(string strName)
    where
        T : UnityEngine.Object
    {
        if (typeof(Component).IsAssignableFrom(typeof(T)))
        {
            GameObject gobj = instance.LoadObject<GameObject>(strName);
            if (gobj == null)
            {
                return null;
            }
            return gobj.GetComponent<T>();
        }
        else
        {
            return instance.LoadObject<T>(strName);
        }
    }

    /// <summary>
    /// Returns null when no registered scene bundle holds a matching scene.
    /// </summary>
    public static AsyncOperation LoadSceneAdditiveAsync(string strName)
    {
        return instance.LoadSceneAdditiveAsyncInternal(strName);
    }

    public static void Init()
    {
        EnsureInstance();
    }

    /// <summary>
    /// Returns true once nothing is pending; call it repeatedly after Init, because loaded bundles
    /// are registered only here.
    /// </summary>
    public static bool FTryCompleteInit()
    {
        return instance.FTryCompleteInitInternal();
    }

    /// <summary>
    /// Acts only if the manager already exists, so it never starts loading; bundles whose requests
    /// are dropped are never registered.
    /// </summary>
    public static void CancelInit()
    {
        if (s_abm != null)
        {
            s_abm.CancelInitInternal();
        }
    }

    /// <summary>
    /// Requests only bundles that are neither registered nor pending; finish with FTryCompleteInit,
    /// as after Init.
    /// </summary>
    public static void LoadNew()
    {
        instance.LoadNewInternal();
    }

    private static void EnsureInstance()
    {
        if (s_abm == null)
        {
            s_abm = new AssetBundleManager();
        }
    }

    private struct AssetBundleInfo
    {
        public string pathPrefix;
        public bool isScene;
        public AssetBundle assbun;
    }
    /// <summary>
    /// Loaded bundles keyed by bundle file name.
    /// </summary>
    private Dictionary<string, AssetBundleInfo> m_mpStrAbi = new Dictionary<string, AssetBundleInfo>();

    private struct AssetBundleLoadInfo
    {
        public string name;
        public string pathPrefix;
        public string dlcName;
        public bool isScene;
        public bool isOptional;
        public AssetBundleCreateRequest abcreq;
    }
    /// <summary>
    /// Each name is a file in the streaming assets folder, and a non-null dlcName makes that load
    /// depend on owning the DLC.
    /// </summary>
    private AssetBundleLoadInfo[] m_aAbli =
        new AssetBundleLoadInfo[]
        {
            new AssetBundleLoadInfo
            {
                name = "core",
                pathPrefix = @"assets/assetbundleassets",
                dlcName = null,
                isScene = false,
                isOptional = false,
                abcreq = null
            },
            new AssetBundleLoadInfo
            {
                name = "main_scene",
                pathPrefix = @"assets/scenes",
                dlcName = null,
                isScene = true,
                isOptional = false,
                abcreq = null
            },
            new AssetBundleLoadInfo
            {
                name = "house",
                pathPrefix = @"assets/houseassets",
                dlcName = "house",
                isScene = false,
                isOptional = false,
                abcreq = null
            },
        };
    /// <summary>
    /// Copies of entries whose async load has started but hasn't yet been collected by
    /// FTryCompleteInitInternal.
    /// </summary>
    private List<AssetBundleLoadInfo> m_aryAbliLoading = new List<AssetBundleLoadInfo>();

    /// <summary>
    /// Forcing skips only the duplicate checks in LoadAll; bundles that are already registered are
    /// still caught inside FTryLoadAssetBundleInternal.
    /// </summary>
    private AssetBundleManager()
    {
        LoadAll(true);
    }

    private void LoadNewInternal()
    {
        LoadAll(false);
    }

    private void LoadAll(bool fForce)
    {
        // Clear error flag at the start of asset loading.
        DLC.ClearMissingData();

        foreach (var abli in m_aAbli)
        {
            bool fUseThisAbli = true;

            // Without forcing, a bundle that is registered or pending is skipped, so repeated
            // LoadNew calls don't start a second request.
            if (!fForce)
            {
                if (m_mpStrAbi.ContainsKey(abli.name))
                {
                    fUseThisAbli = false;
                }
                foreach (var abliOther in m_aryAbliLoading)
                {
                    if (abliOther.name == abli.name)
                    {
                        fUseThisAbli = false;
                    }
                }
            }
            if (!fUseThisAbli)
            {
                // Don't load it again. Don't generate any warnings, no matter what.
                continue;
            }

            // Only failed required bundles with a DLC name are reported; other failures get at
            // most the warning logged inside.
            if (!FTryLoadAssetBundleInternal(abli))
            {
                if (abli.isOptional)
                {
                    // No biggie.
                }
                else
                {
                    // This asset bundle load failed!
                    if (!string.IsNullOrEmpty(abli.dlcName))
                    {
                        // This dlc is having issues.
                        // This means that some asset(s) are missing!
                        DLC.ReportMissingData(abli.dlcName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The Conditional attribute removes calls to this method unless the VERBOSE symbol is defined.
    /// </summary>
    [System.Diagnostics.Conditional("VERBOSE")]
    private static void Log(string str)
    {
        Debug.Log(str);
    }

    private static void LogError(string str)
    {
        // A warning, not an error: we don't normally want to spam the log with errors for DLC.
        Debug.LogWarning(str);
    }

    /// <summary>
    /// Returns true if the bundle is already registered, if its DLC isn't owned, or if an async
    /// load started; returns false if the file is missing, no request comes back, or an exception
    /// is thrown.
    /// </summary>
    private bool FTryLoadAssetBundleInternal(AssetBundleLoadInfo abli)
    {
        if (AssbunFind(abli.name) != null)
        {
            return true; // Loaded already.
        }

        if (!string.IsNullOrEmpty(abli.dlcName))
        {
            // This object list requires the existence of the associated
            // DLC, and this DLC isn't owned by the player. Skip it.
            if (!DLC.FHasDlc(abli.dlcName))
            {
                // An unowned DLC counts as success, so LoadAll reports nothing for it.
                return true;
            }
        }

        try
        {
            // Streamingassets path is streamedasset path. Confusing, I know!
            string strPath = Path.Combine(Application.streamingAssetsPath, abli.name);
            if (!File.Exists(strPath))
            {
                string strError = "Tried to load asset bundle [" + abli.name +
                    "], but it wasn't found at the expected path [" + strPath + "]";
                if (!abli.isOptional)
                {
                    LogError(strError);
                }
                return false;
            }
            var abcreq = AssetBundle.LoadFromFileAsync(strPath);
            if (abcreq == null)
            {
                return false;
            }

            // abli is a struct passed by value, so the request is stored only in the copy added to
            // the pending list, and the m_aAbli entry keeps a null abcreq.
            abli.abcreq = abcreq;
            m_aryAbliLoading.Add(abli);
        }
        catch (System.Exception)
        {
            return false;
        }

        return true;
    }

    private bool FTryCompleteInitInternal()
    {
        if (m_aryAbliLoading.Count == 0)
        {
            return true;
        }

        // Walks backward so that RemoveAt doesn't shift entries not yet visited.
        for (int i = (m_aryAbliLoading.Count - 1); i >= 0; i--)
        {
            var abli = m_aryAbliLoading[i];
            if (abli.abcreq == null)
            {
                LogError("Asset bundle create request for [" + abli.name + "] has disappeared! This is not OK.");
                m_aryAbliLoading.RemoveAt(i);
                if (!string.IsNullOrEmpty(abli.dlcName))
                {
                    DLC.ReportMissingData(abli.dlcName);
                }
                continue;
            }
            // Unfinished requests stay in the list for the next poll.
            if (!abli.abcreq.isDone)
            {
                continue;
            }

            m_aryAbliLoading.RemoveAt(i);

            // A finished request with no bundle means the load failed; the entry is dropped and,
            // for DLC bundles, reported.
            var assbun = abli.abcreq.assetBundle;
            if (assbun == null)
            {
                if (!string.IsNullOrEmpty(abli.dlcName))
                {
                    DLC.ReportMissingData(abli.dlcName);
                }
                continue;
            }

            AssetBundleInfo abi;
            abi.pathPrefix = abli.pathPrefix;
            abi.isScene = abli.isScene;
            abi.assbun = assbun;
            // Registering here is what makes the bundle visible to object and scene lookups.
            m_mpStrAbi[abli.name] = abi;
        }

        if (m_aryAbliLoading.Count > 0)
        {
            // At least one asset bundle is still loading.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Pending requests are forgotten, not stopped, and registered bundles stay loaded.
    /// </summary>
    private void CancelInitInternal()
    {
        m_aryAbliLoading.Clear();
    }

    private AssetBundle AssbunFind(string strName)
    {
        AssetBundleInfo abi;
        if (m_mpStrAbi.TryGetValue(strName, out abi))
        {
            return abi.assbun;
        }

        // Not loaded yet.
        return null;
    }

    /// <summary>
    /// Tries each non-scene bundle with its pathPrefix joined to the name by Path.Combine; the
    /// first hit wins, and bundles are tried in dictionary enumeration order.
    /// </summary>
    private T LoadObject<T>(string strName)
    where
        T : UnityEngine.Object
    {
        foreach (var assbunLoop in m_mpStrAbi.Values)
        {
            if (assbunLoop.isScene)
            {
                continue; // Don't load scenes as objects.
            }
            string strPathFull = Path.Combine(assbunLoop.pathPrefix, strName);
            T obj = assbunLoop.assbun.LoadAsset<T>(strPathFull);
            if (obj != null)
            {
                return obj;
            }
        }

        // Object not found in any asset bundle.
        return null;
    }

    /// <summary>
    /// Loads additively the first scene path that ends in the name plus ".unity", so "town" matches
    /// "assets/scenes/town.unity".
    /// </summary>
    private AsyncOperation LoadSceneAdditiveAsyncInternal(string strName)
    {
        string strPathending = strName + ".unity";
        foreach (var abiLoop in m_mpStrAbi.Values)
        {
            if (!abiLoop.isScene)
            {
                continue; // Only load from scene asset bundles.
            }

            // XXX: Oh no, this is kind of dumb! But I don't know of an API
            // to make this better at the moment.
            string[] aStrPath = abiLoop.assbun.GetAllScenePaths();
            for (int i = 0; i < aStrPath.Length; i++)
            {
                string strPath = aStrPath[i];
                if (strPath.EndsWith(strPathending))
                {
                    // This asset bundle has the scene we want! Load it FOR GREAT JUSTICE!
                    return SceneManager.LoadSceneAsync(strPath, LoadSceneMode.Additive);
                }
            }
        }

        // No scene with that name found in any asset bundle.
        return null;
    }
}
