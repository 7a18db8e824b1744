// Stand-in for UnityEngine's Transform and RectTransform (UnityEngine.CoreModule): hierarchy, sibling order,
// local/world position, rotation and scale, and the RectTransform anchor/offset/size relations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space { World, Self }

    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        private Transform parentTransform;
        internal Vector3 localPos;
        /// <summary>The local position as the parent sees it (a RectTransform derives it from its anchors).</summary>
        internal virtual Vector3 LocalPos { get => localPos; set => localPos = value; }
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        public Transform() { }
        public Transform(IntPtr pointer) : base(pointer) { }

        public bool hasChanged { get; set; } = true;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTransform) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = p is null || p.destroyed ? null : p;
            parentTransform?.children.Add(this);
            if (worldPositionStays)
            {
                LocalPos = parentTransform == null ? pos : parentTransform.InverseTransformPoint(pos);
                localRot = parentTransform == null ? rot : Quaternion.Inverse(parentTransform.rotation) * rot;
                var ps = parentTransform == null ? Vector3.one : parentTransform.lossyScale;
                localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            hasChanged = true;
        }
        private static float Div(float a, float b) => b == 0f ? a : a / b;

        internal void Detach() { parentTransform?.children.Remove(this); parentTransform = null; }

        /// <summary>Puts this (a new RectTransform) in the place of a GameObject's plain Transform.</summary>
        internal void TakeOver(Transform old)
        {
            parentTransform = old.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            foreach (var child in old.children) { child.parentTransform = this; children.Add(child); }
            old.children.Clear(); old.parentTransform = null;
            LocalPos = old.LocalPos; localRot = old.localRot; localScl = old.localScl;
        }

        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            var list = parentTransform.children; list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentTransform) if (t == p) return true; return false; }
        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null); }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public Transform FindChild(string n) => Find(n);

        public Vector3 localPosition { get => LocalPos; set { LocalPos = value; hasChanged = true; } }
        public Quaternion localRotation { get => localRot; set { localRot = value; hasChanged = true; } }
        public Vector3 localScale { get => localScl; set { localScl = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentTransform == null ? LocalPos : parentTransform.TransformPoint(LocalPos);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = LocalPos + localRot * Vector3.Scale(localScl, p);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = (parentTransform == null ? p : parentTransform.InverseTransformPoint(p)) - LocalPos;
            local = Quaternion.Inverse(localRot) * local;
            return new Vector3(Div(local.x, localScl.x), Div(local.y, localScl.y), Div(local.z, localScl.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public void Translate(Vector3 d) => position += rotation * d;
        public void LookAt(Vector3 target) { var d = target - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform target) => LookAt(target.position);
    }

    public sealed partial class RectTransform : Transform
    {
        private Vector2 anchorMinValue = new(0.5f, 0.5f), anchorMaxValue = new(0.5f, 0.5f), pivotValue = new(0.5f, 0.5f);
        private Vector2 anchoredPos, size = new(100f, 100f);

        public RectTransform() { }
        public RectTransform(IntPtr pointer) : base(pointer) { }

        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get => anchorMinValue; set { anchorMinValue = value; hasChanged = true; } }
        public Vector2 anchorMax { get => anchorMaxValue; set { anchorMaxValue = value; hasChanged = true; } }
        public Vector2 pivot { get => pivotValue; set { pivotValue = value; hasChanged = true; } }
        public Vector2 anchoredPosition { get => anchoredPos; set { anchoredPos = value; hasChanged = true; } }
        public Vector3 anchoredPosition3D { get => new(anchoredPos.x, anchoredPos.y, localPos.z); set { anchoredPosition = value; localPos.z = value.z; } }

        private Vector2 AnchorReference
        {
            get
            {
                if (parent is not RectTransform p) return Vector2.zero;
                var r = p.rect;
                var at = anchorMinValue + Vector2.Scale(anchorMaxValue - anchorMinValue, pivotValue);
                return r.min + Vector2.Scale(r.size, at);
            }
        }
        internal override Vector3 LocalPos
        {
            get { var a = AnchorReference + anchoredPos; return new Vector3(a.x, a.y, localPos.z); }
            set { anchoredPos = (Vector2)value - AnchorReference; localPos = value; }
        }
        public Vector2 sizeDelta { get => size; set { size = value; hasChanged = true; } }

        public Vector2 offsetMin
        {
            get => anchoredPos - Vector2.Scale(size, pivotValue);
            set { var change = value - offsetMin; sizeDelta -= change; anchoredPosition += Vector2.Scale(change, Vector2.one - pivotValue); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPos + Vector2.Scale(size, Vector2.one - pivotValue);
            set { var change = value - offsetMax; sizeDelta += change; anchoredPosition += Vector2.Scale(change, pivotValue); }
        }

        private Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;
        public Rect rect
        {
            get
            {
                var ps = ParentSize;
                var s = new Vector2(ps.x * (anchorMaxValue.x - anchorMinValue.x) + size.x, ps.y * (anchorMaxValue.y - anchorMinValue.y) + size.y);
                return new Rect(-pivotValue.x * s.x, -pivotValue.y * s.y, s.x, s.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float value)
        {
            var ps = ParentSize; var i = (int)axis;
            var s = sizeDelta; s[i] = value - ps[i] * (anchorMaxValue[i] - anchorMinValue[i]); sizeDelta = s;
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }
}
