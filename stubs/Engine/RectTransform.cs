/*
 * Stand-in for Unity's RectTransform: a Transform laid out inside its parent's rect by anchors,
 * pivot, sizeDelta and anchoredPosition.
 */
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public RectTransform() { }
        public RectTransform(IntPtr pointer) : base(pointer) { }
    }
}
