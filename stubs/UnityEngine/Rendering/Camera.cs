// Stand-in for UnityEngine's Camera, Light and RenderSettings (not Unity's code): a perspective camera with real
// projection math on the 1920x1080 screen, lights and ambient settings as plain data.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)Screen.width / Screen.height;

        // The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Object o in Registry.Find(typeof(Camera), false))
                {
                    Camera c = (Camera)o;
                    if (c.enabled && c.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        float TanHalf => (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        // Screen pixels (bottom-left origin); z is the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            Vector2 ndc;
            if (orthographic)
            {
                ndc = new Vector2(v.x / (orthographicSize * aspect), v.y / orthographicSize);
            }
            else
            {
                float z = Math.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
                ndc = new Vector2(v.x / (z * TanHalf * aspect), v.y / (z * TanHalf));
            }
            return new Vector3((ndc.x + 1f) * 0.5f * pixelWidth, (ndc.y + 1f) * 0.5f * pixelHeight, v.z);
        }

        Vector3 LocalDir(Vector3 screen)
        {
            float nx = screen.x / pixelWidth * 2f - 1f;
            float ny = screen.y / pixelHeight * 2f - 1f;
            return new Vector3(nx * TanHalf * aspect, ny * TanHalf, 1f);
        }

        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            if (orthographic)
            {
                float nx = screen.x / pixelWidth * 2f - 1f;
                float ny = screen.y / pixelHeight * 2f - 1f;
                return transform.position + transform.rotation * new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, screen.z);
            }
            return transform.position + transform.rotation * (LocalDir(screen) * screen.z);
        }

        public Ray ScreenPointToRay(Vector3 screen)
        {
            if (orthographic)
            {
                return new Ray(ScreenToWorldPoint(new Vector3(screen.x, screen.y, nearClipPlane)), transform.forward);
            }
            Vector3 dir = (transform.rotation * LocalDir(screen)).normalized;
            return new Ray(transform.position, dir);
        }

        public void Render()
        {
        }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum FogMode
    {
        Linear = 1,
        Exponential = 2,
        ExponentialSquared = 3
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientSkyColor { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.11f, 0.11f, 0.11f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.05f, 0.05f, 0.05f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
    }
}
