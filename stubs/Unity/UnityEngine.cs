// Stand-in for the Unity engine: the members the plug-in and the other stand-ins call, and the engine's
// own part that the host needs (AddComponent runs Awake, Destroy runs OnDestroy). Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Destruction happens at once in this stub, unlike Unity, which defers it to the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.Components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component && component.gameObject.Components.Remove(component))
            {
                component.SendMessage("OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in Components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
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

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>
        /// This calls the method on this one component only, and does nothing when the method is
        /// missing, whereas Unity's SendMessage reaches every script on the game object and by
        /// default logs an error when none has the method.
        /// </summary>
        internal void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            method?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
    }

    public class Sprite : Object
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image
    {
        public bool enabled { get; set; }
        public Sprite sprite { get; set; }
        public Color color { get; set; }
    }

    public class Text
    {
        public bool enabled { get; set; }
        public string text { get; set; }
    }
}
