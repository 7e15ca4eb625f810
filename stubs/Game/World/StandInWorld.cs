// Stand-in for the game's world scene (not the game's code): builds the place the players walk in
// (ground, camera with its CinemachineBrain, sun, lamp posts, a bench with a focus spot, a drawing
// board, a pond with a fishing spot), the world's managers, the local player's body at the spawn
// point and the bodies of the other players; Exit tears it all down.
using System.Collections.Generic;
using Cinemachine;
using PurrNet;
using UnityEngine;

public static class StandInWorld
{
    // Where things stand (metres).
    internal static readonly Vector3 BoardPosition = new Vector3(0f, 0f, 8f);
    internal static readonly Vector3 FishingSpot = new Vector3(0f, 0f, -8f);
    internal static readonly Vector3 PondCenter = new Vector3(0f, 0f, -14f);
    internal static readonly Vector3 BenchPosition = new Vector3(6f, 0f, 0f);
    internal static readonly Vector3 SpawnPoint = new Vector3(0f, 0f, -1f);

    private static readonly Dictionary<ushort, PlayerController> Remote = new Dictionary<ushort, PlayerController>();
    // Screen canvases of the world (UI roots sit at the top of the scene, outside World).
    private static readonly List<GameObject> UiRoots = new List<GameObject>();

    /// <summary>The world's root object while a world is loaded.</summary>
    public static GameObject Root { get; private set; }

    /// <summary>The local player's body while a world is loaded.</summary>
    public static PlayerController LocalPlayer { get; private set; }

    /// <summary>Builds the world scene with the local player's body at the spawn point (place: the
    /// player's place in the lobby, 1 for the first).</summary>
    public static void Enter(string localPlayerName, int place)
    {
        if (Root != null) Exit();
        Root = new GameObject("World");

        // Ground, sky and camera.
        var ground = Child(Root, "Ground", Vector3.zero);
        AddBox(ground, new Vector3(80f, 0.02f, 80f), new Vector3(0f, -0.01f, 0f));
        var sun = Child(Root, "Sun", new Vector3(0f, 30f, 0f));
        sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        var sunLight = sun.AddComponent<Light>();
        sunLight.type = LightType.Directional;
        var camGo = Child(Root, "Main Camera", new Vector3(0f, 4f, -6f));
        camGo.tag = "MainCamera";
        camGo.AddComponent<Camera>();
        camGo.AddComponent<CinemachineBrain>();

        // The world's managers (kept when the game already has one).
        var managers = Child(Root, "Managers", Vector3.zero);
        Manager<InputManager>(managers);
        Manager<ClickManager>(managers);
        Manager<TaskManager>(managers);
        Manager<InventoryManager>(managers);
        Manager<FishingManager>(managers);

        // Lamp posts along the path.
        for (int i = 0; i < 4; i++)
        {
            var post = Child(Root, "StreetLamp_" + (i + 1), new Vector3(i % 2 == 0 ? -4f : 4f, 0f, -6f + i * 5f));
            AddBox(post, new Vector3(0.25f, 3.4f, 0.25f), new Vector3(0f, 1.7f, 0f));
            var bulb = Child(post, "Bulb", new Vector3(0f, 3.3f, 0f));
            var l = bulb.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 8f;
            l.intensity = 1f;
        }

        // A park bench with a focus spot.
        var bench = Child(Root, "ParkBench", BenchPosition);
        AddBox(bench, new Vector3(1.8f, 0.5f, 0.6f), new Vector3(0f, 0.25f, 0f));
        FocusAreaController.Build(bench, "FocusArea_Bench", new Vector3(0f, 0f, 0.8f), FocusActivity.Study, FocusActivity.Read);

        // The drawing board (a 2 x 1.25 m chalkboard; its front, -z, faces the origin).
        var board = Child(Root, "DrawingBoard", BoardPosition);
        QuadPainterGPU.Build(board, "ChalkBoard", new Vector2Int(256, 160), false);
        Manager<DrawingManager>(managers);

        // The pond and the fishing spot on its shore.
        var pond = Child(Root, "Pond", PondCenter);
        pond.layer = LayerMask.NameToLayer("Water");
        AddBox(pond, new Vector3(14f, 0.1f, 10f), new Vector3(0f, 0.05f, 0f)).gameObject.layer = pond.layer;
        Child(Root, "FishingSpot", FishingSpot);

        // The style chooser (closed until its key is pressed) and its desk camera.
        var custom = CustomizationUIController.Build();
        UiRoots.Add(custom.gameObject);
        Manager<MainSceneManager>(managers);
        if (MonoSingleton<MainSceneManager>.I != null) MonoSingleton<MainSceneManager>.I.DeskCamera = custom.PreviewCamera;

        // The local player at the spawn point, a little apart from the players who came before.
        LocalPlayer = MakeBody(localPlayerName, SpawnPoint + Vector3.right * (place % 3 - 1) * 1.2f);
        LocalPlayer.IsLocalBody = true;
        if (LocalPlayer.localPlayer.HasValue) LocalPlayer.SetOwner(LocalPlayer.localPlayer.Value);
    }

