/*
 * Pulses the emission colour of the attached object's renderer over time, each instance offset by
 * its own Phase.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using PurrNet;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace TogetherPlus
{
    internal sealed class FairyBlink : MonoBehaviour
    {
        public float Phase;
        public Color Color = Color.white;
        private Renderer _r;
        private MaterialPropertyBlock _mb;
        private void Awake() { _r = GetComponent<Renderer>(); _mb = new MaterialPropertyBlock(); }
        private void Update()
        {
            if (_r == null) return;
            // Brightness runs from 0.25 at the sine's trough to 1.70 at its peak, repeating about
            // every 3.7 seconds.
            float e = 0.25f + 1.45f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(Time.time * 1.7f + Phase), 1.5f);
            _r.GetPropertyBlock(_mb); _mb.SetColor("_EmissionColor", Color * e); _r.SetPropertyBlock(_mb);
        }
    }
}
