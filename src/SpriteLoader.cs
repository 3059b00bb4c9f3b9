using System.IO;
using UnityEngine;

public class SpriteLoader
{
    private const string LOCAL_PATH_PREFIX = "sprites_local/";
    private const string SERVER_PATH_PREFIX = "sprites/";
	public const int MAX_TEXTURE_SIZE_WITHOUT_COMPLAINING = 2048;

	public static readonly Vector2 PIVOT_PART = new Vector2(0.5f, 0.5f);
    public static readonly Vector2 PIVOT_BOTTOM_CENTER = new Vector2(0.5f, 0f);
    public static readonly Vector2 PIVOT_WAA_ELEMENT = Vector2.zero;
    public static readonly Vector2 PIVOT_MELEE_WEAPON_DEFAULT = new Vector2(0.5f, 0.166666f);

	private static bool s_fLogMissing = true;
    public static bool logSpriteCaches = false;

	private static SpriteLoader s_instance = null;

	private static SpriteLoader instance
	{
		get
		{
			if (s_instance == null)
			{
				s_instance = new SpriteLoader();
			}

			return s_instance;
		}
	}

    public static void Flush()
	{
		instance.m_cacheSpr.Clear();
	}

    public static void LogCache()
	{
		instance.m_cacheSpr.LogToFile("sprite_cache.txt");
	}

    // Get a sprite from a filename
    public static Sprite SpriteForName(string str, float pixelsPerUnit=-1.0f)
    {
		return instance.SpriteForNameInternal(str, pixelsPerUnit, SpriteLoader.PIVOT_WAA_ELEMENT, fLocalFile: false, fTightMesh: true);
    }

    public static Sprite SpriteCenterBottomForName(string str, float pixelsPerUnit = -1.0f)
    {
        return instance.SpriteForNameInternal(str, pixelsPerUnit, SpriteLoader.PIVOT_BOTTOM_CENTER, fLocalFile: false, fTightMesh: true);
    }

