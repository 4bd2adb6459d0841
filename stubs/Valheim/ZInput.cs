// Stand-in for the game's ZInput: the game's input, by button name and key. What is pressed this
// frame is set from outside (the host or a test); the bound key names fill $KEY_ tokens.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    public static HashSet<string> m_buttonsDown = new HashSet<string>();
    public static HashSet<KeyCode> m_keysDown = new HashSet<KeyCode>();
    public static bool m_gamepadActive;
    public static float m_joyLeftStickY;
    public static float m_joyRightStickY;
    public static Dictionary<string, string> m_bindings = new Dictionary<string, string>
    {
        { "Use", "E" }, { "AltPlace", "Left Shift" }, { "Block", "Mouse 2" },
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => m_buttonsDown.Contains(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => m_keysDown.Contains(key);

    public static bool IsGamepadActive() => m_gamepadActive;
    public static bool IsMouseActive() => !m_gamepadActive;
    public static float GetJoyLeftStickY() => m_joyLeftStickY;
    public static float GetJoyRightStickY() => m_joyRightStickY;

    public static string GetBoundKeyString(string button) => m_bindings.TryGetValue(button, out var key) ? key : null;
}
