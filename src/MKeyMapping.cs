/*
 * Keeps a cache of named key mappings, rebuilt whenever ModelManager's loadCount changes: default
 * mappings come from the "keymappings2" bucket lines, and the player's saved permaflags whose key
 * starts with "keymap_" are then laid over them. Both sources use the text form
 * "name:Key=Code|Code|Code,Key=Code...", which FTryParseKeymapping reads and AddOrUpdateMapping
 * writes. Lookups can fall back to a default mapping, which is the first one parsed.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;	//includes "Dictionary";

using System.Text;
using System;			//for call UInt32.Parse() and Convert.


public class MKeyMapping {
    private const string BUCKET                 = "keymappings2";

    /// <summary>
    /// A saved mapping is stored under this prefix plus the mapping name; EnsureKeyMappings reads
    /// only permaflags whose keys start with it.
    /// </summary>
    public const string KEY_KEYMAP_PREFIX = "keymap_";

    /// <summary>
    /// KeyMapping is a struct, so lookups return copies, but the keys array inside is shared with
    /// the cache: changing an element changes the cached mapping, while FMapKey's Array.Resize
    /// gives only the copy a new array.
    /// </summary>
    static private Dictionary<string, KeyMapping>
        s_mpStrKeymap             = new Dictionary<string, KeyMapping>();
    /// <summary>
    /// Name of the first mapping parsed, preferring bucket lines over saved ones; lookups fall back
    /// to it.
    /// </summary>
    static private string s_strDefault = null;
    
    //This is for keeping track of when the data has been loaded
    
    static int s_nLoadcount = -1;

    /// <summary>
    /// Set to "DATA" while bucket lines are parsed and to "SAVE" while saved mappings are parsed.
    /// </summary>
    static string s_strLogCategory;


    public static KeyMapping KeymapFind( string strName ) {
        string dummy;
        return KeymapFindInternal( strName, out dummy, false );
    }

    public static KeyMapping KeymapFindOrGetDefault( string strName, out string strNameUsed ) {
        return KeymapFindInternal( strName, out strNameUsed, true );
    }

    /// <summary>
    /// With fReplacePreloadedWithDefault false, any entry found by name is returned; with it true,
    /// an entry from the bucket (not customized) is passed over for the default. For example, with
    /// "Pad" only in the bucket and default "Keys", KeymapFind("Pad") gives Pad but
    /// KeymapFindOrGetDefault gives Keys with strNameUsed "Keys". If nothing matches, the result
    /// has null keys, and strNameUsed keeps the requested name.
    /// </summary>
    static KeyMapping KeymapFindInternal( string strName, out string strNameUsed, bool fReplacePreloadedWithDefault ) {
        KeyMapping km;
        km.name = null;
        km.keys = null;
        km.isCustomized = false;
        
        strNameUsed = strName;
        
        EnsureKeyMappings();

        if (s_mpStrKeymap == null) {
            //Shouldn't happen
            return km;
        }

        if (!string.IsNullOrEmpty( strName )) {
            if (s_mpStrKeymap.TryGetValue( strName, out km )) {
                if (km.isCustomized || !fReplacePreloadedWithDefault) {
                    return km;
                }
            }
        }

        //Don't have the custom mapping here.
        if (!string.IsNullOrEmpty( s_strDefault )) {
            if (s_mpStrKeymap.TryGetValue( s_strDefault, out km )) {
                strNameUsed = s_strDefault;
                return km;
            }
        }
        
        //Not found, and no default, return default null mapping
        return km;
    }

    /// <summary>
    /// keymap.keys must not be null, since the foreach below would throw. For example, name "Pad"
    /// with Interact on Space and Menus_Map on M and Tab is saved as
    /// "Pad:Interact=Space,Menus_Map=M|Tab". The cached entry keeps the isCustomized value passed
    /// in until the next reload marks it customized.
    /// </summary>
    public static void AddOrUpdateMapping( KeyMapping keymap ) {
        EnsureKeyMappings();

        s_mpStrKeymap[ keymap.name ] = keymap;

        System.Text.StringBuilder strbld = new StringBuilder( keymap.name );
        
        // The first entry follows the name with ':', and every later entry uses ','.
        char separator = ':';
        
        foreach ( KeyMapping.KeyInfo keyInfo in keymap.keys ) {
            strbld.Append( separator );
            separator = ',';
            strbld.Append( keyInfo.key.ToString() );
            strbld.Append( '=' );
            strbld.Append( keyInfo.keyMapped1.ToString() );
            // The second and third codes are written only when they are non-zero, but the first
            // code is always written, even when it is zero.
            if (keyInfo.keyMapped2 != (KeyCode)0) {
                strbld.Append( '|' );
                strbld.Append( keyInfo.keyMapped2.ToString() );
            }
            if (keyInfo.keyMapped3 != (KeyCode)0) {
                strbld.Append( '|' );
                strbld.Append( keyInfo.keyMapped3.ToString() );
            }
        }

        MPlayer.instance.permaflags.SetString( MKeyMapping.KEY_KEYMAP_PREFIX + keymap.name, strbld.ToString() );
    }

    /// <summary>
    /// Returns the live key collection of the cache, so adding a new name through
    /// AddOrUpdateMapping while this is being enumerated throws.
    /// </summary>
    public static IEnumerable<string> names { 
        get {
            EnsureKeyMappings();
            return s_mpStrKeymap.Keys;
        }
    }

    /// <summary>
    /// s_nLoadcount starts at -1, so the first call reloads unless loadCount is itself -1. Bucket
    /// lines load before saved mappings, so a saved mapping replaces a default with the same name.
    /// </summary>
    static void EnsureKeyMappings() {
        if (ModelManager.Instance.loadCount == s_nLoadcount) {
            return;
        }

        s_nLoadcount = ModelManager.Instance.loadCount;

        s_mpStrKeymap.Clear();
        s_strDefault = null;

        //first load the defaults
        MBucket buck = ModelManager.GetBucket( BUCKET );
        // The load count is already recorded, so an empty or missing bucket leaves the cache
        // empty, with saved mappings unread, until ModelManager's loadCount changes.
        if (buck == null || buck.lines == null || buck.lines.Count == 0) {
            //Shouldn't happen
            return;
        }

        s_strLogCategory = "DATA";
        
        foreach ( string strLine in buck.lines ) {
            KeyMapping km;

            if (FTryParseKeymapping( strLine, out km )) {
                km.isCustomized = false;
                s_mpStrKeymap[ km.name ] = km;
                if (s_strDefault == null) {
                    s_strDefault = km.name;
                }
            }
        }

        s_strLogCategory = "SAVE";

        //Overwrite with any saved custom defintions
        foreach ( KeyValuePair<string, string> pair in MPlayer.instance.permaflags.data ) {
            KeyMapping km;
            
            // The mapping name comes from the text before ':' in the value, not from the permaflag
            // key.
            if (pair.Key.StartsWith(KEY_KEYMAP_PREFIX) && FTryParseKeymapping( pair.Value, out km )) {
                km.isCustomized = true;
                s_mpStrKeymap[ km.name ] = km;
                if (s_strDefault == null) {
                    s_strDefault = km.name;
                }
            }
        }
        
        return;
    }
    
    static void Log(string strErr) {
    }
        
    /// <summary>
    /// Returns false only when ':' is missing or comes first, which would mean an empty name; bad
    /// entries are skipped, but true is still returned. Because the array is sized to the number of
    /// comma parts, a skipped entry or an empty part stays as a KeyInfo with key None and zero
    /// codes. For example, "Pad:Interact=Space,Bogus=X" gives two records, the second one blank.
    /// </summary>
    static bool FTryParseKeymapping( string str, out KeyMapping keymap ) {
        keymap.name = null;
        keymap.keys = null;
        keymap.isCustomized = false;

        int ich = str.IndexOf(':');
        if (ich <= 0) {
            Log( "Key mapping doesn't have a : after the name:\n" + str );
            return false;
        }

        string name = str.Substring(0, ich);
        string[] args = str.Substring(ich + 1).Split(',');
        
        keymap.keys = null;
        
        if (args != null) {
            keymap.keys = new KeyMapping.KeyInfo[ args.Length ];
            
            for ( int iArg = 0; iArg < args.Length; ++iArg ) {
                string pair = args[iArg];
                if (string.IsNullOrEmpty( pair )) {
                    continue;
                }
                int i = pair.IndexOf('=');
                if (i < 0) {
                    Log( "Key mapping [" + name + "]: entry [" + pair + "] doesn't have the required '=' separator" );
                    continue;
                }
                
                string strKey   = pair.Substring(0, i);
                Key key = KeyFromString( strKey );
                if (key == Key.None) {
                    Log( "Key mapping [" + name + "]: entry [" + pair + "] has unknown left side [" + strKey + "]" );
                    continue;
                }
                
                //split out the possibly 3 keyboard codes
                string[] astrKeycode = pair.Substring(i+1).Split('|');
                if (astrKeycode.Length == 0) {
                    Log( "Key mapping [" + name + "]: entry [" + pair + "] has no key codes" );
                    continue;
                }
                
                if (astrKeycode.Length > 3) {
                    Log( "Key mapping [" + name + "]: entry [" + pair + "] has " + astrKeycode.Length + " key codes, only the first 3 will be used" );
                }

                // Exactly three slots are always written: missing or empty parts and unknown names
                // become 0. For example, "M||Tab" gives M, 0 and Tab, and a later FMap sees the
                // middle slot as free.
                for ( int iKC = 0; iKC < 3; ++iKC ) {
                    KeyCode kc;
                    if (iKC < astrKeycode.Length && !string.IsNullOrEmpty( astrKeycode[ iKC ] )) {
                        kc = KeyCodeFromString( astrKeycode[ iKC ] );
                    }
                    else {
                        kc = (KeyCode)0;
                    }

                    switch (iKC) {
                    case 0:
                        keymap.keys[ iArg ].keyMapped1 = kc;
                        break;
                    
                    case 1:
                        keymap.keys[ iArg ].keyMapped2 = kc;
                        break;
                    
                    case 2:
                        keymap.keys[ iArg ].keyMapped3 = kc;
                        break;
                    }
                }

                // The key is stored only after its codes, and only for entries that pass every
                // check above.
                keymap.keys[ iArg ].key = key;
            }
        }

        keymap.name = name;
        return true;
    }

    /// <summary>
    /// Enum.Parse is case-sensitive and also accepts numeric strings; text naming "None" parses but
    /// still yields Key.None, which the caller rejects.
    /// </summary>
    static Key KeyFromString( string str ) {
        Key key = Key.None;
        
        try {
            key = (Key)System.Enum.Parse( typeof(Key), str );
            if (key == Key.None) {
                Log( "KeyFromString: actually found the key [" + str + "], which isn't allowed here" );
            }
        }
        catch ( System.ArgumentException ) {
            key = Key.None;
            Log( "KeyFromString: invalid key [" + str + "]" );
        }
        
        return key;
    }

    /// <summary>
    /// A code name that fails to parse yields 0, the same value as an empty slot.
    /// </summary>
    static KeyCode KeyCodeFromString( string str ) {
        KeyCode kc = (KeyCode)0;
        
        try {
            kc = (KeyCode)System.Enum.Parse( typeof(KeyCode), str );
        }
        catch ( System.ArgumentException ) {
            kc = (KeyCode)0;
            Log( "KeyFromString: invalid key code [" + str + "]" );
        }
        
        return kc;
    }
}
