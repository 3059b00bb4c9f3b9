/*
 * Loads game definition JSON into ModelManager and tracks the content version of bundled
 * resources, downloaded files and the remote source. Awake registers the singleton and reads the
 * bundled version file. LoadLocal clears the model store and error log, then parses the static
 * data file followed by each SKU pack's JSON in skuPaths order. Version files are JSON objects
 * whose data, assets, sfx and datamd5 fields VerLoad reads and SaveVersionFile writes under the
 * same keys.
 */
using UnityEngine;
using System.IO;
using System.Text;
using System.Linq;

public class ModelLoader : MonoBehaviour
{
	//===============================================================
	public struct VersionData
	{
		public int json;		// Json content version
		public int assets;	// Assets content version
		public int sfx;			// SFX content version
		public string md5;		// MD5 hash of json

		/// <summary>
		/// The all-zero, null-md5 value used as the default whenever a version file is absent or
		/// unreadable, so any positive version number compares newer than it.
		/// </summary>
		public static VersionData None;
		static VersionData()
		{
			None.json = 0;
			None.assets = 0;
			None.sfx = 0;
			None.md5 = null;
		}
		public override string ToString()
		{
			return StrDisplay();
		}
		public string StrDisplay()
		{
			// The md5 is left out, so json 3, assets 5, sfx 2 displays as "d3/a5/s2".
			return string.Format( "d{0}/a{1}/s{2}", json, assets, sfx );
		}
	};

	/// <summary>
	/// All three start as None; only m_verResources is filled here, in Awake.
	/// </summary>
	VersionData m_verResources = VersionData.None;
	VersionData m_verDownloaded = VersionData.None;
	VersionData m_verRemote = VersionData.None;

	public VersionData versionResources { get { return m_verResources; } }
	public VersionData versionDownloaded { get { return m_verDownloaded; } }
	public VersionData versionRemote { get { return m_verRemote; } }
	/// <summary>
	/// Each number is the larger of downloaded and bundled, and ties go to the bundled value. The
	/// md5 follows whichever side won on json, so the hash matches the data it belongs to. With
	/// downloaded d4/a2/s1 and bundled d3/a5/s1 the result is d4/a5/s1 carrying the downloaded md5.
	/// </summary>
	public VersionData VerHighestLocal()
	{
		var highest = VersionData.None;
		highest.json = m_verDownloaded.json > m_verResources.json ? m_verDownloaded.json : m_verResources.json;
		highest.md5 = m_verDownloaded.json > m_verResources.json ? m_verDownloaded.md5 : m_verResources.md5;
		highest.assets = m_verDownloaded.assets > m_verResources.assets ? m_verDownloaded.assets : m_verResources.assets;
		highest.sfx = m_verDownloaded.sfx > m_verResources.sfx ? m_verDownloaded.sfx : m_verResources.sfx;
		return highest;
	}

	public bool isDownloadedJsonNewer { get { return m_verDownloaded.json > m_verResources.json; } }
	public bool isDownloadedAssetsNewer { get { return m_verDownloaded.assets > m_verResources.assets; } }
	public bool isDownloadedSfxNewer { get { return m_verDownloaded.sfx > m_verResources.sfx; } }
	/// <summary>
	/// Remote is compared against the higher local value, so with remote json 5, bundled 3 and
	/// downloaded 5 this is false.
	/// </summary>
	public bool isRemoteJsonNewer { get { return m_verRemote.json > Mathf.Max( m_verResources.json, m_verDownloaded.json ); } }
	public bool isRemoteAssetsNewer { get { return m_verRemote.assets > Mathf.Max( m_verResources.assets, m_verDownloaded.assets ); } }
	public bool isRemoteSfxNewer { get { return m_verRemote.sfx > Mathf.Max( m_verResources.sfx, m_verDownloaded.sfx ); } }

	//=============================================================
	// Instance accessor
	private static ModelLoader _instance;
	/// <summary>
	/// Awake sets the instance, so before that this logs and returns null.
	/// </summary>
	public static ModelLoader Instance
	{
		get
		{
			if ( _instance == null )
				Debug.Log( "Accessed ModelLoader before initialization" );
			return _instance;
		}
	}

	//=============================================================
	// Set if we are reloading
	public bool isReloading { get { return false; } }
	public string reloadStatus { get; private set; }

	//=============================================================
	// MonoBehaviour overrides

	private void Awake()
	{
		// A later Awake on another ModelLoader would replace this reference.
		_instance = this;

		m_verResources = VerLoadResources();
	}

	private void Start()
	{
		AsyncGetRemoteVersion();
	}

	//=============================================================
	const string staticJsonFile = "static_data";
	const string localJsonFile = "data";
	const string localPartialJsonFile = "data_partial";
	const string versionJsonFileName = "version";
	const string jsonResourceFolder = "game/";

	/// <summary>
	/// All download folders sit under Application.persistentDataPath.
	/// </summary>
	public static string jsonDownloadPath { get { return Application.persistentDataPath + "/dev_cache/game/"; } }
	public static string spriteDownloadPath { get { return Application.persistentDataPath + "/dev_cache/sprites/"; } }
	public static string soundDownloadPath { get { return Application.persistentDataPath + "/dev_cache/sounds/"; } }

