// Stands in for Unity's transforms (UnityEngine.CoreModule), with the UI's rect layout rule. Rotation is set
// but left out of the geometry.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Derives world position and scale by walking up the parent chain, which matches Unity only
    /// while no transform in the chain is rotated.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal List<Transform> Children = new List<Transform>();
        internal Transform Parent;
        private Vector3 _localPosition;

        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => Parent;
        public int childCount => Children.Count;

        public virtual Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Vector3 position
        {
            get => Parent == null ? localPosition : Parent.TransformPoint(localPosition);
            set => localPosition = Parent == null ? value : Parent.InverseTransformPoint(value);
        }

        public Vector3 lossyScale => Parent == null ? localScale : Vector3.Scale(Parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 point) => position + TransformVector(point);

        public Vector3 TransformVector(Vector3 vector) => Vector3.Scale(lossyScale, vector);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 offset = point - position;
            Vector3 scale = lossyScale;
            return new Vector3(offset.x / scale.x, offset.y / scale.y, offset.z / scale.z);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            Vector3 scale = lossyScale;
            Parent?.Children.Remove(this);
            Parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays)
            {
                Vector3 parentScale = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
                position = world;
            }
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.Parent)
            {
                if (t == parent)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only direct children are searched, and the name must match whole, while Unity's Find
        /// also follows a path of names joined by slashes.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);

        /// <summary>
        /// A root gives 0 here, and SetSiblingIndex leaves a root in place, while Unity orders root
        /// objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => Parent == null ? 0 : Parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (Parent != null)
            {
                Parent.Children.Remove(this);
                Parent.Children.Insert(System.Math.Max(0, System.Math.Min(index, Parent.Children.Count)), this);
            }
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();
    }

    // Unity's layout rule: the rect's size is its anchors' span in the parent's rect plus sizeDelta, and its
    // pivot sits at the anchors' point (taken by pivot) plus anchoredPosition. With no parent it is the
    // screen's canvas, so world units are screen pixels.
    public sealed class RectTransform : Transform
    {
        private float _z;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        private Rect ParentRect => Parent is RectTransform p ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);

        private Vector2 AnchorPoint => ParentRect.min + Vector2.Scale(ParentRect.size, Vector2.Lerp(anchorMin, anchorMax, pivot));

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 at = AnchorPoint + anchoredPosition;
                return new Vector3(at.x, at.y, _z);
            }
            set
            {
                anchoredPosition = (Vector2)value - AnchorPoint;
                _z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        // Bottom left, top left, top right, bottom right.
        public void GetWorldCorners(Vector3[] corners)
        {
            // An array shorter than four throws here, while Unity logs an error and returns.
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class RectTransformUtility
    {
        // A screen-space overlay canvas: the camera is null and every screen point lies on the rect's plane.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // cam is ignored and the result is always true, while Unity casts a ray through cam
            // and returns false when it misses the rect's plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}
