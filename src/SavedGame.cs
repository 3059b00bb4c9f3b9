using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System;
using System.Runtime.InteropServices;

public static class SavedGame
{
    private const string LAST_SAVED_NAME_KEY = "LAST_SAVED";
    private const string PLAYER_KEY = "PLAYER";
    private const string WAA_KEY = "WAA_ID";
    private const string SAVE_ID_KEY = "__save_id";

    private const int BACKUP_PERIOD_SECONDS = 1800;        // Back up once per in-game half hour

    // Save a new game, using the player character, at the start of the game.
    // Returns the savegame name that was used.
    public static string NewGame( string strNameFirst, string strNameLast, string strNameFull,
            bool fIsCowgirl, int meatReward, string strAnimal )
    {
        // Set up the player object, with any profile details we already know.
        MPlayer.instance.Clear();
        MPlayer.instance.AddProperty( "name", strNameFull );
        MPlayer.instance.AddProperty( "firstname", strNameFirst );
        MPlayer.instance.AddProperty( "lastname", strNameLast );
        // Gender is stored as 2 for cowgirl and 1 otherwise.
        MPlayer.instance.AddProperty( "gender", fIsCowgirl ? 2 : 1 );
        MPlayer.instance.AddProperty( "reward", meatReward );
        if ( !string.IsNullOrEmpty( strAnimal ) )
            MPlayer.instance.AddProperty( "favoriteanimal", strAnimal );

        string strSaveName = SaveInternal( "create_character" );

        return strSaveName;
    }
    public static string NewGameFromSaveState(MSaveState savestate)
    {
        // The save state's data is written as it is to a new, uniquely named file, and nothing is
        // loaded.
        string saveFile = StrGenerateCharacterSaveFile(savestate.name);
        FTryWriteFile(StrSavePathFromSaveid(saveFile), savestate.savedata);
        return saveFile;
    }

    // Save an existing game, using the current WAA, to a file.
    public static bool Save()
    {
        return SaveInternal() != null;
    }

    [System.Diagnostics.Conditional( "VERBOSE" )]
    private static void Log( string str )
        => Debug.Log( str );

    private static void LogRelease( string str )
        => Debug.Log( str );

    private static void LogError( string strError )
        => Debug.LogError( strError );

    // Get the name of the last game that was saved.
    public static string StrLastSaved()
    {
        // See if permaflags contains the name of the last saved game.
        string strLastSaved = MPlayer.instance.permaflags.GetString( LAST_SAVED_NAME_KEY, null );
        // The stored name is trusted only if its file still exists; otherwise the newest save on
        // disk is chosen and recorded.
        if (strLastSaved != null && File.Exists(StrSavePathFromSaveid(strLastSaved)))
        {
            return strLastSaved;        // Yep
        }

        FileInfo[] files = null;
        try
        {
            files = new DirectoryInfo( strSavePath ).GetFiles("save*.json");
        }
        catch(Exception e)
        {
            if (!s_fWarnedAboutUnwritableDirectory)
            {
                // Only need to warn once.
                s_fWarnedAboutUnwritableDirectory = true;
                LogError("Exception while reading from save path [" + strSavePath + "]:\n" + e );
            }
        }
        if (files == null || files.Length == 0)
        {
            // Clearing the stored name writes permaflags only if a name was stored before.
            SetLastSaved( null );
            return null;
        }

        // Find most recently modified save file.
        string strMostRecentFile = files[0].Name;
        if (files.Length > 1)
        {
            DateTime timeLastWrite = files[0].LastWriteTime;
            for (int iFile=1; iFile<files.Length; ++iFile)
            {
                DateTime timeWrite = files[iFile].LastWriteTime;
                if (timeLastWrite < timeWrite)
                {
                    timeLastWrite = timeWrite;
                    strMostRecentFile = files[iFile].Name;
                }
            }
        }

        // Strip .json from the end of the file name.
        strLastSaved = strMostRecentFile.Substring( 0, strMostRecentFile.Length - ".json".Length );

        // Update permaflags to reflect it.
        SetLastSaved( strLastSaved );

        return strLastSaved;
    }


