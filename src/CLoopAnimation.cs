/*
 * Keeps an Animator state looping and can freeze it at a chosen point, and wraps Animator playback
 * and time queries for layer 0. Update watches the current state's normalized time. With
 * m_AutoStop it sets the "SpeedWaiting" parameter to 0 once m_StopTime is reached, otherwise it
 * holds it at 1. It replays m_State from its start once time passes 0.999. The play and time
 * helpers return early, or return 0, while the object is inactive. With m_Test set, Update does
 * nothing, and a coroutine instead runs a fixed sequence of snaps and blends between two states
 * and logs their timings.
 */
using System.Collections;
using UnityEngine;

// Simple script to loop an animation

public class CLoopAnimation : MonoBehaviour
{

	// ###########################################################################
	// Members
	// ###########################################################################
	public Animator m_Animator;
	public string m_State;

	public bool m_AutoStop;
	[Tooltip("Normalized Time To Stop")]
	public float m_StopTime = -1.0f;

	public bool m_Test;

	// ###########################################################################
	// MonoBehaviour functions
	// ###########################################################################
	void Start()
	{
		if (m_Animator == null)
		{
			// Falls back to an Animator on the same GameObject; every later call assumes one was
			// found.
			m_Animator = GetComponent<Animator>();
		}

		if (m_Test)
		{
			StartCoroutine(TestAnim());

		}
	}

	// ###########################################################################
	void Update()
	{
		if (m_Test)
			return;

		if (m_AutoStop)
		{
			// Compares normalized time, so a stop time of 0.5 triggers halfway through the current
			// clip.
			if (GetStateTime(true) >= m_StopTime)
			{
				m_Animator.SetFloat("SpeedWaiting", 0.0f);
			}
		}
		else
		{
			m_Animator.SetFloat("SpeedWaiting", 1.0f);
		}

		// Checks whatever state is current on layer 0, not only m_State, and restarts m_State from
		// normalized time 0.
		if (GetStateTime(true) > 0.999f)
		{
			PlayState(m_State);
		}
	}

	// ###########################################################################
	// Functions
	// ###########################################################################
	internal float GetStateTime(bool inNormalized = false)
	{
		// Only the object's own active flag is checked, not its parents'.
		if (! base.gameObject.activeSelf)
		{
			return 0.0f;
		}

		AnimatorStateInfo info = m_Animator.GetCurrentAnimatorStateInfo(0);

		// First function argument asks to get normalized value between [0-1], discarding looping
		if (inNormalized)
		{
			return info.normalizedTime;
		}

		else
		{
			// Converts to seconds: normalized 0.5 of a 2 s clip gives 1 s.
			return info.normalizedTime * info.length;
		}
	}

	// ###########################################################################
	internal void PlayState( string inState, float inNormalizedStartTime = 0.0f, int inLayer = 0)
	{
		if (! base.gameObject.activeSelf)
		{
			return;
		}

		// If the animation is on a secondary layer, a layer mask can be used
		m_Animator.Play(inState, inLayer, inNormalizedStartTime);
	}

	// ###########################################################################
	internal void PlayStateFixedTime(string inState, float inNormalizedStartTime = 0.0f, int inLayer = 0)
	{
		if (! base.gameObject.activeSelf)
		{
			return;
		}

		// PlayInFixedTime takes its time argument in seconds, so the value passed here is a time
		// in seconds, as with TestAnim's 8/24 s.
		m_Animator.PlayInFixedTime(inState, inLayer, inNormalizedStartTime);
	}

	// ###########################################################################
	internal void Play(string inState, float inNormalizedStartTime = 0.0f, bool inBlendToIt = true, int inLayer = 0)
	{
		if (!inBlendToIt)
		{
			// The no-blend path relies on PlayStateFixedTime for the inactive check.
			PlayStateFixedTime(inState, inNormalizedStartTime, inLayer);
		}
		else
		{
			if (!base.gameObject.activeSelf)
			{
				return;
			}

			// Blends over a fixed 0.15 s and enters the target inNormalizedStartTime seconds into
			// it.
			m_Animator.CrossFadeInFixedTime(inState, 0.15f, inLayer, inNormalizedStartTime);
		}
	}

