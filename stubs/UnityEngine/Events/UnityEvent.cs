// Stand-in for UnityEngine.Events (not Unity's code): UnityAction delegates and UnityEvent listener lists.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public enum UnityEventCallState
    {
        Off = 0,
        EditorAndRuntime = 1,
        RuntimeOnly = 2
    }

    public abstract class UnityEventBase
    {
        // Listeners set up with the object (as in the editor), each with its call state.
        internal List<(Delegate call, UnityEventCallState state)> m_Persistent = new List<(Delegate, UnityEventCallState)>();

        public abstract int GetListenerCount();

        public abstract void RemoveAllListeners();

        public int GetPersistentEventCount() => m_Persistent.Count;

        public void SetPersistentListenerState(int index, UnityEventCallState state)
        {
            m_Persistent[index] = (m_Persistent[index].call, state);
        }

        protected IEnumerable<Delegate> LivePersistent()
        {
            foreach ((Delegate call, UnityEventCallState state) in m_Persistent.ToArray())
            {
                if (state != UnityEventCallState.Off)
                {
                    yield return call;
                }
            }
        }

        // A listener's exception is logged and the remaining listeners still run.
        protected static void Run(Action call)
        {
            try
            {
                call();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_Listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_Listeners.Add(call);

        public void RemoveListener(UnityAction call) => m_Listeners.Remove(call);

        public override void RemoveAllListeners() => m_Listeners.Clear();

        public override int GetListenerCount() => m_Listeners.Count;

        public void Invoke()
        {
            foreach (Delegate d in LivePersistent())
            {
                Run(() => ((UnityAction)d)());
            }
            foreach (UnityAction a in m_Listeners.ToArray())
            {
                Run(() => a());
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_Listeners.Add(call);

        public void RemoveListener(UnityAction<T0> call) => m_Listeners.Remove(call);

        public override void RemoveAllListeners() => m_Listeners.Clear();

        public override int GetListenerCount() => m_Listeners.Count;

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in LivePersistent())
            {
                Run(() => ((UnityAction<T0>)d)(arg0));
            }
            foreach (UnityAction<T0> a in m_Listeners.ToArray())
            {
                Run(() => a(arg0));
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        readonly List<UnityAction<T0, T1>> m_Listeners = new List<UnityAction<T0, T1>>();

        public void AddListener(UnityAction<T0, T1> call) => m_Listeners.Add(call);

        public void RemoveListener(UnityAction<T0, T1> call) => m_Listeners.Remove(call);

        public override void RemoveAllListeners() => m_Listeners.Clear();

        public override int GetListenerCount() => m_Listeners.Count;

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate d in LivePersistent())
            {
                Run(() => ((UnityAction<T0, T1>)d)(arg0, arg1));
            }
            foreach (UnityAction<T0, T1> a in m_Listeners.ToArray())
            {
                Run(() => a(arg0, arg1));
            }
        }
    }
}
