// Stand-in for the Unity engine's Time, Debug, Application, Screen, Resources and KeyCode:
// the clock StandInLoop advances and log lines on the console.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime;
        public static float fixedDeltaTime = 0.02f, timeScale = 1f;
        public static int frameCount;
        public static float realtimeSinceStartup => unscaledTime;
    }

    public enum LogType { Error = 0, Log = 3, Exception = 4 }

    public static class Debug
    {
        static void Write(LogType type, string text, string stackTrace)
        {
            System.Console.WriteLine((type == LogType.Log ? "" : "[" + type + "] ") + text + (type == LogType.Exception ? "\n" + stackTrace : ""));
            Application.Raise(text, stackTrace, type);
        }
        public static void Log(object message) => Write(LogType.Log, message?.ToString(), Environment.StackTrace);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString(), Environment.StackTrace);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        public static bool runInBackground;
        public static bool quitRequested;
        /// <summary>
        /// Quit only sets quitRequested here, while Unity's Quit shuts the player down and is
        /// ignored in the editor.
        /// </summary>
        public static void Quit() => quitRequested = true;
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed, writable numbers here, while Unity's Screen.width and height are
        /// read-only and report the current window.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            StandInLoop.LiveObjects().SelectMany(g => g.m_components.Cast<Object>().Prepend(g)).Concat(StandInLoop.Assets()).OfType<T>().Where(o => o != null).ToArray();
    }

    public enum KeyCode { None = 0, Escape = 27 }
}
