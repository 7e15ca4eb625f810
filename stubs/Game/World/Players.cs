// Stand-in for the game's player body (not the game's code): PlayerController (the networked body
// with its name plate, model renderers and voice), its transform sync between players, the
// focus state every player sees, and the microphone (talked into by the start's !talk) whose
// speaking state the voice chat carries to the other players.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet;
using TMPro;
using UnityEngine;

/// <summary>A player's body. The owner moves it; the others get its pose through RPCs.</summary>
public class PlayerController : NetworkBehaviour
{
    // The name plate above the head (read by the plug-in by name).
    private TMP_Text _playerNameText;
    // The model's renderers (read by the plug-in by name).
    private List<SkinnedMeshRenderer> _skinnedMeshRenderers = new List<SkinnedMeshRenderer>();

    public PlayerVoiceController PlayerVoice;

    // The name this body was made with (the persona name).
    internal string PlayerName = string.Empty;
    // True for the body this instance made for its own player.
    internal bool IsLocalBody;

    private Vector3 _sentPos = new Vector3(float.NaN, 0f, 0f);
    private float _sentYaw;
    private float _nextSend;
    private float _nextFullSend;
    private bool _sentFocus;

    /// <summary>Builds the body's parts: model, name plate, voice. Called once by the world.</summary>
    internal void Build(string playerName)
    {
        PlayerName = playerName ?? string.Empty;
        gameObject.name = "Player_" + PlayerName;

        // The model: a direct child with the skinned body and the hair.
        var model = new GameObject("Model");
        model.transform.SetParent(transform, false);
        var body = new GameObject("Body");
        body.transform.SetParent(model.transform, false);
        _skinnedMeshRenderers.Add(body.AddComponent<SkinnedMeshRenderer>());
        var hair = new GameObject("Hair");
        hair.transform.SetParent(model.transform, false);
        hair.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        _skinnedMeshRenderers.Add(hair.AddComponent<SkinnedMeshRenderer>());

        // The name plate: a world-space canvas above the head.
        var plate = new GameObject("NamePlate");
        plate.transform.SetParent(transform, false);
        plate.transform.localPosition = new Vector3(0f, 2.2f, 0f);
        var canvas = plate.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        var label = new GameObject("Name");
        label.transform.SetParent(plate.transform, false);
        var text = label.AddComponent<TextMeshPro>();
        text.text = PlayerName;
        _playerNameText = text;

        PlayerVoice = gameObject.AddComponent<PlayerVoiceController>();
    }

    /// <summary>Shows a new name on the plate (from the player's name card).</summary>
    internal void SetName(string playerName)
    {
        PlayerName = playerName ?? string.Empty;
        if (_playerNameText != null) _playerNameText.text = PlayerName;
    }

    /// <summary>Gives the body to a network player; every network part gets a key of its own.</summary>
    internal void SetOwner(PlayerID id)
    {
        foreach (var ni in GetComponents<NetworkIdentity>())
        {
            ni.GiveOwnership(id);
            ni.networkKey = ni.GetType().Name + "#" + id.id;
        }
    }

    private void Update()
    {
        // The local body takes this player's network id once a session has one.
        if (IsLocalBody && !hasOwner && localPlayer.HasValue) SetOwner(localPlayer.Value);
        if (!IsLocalBody || !hasOwner || !isClient) return;

        // The owner sends its pose when it changed (10 a second at most) and every 2 s anyway,
        // so a player who joins later sees it too.
        float now = Time.unscaledTime;
        Vector3 p = transform.position;
        float yaw = transform.eulerAngles.y;
        bool moved = float.IsNaN(_sentPos.x) || (p - _sentPos).sqrMagnitude > 0.0004f || Mathf.Abs(Mathf.DeltaAngle(yaw, _sentYaw)) > 1f;
        if ((moved && now >= _nextSend) || now >= _nextFullSend)
        {
            _sentPos = p;
            _sentYaw = yaw;
            _nextSend = now + 0.1f;
            _nextFullSend = now + 2f;
            SyncTransformRPC(p, yaw);
        }
        var focus = GetComponent<PlayerFocusController>();
        bool f = focus != null && focus.IsFocus;
        if (f != _sentFocus)
        {
            _sentFocus = f;
            SyncFocusRPC(f);
        }
        bool talking = PlayerVoiceController.Talking;
        if (talking != PlayerVoice.IsSpeaking)
        {
            PlayerVoice.IsSpeaking = talking;
            SyncVoiceRPC(talking);
        }
    }

    // ---- pose and focus of the other players ------------------------------------------------

    [ObserversRpc(requireServer: false, excludeOwner: true)]
    internal void SyncTransformRPC(Vector3 position, float yaw, RPCInfo info = default(RPCInfo))
    {
        SendRpc(nameof(SyncTransformRPC), 3, position, yaw);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SyncTransformRPC_Original_3(Vector3 position, float yaw, RPCInfo info)
    {
        if (IsLocalBody) return;
        transform.position = position;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    [ObserversRpc(requireServer: false, excludeOwner: true)]
    internal void SyncFocusRPC(bool isFocus, RPCInfo info = default(RPCInfo))
    {
        SendRpc(nameof(SyncFocusRPC), 4, isFocus);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SyncFocusRPC_Original_4(bool isFocus, RPCInfo info)
    {
        if (IsLocalBody) return;
        var focus = GetComponent<PlayerFocusController>();
        if (focus != null) focus.SetRemoteFocus(isFocus);
    }

    [ObserversRpc(requireServer: false, excludeOwner: true)]
    internal void SyncVoiceRPC(bool isSpeaking, RPCInfo info = default(RPCInfo))
    {
        SendRpc(nameof(SyncVoiceRPC), 5, isSpeaking);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SyncVoiceRPC_Original_5(bool isSpeaking, RPCInfo info)
    {
        if (IsLocalBody) return;
        PlayerVoice.IsSpeaking = isSpeaking;
    }
}

/// <summary>Whether the player's microphone is sending (set by the voice chat).</summary>
public class PlayerVoiceController : MonoBehaviour
{
    public bool IsSpeaking;

    // The microphone: this player talks into it until then (simulated clock).
    private static float _talkUntil;

    /// <summary>Talks into the microphone for that many seconds (the start's !talk).</summary>
    public static void Talk(float seconds) { _talkUntil = Time.unscaledTime + seconds; }

    internal static bool Talking { get { return Time.unscaledTime < _talkUntil; } }
}