    /// <summary>Tears the world down (all bodies, the board, the managers it made).</summary>
    public static void Exit()
    {
        foreach (var pc in Remote.Values)
            if (pc != null) Object.Destroy(pc.gameObject);
        Remote.Clear();
        foreach (var ui in UiRoots)
            if (ui != null) Object.Destroy(ui);
        UiRoots.Clear();
        if (Root != null) Object.Destroy(Root);
        Root = null;
        LocalPlayer = null;
    }

    /// <summary>
    /// Adds (or returns) the body of another player of the session, owned by that player, a few
    /// metres from the origin until its first pose arrives.
    /// </summary>
    public static PlayerController AddPlayer(PlayerID id, string playerName)
    {
        if (Root == null) return null;
        if (LocalPlayer != null && LocalPlayer.hasOwner && LocalPlayer.owner.Value == id) return LocalPlayer;
        PlayerController pc;
        if (Remote.TryGetValue(id.id, out pc) && pc != null)
        {
            pc.SetName(playerName);
            return pc;
        }
        float a = id.id * 1.3f;
        pc = MakeBody(playerName, new Vector3(Mathf.Cos(a) * 2f, 0f, Mathf.Sin(a) * 2f));
        pc.SetOwner(id);
        Remote[id.id] = pc;
        return pc;
    }

    /// <summary>Removes another player's body.</summary>
    public static void RemovePlayer(PlayerID id)
    {
        PlayerController pc;
        if (!Remote.TryGetValue(id.id, out pc)) return;
        Remote.Remove(id.id);
        if (pc != null) Object.Destroy(pc.gameObject);
    }

    /// <summary>The body of a player of the session (the local one included), or null.</summary>
    public static PlayerController FindPlayer(PlayerID id)
    {
        if (LocalPlayer != null && LocalPlayer.hasOwner && LocalPlayer.owner.Value == id) return LocalPlayer;
        PlayerController pc;
        return Remote.TryGetValue(id.id, out pc) ? pc : null;
    }

    /// <summary>True while the player types into the chat box or another text field.</summary>
    internal static bool IsTyping()
    {
        try
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es != null && es.currentSelectedGameObject != null && es.currentSelectedGameObject.GetComponent<TMPro.TMP_InputField>() != null)
                return true;
            if (TextChannelManager.HasInstance && TextChannelManager.I.IsInputEntered) return true;
        }
        catch { }
        return false;
    }

    // ---- building blocks --------------------------------------------------------------------

    private static PlayerController MakeBody(string playerName, Vector3 at)
    {
        var go = new GameObject("Player");
        go.transform.SetParent(Root.transform, false);
        go.transform.position = at;
        go.layer = LayerMask.NameToLayer("Player");
        var cc = go.AddComponent<CharacterController>();
        cc.center = new Vector3(0f, 1f, 0f);
        cc.height = 2f;
        cc.radius = 0.35f;
        go.AddComponent<PlayerFocusController>();
        go.AddComponent<PlayerMovementController>();
        var pc = go.AddComponent<PlayerController>();
        go.AddComponent<PlayerCustomizationController>();
        pc.Build(playerName);
        return pc;
    }

    internal static GameObject Child(GameObject parent, string name, Vector3 localPos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPos;
        return go;
    }

    /// <summary>A box-shaped prop part: a renderer with a box mesh and a box collider.</summary>
    internal static BoxCollider AddBox(GameObject go, Vector3 size, Vector3 center)
    {
        var mesh = new Mesh();
        mesh.name = go.name;
        mesh.bounds = new Bounds(center, size);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>();
        var col = go.AddComponent<BoxCollider>();
        col.size = size;
        col.center = center;
        return col;
    }

    private static void Manager<T>(GameObject managers) where T : MonoBehaviour
    {
        if (MonoSingleton<T>.HasInstance) return;
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(managers.transform, false);
        go.AddComponent<T>();
    }
}
