using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TogetherPlus
{
    // While the pointer is over one of our windows, the game's own graphic raycasters
    // are switched off, so a click on a mod panel never reaches the buttons behind it.
    // Re-enabled the moment the pointer leaves.
    internal sealed class UiBlockFeature : Feature
    {
        public override string Id => "UiBlock";
        public override string Title => "UI blocking";
        public override string Description => "Clicks on mod panels do not reach the game's buttons below them.";
        protected override bool DefaultEnabled => true;
        public override void Tick() => UiBlock.Apply();
        public override void OnDisabled() { UiBlock.Hover = false; UiBlock.Apply(); }
    }

    internal static class UiBlock
    {
        public static bool Hover;
        private static readonly List<GraphicRaycaster> Off = new List<GraphicRaycaster>();
        private static bool _held;

        public static void Apply()
        {
            try
            {
                if (Hover && !_held)
                {
                    foreach (GraphicRaycaster gr in Object.FindObjectsOfType<GraphicRaycaster>())
                        if (gr != null && gr.enabled) { gr.enabled = false; Off.Add(gr); }
                    _held = true;
                }
                else if (!Hover && _held)
                {
                    foreach (GraphicRaycaster gr in Off) if (gr != null) gr.enabled = true;
                    Off.Clear();
                    _held = false;
                }
            }
            catch { }
            Hover = false;
        }
    }
}
