// Stand-in of Unity's Transform and RectTransform for running the game's scripts outside Unity.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Position, rotation and scale in a parent/child hierarchy. World space is the screen in
    /// pixels: a RectTransform without a RectTransform parent covers a 1920x1080 screen whose
    /// bottom-left corner is the world origin.
    /// </summary>
    public class Transform : Component
    {
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal Transform()
        {
        }

        internal IReadOnlyList<Transform> Children => _children;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>Moves the object under parent, last among its siblings; activity changes send OnEnable/OnDisable.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == null) parent = null;
            if (ReferenceEquals(parent, _parent)) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Can't make " + name + " a child of its own descendant " + parent.name + ".");
                return;
            }

            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;

            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);

            if (worldPositionStays)
            {
                rotation = worldRotation;
                Vector3 parentScale = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
                position = worldPosition;
            }

            bool isActive = gameObject.activeInHierarchy;
            if (isActive != wasActive) EngineHost.HierarchyActivityChanged(gameObject, isActive);
        }

        /// <summary>Leaves the parent without any message (for a destroyed object).</summary>
        internal void Detach()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        /// <summary>Takes over the parent link, sibling place, children and local values of the replaced Transform.</summary>
        internal void TakePlaceOf(Transform old)
        {
            _parent = old._parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(old)] = this;
            _children = old._children;
            foreach (Transform child in _children) child._parent = this;
            old._children = new List<Transform>();
            old._parent = null;
            _localRotation = old._localRotation;
            _localScale = old._localScale;
        }

        /// <summary>Finds a child by name, or a descendant by a "child/grandchild" path; inactive ones too.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current._children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }

                if (next == null) return null;
                current = next;
            }

            return current;
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            List<Transform> siblings = _parent._children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>True when this is parent or one of its descendants.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }

            return false;
        }

        public Vector3 localPosition
        {
            get => GetStoredPosition();
            set => SetStoredPosition(value);
        }

        internal virtual Vector3 GetStoredPosition() => _localPosition;

        internal virtual void SetStoredPosition(Vector3 value) => _localPosition = value;

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>The product of the scales up the hierarchy (rotation ignored).</summary>
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            _localRotation = _localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = _localRotation * Vector3.Scale(_localScale, point) + localPosition;
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(_localRotation) * (inParent - localPosition);
            return new Vector3(Divide(local.x, _localScale.x), Divide(local.y, _localScale.y), Divide(local.z, _localScale.z));
        }

        private static float Divide(float value, float by) => by == 0f ? 0f : value / by;
    }

    /// <summary>
    /// A Transform placed by anchors inside its parent's rect. As set from scripts in Unity,
    /// anchoredPosition and sizeDelta stay as they are when anchors, pivot or the parent change.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        /// <summary>Size of the rect of a RectTransform that has no RectTransform parent (e.g. a canvas).</summary>
        internal static readonly Vector2 RootSize = new Vector2(1920f, 1080f);

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition;
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private float _z;

        internal RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get => _anchorMin;
            set => _anchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => _anchorMax;
            set => _anchorMax = value;
        }

        public Vector2 pivot
        {
            get => _pivot;
            set => _pivot = value;
        }

        /// <summary>Position of the pivot relative to the anchors' reference point.</summary>
        public Vector2 anchoredPosition
        {
            get => _anchoredPosition;
            set => _anchoredPosition = value;
        }

        /// <summary>Size added to the distance between the anchors.</summary>
        public Vector2 sizeDelta
        {
            get => _sizeDelta;
            set => _sizeDelta = value;
        }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                _sizeDelta -= offset;
                _anchoredPosition += Vector2.Scale(offset, Vector2.one - _pivot);
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                _sizeDelta += offset;
                _anchoredPosition += Vector2.Scale(offset, _pivot);
            }
        }

        /// <summary>The rect in local space, computed from the parent's rect (the pivot is the origin).</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = parent is RectTransform p
                    ? Vector2.Scale(p.rect.size, _anchorMax - _anchorMin) + _sizeDelta
                    : RootSize;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Where anchoredPosition zero lies in the parent's space.</summary>
        private Vector2 AnchorReference()
        {
            if (!(parent is RectTransform p)) return Vector2.Scale(RootSize, _pivot);
            Rect parentRect = p.rect;
            Vector2 anchor = _anchorMin + Vector2.Scale(_anchorMax - _anchorMin, _pivot);
            return parentRect.min + Vector2.Scale(parentRect.size, anchor);
        }

        internal override Vector3 GetStoredPosition()
        {
            Vector2 xy = AnchorReference() + _anchoredPosition;
            return new Vector3(xy.x, xy.y, _z);
        }

        internal override void SetStoredPosition(Vector3 value)
        {
            _anchoredPosition = (Vector2)value - AnchorReference();
            _z = value.z;
        }

        /// <summary>Replaces a plain Transform; its local position becomes the anchored position.</summary>
        internal void Replace(Transform old)
        {
            Vector3 oldPosition = old.localPosition;
            TakePlaceOf(old);
            _anchoredPosition = oldPosition;
            _z = oldPosition.z;
        }

        /// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
