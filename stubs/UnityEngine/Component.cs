// Stand-in for the Unity engine's Component, Behaviour and MonoBehaviour: components on a GameObject;
// MonoBehaviour messages (Awake, OnEnable, Start, Update..., OnDisable, OnDestroy) are found by
// reflection, public or private, and called as the engine does; coroutines run in StandInLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] public GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name; set => m_gameObject.name = value; }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);

        public virtual void OnActivated() { }
        public virtual void OnDeactivated() { }

        public override void DestroyNow()
        {
            if (this is Transform) { Debug.LogError("Can't destroy Transform component of '" + name + "'."); return; }
            if (!m_destroyed) DestroyComponent();
        }

        public void DestroyComponent()
        {
            if (m_destroyed) return;
            if (m_gameObject.activeInHierarchy) OnDeactivated();
            OnDestroyed();
            m_gameObject.m_components.Remove(this);
            m_destroyed = true;
        }

        public virtual void OnDestroyed() { }
    }

    public class Behaviour : Component
    {
        [NonSerialized] public bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled != value) { m_enabled = value; OnEnabledChanged(); } }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
        public virtual void OnEnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] public bool m_awoken, m_onEnabled, m_started;

        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo FindMessage(Type type, string message)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo m)) return m;
            // Only parameterless methods are found, so a message that takes an argument is never
            // called; Unity also sends those, such as OnTriggerEnter(Collider).
            for (Type t = type; m == null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_messages[(type, message)] = m;
        }

        public bool HasMessage(string message) => FindMessage(GetType(), message) != null;
        public object Message(string message) => Call(this, message);

        // Calls a message as the engine does: an exception is logged and the frame goes on.
        public static object Call(Object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        public override void OnActivated()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                Message("Awake");
                if (m_destroyed || !m_gameObject.activeInHierarchy) return;
            }
            if (m_enabled && !m_onEnabled) { m_onEnabled = true; Message("OnEnable"); }
        }

        public override void OnDeactivated()
        {
            if (m_onEnabled) { m_onEnabled = false; Message("OnDisable"); }
            StopAllCoroutines();
        }

        public override void OnEnabledChanged()
        {
            if (m_enabled && m_awoken && !m_onEnabled && m_gameObject.activeInHierarchy) { m_onEnabled = true; Message("OnEnable"); }
            else if (!m_enabled && m_onEnabled) { m_onEnabled = false; Message("OnDisable"); }
        }

        public override void OnDestroyed()
        {
            StopAllCoroutines();
            if (m_awoken) Message("OnDestroy");
        }

        public void RunStart()
        {
            m_started = true;
            if (Message("Start") is IEnumerator routine) StartCoroutine(routine);
        }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            StandInLoop.s_coroutines.Add(co);
            co.Run();
            return co;
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in StandInLoop.s_coroutines.ToArray())
                if (c.m_owner == this) c.Stop();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime;
        float m_until = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_until) return true;
                m_until = -1f;
                return false;
            }
        }
    }

    // A running coroutine: a stack of nested enumerators and what the top one waits for.
    public sealed class Coroutine : YieldInstruction
    {
        public MonoBehaviour m_owner;
        public Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        public object m_wait;
        public int m_waitFrame, m_waitFixed;
        public float m_waitUntil;
        public bool m_done;

        public Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_stack.Push(routine); }

        public void Stop() { m_done = true; StandInLoop.s_coroutines.Remove(this); }

        public bool Ready(StandInLoop.Phase phase)
        {
            switch (m_wait)
            {
                case WaitForEndOfFrame _: return phase == StandInLoop.Phase.EndOfFrame;
                case WaitForFixedUpdate _: return phase == StandInLoop.Phase.Fixed && StandInLoop.FixedSteps > m_waitFixed;
                case Coroutine c: return c.m_done;
                case WaitForSeconds _: return phase == StandInLoop.Phase.Update && Time.frameCount > m_waitFrame && Time.time >= m_waitUntil;
                default: return phase == StandInLoop.Phase.Update && Time.frameCount > m_waitFrame;
            }
        }

        public void Run()
        {
            while (!m_done && m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (m_done) return;
                if (!more) { m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { m_stack.Push(nested); continue; }
                m_wait = y;
                m_waitFrame = Time.frameCount;
                m_waitFixed = StandInLoop.FixedSteps;
                if (y is WaitForSeconds w) m_waitUntil = Time.time + w.m_seconds;
                return;
            }
            Stop();
        }
    }
}
