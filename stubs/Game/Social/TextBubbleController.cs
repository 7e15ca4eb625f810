// Stand-in for the game's TextBubbleController (not the game's code): the speech bubble over a
// player's head. ShowTextBubble is a networked RPC whose body (_Original_1) runs on every player
// and shows the text for a few seconds.
using System.Runtime.CompilerServices;
using System.Text;
using PurrNet;
using TMPro;
using UnityEngine;

public class TextBubbleController : NetworkBehaviour
{
    public const float ShowSeconds = 5f;

    private TextMeshPro _bubbleText;
    private float _hideAt;

    /// <summary>The text shown now, empty while no bubble is up.</summary>
    public string Shown => _bubbleText != null && _bubbleText.gameObject.activeSelf ? _bubbleText.text : string.Empty;

    /// <summary>The bubble RPC: sent to everyone, who run ShowTextBubble_Original_1.</summary>
    [ObserversRpc(requireServer: false)]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowTextBubble(byte[] text, RPCInfo info = default(RPCInfo))
    {
        SendRpc(nameof(ShowTextBubble), 1, text);
    }

    /// <summary>The bubble RPC's body: the text over the head for a few seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowTextBubble_Original_1(byte[] text, RPCInfo info = default(RPCInfo))
    {
        if (text == null) return;
        if (_bubbleText == null)
        {
            var go = new GameObject("TextBubble");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 2.4f, 0f);
            _bubbleText = go.AddComponent<TextMeshPro>();
            _bubbleText.fontSize = 3f;
        }
        _bubbleText.text = Encoding.Unicode.GetString(text);
        _bubbleText.gameObject.SetActive(true);
        _hideAt = Time.time + ShowSeconds;
    }

    private void Update()
    {
        if (_bubbleText != null && _bubbleText.gameObject.activeSelf && Time.time >= _hideAt)
            _bubbleText.gameObject.SetActive(false);
    }
}
