using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

// Starts the game for the tests as the host does: the same views, data and scenes.
static class TestGame
{
    [ModuleInitializer]
    internal static void Init() => FreshFolder();

    // A new process's persistent data folder: empty, and the game chooses its save folder anew.
    internal static string FreshFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH", dir);
        typeof(SavedGame).GetField("s_strSavePath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        return dir;
    }

    // The main scene alone, on a fresh folder.
    internal static void MainScene()
    {
        FreshFolder();
        StandIn.Reset();
        Views.Register();
        SceneManager.LoadSceneAsync(Views.MAIN_SCENE, LoadSceneMode.Single);
    }

    // The boot scene and the main scene, on a fresh folder unless told to keep it; frames are the caller's.
    internal static void Boot(bool fFresh = true)
    {
        if (fFresh) FreshFolder();
        StandIn.Reset();
        Views.Register();
        SceneManager.LoadSceneAsync(Views.BOOT_SCENE, LoadSceneMode.Single);
        SceneManager.LoadSceneAsync(Views.MAIN_SCENE, LoadSceneMode.Additive);
    }
}
