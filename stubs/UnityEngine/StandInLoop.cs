// Stand-in for the Unity engine's player loop (no such class in the engine): the registry of live
// GameObjects and one method, Step, that runs a frame: Start, FixedUpdate, Update, coroutines,
// LateUpdate, end-of-frame coroutines, then the Destroy calls of the frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class StandInLoop
    {
        public enum Phase { Fixed, Update, EndOfFrame }

        public static readonly List<GameObject> s_live = new List<GameObject>();
        public static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        public static readonly List<Object> s_pendingDestroy = new List<Object>();
        public static readonly List<WeakReference<Object>> s_assets = new List<WeakReference<Object>>();
        public static int FixedSteps;
        static float s_fixedAccum;

        public static void Register(GameObject go) { if (!s_live.Contains(go)) s_live.Add(go); }
        public static void Unregister(GameObject go) => s_live.Remove(go);
        public static IEnumerable<GameObject> LiveObjects() => s_live.ToArray().Where(g => g != null);
        public static List<GameObject> Roots() => s_live.Where(g => g != null && g.transform.m_parent == null).ToList();

        public static void RegisterAsset(Object asset) => s_assets.Add(new WeakReference<Object>(asset));
        public static IEnumerable<Object> Assets()
        {
            s_assets.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_destroyed);
            return s_assets.Select(w => w.TryGetTarget(out Object o) ? o : null).Where(o => o != null).ToArray();
        }

        public static void ScheduleDestroy(Object obj)
        {
            if (!s_pendingDestroy.Exists(p => ReferenceEquals(p, obj))) s_pendingDestroy.Add(obj);
        }

        static IEnumerable<MonoBehaviour> Running() =>
            LiveObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.ToArray()).OfType<MonoBehaviour>();

        static void Call(string message)
        {
            foreach (MonoBehaviour b in Running())
                if (b.m_onEnabled && b.m_started && !b.m_destroyed && b.HasMessage(message)) b.Message(message);
        }

        static void RunCoroutines(Phase phase)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
                if (!c.m_done && c.Ready(phase)) c.Run();
        }

        // Runs one frame of deltaTime seconds (scaled by Time.timeScale).
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;

            foreach (MonoBehaviour b in Running())
                if (b.m_onEnabled && !b.m_started && !b.m_destroyed) b.RunStart();

            s_fixedAccum += Time.deltaTime;
            // Unlike the engine, nothing here caps Time.deltaTime at a maximumDeltaTime, so every
            // owed fixed step runs: at a timeScale of 1, one Step of 1 second with a
            // fixedDeltaTime of 0.25 makes 4 FixedUpdate calls.
            while (s_fixedAccum >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                s_fixedAccum -= Time.fixedDeltaTime;
                Call("FixedUpdate");
                FixedSteps++;
                RunCoroutines(Phase.Fixed);
            }

            Call("Update");
            RunCoroutines(Phase.Update);
            Call("LateUpdate");
            RunCoroutines(Phase.EndOfFrame);

            Object[] pending = s_pendingDestroy.ToArray();
            s_pendingDestroy.Clear();
            foreach (Object o in pending) if (o != null) o.DestroyNow();
        }

        // Steps as many frames of deltaTime as make the given seconds.
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (int n = Mathf.CeilToInt(seconds / deltaTime); n > 0; n--) Step(deltaTime);
        }
    }
}
