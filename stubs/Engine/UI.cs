/*
 * Stand-in for Unity's canvas and UI components: plain holders of what the plug-in sets and
 * reads. Canvas.scaleFactor follows a CanvasScaler on the canvas and the current screen size.
 */
using System;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        private float ownScale = 1f;

        internal override Type[] Requires => new[] { typeof(RectTransform) };

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera? worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool isRootCanvas => transform.parent is not { } p || p.GetComponentInParent<Canvas>(true) is null;

        public float scaleFactor
        {
            get
            {
                if (GetComponent<CanvasScaler>() is not { enabled: true } s) return ownScale;
                if (s.uiScaleMode == CanvasScaler.ScaleMode.ConstantPixelSize) return s.scaleFactor;
                float w = MathF.Log2(Screen.width / s.referenceResolution.x), h = MathF.Log2(Screen.height / s.referenceResolution.y);
                return MathF.Pow(2f, w + (h - w) * s.matchWidthOrHeight);
            }
            set => ownScale = value;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public abstract class Graphic : MonoBehaviour
    {
        internal override Type[] Requires => new[] { typeof(RectTransform), typeof(CanvasRenderer) };

        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas? canvas => GetComponentInParent<Canvas>(true);
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>()!;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite? sprite { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture? texture { get; set; }
    }

    public class Mask : MonoBehaviour
    {
        internal override Type[] Requires => new[] { typeof(RectTransform) };
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : MonoBehaviour
    {
        internal override Type[] Requires => new[] { typeof(RectTransform) };
    }
}