    // We use a setter because we need to save permaflags in that case.
    public static void SetLastSaved( string strName )
    {
        if (FTrySetLastSavedInternal( strName))
        {
            SavePermaflags();
        }
    }

    private static bool FTrySetLastSavedInternal( string strName )
    {
        string strLastSaved = MPlayer.instance.permaflags.GetString( LAST_SAVED_NAME_KEY, null);
        // Returning false on no change avoids rewriting the permaflags file.
        if (strName == strLastSaved)
            return false;           // It was already set

        if (strName != null)
        {
            MPlayer.instance.permaflags.SetString(LAST_SAVED_NAME_KEY, strName);
        }
        else
        {
            MPlayer.instance.permaflags.RemoveKey(LAST_SAVED_NAME_KEY);
        }

        return true;
    }

    // Load the last game that was saved. This is used when the user clicks the "Continue" button.
    public static bool Load()
    {
        string strLastSaved = StrLastSaved();
        if(string.IsNullOrEmpty( strLastSaved ) )
            return false;

        return LoadInternal( strLastSaved, LoadFlags.FileName );
    }

    // Load a saved game for a given character name.
    public static bool LoadCharacter( string strCharacterName )
    {
        return LoadInternal( strCharacterName, LoadFlags.CharacterName );
    }

    // Load given saved game file, if it exists (in the save directory).
    public static bool LoadFile( string strFile )
    {
        return LoadInternal( strFile, LoadFlags.FileName );
    }

    // Load given saved game file, if it exists but don't teleport to its location.
    public static bool LoadFileNoTeleport( string strFile )
    {
        return LoadInternal( strFile, LoadFlags.FileName|LoadFlags.DontTeleport);
    }

    // Delete given saved game file, if it exists (in the save directory).
    public static bool DeleteSaveFile( string strFile )
    {
        return DeleteInternal( strFile, LoadFlags.FileName );
    }

    // Load permaflags.
    public static bool LoadPermaflags()
    {
        return LoadPermaflagsInternal();
    }


    private static string StrGenerateCharacterSaveFile( string strName )
    {
        return "save-" + strName + "-" + System.DateTime.Now.Ticks.ToString();
    }
    private static string StrSavePathFromSaveid( string strSaveId )
    {
        string path = strSavePath + "/" + strSaveId;
        if (!path.EndsWith(".json"))
        {
            path = path + ".json";
        }
        return path;
    }

    // Generate the name of the permaflags file.
    // NOTE: The device's unique identifier is part of the file name.
    private static string StrPermaflagsSaveFile()
    {
        // Each device writes only its own permaflags file, and LoadPermaflagsInternal merges files
        // from other devices.
        string strDeviceId = SystemInfo.deviceUniqueIdentifier;
        return string.Format("{0}/permaflags-{1}.json", strSavePath, strDeviceId);
    }
    public static string strSavePath
    {
        get
        {
            return s_strSavePath;
        }
    }
    private static string s_strSavePath;

    // Sets the save path, if it hasn't been set yet.
    public static void EnsureProperSavePath()
    {
        // The path is set only once; strSavePath stays null until this has run.
        if (!string.IsNullOrEmpty(s_strSavePath))
            return;

        s_strSavePath = Application.persistentDataPath;
    }


    // ============================================================================================
    // File access functions:
    // ============================================================================================


    private static bool s_fWarnedAboutUnwritableDirectory = false;

