// Stand-in for the Unity engine: Animator. There are no clips: each state lasts one second and its time runs with the frames.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    public enum AvatarIKGoal { LeftFoot = 0, RightFoot = 1, LeftHand = 2, RightHand = 3 }

    public struct AnimatorStateInfo
    {
        internal string m_Name;
        internal float m_Time;

        public float length { get { return m_Name == null ? 0f : Animator.StateLength; } }
        public float normalizedTime { get { return m_Name == null ? 0f : m_Time / Animator.StateLength; } }
        public bool IsName(string name) { return m_Name != null && m_Name == name; }
    }

    public class Animator : Behaviour
    {
        internal const float StateLength = 1f;

        public AnimatorUpdateMode updateMode;

        AnimatorStateInfo m_Current = new AnimatorStateInfo { m_Name = "" };
        AnimatorStateInfo m_Next;
        float m_FadeLeft;
        Dictionary<string, float> m_Floats = new Dictionary<string, float>();

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            PlayInFixedTime(stateName, layer, float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * StateLength);
        }

        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            m_Current = new AnimatorStateInfo { m_Name = stateName, m_Time = float.IsNegativeInfinity(fixedTime) ? 0f : fixedTime };
            m_Next = new AnimatorStateInfo();
        }

        /// <summary>Starts a transition that lasts fixedTransitionDuration seconds, then the state becomes current.</summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            m_Next = new AnimatorStateInfo { m_Name = stateName, m_Time = fixedTimeOffset };
            m_FadeLeft = fixedTransitionDuration;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return m_Current; }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return m_Next; }
        public bool IsInTransition(int layerIndex) { return m_Next.m_Name != null; }

        public void SetFloat(string name, float value) { m_Floats[name] = value; }
        public float GetFloat(string name) { return m_Floats.TryGetValue(name, out float value) ? value : 0f; }

        internal void Advance(float deltaTime)
        {
            m_Current.m_Time += deltaTime;
            if (m_Next.m_Name == null)
                return;
            m_Next.m_Time += deltaTime;
            if ((m_FadeLeft -= deltaTime) <= 0f)
            {
                m_Current = m_Next;
                m_Next = new AnimatorStateInfo();
            }
        }
    }
}
