// Stand-in for the Unity engine's UnityEngine.EventSystems.EventSystem: the enabled one is
// `current` and keeps the selected object, telling its controls when they gain or lose the selection.
using System;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        [NonSerialized] public GameObject m_CurrentSelected;

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public void OnEnable() => current = this;

        public void OnDisable()
        {
            if (current == this) current = null;
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == m_CurrentSelected) return;
            var old = m_CurrentSelected;
            m_CurrentSelected = selected;
            if (old != null) foreach (var s in old.GetComponents<Selectable>()) s.OnDeselect();
            if (selected != null) foreach (var s in selected.GetComponents<Selectable>()) s.OnSelect();
        }
    }
}
