/*
 * Fires timed face-expression events while an animator state plays, catching every event time
 * crossed since the previous update, including when the clip loops. On exit, it clears expressions
 * set by SetExpression events that have already passed. OnStateEnter must run first, because it
 * sets the avatar and the previous-time marker that updates rely on.
 */
using System;
using UnityEngine;

public class AnimEvents : StateMachineBehaviour
{
	public enum EventType
	{
		SetExpression,
		ClearExpression
	}

	[Serializable]
	public struct AnimEvent
	{
		public float	time;
		public	EventType	type;
		public	string		stringParameter;
		public	int			intParemeter;
	}

	public	AnimEvent[]	events;
	public	bool		clearAtEnd	= true;
	/// <summary>
	/// Elapsed seconds at the last update. It starts at -1 on entry so that an event at time 0
	/// fires on the first update.
	/// </summary>
	float				m_tPrev;
	PlayerAvatar		m_avatar;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		m_tPrev 	= -1.0f;
		m_avatar	= animator.GetComponent<PlayerAvatar>();
	}
	
	public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if (clearAtEnd && m_avatar != null)
		{
			for (var i = 0; i < events.Length; i++)
			{
				// Only SetExpression events that have already passed can have set a face, so only
				// those are cleared.
				if (events[i].time < m_tPrev)
				{
					var type = events[i].type;

					switch(type)
					{
						case EventType.SetExpression :
							m_avatar.ClearAnimFace();
							break;
					}
				}
			}
		}
	}

	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Seconds into the current loop. For example, normalizedTime 2.25 on a 4 s clip gives 0.25
		// * 4 = 1 s.
		var fElapsed	= ((stateInfo.normalizedTime - Mathf.Floor(stateInfo.normalizedTime))) * stateInfo.length;
		for (var i = 0; i < events.Length; i++)
		{
			var fEvent = (float)events[i].time;
			
			// Time went backwards, so the clip looped. Fire events after the old time up to the
			// clip end, and those from the start up to the new time.
			if (fElapsed < m_tPrev)
			{
				if (fEvent <= fElapsed || fEvent > m_tPrev)
					RunEvent(events[i]);
			}
			else if (fEvent <= fElapsed && fEvent > m_tPrev)
				RunEvent(events[i]);
		}

		m_tPrev = fElapsed;
	}

	void RunEvent(AnimEvent ae)
	{
		switch(ae.type)
		{
			case EventType.SetExpression :
				if (m_avatar != null)
					m_avatar.SetAnimFace(ae.stringParameter);
				break;
			
			case EventType.ClearExpression :
				if (m_avatar != null)
					m_avatar.ClearAnimFace();
				break;
		}
	}
}
