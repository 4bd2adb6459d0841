// Stand-in for the game's PrivateArea: a ward. Within its radius only the player who built it may
// use things; with no ward of another player over a point, access there is free.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public Piece m_piece;

    public void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    public void OnDestroy() => m_allAreas.Remove(this);

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public bool HaveLocalAccess()
        => m_piece == null || (Player.m_localPlayer != null && m_piece.GetCreator() == Player.m_localPlayer.GetPlayerID());

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
            if (area != null && area.isActiveAndEnabled && area.IsInside(point, radius) && !area.HaveLocalAccess()) return false;
        return true;
    }
}
