// Stand-in engine internals (not Unity's code): adding components, Awake/OnEnable/OnDisable/OnDestroy on activation
// changes, queued destruction and Invoke timers.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Lifecycle
    {
        internal sealed class PendingInvoke
        {
            public string Method;
            public float Due;
            public float Repeat;
        }

        // Every MonoBehaviour ever added and not yet destroyed, in creation order.
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly List<(Object obj, float due)> s_Delayed = new List<(Object, float)>();

        public static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + (type != null ? type.FullName : "null"));
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(go.m_Transform is RectTransform))
                {
                    ReplaceTransform(go, (Transform)Activator.CreateInstance(type, true));
                    return go.m_Transform;
                }
                return type.IsInstanceOfType(go.m_Transform) ? go.m_Transform : null;
            }
            if (type.GetCustomAttribute<DisallowMultipleComponent>(true) != null && go.GetComponent(type) != null)
            {
                Debug.LogWarning("Can't add component '" + type.Name + "' to " + go.name + " because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                {
                    if (req != null && go.GetComponent(req) == null)
                    {
                        AddComponent(go, req);
                    }
                }
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            c.OnAttached();
            if (c is MonoBehaviour mb)
            {
                Behaviours.Add(mb);
                if (go.activeInHierarchy)
                {
                    Awaken(mb);
                }
            }
            return c;
        }

        // Swaps a GameObject's Transform for a RectTransform, keeping its place in the tree.
        internal static void ReplaceTransform(GameObject go, Transform nt)
        {
            Transform old = go.m_Transform;
            nt.m_GameObject = go;
            nt.m_LocalRotation = old.m_LocalRotation;
            nt.m_LocalScale = old.m_LocalScale;
            nt.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
            {
                int i = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[i] = nt;
            }
            foreach (Transform ch in old.m_Children)
            {
                ch.m_Parent = nt;
                nt.m_Children.Add(ch);
            }
            nt.LocalPos = old.m_LocalPosition;
            go.m_Components[go.m_Components.IndexOf(old)] = nt;
            go.m_Transform = nt;
            old.m_Destroyed = true;
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (mb.m_Awoken)
            {
                return;
            }
            mb.m_Awoken = true;
            Messages.Call(mb, "Awake");
            if (!mb.m_Destroyed && mb.m_Enabled && mb.m_GameObject.activeInHierarchy && !mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = true;
                Messages.Call(mb, "OnEnable");
            }
        }

        static void Disable(MonoBehaviour mb)
        {
            if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Messages.Call(mb, "OnDisable");
            }
        }

        static void CollectBehaviours(GameObject go, List<MonoBehaviour> into, bool onlyActive)
        {
            if (onlyActive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_Components)
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                {
                    into.Add(mb);
                }
            }
            foreach (Transform t in go.m_Transform.m_Children.ToArray())
            {
                CollectBehaviours(t.gameObject, into, onlyActive);
            }
        }

        public static void HierarchyActiveChanged(GameObject go, bool active)
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            CollectBehaviours(go, list, active);
            foreach (MonoBehaviour mb in list)
            {
                if (mb.m_Destroyed)
                {
                    continue;
                }
                if (active)
                {
                    if (!mb.m_GameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    if (!mb.m_Awoken)
                    {
                        Awaken(mb);
                    }
                    else if (mb.m_Enabled && !mb.m_OnEnableCalled)
                    {
                        mb.m_OnEnableCalled = true;
                        Messages.Call(mb, "OnEnable");
                    }
                }
                else
                {
                    Disable(mb);
                    Coroutines.StopAll(mb);
                }
            }
        }

        public static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || mb.m_Destroyed || mb.m_GameObject == null)
            {
                return;
            }
            if (mb.m_Enabled)
            {
                if (mb.m_GameObject.activeInHierarchy)
                {
                    if (!mb.m_Awoken)
                    {
                        Awaken(mb);
                    }
                    else if (!mb.m_OnEnableCalled)
                    {
                        mb.m_OnEnableCalled = true;
                        Messages.Call(mb, "OnEnable");
                    }
                }
            }
            else
            {
                Disable(mb);
            }
        }

        public static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f)
            {
                s_Delayed.Add((obj, Time.time + t));
                return;
            }
            if (!obj.m_DestroyQueued)
            {
                obj.m_DestroyQueued = true;
                s_DestroyQueue.Add(obj);
            }
        }

        // Runs at the end of each frame: destroys what was queued, and delayed destructions that are due.
        internal static void ProcessDestroyQueue()
        {
            for (int i = s_Delayed.Count - 1; i >= 0; i--)
            {
                if (s_Delayed[i].due <= Time.time)
                {
                    QueueDestroy(s_Delayed[i].obj, 0f);
                    s_Delayed.RemoveAt(i);
                }
            }
            while (s_DestroyQueue.Count > 0)
            {
                Object[] batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in batch)
                {
                    if (!o.m_Destroyed)
                    {
                        DestroyNow(o);
                    }
                }
            }
        }

        public static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    Disable(mb);
                    Coroutines.StopAll(mb);
                    mb.m_Invokes.Clear();
                    if (mb.m_Awoken)
                    {
                        Messages.Call(mb, "OnDestroy");
                    }
                    Behaviours.Remove(mb);
                }
                c.m_GameObject?.m_Components.Remove(c);
                c.m_Destroyed = true;
            }
            else
            {
                obj.m_Destroyed = true;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            CollectBehaviours(go, list, false);
            foreach (MonoBehaviour mb in list)
            {
                Disable(mb);
            }
            foreach (MonoBehaviour mb in list)
            {
                Coroutines.StopAll(mb);
                mb.m_Invokes.Clear();
                if (mb.m_Awoken && !mb.m_Destroyed)
                {
                    Messages.Call(mb, "OnDestroy");
                }
            }
            Transform t = go.m_Transform;
            t.m_Parent?.m_Children.Remove(t);
            t.m_Parent = null;
            MarkDestroyed(go);
            foreach (MonoBehaviour mb in list)
            {
                Behaviours.Remove(mb);
            }
        }

        static void MarkDestroyed(GameObject go)
        {
            foreach (Transform ch in go.m_Transform.m_Children.ToArray())
            {
                MarkDestroyed(ch.gameObject);
            }
            foreach (Component c in go.m_Components)
            {
                c.m_Destroyed = true;
            }
            go.m_Destroyed = true;
            Registry.RemoveGameObject(go);
        }

        public static void AddInvoke(MonoBehaviour mb, string method, float time, float repeat)
        {
            mb.m_Invokes.Add(new PendingInvoke { Method = method, Due = Time.time + Math.Max(0f, time), Repeat = repeat });
        }

        internal static void RunInvokes()
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (mb.m_Destroyed || mb.m_Invokes.Count == 0)
                {
                    continue;
                }
                foreach (PendingInvoke inv in mb.m_Invokes.ToArray())
                {
                    if (inv.Due > Time.time || mb.m_Destroyed || !mb.m_Invokes.Contains(inv))
                    {
                        continue;
                    }
                    if (inv.Repeat > 0f)
                    {
                        inv.Due += inv.Repeat;
                    }
                    else
                    {
                        mb.m_Invokes.Remove(inv);
                    }
                    Messages.CallByName(mb, inv.Method, null);
                }
            }
        }
    }
}
