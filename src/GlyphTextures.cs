/*
 * Maps controller GUIDs to sets of sprites keyed by sprite name, and picks which GUID the glyphs
 * should use. Awake registers the static instance and builds the two-level lookup from the
 * serialized glyphTextures array. SetController chooses a GUID for a Rewired controller and passes
 * it to GamepadGlyph.SetGlyphGuid, while SprFind serves the lookups for each glyph. SprFind
 * returns null until Awake has run. SetController does nothing until then.
 */
using System.Collections.Generic;
using Rewired ;
using UnityEngine ;
using UnityEngine.UI ;

public class GlyphTextures : MonoBehaviour
    {
     [System.Serializable]
     public struct
    GamepadGlyphTexture
    {
    public string     name ;
    public string     guid ;
    public Texture2D  texture ;
    public Sprite[]   sprites ;
    }
    
    /// <summary>
    /// Entry 0 is the fallback set when none of a joystick's GUIDs match.
    /// </summary>
    public GamepadGlyphTexture[] glyphTextures ;

    /// <summary>
    /// The outer key is a GUID string and the inner key is a sprite name.
    /// </summary>
    private Dictionary<string, Dictionary<string, Sprite>> m_mpStrguidMpStrSprite ;

    // convenience static global for quick access
    private static GlyphTextures s_glyphtextures ;

    public static void SetController(Controller controller)
        {
        // With no instance or no entries, the current glyph GUID is left unchanged.
        if (    s_glyphtextures == null
             || s_glyphtextures.glyphTextures == null
             || s_glyphtextures.glyphTextures.Length == 0
             )
            {
            return ;
            }

        if ( controller != null && controller.type == ControllerType.Joystick )
            {
            var joy = controller as Joystick ;

            // go through the GUIDs for the controller
            for ( int i = -1 ; i < controller.templateCount ; ++i )
                {
                string strGuid = (i < 0)
                                  ? joy.hardwareTypeGuid.ToString()
                                  : controller.Templates[i].typeGuid.ToString()
                                  ;
                if ( s_glyphtextures.m_mpStrguidMpStrSprite.ContainsKey(strGuid) )
                    {
                    GamepadGlyph.SetGlyphGuid(strGuid) ;
                    return ;
                    }
                }
            // No GUID matched, so the first configured set is used.
            GamepadGlyph.SetGlyphGuid(s_glyphtextures.glyphTextures[0].guid) ;
            }
        else
            {
            // A null or non-joystick controller clears the glyph GUID.
            GamepadGlyph.SetGlyphGuid(null) ;
            }
        }

    public static Sprite SprFind(string strGuid, string strSprite)
        {
        if ( s_glyphtextures == null )
            return null ;

        // Dictionary keys cannot be null, so null becomes "". It then matches only an entry whose
        // guid is empty.
        if ( strGuid == null )
            strGuid = "" ;

        Dictionary<string, Sprite> mpStrSprite ;
        if ( ! s_glyphtextures.m_mpStrguidMpStrSprite.TryGetValue(strGuid, out mpStrSprite) )
            return null ;

        Sprite spr ;
        mpStrSprite.TryGetValue(strSprite, out spr);
        return spr ;
        }

    private void Awake()
        {
        s_glyphtextures = this ;
        
        m_mpStrguidMpStrSprite = new Dictionary<string, Dictionary<string, Sprite>>();

        foreach ( var ggt in glyphTextures )
            IndexGlyphs(ggt) ;
        }

    private void IndexGlyphs(GamepadGlyphTexture ggt)
        {
        Dictionary<string, Sprite> mpStrSprite = new Dictionary<string, Sprite>();

        foreach( Sprite spr in ggt.sprites )
            mpStrSprite[spr.name] = spr ;

        m_mpStrguidMpStrSprite[ggt.guid] = mpStrSprite;
        }

    private void OnDestroy()
        {
        // After this, SprFind returns null and SetController does nothing.
        s_glyphtextures = null ;
        }
}
