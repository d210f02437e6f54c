// Stand-in for the Unity engine's player loop and runtime services (UnityEngine.dll): Time, Debug,
// Application.logMessageReceived, Random, SystemInfo. Frames is the stand-in's own: Frames.Run plays
// one frame as the engine would, since no engine runs here.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Frames
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> _destroyQueue = new List<Object>();

        /// <summary>
        /// Runs one frame of the given length: advances Time, calls Start on behaviours not yet
        /// started, then Update on each, and last destroys what Destroy queued.
        /// </summary>
        public static void Run(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;

            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour != null && !behaviour.Started)
                {
                    behaviour.Started = true;
                    Call(behaviour, "Start");
                }
            }
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour != null)
                {
                    Call(behaviour, "Update");
                }
            }

            // What OnDestroy destroys goes in the same frame.
            while (_destroyQueue.Count > 0)
            {
                Object obj = _destroyQueue[0];
                _destroyQueue.RemoveAt(0);
                if (obj != null)
                {
                    obj.DestroyNow();
                }
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!_destroyQueue.Contains(obj))
            {
                _destroyQueue.Add(obj);
            }
        }

        internal static void Attach(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
            Call(behaviour, "Awake");
        }

        // Unity finds its messages by name, private ones included, on the most derived class.
        internal static void Call(MonoBehaviour behaviour, string message)
        {
            for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(behaviour, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    return;
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static float realtimeSinceStartup { get; internal set; }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler != null)
            {
                handler(condition, string.Empty, type);
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Write(message, LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Write(message, LogType.Warning);
        }

        public static void LogError(object message)
        {
            Write(message, LogType.Error);
        }

        private static void Write(object message, LogType type)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine(text);
            Application.Raise(text, type);
        }
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        public static float Range(float min, float max)
        {
            return min + (float)_random.NextDouble() * (max - min);
        }
    }

    public static class SystemInfo
    {
        private static GraphicsDeviceType _graphicsDeviceType = GraphicsDeviceType.Direct3D11;

        /// <summary>
        /// Settable here only: the device that the player was started on.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType
        {
            get { return _graphicsDeviceType; }
            set { _graphicsDeviceType = value; }
        }
    }
}
