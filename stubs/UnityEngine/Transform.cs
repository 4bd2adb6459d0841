// Stand-in for the Unity engine's Transform and RectTransform: the object hierarchy (parent, children,
// sibling order, find by path) with local position/rotation/scale and the real local/world maths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        public Vector3 m_localPosition;
        public Quaternion m_localRotation = Quaternion.identity;
        public Vector3 m_localScale = Vector3.one;
        [NonSerialized] public Transform m_parent;
        [NonSerialized] public List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value.normalized; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = (m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Each level's scale is multiplied component by component here, ignoring rotation, while
        /// Unity derives lossyScale from the full matrix, so under a rotated parent with
        /// non-uniform scale the two can differ.
        /// </summary>
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

        // ---- hierarchy ----
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, where Unity
        /// throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == parent) return true;
            return false;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            SetParentRaw(parent);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
                m_localScale = new Vector3(ps.x == 0 ? 0 : scale.x / ps.x, ps.y == 0 ? 0 : scale.y / ps.y, ps.z == 0 ? 0 : scale.z / ps.z);
            }
            if (wasActive != gameObject.activeInHierarchy && gameObject.m_active) gameObject.Activate(!wasActive);
        }

        // Moves the node without touching its local values or running messages.
        public void SetParentRaw(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public int GetSiblingIndex() => m_parent == null ? StandInLoop.Roots().IndexOf(gameObject) : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // On a root object this does nothing here, while Unity reorders it among the scene's
            // root objects; GetSiblingIndex still reports a root's place in the registry order.
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Mathf.Clamp(index, 0, m_parent.m_children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public IEnumerable<GameObject> SubtreeObjects()
        {
            yield return gameObject;
            foreach (Transform c in m_children.ToArray())
                foreach (GameObject g in c.SubtreeObjects()) yield return g;
        }

        // Adding a RectTransform replaces the plain Transform, keeping place, values and children.
        public void ReplaceWith(Transform t)
        {
            GameObject go = gameObject;
            t.m_gameObject = go;
            t.m_localPosition = m_localPosition; t.m_localRotation = m_localRotation; t.m_localScale = m_localScale;
            t.m_parent = m_parent;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(this)] = t;
            t.m_children = m_children;
            foreach (Transform c in m_children) c.m_parent = t;
            go.m_components[go.m_components.IndexOf(this)] = t;
            go.m_transform = t;
            m_destroyed = true;
        }

        // ---- component search over the subtree / parents ----
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return default;
            T c = gameObject.GetComponent<T>();
            if (c != null) return c;
            foreach (Transform child in m_children)
            {
                c = child.GetComponentInChildren<T>(includeInactive);
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            list.AddRange(gameObject.GetComponents<T>());
            foreach (Transform child in m_children) child.Collect(list, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f), pivot = new Vector2(0.5f, 0.5f);

        // The rectangle in local space: the size from sizeDelta and the parent's size between the anchors.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (m_parent is RectTransform p) size += Vector2.Scale(anchorMax - anchorMin, p.rect.size);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            float parent = m_parent is RectTransform p ? p.rect.size[i] : 0f;
            sizeDelta[i] = size - parent * (anchorMax[i] - anchorMin[i]);
        }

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
