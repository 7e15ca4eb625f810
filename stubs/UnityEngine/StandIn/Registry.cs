// Stand-in engine internals (not Unity's code): the list of live GameObjects and assets that lookups search.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class Registry
    {
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<WeakReference<Object>> s_Assets = new List<WeakReference<Object>>();
        static int s_AssetAdds;

        public static void AddGameObject(GameObject go)
        {
            s_GameObjects.Add(go);
        }

        public static void RemoveGameObject(GameObject go)
        {
            s_GameObjects.Remove(go);
        }

        public static void AddAsset(Object o)
        {
            s_Assets.Add(new WeakReference<Object>(o));
            if (++s_AssetAdds % 4096 == 0)
            {
                s_Assets.RemoveAll(w => !w.TryGetTarget(out Object t) || t.m_Destroyed);
            }
        }

        // Live GameObjects in creation order (a copy, safe to change the scene while walking it).
        public static GameObject[] LiveGameObjects()
        {
            List<GameObject> list = new List<GameObject>(s_GameObjects.Count);
            foreach (GameObject go in s_GameObjects)
            {
                if (!go.m_Destroyed)
                {
                    list.Add(go);
                }
            }
            return list.ToArray();
        }

        public static List<GameObject> Roots()
        {
            List<GameObject> list = new List<GameObject>();
            foreach (GameObject go in s_GameObjects)
            {
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null)
                {
                    list.Add(go);
                }
            }
            return list;
        }

        public static int RootIndex(Transform t)
        {
            return Roots().IndexOf(t.gameObject);
        }

        public static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
            {
                foreach (GameObject go in LiveGameObjects())
                {
                    if (includeInactive || go.activeInHierarchy)
                    {
                        yield return go;
                    }
                }
                yield break;
            }
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (GameObject go in LiveGameObjects())
                {
                    if (!includeInactive && !go.activeInHierarchy)
                    {
                        continue;
                    }
                    foreach (Component c in go.m_Components.ToArray())
                    {
                        if (!c.m_Destroyed && type.IsInstanceOfType(c))
                        {
                            yield return c;
                        }
                    }
                }
                if (!type.IsInterface)
                {
                    yield break;
                }
            }
            foreach (WeakReference<Object> w in s_Assets.ToArray())
            {
                if (w.TryGetTarget(out Object o) && !o.m_Destroyed && type.IsInstanceOfType(o))
                {
                    yield return o;
                }
            }
        }
    }
}
