// Stand-in for the Unity engine: objects, GameObjects and components, just as far as JalbeRix uses them.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // == compares as the engine does; Equals and GetHashCode stay by reference
    public class Object
    {
        internal bool _Destroyed;

        public string name { get; set; }

        /// <summary>Destroys the object at once; a MonoBehaviour gets its OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            // Unity does not destroy at once: it puts the destruction off until after the current
            // Update loop, so the object still compares unequal to null for the rest of the frame.
            if (obj != null && !obj._Destroyed)
            {
                obj._Destroyed = true;
                obj.OnDestroyed();
            }
        }

        internal virtual void OnDestroyed()
        {
        }

        /// <summary>As in the engine, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x._Destroyed;
            bool yNull = (object)y == null || y._Destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        /// <summary>Calls a Unity message such as Awake or Update by name, as the engine does.</summary>
        internal static bool SendMessageTo(object target, string method, object[] args)
        {
            foreach (MethodInfo info in target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (info.Name == method && info.GetParameters().Length == args.Length)
                {
                    try
                    {
                        info.Invoke(target, args);
                    }
                    catch (TargetInvocationException e)
                    {
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    return true;
                }
            }
            return false;
        }
    }

#pragma warning restore CS0660, CS0661

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> _Live = new List<GameObject>();
        internal readonly List<Component> _Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            _Live.Add(this);
        }

        public Transform transform { get; private set; }

        public static GameObject Find(string name)
        {
            // Only a whole-name match is tried, active or not, unlike Unity, where Find skips
            // inactive objects and also accepts a hierarchy path with slashes.
            return _Live.Find(go => go.name == name);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(require.m_Type0) == null)
                {
                    AddComponent(require.m_Type0);
                }
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            // The name is copied once here, unlike Unity, where a component's name is always its
            // GameObject's name, so renaming one renames the other.
            component.name = name;
            _Components.Add(component);
            // Only Awake is sent, unlike Unity, which also sends OnEnable right after Awake when
            // the component is added to an active GameObject.
            SendMessageTo(component, "Awake", new object[0]);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            return _Components.Find(c => type.IsInstanceOfType(c));
        }

        /// <summary>Calls the named method on every MonoBehaviour of this GameObject.</summary>
        public void SendMessage(string methodName, object value)
        {
            // A missing receiver is silently ignored here, unlike Unity, whose default
            // SendMessageOptions.RequireReceiver logs an error when no component has the method.
            foreach (Component component in _Components.ToArray())
            {
                if (component is MonoBehaviour)
                {
                    SendMessageTo(component, methodName, new[] { value });
                }
            }
        }

        internal override void OnDestroyed()
        {
            _Live.Remove(this);
            foreach (Component component in _Components.ToArray())
            {
                Destroy(component);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        internal override void OnDestroyed()
        {
            gameObject._Components.Remove(this);
            SendMessageTo(this, "OnDestroy", new object[0]);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _Started;
    }

    public class Transform : Component
    {
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = new Quaternion(0, 0, 0, 1);
    }
}
