using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// Starts the game for the tests as the host does: the same views, data and scenes; and the steps the
// tests share, played as the host plays them (`using static TestGame;` in a test file).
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

    internal static WestOfLoathing Wol => WestOfLoathing.instance;

    internal static GameStateMachine Machine => WestOfLoathing.instance.state_machine;

    // The area up: loaded, no load under way or asked for.
    internal static bool Settled() => Waa.instance != null && Waa.instance.isLoaded && !Waa.instance.isLoadingOrGoingToLoad;

    internal static bool AtTitle() => Wol != null && Wol.state_machine.IsState(TitleStateWaa.NAME) && Settled();

    // In gameplay in that area, settled and faded in.
    internal static bool InArea(string strWaa) =>
        Machine.IsState(GameplayState.NAME) && Settled() && Waa.instance.waaid == strWaa && !FadeState.isFading;

    // Frames until f holds, at most cMax of them; then it must hold.
    internal static void Until(Func<bool> f, int cMax = 600)
    {
        for (int i = 0; i < cMax && !f(); i++) StandIn.Frame();
        Assert.True(f());
    }

    internal static void Frames(int c) { for (int i = 0; i < c; i++) StandIn.Frame(); }

    // A key held for cHold frames, then cAfter frames once let go.
    internal static void Press(KeyCode key, int cHold = 1, int cAfter = 1)
    {
        StandIn.SetKey(key, true);
        Frames(cHold);
        StandIn.SetKey(key, false);
        Frames(cAfter);
    }

    // A pointer click on the object, as the host sends one; true if something took it.
    internal static bool Click(GameObject gobj) =>
        ExecuteEvents.Execute(gobj, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);

    // The active UI button of that name clicked.
    internal static void ClickButton(string strName) =>
        UI.instance.GetComponentsInChildren<Button>().First(b => b.name == strName && b.gameObject.activeInHierarchy).OnPointerClick(null);

    // The sign of that ui name (a title sign) shot.
    internal static void ShootSign(string strSign) =>
        Waa.instance.GetComponentsInChildren<SignSwing>().First(s => s.uiName == strSign).GetComponent<Shootable>().FakeOnShoot();

    // The area's element shot: the player walks there and uses it.
    internal static void ShootElement(string id) =>
        Waa.instance.ElementForId(id).GetComponentInChildren<Shootable>().FakeOnShoot();

    // The texts under c that say something.
    internal static string[] Lines(Component c) =>
        c.GetComponentsInChildren<Text>().Select(t => t.text).Where(s => !string.IsNullOrEmpty(s)).ToArray();

    // Booted to the title, a new game in the homestead, the class chosen on its screen.
    internal static void NewGame(string strClass = "muscle")
    {
        Boot();
        Until(AtTitle);
        Wol.StartGameplay(SavedGame.NewGame("Bob", "Earp", "Bob Earp", false, 100, null));
        Until(() => Machine.IsState(ChooseClassState.NAME));
        ClickButton(strClass);
        Until(() => InArea("homestead"));
    }

    // From the title, a new game teleported into the area.
    internal static void NewGameIn(string strWaa, int meat = 100)
    {
        Wol.StartGameplay(SavedGame.NewGame("Ada", "Smith", "Ada Smith", true, meat, null));
        Waa.TeleportToWaa(strWaa);
        Until(() => Waa.instance.waaid == strWaa && !Waa.instance.isLoadingOrGoingToLoad && !FadeState.isFading);
    }
}
