// Stand-in for the UnityEngine.Rendering enums and settings the plug-in names (not Unity's code).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum GraphicsDeviceType
    {
        OpenGLCore = 17,
        Direct3D11 = 2,
        Null = 4,
        Vulkan = 21
    }

    public class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        // The game renders with URP: a pipeline asset is set.
        public static RenderPipelineAsset currentRenderPipeline { get; set; } = StandInUrp();

        static RenderPipelineAsset StandInUrp()
        {
            RenderPipelineAsset a = ScriptableObject.CreateInstance<RenderPipelineAsset>();
            a.name = "UniversalRenderPipelineAsset";
            return a;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5
    }
}
