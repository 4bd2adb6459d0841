// Stand-in for the Unity engine's Animator, ParticleSystem(Renderer) and ScriptableObject: the animator
// keeps its parameters; nothing is animated or simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode;
        public float speed = 1f;
        public Dictionary<string, object> m_params = new Dictionary<string, object>();
        public string m_state;

        T Get<T>(string name) => m_params.TryGetValue(name, out object v) && v is T t ? t : default;
        public void SetBool(string name, bool value) => m_params[name] = value;
        public bool GetBool(string name) => Get<bool>(name);
        public void SetInteger(string name, int value) => m_params[name] = value;
        /// <summary>
        /// Only the state name is recorded; unlike Unity, which blends into that state, nothing
        /// plays, and the duration and layer are ignored.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => m_state = stateName;
    }

    public class ParticleSystem : Component { }

    public class ParticleSystemRenderer : Renderer { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            MonoBehaviour.Call(so, "Awake");
            MonoBehaviour.Call(so, "OnEnable");
            return so;
        }

        // A copy as the engine makes one: the serialized fields, lists and [Serializable] classes copied.
        public override Object CopyAsset()
        {
            var so = (ScriptableObject)Activator.CreateInstance(GetType(), true);
            CopyFields(this, so, GetType(), new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            return so;
        }
    }
}
