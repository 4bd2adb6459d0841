// Stand-in for the game's small GUI components: GuiBar (a fill bar), UITooltip (topic and text
// shown on hover), UIGamePad (a gamepad key hint) and UIGroupHandler (a focus group of a panel).
using UnityEngine;

public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;

    public void SetValue(float value) => m_value = Mathf.Clamp01(value);
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public class UIGroupHandler : MonoBehaviour
{
    public bool m_active;

    public bool IsActive => m_active;
}
