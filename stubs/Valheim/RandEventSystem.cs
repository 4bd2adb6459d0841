// Stand-in for the game's RandEventSystem and RandomEvent: the world's events (raids). One event
// runs at a time, around a point.
using System.Collections.Generic;
using UnityEngine;

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public string m_startMessage = "";
    public string m_endMessage = "";
    public Vector3 m_pos;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public float m_eventRange = 96f;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_randomEvent;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    public bool IsInsideRandomEventArea(RandomEvent re, Vector3 position) => Utils.DistanceXZ(position, re.m_pos) < m_eventRange;

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = m_events.Find(e => e.m_name == name);
        if (ev == null) return;
        ev.m_pos = pos;
        m_randomEvent = ev;
        if (Player.m_localPlayer != null && IsInsideRandomEventArea(ev, Player.m_localPlayer.transform.position))
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, ev.m_startMessage);
    }

    public void ResetRandomEvent() => m_randomEvent = null;
}
