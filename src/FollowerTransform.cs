/*
 * Copies its leader's position, rotation or both each LateUpdate, keeping offsets captured at
 * Start.
 */
using UnityEngine;

public class FollowerTransform : MonoBehaviour {

	public Transform leader;

	public enum Type
	{
		PositionAndOrientation,
		Position,
		Orientation
	};

	public Type type;
	public bool maintainOffset = true;

	private Vector3 m_dPosOffset;
	private Quaternion m_quatOffset;

	void Start() {
		if (leader != null && maintainOffset)
		{
			// This is a world-space offset, so it does not rotate with the leader.
			m_dPosOffset = transform.position - leader.position;
			// This is the rotation relative to the leader's frame, so leader.rotation times this
			// offset restores the starting rotation.
			m_quatOffset = Quaternion.Inverse(leader.rotation) * transform.rotation;
		} 
		else
		{
			m_dPosOffset = Vector3.zero;
			m_quatOffset = Quaternion.identity;
		}
	}

	
	void LateUpdate () {
		if(leader == null)
		{
			return;
		}

		switch(type)
		{
		case Type.PositionAndOrientation:
		case Type.Position:
			transform.position = leader.position + m_dPosOffset;
			break;
		}

		// A separate switch lets PositionAndOrientation apply both steps.
		switch(type)
		{
		case Type.PositionAndOrientation:
		case Type.Orientation:
			transform.rotation = leader.rotation * m_quatOffset;
			break;
		}	
	}
}
