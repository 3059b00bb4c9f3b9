	using System.Text; //StringBuilder
	
	using UnityEngine;
	
	
public static class KeyExtensions {
    /// <summary>
    /// Enum names use '_' to separate menu levels, for example a name with two underscores gives
    /// three labels, each split at case changes.
    /// </summary>
    public static bool FTrySplitMenus(this Key key, out string[] aStrOut) {
        aStrOut = null;
        if (key == Key.None) {
            return false;
        }

        string str = key.ToString();
        if (string.IsNullOrEmpty(str)) {
            return false;
        }
        
        string[] aStr = str.Split('_');
        if (aStr == null || aStr.Length == 0) {
            return false;
        }
        
        for (int i = 0; i < aStr.Length; ++i) {
            aStr[i] = StrSplitCaps(aStr[i]);
        }

        aStrOut = aStr;
        return true;
    }

    /// <summary>
    /// Drops the menu path and keeps only the last segment as the label.
    /// </summary>
    public static string Str(this Key key) {
        string str = key.ToString();
        
        //Remove any menu prefixes
        int ich = str.LastIndexOf('_');
        if (ich >= 0) {
            str = str.Substring(ich + 1);
        }
        
        return StrSplitCaps(str);
    }
    
    public static string Str(this KeyCode keycode) {
        return StrSplitCaps(keycode.ToString());
    }
    
    public static string StrSplitCaps(string str) {
        if (str == null) return null;

        return SplitCaps(str);

    }


    /// <summary>
    /// Adds a space only where a capital follows a lowercase letter, so "PageUp" becomes "Page Up"
    /// while runs like "ABC" or digits stay joined.
    /// </summary>
    public static string SplitCaps(this string str) {
        System.Text.StringBuilder strBld = new StringBuilder();

        bool prevLc = false;

        for (int i = 0; i < str.Length; ++i) {
            char ch = str[i];
            if (char.IsUpper(ch)) {
                if (prevLc) {
                    strBld.Append(' ');
                }
                prevLc = false;
            }
            else if (char.IsLower(ch)) {
                prevLc = true;
            }

            strBld.Append(ch);
        }

        return strBld.ToString();
    }
}


//Keymapping contains the current mapping between logical keys
//and physical keys.
//
[System.Serializable]
public struct KeyMapping {
	//Global keymap for current hero
	public static KeyMapping			current;
	public string name;
	public KeyInfo[]	keys;
	public bool isCustomized;
    /// <summary>
    /// A default KeyMapping has null keys, so isNull doubles as "no mapping loaded".
    /// </summary>
    public bool isNull { get { return keys == null; } }

    static KeyMapping() {
        current.keys = null;
    }
	
	/// <summary>
	/// iKeycode picks the binding: 1 gives the second, 2 the third, any other value the first;
	/// (KeyCode)0 means unbound.
	/// </summary>
	public static KeyCode Keycode(Key key, int iKeycode = 0)
	{
		if (current.isNull)
		{
			return (KeyCode)0;
		}
		return current.KeycodeForKey(key, iKeycode);
	}
	
	// Gets the keycode from a keymapping
	public KeyCode KeycodeForKey(Key key, int iKeycode = 0)
	{
		if (keys == null)
		{
			return (KeyCode)0;
		}
		for (int i = 0; i < keys.Length; i++)
		{
			if (keys[i].key == key)
			{
				switch (iKeycode)
				{
				case 1:
					return keys[i].keyMapped2;
				
				case 2:
					return keys[i].keyMapped3;
				}
				return keys[i].keyMapped1;
			}
		}
		return (KeyCode)0;
	}
	
	// Adds another key code to the keymapping for the given key
	public bool FMapKey(Key key, KeyCode keycode)
	{
		if (keys == null)
		{
			//No keys defined yet-- allocate an array for one
			keys = new KeyInfo[1];
		}
		else {
			//Check for an existing record
			for (int i = 0; i < keys.Length; i++)
			{
				if (keys[i].key == key)
				{
					//Yep, just add a new mapping here
					return keys[i].FMap(keycode);
				}
			}
			
			//Need to enlarge the array to add a new record
			System.Array.Resize( ref keys, keys.Length + 1 );
		}
		
		//Add the new record to the end of the array
		keys[keys.Length-1].key = key;
		return keys[keys.Length-1].FMap(keycode);
	}
	
