// Stand-in for the Unity engine (UnityEngine): objects, components, time, input and the value
// types that MatchTablets uses, plus Frame, the host's player loop, which Unity itself runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private static readonly List<Object> Live = new List<Object>();
        public string name { get; set; }
        public Object() { Live.Add(this); }
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();
        public static void Destroy(Object obj) => Live.Remove(obj);
    }

    public class MonoBehaviour : Object
    {
        public MonoBehaviour() { }
        /// <summary>The constructor that BepInEx IL2CPP needs on an added component.</summary>
        public MonoBehaviour(IntPtr pointer) : this() { }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public enum KeyCode { None = 0, F7 = 288, F8 = 289 }

    public static class Input
    {
        internal static KeyCode Down;
        /// <summary>True during the one frame in which the host holds the key down.</summary>
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && key == Down;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float yMax => y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    /// <summary>
    /// Not Unity's: the host's player loop. A frame advances the unscaled time, holds the key down
    /// for that frame and calls Update() on every live MonoBehaviour; as in Unity, an exception is
    /// logged and the frame goes on.
    /// </summary>
    public static class Frame
    {
        public static void Run(float seconds, KeyCode key = KeyCode.None)
        {
            Time.unscaledTime += seconds;
            Input.Down = key;
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
            {
                try { b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null); }
                catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
            }
            Input.Down = KeyCode.None;
        }
    }
}
