using UnityEngine;

/// <summary>
/// The look of a PlayerAvatar: hat, face, what each hand holds (a sprite or a prefab) and the
/// gender. A null sprite means none, a null face the avatar's default face, and a gender of 0
/// keeps the avatar's current gender.
/// </summary>
[System.Serializable]
public struct AvatarConfig {
	public Sprite hat;
	public Sprite face;
	public Sprite leftHandSprite;
	public GameObject leftHandPrefab;
	public Sprite rightHandSprite;
	public GameObject rightHandPrefab;
	public Gender gender;
}
