/*
 * Drives GameStateMachine directly with states that record each callback in a shared log, so the
 * tests can assert the exact order of push, enter, exit, pop and update calls. DelayState is timed
 * in StandIn frames at 60 a second, and ConfirmState is checked inside the running game through
 * its dialog's buttons.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class StateMachineTests
{
    /// <summary>
    /// Shared by every LogState; each test clears it first, and Take empties it after each check.
    /// </summary>
    static readonly List<string> s_log = new List<string>();

    // Logs each call the machine makes, as "name:call".
    class LogState : GameState
    {
        public GameState pushOnPush;
        public LogState(string name) : base(name) { }
        /// <summary>
        /// pushOnPush lets a state push another from inside its own OnPush, to test a push made
        /// during a push.
        /// </summary>
        public override void OnPush() { s_log.Add(name + ":push"); if (pushOnPush != null) PushState(pushOnPush); }
        public override void OnPop() => s_log.Add(name + ":pop");
        public override void OnEnter() => s_log.Add(name + ":enter");
        public override void OnExit() => s_log.Add(name + ":exit");
        public override void OnUpdate() => s_log.Add(name + ":update");
    }

    static string Take() { string str = string.Join(" ", s_log); s_log.Clear(); return str; }

    [Fact]
    public void StackRulesAndEnterExitOrder()
    {
        StandIn.Reset();
        s_log.Clear();
        var sm = new GameStateMachine();
        var a = new LogState("a");
        sm.Push(a);
        sm.Push(new LogState("b"));
        // Pushing b exits a but does not pop it, so a stays on the stack below.
        Assert.Equal("a:push a:enter a:exit b:push b:enter", Take());
        Assert.True(sm.IsState("b"));
        Assert.False(sm.IsState("a"));
        Assert.True(sm.HasState("a"));
        sm.OnUpdate();
        Assert.Equal("b:update", Take());

        // A state pushed from OnPush is entered first; the pusher is entered when it pops.
        sm.Push(new LogState("c") { pushOnPush = new LogState("d") });
        Assert.Equal("b:exit c:push d:push d:enter", Take());
        sm.Pop("d");
        // Popping d by name exits and pops it, then enters c for the first time, since c was never
        // entered while d sat on it.
        Assert.Equal("d:exit d:pop c:enter", Take());

        // Popping a state below the top neither exits nor enters anything else.
        sm.Pop("b");
        Assert.Equal("b:pop", Take());
        Assert.True(sm.IsState("c"));

        sm.Push(new LogState("e"));
        Take();
        sm.PopTo("a");
        // PopTo exits only the top state, pops each state above the target, then enters the
        // target; a name not on the stack changes nothing.
        Assert.Equal("e:exit e:pop c:pop a:enter", Take());
        Assert.Same(a, sm.state);
        sm.PopTo("nosuch");
        Assert.Equal("", Take());

        // PopSelf on the only state leaves the machine empty and clears the state's link to it.
        a.PopSelf();
        Assert.Equal("a:exit a:pop", Take());
        Assert.Null(sm.state);
        Assert.Null(a.statemachineCur);
    }

    [Fact]
    public void DelayStateHandsOverAfterItsTime()
    {
        StandIn.Reset();
        s_log.Clear();
        var sm = new GameStateMachine();
        sm.Push(new LogState("a"));
        sm.Push(new DelayState(new LogState("next"), 0.5f));
        Take();
        int cFrames = 0;
        while (!sm.IsState("next") && cFrames < 100) { StandIn.Frame(); sm.OnUpdate(); cFrames++; }
        // Half a second at 60 frames a second is exactly 30 frames.
        Assert.Equal(30, cFrames);
        // The next state takes the delay's place; the state below is not woken in between.
        Assert.Equal("next:push next:enter", Take());
        Assert.False(sm.HasState(DelayState.NAME));

        bool fDone = false;
        // This form runs an action instead of pushing a state; 0.1 seconds is 6 frames, so the
        // action has not fired after 5 and has after 7, and next is then on top again.
        sm.Push(new DelayState(() => fDone = true, 0.1f, false));
        for (int i = 0; i < 5; i++) { StandIn.Frame(); sm.OnUpdate(); }
        Assert.False(fDone);
        for (int i = 0; i < 2; i++) { StandIn.Frame(); sm.OnUpdate(); }
        Assert.True(fDone);
        Assert.True(sm.IsState("next"));
    }

    [Fact]
    public void ConfirmStatePassesTheAnswerOn()
    {
        TestGame.MainScene();
        var sm = WestOfLoathing.instance.state_machine;
        var answers = new List<bool>();
        sm.Push(new ConfirmState("Quit?", "Really quit?", "Yes", "No", answers.Add));
        var dialog = UI.dialogParent.GetComponentInChildren<ConfirmDialog>();
        Assert.Equal("Really quit?", dialog.messageText.text);
        Assert.True(sm.IsState(ConfirmState.NAME));

        // Invoking onClick stands in for a click; false reaches the callback and the confirm state
        // is popped at once.
        dialog.noButton.GetComponent<Button>().onClick.Invoke();
        Assert.Equal(new[] { false }, answers);
        Assert.False(sm.HasState(ConfirmState.NAME));
        // The dialog compares equal to null only after a frame, once its destruction has gone
        // through.
        StandIn.Frame();
        Assert.True(dialog == null);

        // With no "no" label there is one button.
        sm.Push(new ConfirmState("Saved", "Game saved.", "OK", null, answers.Add));
        dialog = UI.dialogParent.GetComponentInChildren<ConfirmDialog>();
        // The no button is made inactive rather than removed.
        Assert.False(dialog.noButton.activeSelf);
        dialog.yesButton.GetComponent<Button>().onClick.Invoke();
        Assert.Equal(new[] { false, true }, answers);
    }
}
