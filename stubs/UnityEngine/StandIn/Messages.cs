// Stand-in engine internals (not Unity's code): finds and calls a behaviour's message methods (Awake, Update, ...)
// by name through reflection, private or public, cached per type; exceptions are logged like Unity logs them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Messages
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new Dictionary<(Type, string), MethodInfo>();

        // The most derived parameterless method of that name, searched up to MonoBehaviour.
        public static MethodInfo Find(Type type, string name)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue((type, name), out MethodInfo m))
                {
                    return m;
                }
                m = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                {
                    foreach (MethodInfo mi in t.GetMethods(Flags))
                    {
                        if (mi.Name == name && mi.GetParameters().Length == 0 && !mi.IsGenericMethodDefinition)
                        {
                            m = mi;
                            break;
                        }
                    }
                    if (m != null)
                    {
                        break;
                    }
                }
                s_Cache[(type, name)] = m;
                return m;
            }
        }

        // A parameterless method of that name anywhere in the type's hierarchy (for ScriptableObject messages).
        public static MethodInfo FindAny(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo mi in t.GetMethods(Flags))
                {
                    if (mi.Name == name && mi.GetParameters().Length == 0 && !mi.IsGenericMethodDefinition)
                    {
                        return mi;
                    }
                }
            }
            return null;
        }

        public static bool Has(MonoBehaviour b, string name) => Find(b.GetType(), name) != null;

        // Calls the message if the type declares it; a Start/Awake that returns IEnumerator runs as a coroutine.
        public static void Call(MonoBehaviour b, string name)
        {
            MethodInfo m = Find(b.GetType(), name);
            if (m == null)
            {
                return;
            }
            object r = Invoke(m, b, null);
            if (r is IEnumerator e && b != null && b.gameObject != null && b.gameObject.activeInHierarchy)
            {
                b.StartCoroutine(e);
            }
        }

        public static object Invoke(MethodInfo m, object target, object[] args)
        {
            try
            {
                return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
        }

        // For Invoke/StartCoroutine/SendMessage by name: a method with no parameter or one parameter.
        public static object CallByName(MonoBehaviour b, string name, object value)
        {
            for (Type t = b.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo mi in t.GetMethods(Flags))
                {
                    if (mi.Name != name || mi.IsGenericMethodDefinition)
                    {
                        continue;
                    }
                    int n = mi.GetParameters().Length;
                    if (n == 0)
                    {
                        return Invoke(mi, b, null);
                    }
                    if (n == 1)
                    {
                        return Invoke(mi, b, new object[] { value });
                    }
                }
            }
            Debug.LogError("Trying to Invoke method: " + b.GetType().Name + "." + name + " couldn't be called.");
            return null;
        }

        public static void Send(GameObject go, string name, object value)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                {
                    CallByName(mb, name, value);
                }
            }
        }
    }
}
