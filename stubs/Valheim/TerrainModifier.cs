// Stand-in for the game's TerrainModifier: how a piece reshapes and paints the ground under it.
// The flat ground is not reshaped; the settings are kept.
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt }

    public int m_sortOrder;
    public bool m_useTerrainCompiler;
    public bool m_playerModifiction;
    public bool m_paintHeightCheck;
    public float m_paintStrength = 0.5f;
    public bool m_level;
    public bool m_smooth;
    public bool m_square = true;
    public bool m_paintCleared = true;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
}
