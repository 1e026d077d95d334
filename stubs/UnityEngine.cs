// Stand-in for the Unity engine: objects, components and the few value types that the plug-in and
// the game stand-ins use. Nothing is rendered or simulated.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// As in the engine, a destroyed object reads as false, like null.
        /// </summary>
        public static implicit operator bool(Object value) => value != null && !value.destroyed;

        /// <summary>
        /// Destroying a GameObject destroys its components, and a MonoBehaviour gets its OnDestroy call.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value)
                return;
            value.destroyed = true;
            if (value is GameObject gameObject)
                gameObject.components.ForEach(Destroy);
            else if (value is MonoBehaviour)
                Send(value, "OnDestroy");
        }

        /// <summary>
        /// Calls an engine message such as Awake, which the game's classes declare privately.
        /// </summary>
        internal static void Send(Object target, string message) =>
            target.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(target, null);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour)
                Send(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public bool TryGetComponent<T>(out T component) where T : Component
        {
            component = gameObject.components.Find(candidate => candidate is T) as T;
            return component != null;
        }

        /// <summary>
        /// Looks at this object first, then up the transform's parents.
        /// </summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform node = transform; node != null; node = node.parent)
            {
                if (node.TryGetComponent(out T component))
                    return component;
            }
            return null;
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Collider : Component
    {
    }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
    }

    public sealed class ConfigurableJoint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public sealed class Texture2D : Object
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public int width { get; }
        public bool isReadable { get; set; } = true;

        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
    }

    public struct Color
    {
        public float r, g, b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator *(Vector3 vector, float scale) =>
            new Vector3(vector.x * scale, vector.y * scale, vector.z * scale);
    }
}
