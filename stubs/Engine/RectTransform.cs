/*
 * Stand-in for Unity's RectTransform: a Transform laid out inside its parent's rect by anchors,
 * pivot, sizeDelta and anchoredPosition, as Unity's layout rules put it. A root screen-space
 * canvas spans the screen: its rect is the screen size over the scale factor, centred on the
 * screen (overlay, so world units are pixels) or on the camera's view plane (camera mode).
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private float z;

        public RectTransform() { }
        public RectTransform(IntPtr pointer) : base(pointer) { }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        /// <summary>The canvas this rect is the root of, when it spans the screen.</summary>
        private Canvas? ScreenCanvas => GetComponent<Canvas>() is { isRootCanvas: true } c && c.renderMode != RenderMode.WorldSpace ? c : null;

        private Camera? CanvasCamera(Canvas c) => c.renderMode == RenderMode.ScreenSpaceCamera ? c.worldCamera : null;

        private Rect ParentRect => parent is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                Vector2 size = ScreenCanvas is { } c
                    ? new Vector2(Screen.width, Screen.height) / c.scaleFactor
                    : Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                Vector2 p = ScreenCanvas is null ? pivot : new(0.5f, 0.5f);
                return new(-p.x * size.x, -p.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                return pr.min + Vector2.Scale(pr.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (ScreenCanvas is not { } c) return new Vector3(AnchorReference.x + anchoredPosition.x, AnchorReference.y + anchoredPosition.y, z);
                if (CanvasCamera(c) is not { } cam) return new(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                return cam.transform.position + cam.transform.forward * c.planeDistance;
            }
            set
            {
                anchoredPosition = (Vector2)value - AnchorReference;
                z = value.z;
            }
        }

        public override Quaternion localRotation
        {
            get => ScreenCanvas is { } c && CanvasCamera(c) is { } cam ? cam.transform.rotation : base.localRotation;
            set => base.localRotation = value;
        }

        public override Vector3 localScale
        {
            get
            {
                if (ScreenCanvas is not { } c) return base.localScale;
                float s = c.scaleFactor;
                if (CanvasCamera(c) is { } cam)
                    s *= (cam.orthographic ? 2f * cam.orthographicSize : 2f * c.planeDistance * MathF.Tan(cam.fieldOfView * Mathf.Deg2Rad / 2f)) / Screen.height;
                return new(s, s, s);
            }
            set => base.localScale = value;
        }

        /// <summary>Bottom left, top left, top right, bottom right, in world space.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera? cam, Vector3 worldPoint) =>
            cam is null ? worldPoint : cam.WorldToScreenPoint(worldPoint);
    }
}
