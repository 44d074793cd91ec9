// Stand-in for the Unity engine: MonoBehaviour and coroutines.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unity refuses to start a coroutine on a MonoBehaviour whose GameObject is inactive
            // and logs an error, while this stub starts and steps it at once.
            Coroutine c = new Coroutine(this, routine);
            EngineHost.s_Coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.m_Done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in EngineHost.s_Coroutines)
                if (c.m_Owner == this)
                    c.m_Done = true;
        }
    }

    public class YieldInstruction {}

    public sealed class WaitForFixedUpdate : YieldInstruction {}

    public sealed class WaitForEndOfFrame : YieldInstruction {}

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    /// <summary>A running coroutine: steps its enumerator at the frame phase that its last yield asked for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, FixedUpdate, EndOfFrame, Routine }

        internal readonly MonoBehaviour m_Owner;
        readonly IEnumerator m_Routine;
        internal bool m_Done;
        internal Wait m_Wait;
        int m_ResumeFrame;
        float m_ResumeTime;
        Coroutine m_Inner;
        Coroutine m_Outer;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Routine = routine; }

        /// <summary>Whether this coroutine waits for the given phase and that wait is over.</summary>
        internal bool IsDue(Wait phase)
        {
            if (m_Done || m_Wait != phase)
                return false;
            switch (phase)
            {
                case Wait.Frame: return Time.frameCount >= m_ResumeFrame;
                case Wait.Seconds: return Time.time >= m_ResumeTime;
                case Wait.Routine: return m_Inner.m_Done;
            }
            return true;
        }

        internal void Step()
        {
            if (m_Done)
                return;
            bool more;
            try
            {
                more = m_Routine.MoveNext();
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more)
            {
                Finish();
                return;
            }
            object current = m_Routine.Current;
            if (current is AsyncOperation operation)
                current = operation.WaitUntilDone();
            switch (current)
            {
                case WaitForSeconds w:
                    m_Wait = Wait.Seconds;
                    m_ResumeTime = Time.time + w.m_Seconds;
                    break;
                case WaitForFixedUpdate _:
                    m_Wait = Wait.FixedUpdate;
                    break;
                case WaitForEndOfFrame _:
                    m_Wait = Wait.EndOfFrame;
                    break;
                case Coroutine inner:
                    WaitFor(inner);
                    break;
                case IEnumerator nested:
                    Coroutine child = new Coroutine(m_Owner, nested);
                    EngineHost.s_Coroutines.Add(child);
                    WaitFor(child);
                    child.Step();
                    break;
                default:
                    m_Wait = Wait.Frame;
                    m_ResumeFrame = Time.frameCount + 1;
                    break;
            }
        }

        void WaitFor(Coroutine inner)
        {
            m_Wait = Wait.Routine;
            m_Inner = inner;
            inner.m_Outer = this;
        }

        void Finish()
        {
            m_Done = true;
            // The routine that waited for this one goes on at once.
            if (m_Outer != null && m_Outer.m_Inner == this && m_Outer.m_Wait == Wait.Routine)
                m_Outer.Step();
        }
    }
}
