// Stand-in for the Unity engine's scene objects (UnityEngine.dll): Object with Unity's null check
// for destroyed objects, GameObject, Component, Behaviour, MonoBehaviour and Transform. Plain:
// no hierarchy, no rendering, only what RescueSmoke and the game's part call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// As in Unity the object goes at the end of the current frame, not at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                Frames.QueueDestroy(obj);
            }
        }

        // Unity's null check: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return !IsNull(obj);
        }

        public override bool Equals(object other)
        {
            return this == (other as Object);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        internal virtual void DestroyNow()
        {
            _destroyed = true;
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj._destroyed;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private readonly Transform _transform;

        public GameObject(string name)
        {
            this.name = name;
            Frames.Live.Add(this);
            _transform = AddComponent<Transform>();
        }

        public Transform transform
        {
            get { return _transform; }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            _components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                Frames.Attach(behaviour);
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in _components)
            {
                if (component is T && component != null)
                {
                    return (T)component;
                }
            }
            return null;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in Frames.Live)
            {
                // Every undestroyed GameObject with the name counts here, since this stub has no
                // active state; Unity's Find returns only active objects.
                if (go.name == name && go != null)
                {
                    return go;
                }
            }
            return null;
        }

        internal override void DestroyNow()
        {
            // Components go with their GameObject, each MonoBehaviour hearing OnDestroy.
            foreach (Component component in _components.ToArray())
            {
                component.DestroyNow();
            }
            Frames.Live.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        /// <summary>
        /// Here a destroyed component still gives its transform and components; in Unity, touching
        /// these on a destroyed object throws MissingReferenceException.
        /// </summary>
        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        internal override void DestroyNow()
        {
            if (this != null)
            {
                Frames.Call(this, "OnDestroy");
                Frames.Behaviours.Remove(this);
            }
            base.DestroyNow();
        }
    }

    public sealed class Transform : Component
    {
        private Quaternion _rotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Vector3 position { get; set; }

        public Quaternion rotation
        {
            get { return _rotation; }
            set { _rotation = value; }
        }

        public Vector3 localScale
        {
            get { return _localScale; }
            set { _localScale = value; }
        }

        public Vector3 up
        {
            get { return _rotation * Vector3.up; }
        }
    }
}
