// Stand-in for Unity's engine: Transform, a position, rotation and scale under an optional parent,
// with real vector and quaternion math. Not Unity's code.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        /// <summary>
        /// Keeps a local position, rotation and scale under an optional parent and derives world
        /// values by walking up the parents on each read; SetParent calls RegisterAndWake or
        /// NotifyDisabled when the move changes whether the object is active in the hierarchy.
        /// </summary>
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        internal Transform() { }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPos) : localPos;
            set => localPos = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRot : localRot;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Scales are multiplied per axis with rotation ignored, unlike Unity, whose lossyScale
        /// accounts for rotated parents.
        /// </summary>
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScl) : localScl;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;


        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 p = position; Quaternion r = rotation; Vector3 s = lossyScale;
            DetachFromParent();
            if (newParent) AttachToParent(newParent);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                Vector3 ps = newParent ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            bool isActive = gameObject.activeInHierarchy;
            if (!wasActive && isActive) gameObject.RegisterAndWake();
            else if (wasActive && !isActive)
                foreach (GameObject g in gameObject.SelfAndChildren())
                    foreach (Behaviour b in g.GetComponents<Behaviour>()) b.NotifyDisabled();
        }

        internal void AttachToParent(Transform p) { parentTransform = p; p.children.Add(this); }
        internal void DetachFromParent() { parentTransform?.children.Remove(this); parentTransform = null; }
    }
}