    public static Sprite SpriteLocalForName(string str, float pixelsPerUnit = -1.0f)
    {
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_WAA_ELEMENT, fLocalFile: true, fTightMesh: true);
	}

    // Get a sprite from a filename, centering the origin instead of bottom left
    public static Sprite SpriteCenteredForName(string str, float pixelsPerUnit=-1.0f)
    {
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_PART, fLocalFile: false, fTightMesh: true);
    }

    public static Sprite SpriteMeleeWeaponForName(string str, float pixelsPerUnit=-1.0f)
    {
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_MELEE_WEAPON_DEFAULT, fLocalFile: false, fTightMesh: true);
    }

    public static Sprite SpriteParticleForName(string str, float pixelsPerUnit=-1.0f)
    {
		return SpriteCenteredForName(str, pixelsPerUnit);
	}

    public static Sprite SpriteForNameLocalFallback(string str, float pixelsPerUnit=-1.0f)
	{
		bool fStored = s_fLogMissing;
		s_fLogMissing = false;
		Sprite spr = SpriteCenteredForName(str, pixelsPerUnit);
		s_fLogMissing = fStored;
		if (spr != null)
		{
			return spr;
		}

		return SpriteLocalForName(str, pixelsPerUnit);
	}

    public static Sprite SpriteLoadPart(string str, float pixelsPerUnit=-1.0f)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_PART, fLocalFile: false, fTightMesh: true);
    }

    public static Sprite SpriteLoadRectQuick(string str, float pixelsPerUnit=-1.0f)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_WAA_ELEMENT, fLocalFile: false, fTightMesh: false);
	}

    // Strip the path from the name if it's a URL
    public static string StrStripSpriteName(string str)
    {
        str = str.Trim();
        if (str.StartsWith("http"))
        {
            // strip out the path elements
            int lastSlash = str.LastIndexOf('/');
            if (lastSlash > 0)
            {
                return str.Substring(lastSlash+1);
            }
        }

        return str;
    }

    public static Sprite SprCrop(Sprite spr, int nPct)
    {
		if (nPct < 0 || nPct > 100)
        {
            Debug.LogError("SprCrop: cropping sprite [" + spr + "] to " + nPct + "%, shoul dbe between 0 and 100");
            nPct = Mathf.Clamp(nPct, 0, 100);
        }

        Rect rectCrop = spr.textureRect;
        float dyCrop = rectCrop.height * nPct / 100.0f;

        rectCrop.yMin = rectCrop.yMax - dyCrop;

        Vector2 vecPivot = spr.pivot - spr.textureRectOffset - new Vector2(0, rectCrop.yMin - spr.textureRect.yMin);
        return Sprite.Create(spr.texture, rectCrop, new Vector2(vecPivot.x / rectCrop.width, vecPivot.y / rectCrop.height), spr.pixelsPerUnit, 0, SpriteMeshType.FullRect);
    }

    public static void Checkpoint()
	{
		instance.m_cacheSpr.Checkpoint();
	}

    ////////////////////////////////////////////////////////////////////////////////////
    // Support functions

    private static int NSnap(float g)
    {
        // Return is a small group of pixels, scaled up 1000x so as to 
        // not do float calcs
        return (int)(g * 1000);
    }

    private struct SpriteMetadata
    {
        public string fullName;
        public string baseName;
        public Vector2 origin;
        public bool normalizeOrigin;
        public bool tightMesh;
    }

    private SpriteMetadata SmdFromData(string strName, Vector2 vecOrigin, bool fTightMesh)
    {
        string[] aChName = StrStripSpriteName(strName).Split(',');

        SpriteMetadata smd = new SpriteMetadata();

        if (aChName[0].EndsWith(".png"))
        {
            smd.baseName = aChName[0].Substring(0, aChName[0].Length - 4);
            smd.fullName = aChName[0];
        }
        else
        {
            smd.baseName = aChName[0];
            smd.fullName = aChName[0] + ".png";
        }

        if (aChName.Length >= 3)
        {
            // We have an explicit origin request
            float.TryParse(aChName[1], out smd.origin.x);
            float.TryParse(aChName[2], out smd.origin.y);
            smd.normalizeOrigin = true;
        }
        else
        {
            smd.origin = vecOrigin;
            smd.normalizeOrigin = false;
        }

        smd.tightMesh = fTightMesh;

        return smd;
    }

    private Sprite SpriteForNameInternal(string str, float pixelsPerUnit, Vector2 origin, bool fLocalFile, bool fTightMesh)
    {
        if (str == null)
            return null;        

        SpriteMetadata smd = SmdFromData(str, origin, fTightMesh);

        // Figure out the suffix for the mangled name for this particular permutation of the sprite
        string strNameMangled;
        if (fLocalFile)
        {
            strNameMangled = smd.baseName + "@local_file";
        }
        else
        {
            if (pixelsPerUnit < 0)
            {
                // Guess a good default pixels per unit based on naming convention
                if (str.StartsWith("ph_"))
                    pixelsPerUnit = 1.0f;
                else
                    pixelsPerUnit = 3.0f;
            }

            strNameMangled = string.Format("{0}::{1}@{2}x{3}{4}", smd.baseName, NSnap(pixelsPerUnit), smd.normalizeOrigin ? (int)smd.origin.x : NSnap(smd.origin.x), smd.normalizeOrigin ? (int)smd.origin.y : NSnap(smd.origin.y), smd.tightMesh ? "" : "_rect");
        }

        Sprite spr;
        if (m_cacheSpr.FTryGetFromCache(strNameMangled, out spr))
        {
            return spr;
        }
        else
        {
			if (fLocalFile)
			{
				if (TryLoadSprite(smd.baseName, out spr))
				{
					m_cacheSpr.AddToCache(strNameMangled, spr);
					return spr;
				}
			}
			else
			{
				if (TryLoadResourceOrDevCache(smd, pixelsPerUnit, out spr))
				{
					m_cacheSpr.AddToCache(strNameMangled, spr);
					return spr;
				}
			}
		}

		return null;
    }

    // Loads a sprite from the local sprite dir.
    // strName is the base name without the .png
    private bool TryLoadSprite(string strBaseName, out Sprite spr)
    {
        spr = null;

        if (string.IsNullOrEmpty(strBaseName))
            return false;

#if UNITY_EDITOR
        //ensure dll are loaded
        AssetBundleManager.Initialize();
#endif

        spr = SprLoad(LOCAL_PATH_PREFIX, strBaseName);

        return (spr != null);
    }
	
	// baseName is the name, with whatever override designations (origin, pixels per unit) it needs.
	private bool TryLoadResourceOrDevCache(SpriteMetadata smd, float pixelsPerUnit, out Sprite spr)
    {
        // Called if the sprite is in a resource dir -- load the full sprite and
        // then modify it to have the appropriate size and origin.
        spr = null;
		
		if (string.IsNullOrEmpty(smd.baseName))
			return false;

#if UNITY_EDITOR
        //ensure dll are loaded
        AssetBundleManager.Initialize();
#endif
		
		Texture2D tex = null;
		Rect rectBase = Rect.zero;
		float dyRectHeightBase = 0;
		Vector2 vecRectOffsetBase = Vector2.zero;
		
		// Hax - use the resource name before the comma
		Sprite sprBase = SprLoad(SERVER_PATH_PREFIX, smd.baseName);
        if (sprBase != null)			
		{
			if (Mathf.Abs(sprBase.pixelsPerUnit - pixelsPerUnit) < 0.0001f)
			{
				Vector2 vecOriginMangled = smd.origin;
				if (smd.normalizeOrigin)
				{		
					vecOriginMangled.x /= sprBase.texture.width;
					vecOriginMangled.y = 1 - vecOriginMangled.y / sprBase.texture.height;
				}
				
				// If the origin we'll be mangling this sprite with is already equal
				// to the origin of the base sprite, just return the original sprite.
				if ((sprBase.pivot - vecOriginMangled).sqrMagnitude < 0.000001f)
				{
					spr = sprBase;
					return true;
				}
			}

			// We can reuse the base sprite's texture for our mangling
			tex = sprBase.texture;
			rectBase = sprBase.textureRect;
			dyRectHeightBase = sprBase.rect.height; // include uninitialized portion in case origin is outside the rect
			vecRectOffsetBase = sprBase.textureRectOffset;
		}

		if (tex == null) // no source sprite, load the texture directly
			tex = TexLoadResource(smd.baseName);
		
		if (tex == null)
			return false;

		if (rectBase.size == Vector2.zero)
		{
			rectBase = new Rect(0, 0, tex.width, tex.height);
			dyRectHeightBase = rectBase.height;
		}

		Vector2 vecOrigin = smd.origin;
		if (smd.normalizeOrigin)
		{
			vecOrigin.x = (vecOrigin.x - vecRectOffsetBase.x) / rectBase.width;
			vecOrigin.y = (dyRectHeightBase - vecOrigin.y - vecRectOffsetBase.y) / rectBase.height;
		}
		
		tex.wrapMode = TextureWrapMode.Clamp;
		

		spr = Sprite.Create(tex, rectBase, vecOrigin, pixelsPerUnit, 0, smd.tightMesh ? SpriteMeshType.Tight : SpriteMeshType.FullRect);

        if (spr == null)
            return false;
		
		spr.name = smd.baseName;

        return true;

	}

	// Load a texture resource
	private Texture2D TexLoadResource(string strBaseName)
	{
		string strPath = Path.Combine("sprites", strBaseName);
        Texture2D tex = AssetBundleManager.Load<Texture2D>(strPath + ".png");
        if (tex != null)
        {
			return tex;
        }
        else
        {
			tex = Resources.Load<Texture2D>(strPath);
			return tex;
		}
	}

    private Sprite SprLoad(string strPathPrefix, string strBaseName)
    {
		string strPath = Path.Combine(strPathPrefix, strBaseName);
        Sprite spr = AssetBundleManager.Load<Sprite>(strPath + ".png");
        if (spr != null)
        {
            return spr;
        }
        else
        {
            spr = Resources.Load<Sprite>(strPath);
            return spr;
        }
    }
    private SpriteLoader(){}
	private ObjectCache<Sprite> m_cacheSpr = new ObjectCache<Sprite>();
}
