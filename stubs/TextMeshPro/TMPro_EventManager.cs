// Stand-in for TextMeshPro's event manager (not TextMeshPro's code): TEXT_CHANGED_EVENT, called with the text
// object each time a TMP text is laid out again (its mesh rebuilt).
using System;
using System.Collections.Generic;

namespace TMPro
{
    public class FastAction<A>
    {
        readonly List<Action<A>> m_Listeners = new List<Action<A>>();

        public void Add(Action<A> rhs)
        {
            if (rhs != null && !m_Listeners.Contains(rhs))
            {
                m_Listeners.Add(rhs);
            }
        }

        public void Remove(Action<A> rhs)
        {
            m_Listeners.Remove(rhs);
        }

        public void Call(A a)
        {
            foreach (Action<A> l in m_Listeners.ToArray())
            {
                l(a);
            }
        }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }
}
