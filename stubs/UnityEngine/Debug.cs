// Stand-in for the Unity engine: the console, the clock and the application's folders.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void LogWarning(object message)
        {
            Console.Error.WriteLine("Warning: " + message);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            LogWarning(string.Format(format, args));
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Application
    {
        /// <summary>The Assets folder beside the running program.</summary>
        public static string dataPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Assets"); }
        }

        public static string streamingAssetsPath
        {
            get { return Path.Combine(dataPath, "StreamingAssets"); }
        }
    }

    /// <summary>
    /// What the engine does each frame. Nothing else drives frames, so every Unity callback runs
    /// on the thread that calls Frame.
    /// </summary>
    public static class EngineLoop
    {
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            // Unity scales deltaTime by Time.timeScale and leaves unscaledDeltaTime unscaled; this
            // stub has no time scale, so both take the same value.
            Time.unscaledDeltaTime = deltaTime;
            foreach (GameObject go in GameObject._Live.ToArray())
            {
                foreach (Component component in go._Components.ToArray())
                {
                    var behaviour = component as MonoBehaviour;
                    if (behaviour == null || behaviour._Destroyed)
                    {
                        continue;
                    }
                    if (!behaviour._Started)
                    {
                        behaviour._Started = true;
                        Send(behaviour, "Start");
                    }
                    Send(behaviour, "Update");
                }
            }
            foreach (GameObject go in GameObject._Live.ToArray())
            {
                foreach (Animator animator in go._Components.FindAll(c => c is Animator))
                {
                    animator.Advance(deltaTime);
                }
            }
            Networking.UnityWebRequest.DeliverAll();
        }

        /// <summary>As in the engine, an exception is logged and the frame goes on.</summary>
        private static void Send(MonoBehaviour behaviour, string method)
        {
            try
            {
                Object.SendMessageTo(behaviour, method, new object[0]);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }
    }
}