	//======================================================================
	// Load local file
	public void LoadLocal()
	{
		// Parse is called with overwrite off, which uses Dictionary.Add, so entries left from a
		// previous load would make it throw on the first repeated name.
		ModelManager.Instance.Clear();

		MLog.Instance.ResetErrors();

		// Static data is parsed first and the SKU files follow in array order. A name defined in
		// two of these files throws instead of overriding.
		LoadLocalFile( jsonResourceFolder + staticJsonFile, true );

		// fRequired is true for entries with no dlc name; otherwise it is whatever DLC.FHasDlc
		// reports for that dlc.
		foreach ( var skupath in skuPaths )
			LoadLocalFile( skupath.jsonResource, string.IsNullOrEmpty( skupath.dlc ) ? true : DLC.FHasDlc( skupath.dlc ) );
	}

	/// <summary>
	/// Returns false without touching the model when the file is missing. Otherwise it decodes the
	/// bytes as UTF-8 and parses them, letting fOverwriteOk replace existing names.
	/// </summary>
	bool FTryLoadFile( string strFile, bool fOverwriteOk=false )
	{
		if ( !File.Exists( strFile ) )
			return false;

		byte[] bytes = System.IO.File.ReadAllBytes( strFile );
		string strContents = System.Text.Encoding.UTF8.GetString( bytes );
		ModelManager.Instance.Parse( strContents, fOverwriteOk );
		return true;
	}

	VersionData VerLoadResources()
	{
		// The lookup passes the folder-relative name and the extension separately; a null result
		// means no bundled version file and yields None.
		var ta = TextLoader.Load( jsonResourceFolder + versionJsonFileName, ".json" );
		if ( ta == null )
			return VersionData.None;
		return VerLoad( ta.text );
	}

	/// <summary>
	/// A missing or empty file yields None rather than an error.
	/// </summary>
	static VersionData VerLoadFile( string strFile )
	{
		if ( !File.Exists( strFile ) )
			return VersionData.None;

		string strJson = File.ReadAllText( strFile );
		if ( string.IsNullOrEmpty( strJson ) )
			return VersionData.None;
		return VerLoad( strJson );
	}

	const string KEY_JSON_VERSION = "data";
	const string KEY_ASSETS_VERSION = "assets";
	const string KEY_SFX_VERSION = "sfx";
	const string KEY_MD5 = "datamd5";

	/// <summary>
	/// Null parse output yields None. Each GetField passes the current value as its default, so a
	/// missing key keeps None's 0 or null.
	/// </summary>
	static VersionData VerLoad( string strJson )
	{
		JSONObject jsData = JSONObject.Create( strJson, -2, false, false );
		if ( jsData == null )
			return VersionData.None;

		VersionData ver = VersionData.None;
		jsData.GetField( ref ver.json, "data", ver.json );
		jsData.GetField( ref ver.assets, "assets", ver.assets );
		jsData.GetField( ref ver.sfx, "sfx", ver.sfx );
		jsData.GetField( ref ver.md5, "datamd5", ver.md5 );
		return ver;
	}

	/// <summary>
	/// The keys match what VerLoad reads, so a saved file loads back to the same four values.
	/// </summary>
	static void SaveVersionFile( VersionData ver, string strFile )
	{
		var js = JSONObject.Create();
		js.AddField( "data", ver.json );
		js.AddField( "assets", ver.assets );
		js.AddField( "sfx", ver.sfx );
		js.AddField( "datamd5", ver.md5 );
		File.WriteAllText( strFile, js.ToString( true ) );
	}

	/// <summary>
	/// Describes where one content pack's JSON, sprites, sounds and rumbles live, and the DLC name
	/// that owns it.
	/// </summary>
	public struct SkuResourcePath
	{
		public string dlc;
		public string downloadFolder;
		public string jsonSubpath;
		public string spriteSubpath;
		public string soundSubpath;
		public string rumbleSubpath;
		public string jsonResource;
	}

	/// <summary>
	/// The first entry is the base game with a null dlc; the other two are tied to their dlc names.
	/// Array order is the order LoadLocal parses them.
	/// </summary>
	public static SkuResourcePath[] skuPaths =
	new SkuResourcePath[]
	{
		new SkuResourcePath{ dlc = null,
			jsonSubpath = "/AssetBundleAssets/game/" + localJsonFile + ".json",
			spriteSubpath = "/AssetBundleAssets/sprites",
			soundSubpath = "/AssetBundleAssets/sounds",
			rumbleSubpath = "/AssetBundleAssets/rumbles", jsonResource = jsonResourceFolder + localJsonFile
		},
		new SkuResourcePath{ dlc = "house", downloadFolder = "house",
			jsonSubpath = "/HouseAssets/game/house.json",
			spriteSubpath = "/HouseAssets/sprites",
			soundSubpath = "/HouseAssets/sounds",
			rumbleSubpath = "/HouseAssets/rumbles", jsonResource = jsonResourceFolder + "house"
		},
		new SkuResourcePath{ dlc = "hell", downloadFolder = "hell",
			jsonSubpath = "/HellAssets/game/hell.json",
			spriteSubpath = "/HellAssets/sprites",
			soundSubpath = "/HellAssets/sounds",
			rumbleSubpath = "/HellAssets/rumbles", jsonResource = jsonResourceFolder + "hell"
		},
	};


	/// <summary>
	/// A file that is not present is skipped silently. Otherwise it is parsed with overwrite off,
	/// so its names must not already exist.
	/// </summary>
	void LoadLocalFile( string strFile, bool fRequired )
	{
		var ta = TextLoader.LoadIfPresent( strFile, ".json" );
		if ( ta != null )
		{
			ModelManager.Instance.Parse( ta.text, false );
		}
	}

	//======================================================================
	public void AsyncGetRemoteVersion()
	{
	}

	public bool isCheckingRemoteVersion { get { return false; } }
}
