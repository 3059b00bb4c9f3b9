/*
 * Loads newly installed asset bundles. OnPush shows a UI if the prefab loads, refreshes DLC and
 * starts loading. OnUpdate polls until initialization completes, then reloads local models once
 * and pushes a zero-delay return to the title.
 */
using UnityEngine;

public class LoadNewAssetBundlesState : GameState {
	public const string NAME = "loaddlc";
	public const string PREFAB = "prefabs/ui/load_new_asset_bundles_ui";

	GameObject m_gobjUI;
	bool m_fGotReadyToLeave;

	public LoadNewAssetBundlesState () : base(NAME, GameStateFlags.RunApplicationInBackground)
		{
		}

	public override void OnPush ()
		{
		var gobjUIPrefab = PrefabLoader.Load<GameObject>(PREFAB);
		if (gobjUIPrefab != null) {
			m_gobjUI = Instantiate(gobjUIPrefab);
			m_gobjUI.transform.SetParent(UI.uiParent, false);
			}

		DLC.Refresh();
		AssetBundleManager.LoadNew();
		}

	public override void OnUpdate ()
		{
		// Keeps the completion work from running a second time.
		if (m_fGotReadyToLeave)
			return;

		if (AssetBundleManager.FTryCompleteInit()) {
			m_fGotReadyToLeave = true;
			ModelLoader.Instance.LoadLocal();

			statemachineCur.Push(
				new DelayState(() => {
					WestOfLoathing.instance.ReturnToTitle();
				}, 0f, true));
			}
		}

	public override void OnPop ()
		{
		if (m_gobjUI != null)
			Destroy(m_gobjUI);

		Waa.ForceNextTeleport();
		}
	}
