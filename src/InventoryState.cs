/*
 * Opens the inventory screen, choosing the gamepad layout when the last menu key came from a
 * gamepad and the standard one otherwise. The close event of either panel pops the state. OnPop
 * plays the close sound, then closes and destroys whichever panel exists. Menu keys are handled as
 * in other overlays, except while the inventory popup is triggered.
 */
using UnityEngine;

public class InventoryState : MenuOverlayState {
	public const string NAME = "inventory";

	Inventory m_inventory;
	InventorySwitch m_inventorysw;

	public InventoryState () : base(NAME,
			GameStateFlags.LetWorldFadeOut | GameStateFlags.BlurWorld | GameStateFlags.ShowUI | GameStateFlags.Exclusive | GameStateFlags.LetUIFadeIn)
		{
		}

	public override void OnPush ()
		{
		// Any open popup is dismissed first, so it doesn't stay over the inventory.
		Popup.instance.ForceUntrigger();

		if (WestOfLoathing.lastMenuKeyWasFromGamepad) {
			string strPrefab = "prefabs/ui/inventory_switch";

			m_inventorysw = Instantiate(PrefabLoader.Load<InventorySwitch>(strPrefab));
			m_inventorysw.transform.SetParent(UI.instance.transform, false);
			m_inventorysw.onClose += OnClose;
			}
		else {
			string strPrefab = "prefabs/ui/inventory";

			m_inventory = Instantiate(PrefabLoader.Load<Inventory>(strPrefab));
			m_inventory.transform.SetParent(UI.instance.transform, false);
			m_inventory.onClose += OnClose;
			}

		SoundPlayer.instance.PlayUISound(UISound.INVENTORYOPEN);
		}

	public override void OnUpdate ()
		{
		// Defer to the inventory popup so it can be canceled with Escape
		if ((InventoryPopup.instance != null) && InventoryPopup.instance.isTriggered)
			return;

		base.OnUpdate();
		}

	public override void OnPop ()
		{
		SoundPlayer.instance.PlayUISound(UISound.INVENTORYCLOSE);

		if (m_inventory != null) {
			m_inventory.OnClose();
			Destroy(m_inventory.gameObject);
			}
		if (m_inventorysw != null) {
			m_inventorysw.OnClose();
			Destroy(m_inventorysw.gameObject);
			}
		}

	public override void OnClose ()
		{
		PopSelf();
		}
	}
