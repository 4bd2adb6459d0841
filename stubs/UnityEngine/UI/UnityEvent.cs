// Stand-in for the Unity engine's UnityEngine.Events (UnityAction, UnityEvent, UnityEvent<T0>):
// a list of listeners that Invoke calls in the order they were added. Listeners added at run time
// are not copied by Instantiate: a copied control starts with an empty event, as in the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] public List<UnityAction> m_Calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_Calls.Add(call);

        public void RemoveAllListeners() => m_Calls.Clear();

        // A listener may add or remove listeners while it runs; the calls of this Invoke are fixed first.
        public void Invoke()
        {
            foreach (var call in m_Calls.ToArray()) call();
        }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] public List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);

        public void RemoveAllListeners() => m_Calls.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (var call in m_Calls.ToArray()) call(arg0);
        }
    }
}
