/*
 * Each frame, shows at most one world overlay and one UI overlay, and enables post-process
 * effects, each chosen by boolean flags read from a model bucket. The flag list is reparsed
 * whenever the model load count changes. Bucket lines are "flag,asset" pairs, classified by asset
 * prefix. While the game state machine lacks the gameplay state, no flagged overlay or effect
 * applies. A night mode image is also tinted from player settings.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class WorldOverlay : MonoBehaviour
{
	const string OVERLAYS_BUCKET = "player_overlays";

	public Image worldOverlayImage;
	public Image UIOverlayImage;
	public Image nightModeImage;

	/// <summary>
	/// Load count seen at the last Init; Update reruns Init whenever the two differ.
	/// </summary>
	int m_loadCount = -1;

	enum OverlayKind
	{
		World,
		UI,
		PostProcess
	};

	struct Flag
	{
		public string			name;
		public string			asset;
		public OverlayKind		kind;
	}

	List<Flag> m_aryFlag = new List<Flag>();

	struct Overlay
	{
		public string					strAsset;
		public Image					img;
		public AspectRatioFitter		arf;
	}

	Overlay	m_overlayWorld;
	Overlay	m_overlayUI;

	void Update()
	{
		if (ModelManager.Instance.loadCount != m_loadCount)
			Init();
		
		// Effects are rebuilt from scratch every frame, so a flag that turns false drops its
		// effect.
		PostProcessHandler.ClearEffects();

		var fCombatLoss = (WestOfLoathing.instance != null && !WestOfLoathing.instance.state_machine.HasState("gameplay"));
		var fWorldSrc = false;
		var fUISrc = false;

		if (!fCombatLoss)
		{
			// For world and UI overlays, the first true flag in bucket order wins. Every true
			// post-process flag adds its effect.
			for (var i = 0; i < m_aryFlag.Count; i++)
			{
				switch (m_aryFlag[i].kind)
				{
					case OverlayKind.UI :
						if (!fUISrc && MEvalContext.GetBool(m_aryFlag[i].name))
						{
							fUISrc = true;
							SetOverlay(ref m_overlayUI, m_aryFlag[i].asset);
						}
						break;

					case OverlayKind.World :
						if (!fWorldSrc && MEvalContext.GetBool(m_aryFlag[i].name))
						{
							fWorldSrc = true;
							SetOverlay(ref m_overlayWorld, m_aryFlag[i].asset);
						}
						break;

					case OverlayKind.PostProcess :
						if (MEvalContext.GetBool(m_aryFlag[i].name))
							PostProcessHandler.AddEffect(m_aryFlag[i].asset);
						break;
				}
			}
		}

		// Clears the chosen asset when no flag picked one this frame. SetOverlay returns early if
		// it is already cleared.
		if (!fWorldSrc)
			SetOverlay(ref m_overlayWorld, null);
		if (!fUISrc)
			SetOverlay(ref m_overlayUI, null);

		if (nightModeImage != null)
		{
			if (MPlayer.instance.nightmodeEnabled)
			{
				nightModeImage.gameObject.SetActive(true);
				// A higher night mode level gives a more transparent image: level 0.25 yields
				// alpha 0.75.
				var fTint = 1.0f - MPlayer.instance.nightmodeLevel;
				nightModeImage.color = nightModeImage.color.WithAlpha(fTint);
			}
			else
				nightModeImage.gameObject.SetActive(false);
		}
	}

	void Init()
	{
		m_loadCount = ModelManager.Instance.loadCount;
		m_aryFlag.Clear();

		// A placeholder name that differs from null makes the next SetOverlay call, even with
		// null, refresh the image.
		m_overlayWorld.strAsset			= "NOTHING_IS_HERE";
		m_overlayWorld.img				= worldOverlayImage;
		m_overlayWorld.arf				= worldOverlayImage.GetComponent<AspectRatioFitter>();
		m_overlayUI.strAsset			= "NOTHING_IS_HERE";
		m_overlayUI.img					= UIOverlayImage;
		m_overlayUI.arf					= UIOverlayImage.GetComponent<AspectRatioFitter>();

		var mbucket = ModelManager.GetBucket(OVERLAYS_BUCKET);
		if (mbucket == null)
		{
			return;
		}

		foreach (var str in mbucket.lines)
		{
			// Lines without exactly one comma are ignored.
			var cstr = str.Split(new char[] { ',' });
			if (cstr.Length == 2)
			{
				Flag flag;
				flag.name	= cstr[0];
				flag.asset	= cstr[1];

				// The prefix decides the kind, with postprocess checked first; anything else is a
				// world overlay.
				if (flag.asset.StartsWith("postprocess"))
					flag.kind	= OverlayKind.PostProcess;
				else if (flag.asset.StartsWith("ui"))
					flag.kind	= OverlayKind.UI;
				else
					flag.kind	= OverlayKind.World;
				
				m_aryFlag.Add(flag);
			}
		}
	}

	void SetOverlay(ref Overlay overlay, string strAsset)
	{
		// Skipping an unchanged asset avoids reloading the sprite every frame.
		if (strAsset == overlay.strAsset)
			return;

		overlay.strAsset = strAsset;
		var sprite	= SpriteLoader.SpriteForName(strAsset);

		if (sprite == null)
			overlay.img.gameObject.SetActive(false);
		else
		{
			overlay.img.sprite = sprite;
			overlay.img.gameObject.SetActive(true);

			if (overlay.arf != null)
			{
				var sizeImage				= sprite.rect.size;
				// The aspect ratio matches the sprite's pixel rect; for example, 1920x1080 gives
				// about 1.78.
				overlay.arf.aspectRatio		= sizeImage.x / sizeImage.y;
			}
		}
	}
}
