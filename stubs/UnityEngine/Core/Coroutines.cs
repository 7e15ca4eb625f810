// Stand-in for Unity's coroutine types (not Unity's code): Coroutine, YieldInstruction, WaitForSeconds and friends,
// CustomYieldInstruction, WaitUntil/WaitWhile and AsyncOperation; the engine steps them each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal float m_WaitUntil;
        internal int m_ReadyFrame;
        internal bool m_EndOfFrame;
        internal bool m_Done;

        internal Coroutine()
        {
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f)
                {
                    m_Until = Time.realtimeSinceStartup + waitTime;
                }
                if (Time.realtimeSinceStartup < m_Until)
                {
                    return true;
                }
                m_Until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => m_Predicate();
    }

    // An operation that completes later; the engine polls it once per frame on the main thread.
    public class AsyncOperation : YieldInstruction
    {
        bool m_Done;
        Action<AsyncOperation> m_Completed;

        public bool isDone => m_Done;

        public virtual float progress => m_Done ? 1f : 0f;

        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_Done)
                {
                    value?.Invoke(this);
                }
                else
                {
                    m_Completed += value;
                }
            }
            remove { m_Completed -= value; }
        }

        // Returns true once the work has finished (called by the frame loop).
        internal virtual bool PollDone() => true;

        internal void MarkDone()
        {
            if (m_Done)
            {
                return;
            }
            m_Done = true;
            Action<AsyncOperation> c = m_Completed;
            m_Completed = null;
            if (c != null)
            {
                try
                {
                    c(this);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        internal void Track() => Coroutines.TrackOperation(this);
    }
}

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        static readonly List<Coroutine> s_All = new List<Coroutine>();
        static readonly List<AsyncOperation> s_Operations = new List<AsyncOperation>();
        internal static bool InEndOfFramePhase;

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { m_Owner = owner, m_Root = routine };
            c.m_Stack.Push(routine);
            owner.m_Coroutines.Add(c);
            s_All.Add(c);
            Step(c);
            return c;
        }

        public static void Stop(Coroutine c)
        {
            c.m_Done = true;
            c.m_Owner?.m_Coroutines.Remove(c);
        }

        public static void StopAll(MonoBehaviour mb)
        {
            foreach (Coroutine c in mb.m_Coroutines.ToArray())
            {
                Stop(c);
            }
        }

        static void Step(Coroutine c)
        {
            while (!c.m_Done)
            {
                if (c.m_Stack.Count == 0)
                {
                    Stop(c);
                    return;
                }
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    Stop(c);
                    return;
                }
                if (c.m_Done)
                {
                    return;
                }
                if (!moved)
                {
                    c.m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    c.m_Stack.Push(nested);
                    continue;
                }
                SetWait(c, y);
                return;
            }
        }

        static void SetWait(Coroutine c, object y)
        {
            c.m_Wait = y;
            c.m_EndOfFrame = y is WaitForEndOfFrame;
            c.m_ReadyFrame = Time.frameCount + 1;
            if (c.m_EndOfFrame && !InEndOfFramePhase)
            {
                c.m_ReadyFrame = Time.frameCount;
            }
            if (y is WaitForSeconds w)
            {
                c.m_WaitUntil = Time.time + w.m_Seconds;
            }
            if (y is AsyncOperation op)
            {
                TrackOperation(op);
            }
        }

        static bool Ready(Coroutine c)
        {
            if (Time.frameCount < c.m_ReadyFrame)
            {
                return false;
            }
            switch (c.m_Wait)
            {
                case WaitForSeconds _:
                    return Time.time >= c.m_WaitUntil;
                case CustomYieldInstruction cy:
                    try
                    {
                        return !cy.keepWaiting;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                        Stop(c);
                        return false;
                    }
                case AsyncOperation op:
                    return op.isDone;
                case Coroutine other:
                    return other.m_Done;
                default:
                    return true;
            }
        }

        // One pass over the waiting coroutines: the normal pass after Update, or the end-of-frame pass.
        internal static void Tick(bool endOfFrame)
        {
            InEndOfFramePhase = endOfFrame;
            foreach (Coroutine c in s_All.ToArray())
            {
                if (c.m_Done)
                {
                    continue;
                }
                MonoBehaviour o = c.m_Owner;
                if (o == null || o.m_GameObject == null || !o.m_GameObject.activeInHierarchy)
                {
                    Stop(c);
                    continue;
                }
                if (c.m_EndOfFrame != endOfFrame || !Ready(c))
                {
                    continue;
                }
                Step(c);
            }
            s_All.RemoveAll(c => c.m_Done);
            InEndOfFramePhase = false;
        }

        internal static void TrackOperation(AsyncOperation op)
        {
            if (!op.isDone && !s_Operations.Contains(op))
            {
                s_Operations.Add(op);
            }
        }

        // Marks finished operations done (their completed events run here, on the main thread).
        internal static void PollOperations()
        {
            foreach (AsyncOperation op in s_Operations.ToArray())
            {
                bool done;
                try
                {
                    done = op.PollDone();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    done = true;
                }
                if (done)
                {
                    s_Operations.Remove(op);
                    op.MarkDone();
                }
            }
        }
    }
}
