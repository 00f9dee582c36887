// Stand-in for the engine: Canvas and CanvasGroup.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        /// <summary>Raised once per frame by the frame loop, before the (absent) UI drawing.</summary>
        public static event WillRenderCanvases willRenderCanvases;

        internal override void OnStandInAdded()
        {
            if (!(gameObject.transform is RectTransform)) gameObject.AddComponent<RectTransform>();
        }

        /// <summary>Raises willRenderCanvases, then lays out every canvas.</summary>
        internal static void RaiseWillRenderCanvases()
        {
            willRenderCanvases?.Invoke();
            UI.LayoutRebuilder.RebuildAllCanvases();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