	// ###########################################################################
	internal float GetNamedStateTime(string inState, bool inNormalized = false)
	{
		if (!base.gameObject.activeSelf)
		{
			return 0.0f;
		}

		AnimatorStateInfo info;

		// During a transition the destination state is tried first, then the source, so either end
		// of the blend can be queried by name.
		if(m_Animator.IsInTransition(0))
		{
			// Check if we're asking for the transition state (Can mostly happen if send in Update())
			info = m_Animator.GetNextAnimatorStateInfo(0);

			if (!info.IsName(inState))
			{
				info = m_Animator.GetCurrentAnimatorStateInfo(0);
			}
		}
		else
		{
			info = m_Animator.GetCurrentAnimatorStateInfo(0);
		}

		if (info.IsName(inState))
		{
			// First function argument asks to get normalized value between [0-1], discarding looping
			if (inNormalized)
			{
				return info.normalizedTime;
			}
			else
			{
				return info.normalizedTime * info.length;
			}
		}

		// -1 means neither the current nor the next state on layer 0 is inState, which keeps it
		// distinct from the 0 returned for an inactive object.
		return -1.0f;
	}

	// ###########################################################################
	internal bool IsInTransition()
	{
		return m_Animator.IsInTransition(0);
	}

	// ###########################################################################
	IEnumerator TestAnim()
	{
		// Runs 2x2x2 = 8 passes. pass picks snap or blend into the target, pass2 whether the
		// target toggles, and pass3 whether to start by blending from Waiting.
		string[] statesAnim = { "Forehand", "Backhand-1H" };
		string state = "Waiting";
		int curAnimId = 0;
		int nbPass = 0;

		WaitForFixedUpdate waitFrame = new WaitForFixedUpdate();

		for (int pass = 0; pass < 2; ++pass)
		{
			for (int pass2 = 0; pass2 < 2; ++pass2)
			{
				for (int pass3 = 0; pass3 < 2; ++pass3)
				{
					string myStr = string.Format("{0:00} - ", nbPass);
					if (pass3 != 0)
					{
						PlayStateFixedTime(state);
						yield return waitFrame;
						yield return waitFrame;

						curAnimId = 0;
						Play(statesAnim[curAnimId]);
						yield return waitFrame;
						yield return waitFrame;

						DebugAssert.Assert(IsInTransition(), "Not in transition ?!?");
						myStr += string.Format("In Transation ({0}) {1}->{2} - ", IsInTransition(), state, statesAnim[curAnimId]);
					}
					else
					{
						PlayStateFixedTime(statesAnim[curAnimId]);
						yield return waitFrame;
						yield return waitFrame;

						myStr += string.Format("From {0} - ", statesAnim[curAnimId]);
					}

					// Switch state
					if (pass2 == 0)
					{
						// Toggles between index 0 and 1, so the target differs from the state just
						// entered.
						curAnimId = (curAnimId == 0 ? 1 : 0);
					}

					if (pass == 0)
					{
						// 8 frames at 24 fps: the target starts 0.333 s in.
						PlayStateFixedTime(statesAnim[curAnimId], (1.0f / 24.0f) * 8.0f); // 8 frames
					}
					else
					{
						Play(statesAnim[curAnimId], (1.0f / 24.0f) * 8.0f); // 8 frames
						myStr += "Blended ";
					}
					myStr += string.Format("Started {0} - ", statesAnim[curAnimId]);

					// Check
					yield return waitFrame;
					float stateTime = GetNamedStateTime(statesAnim[curAnimId]);
					// Converts seconds to 60 fps frames. The 0.001 bias stops truncation from
					// turning a product like 20.9999 (for 0.35 s) into 20.
					myStr += string.Format("Time = {0} ; Frame = {1} - ", stateTime, (int)(stateTime * 60.0f + 0.001f));

					yield return waitFrame;
					stateTime = GetNamedStateTime(statesAnim[curAnimId]);
					myStr += string.Format("\nWaited 1 frame ; Time = {0} ; Frame = {1} - ", stateTime, (int)(stateTime * 60.0f + 0.001f));

					yield return waitFrame;
					stateTime = GetNamedStateTime(statesAnim[curAnimId]);
					myStr += string.Format("Waited 1 more frame ; Time = {0} ; Frame = {1} - ", stateTime, (int)(stateTime * 60.0f + 0.001f));

					Debug.Log(myStr + "\n");
					++nbPass;
				}
			}
		}

		yield return null;
	}

	// ###########################################################################
}
