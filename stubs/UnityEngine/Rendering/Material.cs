// Stand-in for UnityEngine's Shader, Material and MaterialPropertyBlock (not Unity's code): named shaders and
// materials as dictionaries of properties.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4
    }

    public sealed class Shader : Object
    {
        // The shaders this stand-in game ships (a URP game with the UI, sprite and TextMeshPro shaders).
        static readonly string[] s_Known =
        {
            "Universal Render Pipeline/Lit",
            "Universal Render Pipeline/Simple Lit",
            "Universal Render Pipeline/Unlit",
            "Universal Render Pipeline/Particles/Unlit",
            "Sprites/Default",
            "UI/Default",
            "TextMeshPro/Sprite",
            "TextMeshPro/Distance Field",
            "Hidden/Internal-Colored"
        };

        static readonly Dictionary<string, Shader> s_Loaded = new Dictionary<string, Shader>();

        // The properties every stand-in shader declares (name, type).
        static readonly (string name, Rendering.ShaderPropertyType type)[] s_Props =
        {
            ("_BaseColor", Rendering.ShaderPropertyType.Color),
            ("_BaseMap", Rendering.ShaderPropertyType.Texture),
            ("_Color", Rendering.ShaderPropertyType.Color),
            ("_MainTex", Rendering.ShaderPropertyType.Texture),
            ("_EmissionColor", Rendering.ShaderPropertyType.Color),
            ("_Smoothness", Rendering.ShaderPropertyType.Range),
            ("_Cutoff", Rendering.ShaderPropertyType.Range)
        };

        Shader()
        {
        }

        public int GetPropertyCount() => s_Props.Length;

        public string GetPropertyName(int index) => s_Props[index].name;

        public Rendering.ShaderPropertyType GetPropertyType(int index) => s_Props[index].type;

        public static Shader Find(string name)
        {
            if (name == null || Array.IndexOf(s_Known, name) < 0)
            {
                return null;
            }
            if (!s_Loaded.TryGetValue(name, out Shader s) || s == null)
            {
                s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                s_Loaded[name] = s;
            }
            return s;
        }
    }

    internal static class PropertyIds
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();

        public static int Get(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id))
                {
                    id = s_Names.Count + 1;
                    s_Names.Add(name);
                    s_Ids[name] = id;
                }
                return id;
            }
        }

        public static string Name(int id)
        {
            lock (s_Ids)
            {
                return id > 0 && id <= s_Names.Count ? s_Names[id - 1] : "#" + id;
            }
        }
    }

    public class Material : Object
    {
        internal Dictionary<string, object> m_Props = new Dictionary<string, object>();
        internal HashSet<string> m_Keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Props = new Dictionary<string, object>(source.m_Props);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool enableInstancing { get; set; }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        T Get<T>(string n, T fallback) => m_Props.TryGetValue(n, out object v) && v is T t ? t : fallback;

        public bool HasProperty(string n) => shader != null;
        public bool HasProperty(int id) => shader != null;

        public void SetColor(string n, Color c) => m_Props[n] = c;
        public void SetColor(int id, Color c) => SetColor(PropertyIds.Name(id), c);
        public Color GetColor(string n) => Get(n, Color.white);
        public Color GetColor(int id) => GetColor(PropertyIds.Name(id));

        public void SetFloat(string n, float f) => m_Props[n] = f;
        public void SetFloat(int id, float f) => SetFloat(PropertyIds.Name(id), f);
        public float GetFloat(string n) => Get(n, 0f);
        public float GetFloat(int id) => GetFloat(PropertyIds.Name(id));

        public void SetInt(string n, int v) => m_Props[n] = (float)v;
        public void SetInt(int id, int v) => SetInt(PropertyIds.Name(id), v);
        public int GetInt(string n) => (int)Get(n, 0f);

        public void SetVector(string n, Vector4 v) => m_Props[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(PropertyIds.Name(id), v);

        public void SetTexture(string n, Texture t) => m_Props[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(PropertyIds.Name(id), t);
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public Texture GetTexture(int id) => GetTexture(PropertyIds.Name(id));

        public void EnableKeyword(string k) => m_Keywords.Add(k);

        public void SetOverrideTag(string tag, string val) => m_Props["tag:" + tag] = val;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();

        public void Clear() => m_Props.Clear();

        public void SetColor(string n, Color c) => m_Props[n] = c;
        public void SetColor(int id, Color c) => SetColor(PropertyIds.Name(id), c);
        public Color GetColor(string n) => m_Props.TryGetValue(n, out object v) && v is Color c ? c : Color.clear;
        public void SetFloat(string n, float f) => m_Props[n] = f;
        public void SetFloat(int id, float f) => SetFloat(PropertyIds.Name(id), f);
        public float GetFloat(string n) => m_Props.TryGetValue(n, out object v) && v is float f ? f : 0f;
        public void SetVector(string n, Vector4 v) => m_Props[n] = v;
        public void SetTexture(string n, Texture t) => m_Props[n] = t;
    }
}
