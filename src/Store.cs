using Galaxy.Api;
using System.Collections.Generic;

/// <summary>
/// 
/// </summary>
public class Store {

  /// <summary>
  /// This is not in gamestate....
  /// </summary>
  private static string s_strIdCurrent;

  /// <summary>
  /// 
  /// </summary>
  public static int xCurrent {
    get;
    private set;
  }

  /// <summary>
  /// 
  /// </summary>
  public static int yzCurrent {
    get;
    private set;
  }

  /// <summary>
  /// 
  /// </summary>
  public static void SetCurrent(string strId, int x, int yz) {
    s_strIdCurrent = strId;
    xCurrent = x;
    yzCurrent = yz;
    // Creating the store on selection means current finds it afterwards, provided a player exists.
    StoreEnsure(strId);
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="strId"></param>
  /// <returns></returns>
  private static Store StoreEnsure(string strId) {
    // With no player there is nowhere to keep stores, so callers get null and do nothing.
    if (MPlayer.instance != null) {
      Store store;
      if (! MPlayer.instance.stores.TryGetValue(strId, out store)) {
        store = new Store(strId);
        MPlayer.instance.stores[strId] = store;
      }
      return store;
    }
    return null;
  }
  
  /// <summary>
  /// 
  /// </summary>
  /// <param name="strId"></param>
  private static Store StoreFind(string strId) {
    Store store;
    if (MPlayer.instance != null && MPlayer.instance.stores.TryGetValue(strId, out store)) {
      return store;
    }
    return null;
  }

  /// <summary>
  /// Static helpers are keyed by store id; adding creates the store, but removal and counting never
  /// create one.
  /// </summary>
  public static void AddStockItem(string strStore, MItem item, int nQty, int meat) {
    Store store = StoreEnsure(strStore);
    if (store == null) {
      return;
    }
    store.AddStockItem(item, nQty, meat);
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="strStore"></param>
  public static void RemoveItem(string strStore, string strItem, int nQty) { 
    Store store = StoreFind(strStore);
    if (store == null) {
      return;
    }
    store.RemoveItem(strItem, nQty);
  }

  /// <summary>
  /// Number of items in a store with a specific id
  /// </summary>
  /// <param name="item"></param>
  /// <returns></returns>
  public static int CItem(string strStore, string strItem) {
    Store store = StoreFind((strStore));
    if (store == null) {
      return 0;
    }
    // Stackable items are kept as one entry per id, so the first match is the full count; a
    // negative result means unlimited stock.
    foreach (var kvp in store.items) {
      if (kvp.Value.id == strItem) {
        return kvp.Value.quantity;
      }
    }
    return 0;
  }

  /// <summary>
  /// 
  /// </summary>
  public static Store current {
    get {
      Store storeCurrent;
      // Unlike StoreFind this reads MPlayer.instance without a null check.
      if (! string.IsNullOrEmpty(s_strIdCurrent) && MPlayer.instance.stores.TryGetValue(s_strIdCurrent, out storeCurrent)) {
        return storeCurrent;
      }
      return null;
    }
  }

  /// <summary>
  /// 
  /// </summary>
  public string id {
    get;
    private set;
  }

  /// <summary>
  /// 
  /// </summary>
  public Dictionary<int, MItem> items = new Dictionary<int, MItem>();

  /// <summary>
  /// 
  /// </summary>
  public Store(string strId) {
    id = strId;
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="item"></param>
  public void AddItemLoading(MItem item) {
    // Loading keeps the saved invid and object as is, with no stacking or cloning.
    items[item.invid] = item;
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="item"></param>
  public void AddItem(MItem item, int nQty=1, int meat=-1) {
    AddItemInternal(item, nQty, meat, false);
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="item"></param>
  public void AddStockItem(MItem item, int nQty=1, int meat = -1) {
    AddItemInternal(item, nQty, meat, true);
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="item"></param>
  /// <param name="nQty"></param>
  /// <param name="meat"></param>
  /// <param name="fIsStock">true if the item is stocked by the store, false if it was sold to the store</param>
  private void AddItemInternal(MItem item, int nQty, int meat, bool fIsStock) {
    // Stackables merge into the existing entry; an entry with negative (unlimited) quantity stays
    // unlimited, and meat and the stock flag of the new copy are ignored.
    if (item.isStackable) {
      // This item always stacks with other items of the same ID.
      string strId = item.id;
      foreach (MItem it in this.items.Values) {
        if (it.id == strId) {
          int nQtyCur = it.quantity;
          if (nQtyCur >= 0) {
            it.quantity = nQtyCur + nQty;
          }
          return;
        }
      }
    }

    // A clone is stored, so changes to the store's copy don't affect the caller's item.
    MItem itemNew = item.Clone();
    itemNew.isStoreStock = fIsStock;
    int invid = itemNew.invid;
    if (invid == 0) {
      // Assign a new invid
      invid = MItem.invidNew;
      itemNew.invid = invid;
    }
    itemNew.quantity = nQty;
    itemNew.isNew = false;
    // A negative meat keeps the item's own buy value; zero or more overrides it, e.g. 0 makes it
    // free.
    if (meat >= 0) {
      // Force this to have a given value...
      itemNew.buyValue = meat;
    }
    this.items[invid] = itemNew;
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="invid"></param>
  /// <param name="nQty"></param>
  public void RemoveItem(int invid, int nQty) {
    MItem item;
    if (! this.items.TryGetValue(invid, out item) || item == null) {
      return;
    }

    if (item.quantity < 0) {
      // Unlimited
      return;
    }

    // A negative nQty or one at least the stock removes the entry, e.g. 5 in stock minus 7 removes
    // it rather than going to -2.
    if (nQty < 0 || item.quantity <= nQty) {
      // Remove all of it
      this.items.Remove(invid);
      return;
    }
    
    item.quantity -= nQty;
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="invid"></param>
  public void RemoveAllOfItem(int invid) {
    this.RemoveItem(invid, -1);
  }
  
  /// <summary>
  /// 
  /// </summary>
  /// <param name="strId"></param>
  /// <param name="nQty"></param>
  public void RemoveItem(string strId, int nQty) {
    int invidToRemove = 0;
    foreach (MItem it in items.Values) {
      if (it.id == strId) {
        int nQtyCur = it.quantity;
        if (nQtyCur < 0) {
          // Unlimited
          return;
        } else if (nQty >= 0 && nQtyCur > nQty) {
          // Remove partially
          it.quantity = nQtyCur - nQty;
          return;
        } else {
          // Remove entirely (by continuing, we're saying remove this 
          // entire type (by setting invidToRemove to this'ns invid))
          invidToRemove = it.invid;
          break;
        }
      }
    }
    if (invidToRemove != 0) {
      items.Remove(invidToRemove);
    }
  }

  /// <summary>
  /// 
  /// </summary>
  /// <param name="strId"></param>
  public void RemoveAllOfItem(string strId) {
    this.RemoveItem(strId, -1);
  }

  /// <summary>
  /// 
  /// </summary>
  public void CleanUpStock() {
    // Keys are collected first because the dictionary can't be changed while it is enumerated.
    List<int> aryInvidsToRemove = null;
    foreach (KeyValuePair<int, MItem> kvp in items) {
      // Items sold by the player are dropped on clean-up unless important; the store's own stock
      // always stays.
      if (! kvp.Value.isStoreStock && ! kvp.Value.isImportant) {
        // Item was sold to the store, hereabouts, and not stocked at it (and isn't an important item).
        if (aryInvidsToRemove == null) {
          aryInvidsToRemove = new List<int>();
        }
        aryInvidsToRemove.Add(kvp.Key);
      }
    }
    if (aryInvidsToRemove != null) {
      foreach (int invid in aryInvidsToRemove) {
        RemoveAllOfItem(invid);
      }
    }
  }
}
