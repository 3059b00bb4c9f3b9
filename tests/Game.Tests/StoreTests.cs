using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TestGame;

// The peddler's wagon in the first area: its script stocks the store once (a rope, a lamp and a
// saddle too dear), gives 40 meat and opens the store; bought, refused, sold and reopened as a
// player would.
public class StoreTests
{
    static void Press(KeyCode key) => TestGame.Press(key, cAfter: 5);

    static NpcStore Screen => UI.instance.GetComponentInChildren<NpcStore>();

    // Clicking the wagon walks there and opens the store; its rows are built a frame at a time.
    static void OpenWagon()
    {
        ShootElement("store_wagon");
        Until(() => Machine.IsState(StoreState.NAME));
        Frames(10);
    }

    static NpcStoreItem Row(string id, bool fStore) =>
        Screen.GetComponentsInChildren<NpcStoreItem>().Single(nsi => nsi.item.id == id && nsi.isStoreItem == fStore);

    static string[] Stock(Transform parent) =>
        parent.GetComponentsInChildren<NpcStoreItem>().Select(nsi => nsi.item.id + " " + nsi.meat + " x" + nsi.quantity).ToArray();

    // A row clicked, then the transact button.
    static void Transact(string id, bool fStore)
    {
        Row(id, fStore).GetComponent<Button>().OnPointerClick(null);
        Screen.transactButton.OnPointerClick(null);
        Frames(5);
    }

    [Fact]
    public void TwoBuysARefusedBuyAndASaleMoveMeatAndItemsAndTheStockStaysOverAReopen()
    {
        NewGame();
        OpenWagon();
        var player = MPlayer.instance;
        Assert.Equal(40, player.meat);
        Assert.Equal(new[] { "store_rope 10 x2", "store_lamp 15 x1", "store_saddle 500 x1" }, Stock(Screen.storeItemParent));
        Assert.Empty(Stock(Screen.playerItemParent));

        Transact("store_rope", true);
        // The buy drops the selection, the row's too: a click on the rope left shows it again with its button.
        Row("store_rope", true).GetComponent<Button>().OnPointerClick(null);
        Assert.True(Screen.transactButton.gameObject.activeSelf);
        Transact("store_lamp", true);
        Assert.Equal(15, player.meat);
        Assert.Equal(new[] { "store_rope 10 x1", "store_saddle 500 x1" }, Stock(Screen.storeItemParent));
        Assert.Equal(new[] { "store_rope 2 x1", "store_lamp 3 x1" }, Stock(Screen.playerItemParent));

        // Too dear: the button is off, and the confirm key gets a refusal; its answer key does not
        // reach the store under it (no second refusal).
        Row("store_saddle", true).GetComponent<Button>().OnPointerClick(null);
        Assert.False(Screen.transactButton.interactable);
        Press(KeyCode.Return);
        Assert.True(Machine.IsState(ConfirmState.NAME));
        Assert.Equal("Not enough Meat", UI.dialogParent.GetComponentInChildren<ConfirmDialog>().titleText.text);
        Press(KeyCode.Return);
        Assert.True(Machine.IsState(StoreState.NAME));
        Assert.Equal(15, player.meat);

        Transact("store_lamp", false);
        Assert.Equal(18, player.meat);
        Assert.Equal(0, player.CItem("store_lamp"));
        Assert.Contains("store_lamp 15 x1", Stock(Screen.storeItemParent));

        // Closing drops what was sold to the store; the store's own stock stays for the next visit.
        Screen.GetComponentsInChildren<Button>().First(b => b.name == "close_store").OnPointerClick(null);
        Frames(2);
        Assert.True(Machine.IsState(GameplayState.NAME));
        OpenWagon();
        Assert.Equal(new[] { "store_rope 10 x1", "store_saddle 500 x1" }, Stock(Screen.storeItemParent));
        Assert.Equal(18, player.meat);
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void StorePricesTakeTheDiscountRoundedInTheBuyersFavourAndSellingPaysTheSellValue()
    {
        NewGame();
        MPlayer.instance.SetInt("storepricereduction", 15);
        MPlayer.instance.AddItem("store_saddle", 1, TFN.Nil);
        OpenWagon();
        // 15% off rounds the discount up: 10 -> 8, 15 -> 12, 500 (the default, 10 x sell value) -> 425.
        Assert.Equal(new[] { "store_rope 8 x2", "store_lamp 12 x1", "store_saddle 425 x1" }, Stock(Screen.storeItemParent));
        Assert.Equal(new[] { "store_saddle 50 x1" }, Stock(Screen.playerItemParent));

        Press(KeyCode.Backspace);
        Assert.True(Machine.IsState(GameplayState.NAME));
        MPlayer.instance.SetInt("storepricereduction", 150);        // more than all of it: free
        OpenWagon();
        Transact("store_saddle", true);
        Assert.Equal(40, MPlayer.instance.meat);
        Assert.Equal(2, MPlayer.instance.CItem("store_saddle"));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void StackablesStackUnlimitedStockNeverRunsOutAndImportantSoldItemsStay()
    {
        NewGame();
        ModelManager.Instance.Parse(@"{""items"":{""stu_deed"":{""name"":""deed"",""slot"":""misc"",""sellvalue"":1,""important"":1}},
            ""scripts"":{""stu_open"":{""start"":[[""addnpcstoreitem"",""stu_store,town_beans,2,1""],[""addnpcstoreitem"",""stu_store,town_beans,3""],
            [""addnpcstoreitem"",""stu_store,store_lamp,-1,4""],[""npcstore"",""stu_store""]]}}}");
        var player = MPlayer.instance;
        player.AddMeat(20);
        player.AddItem("stu_deed", 1, TFN.Nil);
        player.AddItem("store_rope", 1, TFN.Nil);
        new ScriptContext("stu_open", player).Run();
        Until(() => Machine.IsState(StoreState.NAME));
        Frames(10);
        Assert.Equal(new[] { "town_beans 1 x5", "store_lamp 4 x-1" }, Stock(Screen.storeItemParent));
        Assert.Equal("*", Row("store_lamp", true).quantityText.text);
        Assert.Equal(5, MExpression.Evaluate("hasnpcstoreitem(stu_store,town_beans)"));

        Transact("store_lamp", true);
        Transact("store_lamp", true);
        Transact("town_beans", true);
        Assert.Equal(11, player.meat);
        Assert.Equal(2, player.CItem("store_lamp"));
        Assert.Equal(new[] { "town_beans 1 x4", "store_lamp 4 x-1" }, Stock(Screen.storeItemParent));

        Transact("stu_deed", false);
        Transact("store_rope", false);
        Press(KeyCode.Backspace);
        Assert.Equal(1, Store.CItem("stu_store", "stu_deed"));
        Assert.Equal(0, Store.CItem("stu_store", "store_rope"));
        Assert.Empty(StandIn.exceptions);
    }
}
