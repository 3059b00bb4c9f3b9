/*
 * Copies a leader transform's world position, rotation or both onto this object every LateUpdate,
 * after the ordinary Update movement. When maintainOffset is set, the offsets are captured once in
 * Start; the position offset stays in world space and does not turn with the leader.
 */
using System;
using UnityEngine;

/// <summary>
/// Simple script to get another transform to locked follow!
/// </summary>
public class FollowerTransform : MonoBehaviour
{
	public enum Type
	{
		PositionAndOrientation,
		Position,
		Orientation,
	}

	public Transform leader;
	public bool maintainOffset = true;
	public Type type;

	Vector3		m_dPosOffset;
	Quaternion	m_quatOffset;

	void Start()
	{
		if (leader != null && maintainOffset)
		{
			m_dPosOffset = transform.position - leader.position;
			// Stored relative to the leader, so leader.rotation times this offset reproduces the
			// starting rotation.
			m_quatOffset = Quaternion.Inverse(leader.rotation) * transform.rotation;
		}
		else
		{
			m_dPosOffset = Vector3.zero;
			m_quatOffset = Quaternion.identity;
		}
	}

	void LateUpdate()
	{
		if (leader == null) return;

		if (type == Type.PositionAndOrientation || type == Type.Position)
		{
			transform.position = leader.position + m_dPosOffset;
		}
		if (type == Type.PositionAndOrientation || type == Type.Orientation)
		{
			transform.rotation = leader.rotation * m_quatOffset;
		}
	}
}
