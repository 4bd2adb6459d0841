// Stand-in for the game's ClutterSystem: the grass and small plants drawn around the player, here
// only its quality setting.
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public enum Quality { VeryLow, Low, Med, High }

    public static ClutterSystem instance;

    public Quality m_quality = Quality.High;

    public void Awake()
    {
        instance = this;
    }
}
