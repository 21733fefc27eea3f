// Stand-in for the Unity engine's object model: objects, game objects, components and transforms.
// No scene, frame loop or rendering: whoever plays the engine calls the lifecycle methods itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        // As in Unity, a destroyed object counts as false, like a missing one.
        public static implicit operator bool(Object obj)
        {
            return obj is not null && !obj.destroyed;
        }

        // A destroyed component gets its OnDestroy; a destroyed game object destroys its components.
        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                component.SendMessage("OnDestroy");
            }
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // The component is created and its Awake runs at once, as Unity does.
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        // This object's components first, then those of its children, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            IEnumerable<T> found = GetComponents<T>();
            foreach (Transform child in transform)
            {
                found = found.Concat(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        // Runs a lifecycle method such as Awake or OnDestroy when the component declares one.
        internal void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    // Positions are world positions; a parent only groups its children.
    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToList().GetEnumerator();
        }
    }
}