	// Removes a key code from a keymapping
	public void UnmapKey(Key key, KeyCode keycode)
	{
		if (keys == null)
		{
			//No keys defined
			return;
		}
		
		// Search for key
		for (int i = 0; i < keys.Length; i++)
		{
			if (keys[i].key == key)
			{
				keys[i].Unmap(keycode);
				return;
			}
		}
	}
	
	// Maps individual keycodes to an input
	[System.Serializable]
	public struct KeyInfo
	{
		public Key key;
		public KeyCode keyMapped1;
		public KeyCode keyMapped2;
		public KeyCode keyMapped3;
		
		// Removes the keycode from this structure, sliding the rest down down
		public void Unmap(KeyCode keycode)
		{
			if (keycode == keyMapped1)
			{
				keyMapped1 = keyMapped2;
				keyMapped2 = keyMapped3;
				keyMapped3 = (KeyCode)0;
			}
			else if (keycode == keyMapped2)
			{
				keyMapped2 = keyMapped3;
				keyMapped3 = (KeyCode)0;
			}
			else if (keycode == keyMapped3)
			{
				keyMapped3 = (KeyCode)0;
			}
		}
		
		// Add a mapping and return true, if no slots are free, return false
		public bool FMap(KeyCode keycode)
		{
			if (keyMapped1 == (KeyCode)0)
			{
				keyMapped1 = keycode;
			}
			else if (keyMapped1 == keycode)
			{
				return false;
			}
			else if (keyMapped2 == (KeyCode)0)
			{
				keyMapped2 = keycode;
			}
			else if (keyMapped2 == keycode)
			{
				return false;
			}
			else if (keyMapped3 == (KeyCode)0)
			{
				keyMapped3 = keycode;
			}
			else {
				return false;
			}
			return true;
		}
	}
}

/// <summary>
/// The input actions the player binds keys to. A name's '_' parts are the menus of the remapping
/// screen (KeyExtensions.FTrySplitMenus), and its first part picks the category that conflicts are
/// checked within. Key mappings name these in the "keymappings2" bucket and in saved permaflags, so
/// renaming one drops its bindings. The remapping screen lists (Key)1 to (Key)48; Movement_Jump
/// comes after them and is bound only by the mappings.
/// </summary>
public enum Key {
	None = 0,
	Interact,
	Movement_Up,
	Movement_Down,
	Movement_Left,
	Movement_Right,
	Menus_Map,
	Menus_Inventory,
	Menus_CharacterSheet,
	Menus_Options,
	Menus_CloseMenu,
	Menus_ShowHideOverlay,
	UI_Up,
	UI_Down,
	UI_Left,
	UI_Right,
	UI_Confirm,
	UI_Sort,
	UI_ScrollUp,
	UI_ScrollDown,
	UI_ScrollLeft,
	UI_ScrollRight,
	UI_LeftTrigger,
	UI_RightTrigger,
	Dialog_Button_1,
	Dialog_Button_2,
	Dialog_OptionUp,
	Dialog_OptionDown,
	Dialog_ScrollUp,
	Dialog_ScrollDown,
	Map_ScrollUp,
	Map_ScrollDown,
	Map_ScrollLeft,
	Map_ScrollRight,
	Map_Select,
	Map_Wander,
	Map_ZoomIn,
	Map_ZoomOut,
	Combat_Action,
	Combat_Action_Up,
	Combat_Action_Down,
	Combat_Action_Left,
	Combat_Action_Right,
	Combat_Options,
	Combat_Target_Up,
	Combat_Target_Down,
	Combat_Target_Left,
	Combat_Target_Right,
	Combat_Target_Next,
	Movement_Jump,
}
