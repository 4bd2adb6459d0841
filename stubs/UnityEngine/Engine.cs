// Stand-in for the Unity engine's Time, Debug, Application, Screen, Resources and Input:
// the clock StandInLoop advances, log lines on the console, and an input state tests can set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime, fixedTime;
        public static float fixedDeltaTime = 0.02f, timeScale = 1f;
        public static int frameCount;
        public static float realtimeSinceStartup => unscaledTime;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static void Write(LogType type, string text, string stackTrace)
        {
            Console.WriteLine((type == LogType.Log ? "" : "[" + type + "] ") + text);
            Application.Raise(text, stackTrace, type);
        }
        public static void Log(object message) => Write(LogType.Log, message?.ToString(), Environment.StackTrace);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString(), Environment.StackTrace);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString(), Environment.StackTrace);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        public static bool runInBackground;
        public static bool isBatchMode = true;
        public static string persistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "standin_persistent");
        public static bool quitRequested;
        public static void Quit() => quitRequested = true;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            StandInLoop.LiveObjects().SelectMany(g => g.m_components.Cast<Object>().Prepend(g)).Concat(StandInLoop.Assets()).OfType<T>().Where(o => o != null).ToArray();
        public static void UnloadUnusedAssets() { }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7
    }

    // The keys held, pressed and released this frame; tests set them with Press/Release.
    public static class Input
    {
        public static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        public static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();
        public static Vector3 mousePosition;

        public static void Press(KeyCode key) { if (s_held.Add(key)) s_down.Add(key); }
        public static void Release(KeyCode key) { if (s_held.Remove(key)) s_up.Add(key); }
        public static void EndFrame() { s_down.Clear(); s_up.Clear(); }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static float GetAxis(string axisName) => s_axes.TryGetValue(axisName, out float v) ? v : 0f;
        public static bool anyKey => s_held.Count > 0;
    }
}
