// Stand-in for UnityEngine: the engine is not available here, so this holds only the members that
// the plug-in and the stand-in game call. Time.Advance takes the place of the engine's frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every live GameObject and its components in shared static lists, so that Destroy,
    /// FindObjectsOfType and the Time clock all work from that one state.
    /// </summary>
    public class Object
    {
        private static int s_nextInstanceId;
        private readonly int m_instanceId = ++s_nextInstanceId;
        public string name;

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        /// <summary>
        /// Unlike Unity, where Destroy waits until the end of the current frame, this stub removes
        /// the object at once and sends OnDestroy immediately.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                GameObject.s_live.Remove(gameObject);
                foreach (var owned in gameObject.m_components.ToArray()) Destroy(owned);
                return;
            }
            var component = obj as Component;
            if (component == null || !component.gameObject.m_components.Remove(component)) return;
            component.SendMessage("OnDestroy");
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Unlike Unity, this stub returns only components, so a search for GameObject finds
            // nothing.
            return GameObject.s_live.SelectMany(gameObject => gameObject.m_components).OfType<T>().ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        // Unity calls its messages (Awake, OnDestroy, Invoke targets) by name, private or not.
        internal void SendMessage(string methodName)
        {
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) method.Invoke(this, null);
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = Vector3.forward;
    }

    public class MonoBehaviour : Component
    {
        public void Invoke(string methodName, float time)
        {
            Time.s_invokes.Add((Time.time + time, this, methodName));
        }

        public void CancelInvoke()
        {
            Time.s_invokes.RemoveAll(invoke => invoke.Target == this);
        }
    }

    public sealed class AudioSource : Component
    {
        public float pitch = 1f;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            s_live.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Unlike Unity, this stub searches only this object's own components and never its
        /// children.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            return m_components.OfType<T>().ToArray();
        }
    }

    public static class Time
    {
        internal static readonly List<(float At, MonoBehaviour Target, string Method)> s_invokes = new List<(float, MonoBehaviour, string)>();

        public static float time { get; private set; }

        // Stand-in for the frame loop: moves the clock on and runs each Invoke that falls due, in
        // order, with the clock at its due time.
        public static void Advance(float seconds)
        {
            var end = time + seconds;
            while (s_invokes.Count > 0)
            {
                var next = s_invokes.OrderBy(invoke => invoke.At).First();
                if (next.At > end) break;
                s_invokes.Remove(next);
                time = Math.Max(time, next.At);
                next.Target.SendMessage(next.Method);
            }
            time = end;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1E-05f ? this * (1f / magnitude) : zero;

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public static class Mathf
    {
        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static float Clamp01(float value)
        {
            return Math.Clamp(value, 0f, 1f);
        }
    }
}
