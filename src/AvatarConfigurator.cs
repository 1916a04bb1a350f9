using UnityEngine;

/// <summary>
/// Holds a look for the PlayerAvatar on this object or below it and applies it: once at start and
/// again whenever a field of avatarConfiguration changes, e.g. the character creator setting gender
/// and face on the portrait.
/// </summary>
public class AvatarConfigurator : MonoBehaviour
{
	/// <summary>
	/// A field, not a property, so callers can set its members in place.
	/// </summary>
	public AvatarConfig avatarConfiguration;

	PlayerAvatar m_pa;
	AvatarConfig m_configApplied;
	bool m_fApplied;

	void Start()
	{
		m_pa = GetComponentInChildren<PlayerAvatar>();
		Apply();
	}

	void Update()
	{
		if (!m_fApplied || !m_configApplied.Equals(avatarConfiguration))
		{
			Apply();
		}
	}

	void Apply()
	{
		if (m_pa == null)
		{
			return;
		}
		m_pa.config = avatarConfiguration;
		m_configApplied = avatarConfiguration;
		m_fApplied = true;
	}
}
