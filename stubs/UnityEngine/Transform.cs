// Stand-in for the game engine: the Transform hierarchy (parents, children, local and world position/rotation/scale).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// No OnTransformParentChanged or OnTransformChildrenChanged message is sent when the parent
    /// changes in this stub, unlike Unity, which sends both after a reparent.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while ((object)t._parent != null) t = t._parent; return t; } }
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public Vector3 position
        {
            get => (object)_parent == null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = (object)_parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => (object)_parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = (object)_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 lossyScale => (object)_parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return (object)_parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; (object)t != null; t = t._parent) if ((object)t == other) return true;
            return false;
        }

        public int GetSiblingIndex() => (object)_parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if ((object)_parent == null) return;
            var list = _parent._children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        /// <summary>Finds a descendant by a relative path of child names ("Panel/Button").</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t._children) if (!c._destroyed && c.name == part) { next = c; break; }
                if ((object)next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p == _parent) return;
            if ((object)p != null && p.IsChildOf(this)) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = _go.activeInHierarchy;
            Detach();
            if ((object)p != null) AttachTo(p);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = (object)_parent == null ? Vector3.one : _parent.lossyScale;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (wasActive != _go.activeInHierarchy) _go.RefreshHierarchy();
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        internal void AttachTo(Transform p) { _parent = p; p._children.Add(this); }

        internal void Detach()
        {
            if ((object)_parent != null) _parent._children.Remove(this);
            _parent = null;
        }
    }

    /// <summary>
    /// RectTransform in this stub adds nothing to Transform: there is no rect, anchors, pivot or
    /// sizeDelta, unlike Unity's RectTransform, which has them all.
    /// </summary>
    public class RectTransform : Transform { }
}