    private static bool FTryWriteFile( string strFilename, string strContents, bool fCompress = false)
    {
        // The random suffix keeps the staging file name unique per write, so two writes to the
        // same target never share a staging file; {1:d9} pads it to nine digits, e.g. 42 becomes
        // "000000042".
        int iTemp = UnityEngine.Random.Range(1, 1000000000);
        string strTempFilename = string.Format("{0}_tmp_{1:d9}", strFilename, iTemp);
        string strSuffixNew = "_new_";
        // The staging file is named "<target>_tmp_NNNNNNNNN_new_", which the save-file masks
        // "save*.json" and "permaflags*.json" do not match, so a leftover one is never loaded as a
        // save.
        string strNewFilename = strTempFilename + strSuffixNew;

        byte[] dataBefore = System.Text.Encoding.UTF8.GetBytes(strContents);

        if (fCompress)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (Unity.IO.Compression.GZipStream gZipStream = new Unity.IO.Compression.GZipStream(memoryStream, Unity.IO.Compression.CompressionMode.Compress))
                {
                    gZipStream.Write(dataBefore, 0, dataBefore.Length);
                }
                dataBefore = memoryStream.ToArray();
            }
        }

        try
        {
            // Write out the new data to a separate file first.
            // This will protect us from half-initialized incomplete save files taking the main savefile,
            // if we crash in the middle of this function.
            using (System.IO.FileStream fileStream = System.IO.File.Create(strNewFilename))
            {
                fileStream.Write(dataBefore, 0, dataBefore.Length);
                fileStream.Flush();
            }
        }
        catch(Exception e)
        {
            // This names the "_tmp_" path, while the file that failed to be created is the same
            // path with "_new_" appended.
            LogError("Failed to write file [" + strTempFilename + "]: " + e.ToString());
            return false;
        }


        if (File.Exists( strFilename ))
        {
            string strSuffixPrevious = "_previous_";
            string strPreviousFilename = strFilename + strSuffixPrevious;
            if (File.Exists(strPreviousFilename) && !FTryDeleteFile(strPreviousFilename))
                return false;
            try
            {
                // Atomic: Actually replace the original stuff.
                // Also will give us a backup.
                File.Replace( strNewFilename, strFilename, strPreviousFilename );
            }
            catch(Exception e)
            {
                LogError("Failed to replace file [" + strFilename + "] with [" + strNewFilename + "]: " + e.ToString());
                // If File.Replace failed after moving the original aside, the "_previous_" copy is
                // the only intact data, so it is moved back over whatever is at the target.
                if (File.Exists(strPreviousFilename))
                {
                    if (File.Exists(strFilename) && !FTryDeleteFile(strFilename))
                    {
                        LogError("Failed to restore original file [" + strFilename + "]");
                    }
                    else
                    {
                        // File.Move throws if the target exists, which is why the target is
                        // deleted first; a failure here is logged inside FTryMoveFile and still
                        // ends in false.
                        FTryMoveFile(strPreviousFilename, strFilename);
                    }
                }
                return false;
            }
        }
        else
        {
            // With no existing target there is nothing to back up, so a plain move of the staged
            // file is used instead of File.Replace.
            if (!FTryMoveFile(strNewFilename, strFilename))
                return false;
        }

        return true;
    }

    private static bool FTryCopyFile(string strFrom, string strTo)
    {
        try
        {
            File.Copy( strFrom, strTo, true );
        }
        catch(Exception e)
        {
            LogError("Failed to copy file [" + strFrom + "] to [" + strTo + "]: " + e.ToString());
            return false;
        }

        return true;
    }

    private static bool FTryMoveFile(string strFrom, string strTo)
    {
        try
        {
            File.Move( strFrom, strTo );
        }
        catch(Exception e)
        {
            LogError("Failed to move file [" + strFrom + "] to [" + strTo + "]: " + e.ToString());
            return false;
        }

        return true;
    }

    private static bool FTryDeleteFile(string strDelete)
    {
        try
        {
            File.Delete( strDelete );
        }
        catch(Exception e)
        {
            LogError("Failed to delete file [" + strDelete + "]: " + e.ToString());
            return false;
        }

        return true;
    }

    // Generate a string describing the current location of the player.
    private static string StrWaaSave()
    {
        string strWaa = "";
        if (WestOfLoathing.instance != null && WestOfLoathing.instance.state_machine.HasState("gameplay"))
        {
            GameplayState gp = WestOfLoathing.instance.state_machine.GetState("gameplay") as GameplayState;
            strWaa = gp.strWaaRestore;
        }
        else if(Waa.instance != null)
        {
            strWaa = Waa.instance.waaid;
        }
        else
        {
            LogError("No current WAA when looking for one to put into the saved game file!");
        }

        if (PlayerController.instance != null)
        {
            Vector3 pos = PlayerController.instance.transform.position;
            int nWaaX = (int) pos.x;
            // The y coordinate is the world z position divided by 1.5 and truncated toward zero,
            // e.g. z = 7.4 gives 4.
            int nWaaY = (int)(pos.z / 1.5f);
            strWaa += "," + nWaaX + "," + nWaaY;
        }
        return strWaa;
    }

    // Load every save file (and every backup) and save it again, keeping its WAA.
    public static void LoadAndSaveEveryone()
    {
        // Each file is loaded without teleport and saved back under its own name, keeping the
        // location it had.
        string[] astrFiles = Directory.GetFiles(strSavePath, "save*.json");
        foreach(string strFilePath in astrFiles)
        {
            string strFileName = Path.GetFileName( strFilePath );
            if (LoadInternal( strFileName, LoadFlags.FileName | LoadFlags.DontTeleport, out string strLoadedWaa ))
            {
                SaveInternal( strLoadedWaa, strFileName );
            }
        }

        // Re-save all backups too.
        astrFiles = Directory.GetFiles(strSavePath, "save*.json.bak*");
        foreach(string strFilePath in astrFiles)
        {
            string strFileName = Path.GetFileName( strFilePath );
            if (LoadInternal( strFileName, LoadFlags.FileName | LoadFlags.DontTeleport | LoadFlags.ExactFileName, out string strLoadedWaa ))
            {
                SaveInternal( strLoadedWaa, strFileName );
            }
        }
    }


    // strWaaOverride - Saved instead of the current WAA, when given.
    // strFilenameOverride - Save to this file instead of the character's own save file.
    // Returns the name of the savegame that was saved to.
    private static string SaveInternal(string strWaaOverride = null, string strFilenameOverride = null)
    {
        JSONObject jsonSave = new JSONObject(JSONObject.Type.OBJECT);

        string strSaveId, strSaveFilePath;
        // An override is taken as a file name relative to the save directory, with no ".json"
        // added, which lets backups such as "save-x.json.bak3" be written back to themselves.
        if (strFilenameOverride != null)
        {
            strSaveId = strFilenameOverride;
            strSaveFilePath = strSavePath + "/" + strFilenameOverride;
        }
        else
        {
            strSaveId = MPlayer.instance.GetString(SAVE_ID_KEY, null);
            if (strSaveId == null)
            {
                // A character saved for the first time gets "save-<name>-<ticks>", and that id is
                // stored on the player below so later saves reuse the same file.
                strSaveId = StrGenerateCharacterSaveFile(MPlayer.instance.name);
            }
            strSaveFilePath = StrSavePathFromSaveid(strSaveId);
        }

        // Strip the ".json" suffix if it's there.
        if (strSaveId.EndsWith(".json"))
        {
            strSaveId = strSaveId.Substring(0, strSaveId.Length - ".json".Length);
        }
        MPlayer.instance.SetString(SAVE_ID_KEY, strSaveId);

        // Save the player to a section.
        JSONObject jsonPlayer = MPlayer.instance.Serialize();
        jsonSave.AddField( PLAYER_KEY, jsonPlayer );

        // Save WAA that the player is currently in (at top level of save file).

        string strWaaState;
        if (!String.IsNullOrEmpty(strWaaOverride))
        {
            strWaaState = strWaaOverride;
        }
        else
        {
            strWaaState = StrWaaSave();
        }

        // StrWaaSave never returns null, so this exit can only be taken if that changes.
        if (strWaaState == null)
        {
            return null;
        }

        // Guard against totally broken saves...
        if (strWaaState.EndsWith(",0,0"))
        {
            LogError("BOOOOOOOOO");
        }

        jsonSave.AddField( WAA_KEY, strWaaState );

        // Convert to a string.
        JSONObject.PrintStreamOptions printOptions = JSONObject.PrintStreamOptions.Pretty;
        string strContents = jsonSave.PrintStream( printOptions );
        if(string.IsNullOrEmpty(strContents))
        {
            LogError("Failed to serialize save data, something is wrong!");
            return null;
        }

        // Back up, once per in-game half hour.
        try
        {
            // The backup is copied before the write, so it holds the previous contents rather than
            // the ones about to be written.
            if (File.Exists( strSaveFilePath ))
            {
                // Backups are keyed by half-hour block of play time, e.g. 4000 seconds played
                // gives block 2 and the file "<save>.json.bak2"; a block that already has a backup
                // is never overwritten, so it keeps the first state saved within that block.
                int nTimeBlock = MPlayer.instance.secondsPlayed / BACKUP_PERIOD_SECONDS;
                string strBackup = strSaveFilePath + ".bak" + nTimeBlock;
                try
                {
                    if (!File.Exists( strBackup ))
                    {
                        FTryCopyFile( strSaveFilePath, strBackup );
                    }
                }
                catch(Exception e)
                {
                    LogError("Failed while checking for backup save file [" + strBackup + "]:\n" + e.ToString());
                }
            }
        }
        catch(Exception e)
        {
            LogError("Failed while checking for save file [" + strSaveFilePath + "]:\n" + e.ToString());
        }


        bool fCompress = false;
        if (!FTryWriteFile( strSaveFilePath, strContents, fCompress ))
        {
            LogError("Failed while saving [" + MPlayer.instance.name + "] to file [" + strSaveFilePath + "]");
            return null;
        }

        // Set permaflag that indicates which file should be loaded by "continue".
        FTrySetLastSavedInternal( strSaveId );

        // Save permaflags too.
        if (!SavePermaflags())
            return null;

        return strSaveId;
    }

    // Output an external .JSON file containing the user's permaflags.
    public static bool SavePermaflags()
    {
        JSONObject jsonPermaflags = MPlayer.instance.SerializePermaflags();
        string strPermaflagsSavePath = StrPermaflagsSaveFile();
        if (!FTryWriteFile( strPermaflagsSavePath, jsonPermaflags.ToString(true) ))
        {
            LogError("Failed while saving permaflags to file [" + strPermaflagsSavePath + "]");
            return false;
        }

        return true;
    }


    private static bool FTryReadFile( string strFilename, out string strContents, bool fMissingOk = false )
    {
        strContents = null;
        byte[] astrBytesRead;
        try
        {
            if (fMissingOk && !File.Exists( strFilename ))
                return false;

            astrBytesRead = File.ReadAllBytes( strFilename );

            // https://stackoverflow.com/questions/3008920/detect-gzip-decompress
            if (astrBytesRead[0] == 0x1F && astrBytesRead[1] == 0x8b && astrBytesRead[2] == 0x08 && astrBytesRead[3] == 0x00)
            {
                // This is gzip-compressed data, so decompress it.
                using (Unity.IO.Compression.GZipStream gZipStream = new Unity.IO.Compression.GZipStream(new MemoryStream(astrBytesRead), Unity.IO.Compression.CompressionMode.Decompress))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        gZipStream.CopyTo( memoryStream );
                        astrBytesRead = memoryStream.ToArray();
                    }
                }
            }

            strContents = System.Text.Encoding.UTF8.GetString( astrBytesRead );
        }
        catch(Exception e)
        {
            LogError("Failed to read file [" + strFilename + "]:\n" + e.ToString());
            return false;
        }

        return true;
    }

    // Find the name of a save file containing the given character name, if one exists.
    // Returns the first matching file.
    // Returns null if there are no character names that match.
    private static string StrFindSaveForCharacter( string strName )
    {
        string strPath = strSavePath;
        if (!Directory.Exists(strPath))
            return null;

        FileInfo[] aNamedFiles = new DirectoryInfo(strPath).GetFiles("save*.json");

        if (aNamedFiles == null || aNamedFiles.Length == 0)
            return null;

        for (int iFile = 0; iFile < aNamedFiles.Length; ++iFile)
        {
            string strFileName = aNamedFiles[iFile].Name;
            // A match only counts when it is not at the start of the file name, is preceded by '-'
            // or '_', and is followed by '-' or '.', so "Bob" matches "save-Bob-123.json" but not
            // "save-Bobby-123.json"; the first such file in directory order wins.
            int nIndex = strFileName.IndexOf( strName );
            if (nIndex >= 1)
            {
                int nIndexAfter = nIndex + strName.Length;
                // When the name ends the file name there is no following character, so the match
                // is rejected.
                if (nIndexAfter < strFileName.Length)
                {
                    char chBefore = strFileName[nIndex-1];
                    if (chBefore == '-' || chBefore == '_')
                    {
                        char chAfter = strFileName[nIndexAfter];
                        if (chAfter == '-' || chAfter == '.')
                        {
                            return strFileName;
                        }
                    }
                }
            }
        }
        return null;
    }

    [Flags]
    enum LoadFlags
    {
        None    = 0x0,
        CharacterName = 0x1,
        FileName = 0x2,
        DontTeleport = 0x4,
        ExactFileName = 0x8,            // Used for backup files, whose names are used as they are,
                                        // without adding .json.
    }

    // Load a character from the set of save files.
    // Returns success.
    private static bool LoadInternal(string strLoadName, LoadFlags lflags)
    {
        string strWaaTeleport;
        return LoadInternal( strLoadName, lflags, out strWaaTeleport );
    }
    private static bool LoadInternal( string strLoadName,  LoadFlags lflags, out string strWaaTeleport )
    {
        strWaaTeleport = null;

        // Find the file.
        string strLoadSaveId;
        if ((lflags & LoadFlags.CharacterName) != 0)
        {
            strLoadSaveId = StrFindSaveForCharacter( strLoadName );
            if (strLoadSaveId == null)
            {
                LogError("SavedGame.LoadInternal called with [" + strLoadName + "], but no matching save files were found!");
                return false;
            }
        }
        else if ((lflags & LoadFlags.FileName) != 0)
        {
            strLoadSaveId = strLoadName;
        }
        else
        {
            LogError("SavedGame.LoadInternal called with [" + strLoadName + "], but didn't say whether that's a file name or a character name." );
            return false;
        }

        string strLoadFilePath;
        // Backup names already end past ".json" (e.g. ".json.bak3"), so adding ".json" would point
        // at the wrong file.
        if ((lflags & LoadFlags.ExactFileName) != 0)
        {
            // A proper filename.
            strLoadFilePath = strSavePath + "/" + strLoadSaveId;
        }
        else
        {
            // The name of the file, from strLoadSaveId
            strLoadFilePath = StrSavePathFromSaveid( strLoadSaveId );
        }

        // Trim the ".json" bit off the end of the save id, if present.
        if (strLoadSaveId.EndsWith(".json"))
        {
            strLoadSaveId = strLoadSaveId.Substring(0, strLoadSaveId.Length - ".json".Length);
        }


        // Read the file.
        string strContents = null;
        if (!FTryReadFile( strLoadFilePath, out strContents ))
        {
            LogError("Failed to load save [" + strLoadName + "] from file [" + strLoadFilePath + "]");
            return false;
        }

        if(string.IsNullOrEmpty( strContents ))
        {
            LogError("Suspicious save file [" + strLoadFilePath + "] contains nothing!");
            return false;
        }

        // Turn it into an object.
        JSONObject jsonSave = JSONObject.ParseStream( strContents );
        if (jsonSave == null)
        {
            LogError("Failed to parse text from file [" + strLoadFilePath + "] as JSON");
            return false;
        }

        if (!jsonSave.HasField( PLAYER_KEY ))
        {
            LogError("Suspicious: save file [" + strLoadFilePath + "] contains no player data!");
            return false;
        }
        JSONObject jsonPlayer = jsonSave.GetField( PLAYER_KEY );

        // Fill into the player object.
        MPlayer.instance.Deserialize( jsonPlayer );

        // The stored WAA is returned even with DontTeleport so LoadAndSaveEveryone can write the
        // same location back.
        strWaaTeleport = jsonSave.HasField( WAA_KEY ) ? jsonSave.GetField( WAA_KEY ).str : null;
        if ((lflags & LoadFlags.DontTeleport) == 0 && jsonSave.HasField(WAA_KEY))
        {
            Waa.TeleportToSavedWaa( strWaaTeleport );
        }

        WestOfLoathing.SetPlatformConstantsOnPlayer();

        // Set the name of this character's save file in persistent flags (not in save file, of course!),
        // so that "continue" loads it next time.
        if ((lflags & LoadFlags.DontTeleport) == 0)
            SetLastSaved( strLoadSaveId );

        // This loaded game may have triggered a patch being applied.
        ScriptContext sc = new ScriptContext("patchflags", MPlayer.instance, null, null);
        sc.Run();

        return true;
    }

    // Delete a saved game file / character.
    // Returns success.
    private static bool DeleteInternal(string strDeleteName, LoadFlags lflags)
    {
        if ((lflags & LoadFlags.CharacterName) != 0)
        {
            if (StrFindSaveForCharacter( strDeleteName ) == null)
            {
                LogError("SavedGame.DeleteInternal called with [" + strDeleteName + "], but no save file was found for that name!");
                return false;
            }
        }
        else if ((lflags & LoadFlags.FileName) == 0)
        {
            LogError("SavedGame.DeleteInternal called with [" + strDeleteName + "], but didn't say whether that's a file name or a character name." );
            return false;
        }

        // So, at this point we're treating the param as a filename...

        string strDeleteFilePath = StrSavePathFromSaveid( strDeleteName );
        if (!File.Exists( strDeleteFilePath ))
        {
            LogError("SavedGame.DeleteInternal called with [" + strDeleteName + "], but the save file doesn't exist!");
            return false;
        }
        if (!FTryDeleteFile( strDeleteFilePath ))
        {
            LogError("SavedGame.DeleteInternal: FTryDeleteFile failed on [" + strDeleteFilePath + "]");
            return false;
        }

        return true;
    }

    // Load permaflags, and merge them into the singleton.
    // Returns whether any load happened at all.
    private static bool LoadPermaflagsInternal()
    {
        // Find all the permaflags files.
        string[] astrPermaflagFiles = AstrGetFileList("permaflags*.json", FileListStyle.FullPaths);
        if (astrPermaflagFiles == null || astrPermaflagFiles.Length == 0)
            return false;           // Permaflags file is missing / does not exist, which is normal for brand new installation.

        // Shuffle the array so that this device's permaflags file is at [0], so it is loaded first.
        string strPermaflagsFile = StrPermaflagsSaveFile();
        // The search starts at index 1 because a match at index 0 is already in place; paths are
        // compared as exact strings.
        for(int i=1; i<astrPermaflagFiles.Length; ++i)
        {
            if (astrPermaflagFiles[i] == strPermaflagsFile)
            {
                astrPermaflagFiles[i] = astrPermaflagFiles[0];
                astrPermaflagFiles[0] = strPermaflagsFile;
                break;
            }
        }


        // Load each of them.
        bool fLoadedFirst = false;
        for(int i=0; i<astrPermaflagFiles.Length; ++i)
        {
            string strFileContents;
            if (!FTryReadFile( astrPermaflagFiles[i], out strFileContents))
                continue;

            // Parse as JSON object.
            JSONObject jsonFile;
            try
            {
                jsonFile = new JSONObject( strFileContents, -2, false, false);
            }
            catch(Exception e)
            {
                LogError("Failed to parse permaflags file [" + astrPermaflagFiles[i] + "]:\n" + e.ToString());
                continue;
            }

            // The first readable file, normally this device's own, replaces the permaflags; every
            // other file is merged on top of it.
            if (!fLoadedFirst)
            {
                // First file loads normally.
                fLoadedFirst = true;
                MPlayer.instance.DeserializePermaflags( jsonFile );
            }
            else
            {
                // Subsequent are merged; larger values override smaller ones.
                MData mdataJson = new MData(MData.Category.FLAGS, "extra_permaflags", jsonFile.ToDictionary() );

                foreach(string strKey in mdataJson.data.Keys)
                {
                    switch(strKey)
                    {
                        // Night mode settings stay local to this device and are never merged in.
                        case "id": continue;            // Never overwrite the ID value at the top-level.
                        case "nightmodeenabled": continue;
                        case "nightmodelevel": continue;
                        case "__combat_speed__":
                        case "__dialog_speed__":
                        case "__horse_speed__":
                        case "musiclevel":
                        case "sfxlevel":
                        case "combataudiodisabled":
                        case "keyboard_mapping":
                        // Preferences are copied only when this device has none, so local choices
                        // always win.
                        case LAST_SAVED_NAME_KEY:
                            // Preferences: only fill in if not already set
                            if (!MPlayer.instance.permaflags.HasKey(strKey))
                            {
                                string strValue = mdataJson.GetString(strKey, null);
                                if (strValue != null)
                                    MPlayer.instance.permaflags.SetString(strKey, strValue);
                            }
                            continue;

                        default:
                            break;
                    }

                    bool fTakeBiggest = true;

                    // Key bindings are skipped entirely, so a binding stored only in another
                    // device's file is not merged.
                    if (strKey.StartsWith("keymap_"))
                    {
                        // Special handling for key bindings, which otherwise don't
                        // have a way to distinguish between "explicitly unbound" and
                        // "still at default setting".
                        fTakeBiggest = false;
                    }

                    if (fTakeBiggest)
                    {
                        // Values that are not integers read as 0, and a key missing locally counts
                        // as int.MinValue, so any value from another file is taken when the key is
                        // new here.
                        int nValue = mdataJson.GetInt(strKey, 0);
                        int nMax = MPlayer.instance.permaflags.GetInt(strKey, int.MinValue);
                        if (nValue > nMax)
                            MPlayer.instance.permaflags.SetInt( strKey, nValue );
                    }
                }
            }
        }

        // A true result only means one file was read and parsed; it does not mean every file
        // merged.
        return fLoadedFirst;
    }

    public static string [] AstrGetSaveFileList()
    {
        return AstrGetFileList("save*.json", FileListStyle.BaseNames);
    }

    // Get the list of files, as base names or full paths, that match the given file mask.
    enum FileListStyle
    {
        BaseNames,
        FullPaths,
    }
    private static string [] AstrGetFileList( string strMask, FileListStyle fls )
    {
        // Find all the files.
        try
        {
            FileInfo[] astfi = new DirectoryInfo(strSavePath).GetFiles(strMask);
            if (astfi == null || astfi.Length == 0)
                return null;

            // Convert to list of file names.
            string[] astrFileNames = new string[astfi.Length];
            for(int i=0; i<astfi.Length; ++i)
            {
                if (fls == FileListStyle.BaseNames)
                {
                    string strFileName = astfi[i].Name;
                    // Only the last extension is removed, so "save-a.json" gives "save-a".
                    if (!String.IsNullOrEmpty(astfi[i].Extension))
                    {
                        // Trim off extension
                        strFileName = strFileName.Substring(0, strFileName.Length - astfi[i].Extension.Length);
                    }
                    astrFileNames[i] = strFileName;
                }
                else
                {
                    astrFileNames[i] = astfi[i].FullName;
                }
            }

            return astrFileNames;
        }
        catch(Exception e)
        {
            LogError("Exception while checking for save files:\n" + e.ToString());
        }

        return null;
    }

    public static int saveCount
    {
        get
        {
            string strPath = strSavePath;
            try
            {
                FileInfo[] aNamedFiles= new DirectoryInfo(strPath).GetFiles("save*.json");
                if (aNamedFiles == null)
                    return 0;

                return aNamedFiles.Length;
            }
            catch(Exception e)
            {
                LogError("Exception while checking for save files:\n" + e.ToString());
            }

            return 0;
        }
    }

    public static void DeleteSaves()
    {
        string strSaveDirectory = strSavePath;
        if (!Directory.Exists(strSaveDirectory))
            return;

        FileInfo[] aNamedFiles = new DirectoryInfo(strSaveDirectory).GetFiles("save*.json");

        if (aNamedFiles == null || aNamedFiles.Length == 0)
            return;

        DateTime dtNow = DateTime.Now;
        // Slashes are replaced so the date does not create nested directories; colons from the
        // time are replaced too.
        string strTimeNow = dtNow.ToShortDateString() + "_" + dtNow.ToLongTimeString();
        strTimeNow = strTimeNow.Replace('/', '-').Replace('\\', '-').Replace(':', '-');
        string strNewDirectory = strSaveDirectory + "/saves_" + strTimeNow;

        Directory.CreateDirectory( strNewDirectory );
        strNewDirectory += "/";

        for (int iFile = 0; iFile < aNamedFiles.Length; ++iFile)
        {
            string strFrom = aNamedFiles[iFile].FullName;
            string strTo = strNewDirectory + aNamedFiles[iFile].Name;

            // Saves are archived into a timestamped folder rather than deleted, and backups such
            // as ".json.bak3" do not match the mask and stay where they are.
            File.Move( strFrom, strTo );
        }
    }
}
