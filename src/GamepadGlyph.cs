/*
 * Keeps every live GamepadGlyph image showing the sprite variant for the current controller GUID.
 * Each glyph records the name of the sprite assigned to it. A static registry lets SetGlyphGuid
 * look up every registered glyph again through GlyphTextures.SprFind whenever the GUID changes,
 * and then refresh the control legends.
 */
using System.Collections.Generic;
using UnityEngine ;
using UnityEngine.UI ;

public class GamepadGlyph : Image
    {
    public static string currentControllerGuid { get; private set; }

    private bool                m_fUpdatedSpriteInfo ;
    private bool                m_fHaveSpriteInfo ;
    private string              m_strName ;

    private static List<GamepadGlyph> s_aryGg = new List<GamepadGlyph>() ;

    public static void SetGlyphGuid(string strGuid)
        {
        // The refresh is skipped when the GUID has not changed, so repeated calls for the same
        // controller do no work.
        if ( currentControllerGuid == strGuid )
            return ;
        currentControllerGuid = strGuid ;

        foreach ( var gg in s_aryGg )
            gg.UpdateSpriteFromGuid() ;

        ControlLegend.ForceUpdateAll() ;
        }

    protected override void Awake()
    {
        s_aryGg.Add(this);

        // The name is read only once. Later lookups overwrite base.sprite, and a lookup that
        // returned null would otherwise wipe the stored name.
        if ( ! m_fUpdatedSpriteInfo )
            UpdateSpriteInfo() ;
		UpdateSpriteFromGuid();
    }

    void UpdateSpriteInfo()
        {
        m_fUpdatedSpriteInfo = true ;
        Sprite spr = sprite ;
        if ( spr != null )
            {
            m_fHaveSpriteInfo = true ;
            m_strName = spr.name ;
            }
        else
            {
            m_fHaveSpriteInfo = false ;
            }
        }

    protected override void OnDestroy()
    {
        base.OnDestroy() ;
        s_aryGg.Remove(this);
    }

    /// <summary>
    /// Hides Image.sprite, so assigning a sprite through this type records its name and at once
    /// swaps in the variant for the current GUID.
    /// </summary>
    public new Sprite sprite
        {
        get { return base.sprite ; }
        set
            {
            base.sprite = value ;
            UpdateSpriteInfo() ;
            UpdateSpriteFromGuid() ;
            }
        }

    void UpdateSpriteFromGuid()
        {
        // Make sure this has actually been set before we change it!
        if ( ! m_fHaveSpriteInfo )
            return ;

        // A null result from an unknown GUID or name, or from no GlyphTextures instance, blanks
        // the image. The stored name is kept for the next GUID.
        base.sprite = GlyphTextures.SprFind(currentControllerGuid, m_strName);
        }    
}
