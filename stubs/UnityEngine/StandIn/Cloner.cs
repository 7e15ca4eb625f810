// Stand-in engine internals (not Unity's code): Instantiate. Copies a GameObject tree (components get their
// serialized fields, references inside the tree point to the copies) or an asset object (fields copied deeply).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly s_Engine = typeof(Object).Assembly;

        public static Object Clone(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                return CloneAsset(original);
            }
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<(Component src, Component dst)> pairs = new List<(Component, Component)>();
            GameObject root = CreateTree(srcGo, map, pairs);
            root.name = srcGo.name + "(Clone)";
            foreach ((Component src, Component dst) in pairs)
            {
                CopyComponentFields(src, dst, map);
            }
            Transform st = srcGo.transform;
            Transform rt = root.transform;
            if (parent != null)
            {
                rt.SetParent(parent, false);
                if (instantiateInWorldSpace)
                {
                    rt.SetPositionAndRotation(st.position, st.rotation);
                }
            }
            else
            {
                rt.SetPositionAndRotation(st.position, st.rotation);
                rt.m_LocalScale = st.lossyScale;
            }
            if (root.activeInHierarchy)
            {
                List<MonoBehaviour> all = new List<MonoBehaviour>();
                foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    all.Add(mb);
                }
                foreach (MonoBehaviour mb in all)
                {
                    if (!mb.m_Destroyed && mb.gameObject.activeInHierarchy)
                    {
                        Lifecycle.Awaken(mb);
                    }
                }
            }
            return (Object)map[original];
        }

        // Builds the copy of the tree (inactive to Awake until it is complete) and maps old objects to new ones.
        static GameObject CreateTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            Type tt = src.transform is RectTransform ? typeof(RectTransform) : typeof(Transform);
            GameObject go = new GameObject(src.name, tt);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            Transform s = src.transform;
            Transform d = go.transform;
            map[s] = d;
            if (s is RectTransform srt && d is RectTransform drt)
            {
                drt.anchorMin = srt.anchorMin;
                drt.anchorMax = srt.anchorMax;
                drt.pivot = srt.pivot;
                drt.sizeDelta = srt.sizeDelta;
                drt.anchoredPosition3D = srt.anchoredPosition3D;
            }
            else
            {
                d.m_LocalPosition = s.m_LocalPosition;
            }
            d.m_LocalRotation = s.m_LocalRotation;
            d.m_LocalScale = s.m_LocalScale;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed)
                {
                    continue;
                }
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_GameObject = go;
                go.m_Components.Add(n);
                if (n is MonoBehaviour mb)
                {
                    Lifecycle.Behaviours.Add(mb);
                }
                if (c is Behaviour cb)
                {
                    ((Behaviour)n).m_Enabled = cb.m_Enabled;
                }
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (Transform ch in s.m_Children)
            {
                GameObject cgo = CreateTree(ch.gameObject, map, pairs);
                cgo.transform.m_Parent = d;
                d.m_Children.Add(cgo.transform);
            }
            return go;
        }

        // Engine components keep all their fields; scripts keep public and [SerializeField] ones, as Unity serializes.
        static void CopyComponentFields(Component src, Component dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engineType = t.Assembly == s_Engine;
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsInitOnly || f.IsLiteral)
                    {
                        continue;
                    }
                    if (!engineType)
                    {
                        bool serialized = (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsNotSerialized;
                        if (!serialized)
                        {
                            continue;
                        }
                    }
                    f.SetValue(dst, DeepCopy(f.GetValue(src), map));
                }
            }
        }

        static Object CloneAsset(Object original)
        {
            Type type = original.GetType();
            Object copy = (Object)RuntimeHelpers.GetUninitializedObject(type);
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            map[original] = copy;
            CopyAllFields(original, copy, type, typeof(Object), map);
            copy.InitClone(original.name + "(Clone)");
            return copy;
        }

        static void CopyAllFields(object src, object dst, Type type, Type stopAt, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (!f.IsLiteral)
                    {
                        f.SetValue(dst, DeepCopy(f.GetValue(src), map));
                    }
                }
            }
        }

        static object DeepCopy(object v, Dictionary<object, object> map)
        {
            if (v == null)
            {
                return null;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType || v is Delegate || v is Type || v is MemberInfo)
            {
                return v;
            }
            if (map.TryGetValue(v, out object known))
            {
                return known;
            }
            if (v is Object)
            {
                return v;
            }
            if (v is Events.UnityEventBase)
            {
                // Runtime listeners stay behind; the persistent ones come along, as Unity serializes them.
                Events.UnityEventBase fresh = (Events.UnityEventBase)Activator.CreateInstance(t, true);
                fresh.m_Persistent.AddRange(((Events.UnityEventBase)v).m_Persistent);
                map[v] = fresh;
                return fresh;
            }
            if (v is Array arr)
            {
                Array na = Array.CreateInstance(t.GetElementType(), arr.Length);
                map[v] = na;
                for (int i = 0; i < arr.Length; i++)
                {
                    na.SetValue(DeepCopy(arr.GetValue(i), map), i);
                }
                return na;
            }
            if (t.IsGenericType && t.Namespace == "System.Collections.Generic")
            {
                ConstructorInfo ctor = t.GetConstructor(Type.EmptyTypes);
                if (ctor == null)
                {
                    return v;
                }
                object nc = ctor.Invoke(null);
                map[v] = nc;
                if (v is IDictionary d)
                {
                    IDictionary nd = (IDictionary)nc;
                    foreach (DictionaryEntry e in d)
                    {
                        nd[DeepCopy(e.Key, map)] = DeepCopy(e.Value, map);
                    }
                    return nc;
                }
                MethodInfo add = t.GetMethod("Add", new[] { t.GetGenericArguments()[0] });
                if (add == null || !(v is IEnumerable items))
                {
                    return v;
                }
                foreach (object item in items)
                {
                    add.Invoke(nc, new[] { DeepCopy(item, map) });
                }
                return nc;
            }
            if (t.IsSerializable || t.Assembly == s_Engine)
            {
                object n = RuntimeHelpers.GetUninitializedObject(t);
                map[v] = n;
                CopyAllFields(v, n, t, typeof(object), map);
                return n;
            }
            return v;
        }
    }
}
