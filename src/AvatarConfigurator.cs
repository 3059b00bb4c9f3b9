using UnityEngine;

/// <summary>
/// Holds an avatar look, set in the inspector or written field by field at run time, and applies it
/// to the PlayerAvatar (this object's or its children's unless one is assigned) whenever it changes.
/// </summary>
public class AvatarConfigurator : MonoBehaviour {
	public AvatarConfig avatarConfiguration;
	public PlayerAvatar avatar;

	AvatarConfig m_configApplied;
	bool m_fApplied;

	void LateUpdate() {
		if (avatar == null) avatar = GetComponentInChildren<PlayerAvatar>();
		if (avatar == null) return;
		// Applied after Update, so changes written this frame show this frame.
		if (m_fApplied && avatarConfiguration.Equals(m_configApplied)) return;
		avatar.config = avatarConfiguration;
		m_configApplied = avatarConfiguration;
		m_fApplied = true;
	}
}
