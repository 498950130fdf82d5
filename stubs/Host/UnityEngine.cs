/*
 * Stand-in for Unity, which can't be had here: MonoBehaviour, the clock, the game's version, and
 * a frame loop the host calls to run each added component's Update and OnApplicationQuit.
 */
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Il2CppSystem.Object
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer)
        {
        }
    }

    public static class Time
    {
        /// <summary>Seconds since the game started, advanced by the frame loop.</summary>
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        public static string version { get; set; } = "1.0.0";
    }

    /// <summary>The engine's frame loop, run by the host.</summary>
    public static class GameLoop
    {
        private static readonly List<MonoBehaviour> Components = new();
        private static long _nextPointer = 0x10000;

        internal static T Add<T>() where T : MonoBehaviour
        {
            var component = (T)Activator.CreateInstance(typeof(T), new IntPtr(++_nextPointer));
            Components.Add(component);
            return component;
        }

        /// <summary>Advances the clock and runs one frame.</summary>
        public static void Frame(float seconds = 0.1f)
        {
            Time.unscaledTime += seconds;
            Call("Update");
        }

        public static void Quit() => Call("OnApplicationQuit");

        private static void Call(string message)
        {
            foreach (var component in Components.ToArray())
                component.GetType()
                    .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(component, null);
        }
    }
}
