using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TestGame;

// The journal: the deed and the well in the first area each add an entry (a permaflag) and offer
// to read the journal, whose screen runs the journal script, a line per entry set.
public class JournalTests
{
    // The element's dialog, then its first option: read the journal.
    static string[] AddAndRead(string strElement)
    {
        ShootElement(strElement);
        Until(() => Dialog.instance.isTriggered);
        var aStrDialog = Lines(Dialog.instance);
        Press(KeyCode.Alpha1);
        Until(() => Machine.IsState(JournalState.NAME));
        return aStrDialog;
    }

    static Journal Screen => UI.instance.GetComponentInChildren<Journal>();

    [Fact]
    public void AnEntryAddedByScriptShowsInTheJournalOnceAndStays()
    {
        NewGame();

        Assert.Contains("Your journal has a new entry.", AddAndRead("journal_deed"));
        Assert.Equal("1", MPlayer.instance.permaflags.GetString("journal_journal_deed", null));
        Assert.Equal(new[] { "Found the deed to the homestead." }, Lines(Screen.contentParent));
        Screen.GetComponentsInChildren<Button>().First(b => b.name == "close_journal").OnPointerClick(null);
        StandIn.Frame();
        Assert.True(Machine.IsState(GameplayState.NAME));

        AddAndRead("journal_well");
        Assert.Equal(new[] { "Found the deed to the homestead.", "The well has run dry." }, Lines(Screen.contentParent));
        Press(KeyCode.Backspace);
        Assert.True(Machine.IsState(GameplayState.NAME));

        // Once set, an entry is not announced again.
        Assert.DoesNotContain("Your journal has a new entry.", AddAndRead("journal_deed"));
        Assert.Equal(2, Lines(Screen.contentParent).Length);
        Assert.Empty(StandIn.exceptions);
    }
}
