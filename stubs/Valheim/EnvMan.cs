// Stand-in for the game's EnvMan and EnvSetup: the day cycle, read from the network clock (a day
// lasts m_dayLengthSec seconds; m_debugTime can hold the time of day), and the weather in force.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Night is a day fraction below 0.25 or above 0.75; with no debug or forced name the first
/// environment is used, where the game picks weather by biome.
/// </summary>
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800L;
    public List<EnvSetup> m_environments = new List<EnvSetup> { new EnvSetup { m_name = "Clear" }, new EnvSetup { m_name = "Rain", m_isWet = true } };
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public string m_forceEnv = "";

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public double GetTime() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

    public int GetDay() => (int)(GetTime() / m_dayLengthSec);

    public float GetDayFraction()
        => m_debugTimeOfDay ? m_debugTime : (float)(GetTime() % m_dayLengthSec / m_dayLengthSec);

    public bool IsNight()
    {
        float f = GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }


    public static bool CanSleep() => instance != null && instance.IsNight();

    public void SetForceEnvironment(string env) => m_forceEnv = env;

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);

    public EnvSetup GetCurrentEnvironment()
    {
        string name = !string.IsNullOrEmpty(m_debugEnv) ? m_debugEnv : m_forceEnv;
        return (!string.IsNullOrEmpty(name) ? GetEnv(name) : null) ?? (m_environments.Count > 0 ? m_environments[0] : null);
    }

    public static bool IsWet() => instance != null && instance.GetCurrentEnvironment()?.m_isWet == true;
}
