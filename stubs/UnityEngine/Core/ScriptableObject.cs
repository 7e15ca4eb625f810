// Stand-in for UnityEngine.ScriptableObject (not Unity's code): a data asset created by type, with Awake/OnEnable.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            foreach (string m in new[] { "Awake", "OnEnable" })
            {
                System.Reflection.MethodInfo mi = Messages.FindAny(type, m);
                if (mi != null)
                {
                    Messages.Invoke(mi, so, null);
                }
            }
            return so;
        }
    }
}
