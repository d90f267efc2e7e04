// Stand-in for Unity: objects, GameObjects and components, with the lookups and messages Unity gives them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// This is only a null check here; Unity also treats a destroyed object as false.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null;

        /// <summary>A copy of the original; arrays that Mesh hands out are copied on every set.</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (GameObject go in GameObject.all)
            {
                if (!go.activeSelf) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class ScriptableObject : Object { }

    public class Texture2D : Object { }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            all.Add(this);
        }

        /// <summary>Adds the component and runs its Awake, as Unity does on an active object.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            // Only Awake is run here. On an active object, Unity also runs OnEnable right after
            // Awake.
            if (activeSelf) Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found) return found;
            }
            return default;
        }

        /// <summary>
        /// Only the flag changes here. Unity also runs OnEnable or OnDisable, and runs Awake for
        /// components added while the object was inactive; in this stub, those components never get
        /// Awake.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Calls the named method on every MonoBehaviour of an active object.</summary>
        public void SendMessage(string methodName)
        {
            if (!activeSelf) return;
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour) Call(c, methodName);
            }
        }

        private static void Call(Component c, string methodName)
        {
            MethodInfo method = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (method != null) method.Invoke(c, null);
        }

        /// <summary>Forgets every object, so a host can build its scene anew.</summary>
        public static void ClearScene() => all.Clear();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 forward = worldPosition - position;
            if (forward.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(forward, Vector3.up);
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
    }

    public static class Time
    {
        public static float deltaTime { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspectorAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { }
    }
}
