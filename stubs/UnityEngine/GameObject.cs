// Stand-in for the Unity engine's GameObject: a named node of the hierarchy that holds components,
// with its active state, layer and tag. Components run Awake/OnEnable when it becomes active.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] public List<Component> m_components = new List<Component>();
        [NonSerialized] public Transform m_transform;
        [NonSerialized] public bool m_active = true;
        [NonSerialized] public int m_layer;
        [NonSerialized] public string m_tag = "Untagged";

        public GameObject(string name) : this(name, false)
        {
            AddRaw(new Transform());
            StandInLoop.Register(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }
        // The bare node Instantiate fills in: no transform yet, not registered.
        public GameObject(string name, bool bare) { m_name = name; }

        public Transform transform => m_transform ??= (Transform)m_components.Find(c => c is Transform);
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (transform?.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Any number is stored as the layer here, while Unity logs an error for a layer outside 0
        /// to 31.
        /// </summary>
        public int layer { get => m_layer; set => m_layer = value; }
        /// <summary>
        /// Any string is stored as the tag here, while Unity throws when the tag is not defined in
        /// the project.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value; }
        public bool CompareTag(string tag) => m_tag == tag;

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (was != activeInHierarchy) Activate(!was);
        }

        // Runs Awake/OnEnable (or OnDisable) on this subtree's components whose activeInHierarchy changed.
        public void Activate(bool on)
        {
            foreach (Component c in m_components.ToArray())
            {
                if (c.m_destroyed || c.m_gameObject != this) continue;
                if (on != activeInHierarchy) return;
                if (on) c.OnActivated(); else c.OnDeactivated();
            }
            foreach (Transform child in transform.m_children.ToArray())
                if (child.gameObject.m_active) child.gameObject.Activate(on);
        }

        void AddRaw(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is Transform t && m_transform == null) m_transform = t;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform)) transform.ReplaceWith(new RectTransform());
                return transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            AddRaw(c);
            if (activeInHierarchy) c.OnActivated();
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault(c => ((Object)(object)c) != null);
        public T[] GetComponents<T>() => m_components.Where(c => c != null).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => transform.GetComponentInParent<T>(includeInactive);

        public override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray()) c.DestroyComponent();
            transform.SetParentRaw(null);
            m_destroyed = true;
            StandInLoop.Unregister(this);
        }
    }
}
