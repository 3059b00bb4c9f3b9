/*
 * Drives a sprite-based character avatar. An AvatarConfig picks the hat, face, hand sprites and
 * optional hand prefabs, and assigning one swaps the renderers and the instantiated hand objects
 * in place. Each frame the face comes from an animation expression set by SetAnimFace if there is
 * one, otherwise from a timed queue filled by RequestFace and drained against the world clock,
 * otherwise from the configured face. m_sprFaceDefault replaces any null face. Gender selects
 * which part objects are active and which face-name template is used, and EnsureGender reapplies
 * both after Awake and after every config assignment.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
	/// <summary>
	/// One queued face: the sprite, and how long in world-clock time it stays before the next entry
	/// shows.
	/// </summary>
	private struct FaceTime
	{
		public Sprite face;

		public float time;
	}

	public SpriteRenderer hatRenderer;

	public SpriteRenderer faceRenderer;

	public SpriteRenderer leftHandRenderer;

	public SpriteRenderer rightHandRenderer;

	public Transform leftHandParent;

	public Transform rightHandParent;

	public string faceSpriteNameTemplateCowgirl = "PC_headFace_{0}_f";

	public string faceSpriteNameTemplateCowboy = "PC_headFace_{0}";

	private AvatarConfig m_config;

	/// <summary>
	/// Sprite that SetFace shows when given null. Awake seeds it from the face renderer, and
	/// EnsureGender replaces it with the gender's normal face for player configs.
	/// </summary>
	private Sprite m_sprFaceDefault;

	private GameObject m_gobjLeftHand;

	private GameObject m_gobjRightHand;

	/// <summary>
	/// Queue of requested faces in FIFO order, where the head entry is the one shown. It stays null
	/// until the first RequestFace.
	/// </summary>
	private List<FaceTime> m_aryFt;

	/// <summary>
	/// World-clock time at which the head entry started. Update advances it by each consumed
	/// duration instead of resetting it to now, so any lateness carries into the next entry.
	/// </summary>
	private double m_tFaceCur;

	/// <summary>
	/// Kept so EnsureGender can rebuild m_sprFaceAnim if the displayed gender changes.
	/// </summary>
	private string m_strExpressionAnim;

	private Sprite m_sprFaceAnim;

	public GameObject[] cowboyParts;

	public GameObject[] cowgirlParts;

	/// <summary>
	/// Gender.Player is resolved to the player's own gender each time it is read, and a zero player
	/// gender falls back to Cowgirl. Any other configured gender is returned unchanged.
	/// </summary>
	private Gender genderShow
	{
		get
		{
			if (m_config.gender != Gender.Player)
			{
				return m_config.gender;
			}
			Gender gender = MPlayer.instance.gender;
			if (gender == 0)
			{
				return Gender.Cowgirl;
			}
			return gender;
		}
	}

	public Vector3 headPosition
	{
		get
		{
			if (faceRenderer != null)
			{
				return faceRenderer.transform.position;
			}
			return base.transform.position;
		}
	}

	public Transform headTransform
	{
		get
		{
			if (faceRenderer != null)
			{
				return faceRenderer.transform;
			}
			return null;
		}
	}

	public Transform projectileTransform
	{
		get
		{
			if (rightHandParent != null)
			{
				return rightHandParent.transform;
			}
			return null;
		}
	}

	public AvatarConfig config
	{
		get
		{
			return m_config;
		}
		set
		{
			if (hatRenderer != null)
			{
				hatRenderer.sprite = value.hat;
			}
			SetFace(value.face);
			if (leftHandRenderer != null)
			{
				leftHandRenderer.sprite = value.leftHandSprite;
			}
			if (rightHandRenderer != null)
			{
				rightHandRenderer.sprite = value.rightHandSprite;
			}
			// A hand prefab is rebuilt only when its reference differs from the one in m_config,
			// which is still the old config at this point, so an unchanged prefab keeps its live
			// instance. A null new prefab only destroys the old instance.
			if (leftHandParent != null && m_config.leftHandPrefab != value.leftHandPrefab)
			{
				if (m_gobjLeftHand != null)
				{
					UnityEngine.Object.Destroy(m_gobjLeftHand);
				}
				if (value.leftHandPrefab != null)
				{
					m_gobjLeftHand = UnityEngine.Object.Instantiate(value.leftHandPrefab);
					m_gobjLeftHand.transform.SetParent(leftHandParent, false);
				}
			}
			if (rightHandParent != null && m_config.rightHandPrefab != value.rightHandPrefab)
			{
				if (m_gobjRightHand != null)
				{
					UnityEngine.Object.Destroy(m_gobjRightHand);
				}
				if (value.rightHandPrefab != null)
				{
					m_gobjRightHand = UnityEngine.Object.Instantiate(value.rightHandPrefab);
					m_gobjRightHand.transform.SetParent(rightHandParent, false);
				}
			}
			// A zero gender in the incoming config keeps the current gender, so a config built
			// with a default gender does not reset it.
			Gender gender = m_config.gender;
			m_config = value;
			if (value.gender != 0)
			{
				gender = value.gender;
			}
			m_config.gender = gender;
			// Runs after m_config is replaced so parts and faces follow the new gender.
			EnsureGender();
		}
	}

	/// <summary>
	/// Out-of-combat player look: only the equipped hat's sprite is set, if a hat is equipped.
	/// Gender stays Player so it is resolved from MPlayer.
	/// </summary>
	public static AvatarConfig configPlayer
	{
		get
		{
			AvatarConfig result = default(AvatarConfig);
			MItem mItem = MPlayer.instance.ItemGetGear("hat");
			if (mItem != null)
			{
				string nameSprite = mItem.GetString("sprite");
				result.hat = SpriteLoader.SpriteForNameLocalFallback(nameSprite);
			}
			else
			{
				result.hat = null;
			}
			result.face = null;
			result.leftHandSprite = null;
			result.leftHandPrefab = null;
			result.rightHandSprite = null;
			result.rightHandPrefab = null;
			result.gender = Gender.Player;
			return result;
		}
	}

	/// <summary>
	/// Combat look: the hat is loaded through SpriteLocalForName rather than the local-fallback
	/// loader, and the equipped weapon's sprite goes into the left hand.
	/// </summary>
	public static AvatarConfig configPlayerCombat
	{
		get
		{
			MPlayer instance = MPlayer.instance;
			AvatarConfig result = default(AvatarConfig);
			result.hat = null;
			result.face = null;
			result.leftHandSprite = null;
			result.leftHandPrefab = null;
			result.rightHandSprite = null;
			result.rightHandPrefab = null;
			result.gender = Gender.Player;
			MItem mItemHat = instance.ItemGetGear("hat");
			if (mItemHat != null)
			{
				string nameSprite = mItemHat.GetString("sprite");
				result.hat = SpriteLoader.SpriteLocalForName(nameSprite);
			}
			MItem mItemWeapon = instance.ItemGetGear("weapon");
			if (mItemWeapon != null)
			{
				string nameSpriteWeapon = mItemWeapon.GetString("sprite");
				if (nameSpriteWeapon != null)
				{
					result.leftHandSprite = SpriteLoader.SpriteMeleeWeaponForName(nameSpriteWeapon);
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Player actors get the combat config. Other actors get hat and face sprites named by their
	/// "hat" and "face" strings, with gender Dunno, and a null actor gets a config with every
	/// sprite null.
	/// </summary>
	public static AvatarConfig ConfigFromActor(MActor actor)
	{
		if (actor != null && actor.isPlayer)
		{
			return configPlayerCombat;
		}
		AvatarConfig result = default(AvatarConfig);
		result.hat = null;
		result.face = null;
		result.leftHandSprite = null;
		result.leftHandPrefab = null;
		result.rightHandSprite = null;
		result.rightHandPrefab = null;
		result.gender = Gender.Dunno;
		if (actor == null)
		{
			return result;
		}
		string nameSpriteHat = actor.GetString("hat");
		if (nameSpriteHat != null)
		{
			result.hat = SpriteLoader.SpriteForNameLocalFallback(nameSpriteHat);
		}
		string nameSpriteFace = actor.GetString("face");
		if (nameSpriteFace != null)
		{
			result.face = SpriteLoader.SpriteForNameLocalFallback(nameSpriteFace);
		}
		return result;
	}

	private void Awake()
	{
		// Seeds m_config from the sprites the renderers already show in the scene. The hand prefab
		// fields stay null, so the first config assignment that has a prefab instantiates it.
		m_config.hat = ((!(hatRenderer != null)) ? null : hatRenderer.sprite);
		m_config.face = ((!(faceRenderer != null)) ? null : faceRenderer.sprite);
		m_config.leftHandSprite = ((!(leftHandRenderer != null)) ? null : leftHandRenderer.sprite);
		m_config.rightHandSprite = ((!(rightHandRenderer != null)) ? null : rightHandRenderer.sprite);
		if (m_config.face != null)
		{
			m_sprFaceDefault = m_config.face;
		}
		// Takes the last child of each hand parent that is not the hand's sprite renderer as the
		// existing hand object, so a later config change can destroy it. Both hand parents and
		// both hand renderers must be assigned for this to run.
		for (int iChildLeft = leftHandParent.childCount - 1; iChildLeft >= 0; iChildLeft--)
		{
			Transform xfmChildLeft = leftHandParent.GetChild(iChildLeft);
			if (!(xfmChildLeft == leftHandRenderer.transform))
			{
				m_gobjLeftHand = xfmChildLeft.gameObject;
				break;
			}
		}
		for (int iChildRight = rightHandParent.childCount - 1; iChildRight >= 0; iChildRight--)
		{
			Transform xfmChildRight = rightHandParent.GetChild(iChildRight);
			if (!(xfmChildRight == rightHandRenderer.transform))
			{
				m_gobjRightHand = xfmChildRight.gameObject;
				break;
			}
		}
		EnsureGender();
	}

	public Sprite SprFaceNormal(Gender gender)
	{
		return SprFaceWithGender("normal", gender);
	}

	private Sprite SprFace(string strExpression)
	{
		return SprFaceWithGender(strExpression, genderShow);
	}

	/// <summary>
	/// Formats the gender's template with the trimmed expression; for a cowgirl with expression X
	/// the name is PC_headFace_X_f. A zero gender returns null, which SetFace turns into the
	/// default face.
	/// </summary>
	private Sprite SprFaceWithGender(string strExpression, Gender gender)
	{
		if (gender == 0)
		{
			return null;
		}
		return SpriteLoader.SpriteLocalForName(string.Format(gender == Gender.Cowgirl ? faceSpriteNameTemplateCowgirl : faceSpriteNameTemplateCowboy, MData.TrimMore(strExpression)));
	}

	/// <summary>
	/// Appends a face that is shown for dT after the faces already queued. The sprite is resolved
	/// now, using the current gender.
	/// </summary>
	public void RequestFace(string strExpression, float dT)
	{
		Sprite face = SprFace(strExpression);
		FaceTime item = default(FaceTime);
		item.face = face;
		item.time = dT;
		if (m_aryFt == null)
		{
			m_aryFt = new List<FaceTime>();
		}
		// An empty queue restarts timing at now, so the new head gets its full duration instead of
		// being consumed by time that has already passed.
		if (m_aryFt.Count == 0)
		{
			m_tFaceCur = ClockState.T(ClockState.Clock.World);
		}
		m_aryFt.Add(item);
	}

	private void Update()
	{
		// Nothing happens while the world clock is paused, so queued durations count only unpaused
		// world time.
		if (ClockState.IsPaused(ClockState.Clock.World))
		{
			return;
		}
		// An animation face overrides the queue without draining it. m_tFaceCur does not move
		// meanwhile, so entries that expired during the animation are all removed in one pass
		// afterwards.
		if (m_sprFaceAnim != null)
		{
			SetFace(m_sprFaceAnim);
			return;
		}
		if (m_aryFt == null)
		{
			SetFace(m_config.face);
			return;
		}
		double tNow = ClockState.T(ClockState.Clock.World);
		// Drops each entry whose duration has fully elapsed. For example, entries of 1 and 2
		// started at t=10: at t=11.5 the first is removed and m_tFaceCur becomes 11, while the
		// second stays because 0.5 < 2.
		while (m_aryFt.Count > 0)
		{
			float time = m_aryFt[0].time;
			if (tNow - m_tFaceCur < time)
			{
				break;
			}
			m_tFaceCur += time;
			m_aryFt.RemoveAt(0);
		}
		// Once the queue is empty this passes m_config.face, the same face as the never-queued path.
		SetFace((m_aryFt.Count <= 0) ? m_config.face : m_aryFt[0].face);
	}

	private void SetFace(Sprite spr)
	{
		// Without a face renderer, every face change does nothing.
		if (faceRenderer != null)
		{
			faceRenderer.sprite = ((!(spr != null)) ? m_sprFaceDefault : spr);
		}
	}

	/// <summary>
	/// This face stays until ClearAnimFace is called, whatever the queue holds.
	/// </summary>
	public void SetAnimFace(string strExpression)
	{
		m_strExpressionAnim = strExpression;
		m_sprFaceAnim = SprFace(m_strExpressionAnim);
	}

	public void ClearAnimFace()
	{
		m_strExpressionAnim = null;
		m_sprFaceAnim = null;
	}

	private void EnsureGender()
	{
		Gender gender = genderShow;
		// Only the part set that matches the displayed gender is active. A gender that is neither
		// Cowboy nor Cowgirl hides both sets.
		if (cowboyParts != null)
		{
			bool fCowboy = gender == Gender.Cowboy;
			for (int i = 0; i < cowboyParts.Length; i++)
			{
				GameObject gobjCowboyPart = cowboyParts[i];
				if (gobjCowboyPart != null)
				{
					gobjCowboyPart.SetActive(fCowboy);
				}
			}
		}
		if (cowgirlParts != null)
		{
			bool fCowgirl = gender == Gender.Cowgirl;
			for (int j = 0; j < cowgirlParts.Length; j++)
			{
				GameObject gobjCowgirlPart = cowgirlParts[j];
				if (gobjCowgirlPart != null)
				{
					gobjCowgirlPart.SetActive(fCowgirl);
				}
			}
		}
		// For player configs the face follows the player's gender. The configured face is replaced
		// only when it is unset or still the old default, so a custom face survives, while the
		// default always becomes the new normal face.
		if (m_config.gender == Gender.Player)
		{
			Sprite sprite = SprFace("normal");
			if (m_config.face == null || m_sprFaceDefault == null || m_config.face == m_sprFaceDefault)
			{
				m_config.face = sprite;
				SetFace(sprite);
			}
			m_sprFaceDefault = sprite;
		}
		// Re-resolves an active animation expression for the possibly changed gender.
		if (!string.IsNullOrEmpty(m_strExpressionAnim))
		{
			m_sprFaceAnim = SprFace(m_strExpressionAnim);
		}
	}
}
