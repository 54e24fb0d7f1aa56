// Stand-in for Unity (UnityEngine): a plain scene of GameObjects and their components, written
// from what the plug-in and the example host call. Not the engine: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public class Object
    {
        private static int nextId;

        private int instanceId = ++nextId;
        private string objectName;
        internal bool destroyed;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public int GetInstanceID()
        {
            return instanceId;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        // As in Unity, a destroyed object compares equal to null.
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

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }

        internal Object CloneShallow()
        {
            Object copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextId;
            copy.destroyed = false;
            return copy;
        }

        // The components of that type or a subtype on active objects; every transform for typeof(Transform).
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in SceneObjects.Snapshot())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component component in go.ComponentList)
                {
                    if (type.IsInstanceOfType(component))
                    {
                        found.Add(component);
                    }
                }
            }
            return found.ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            Object[] found = FindObjectsByType(typeof(T), sortMode);
            T[] result = new T[found.Length];
            for (int i = 0; i < found.Length; i++)
            {
                result[i] = (T)found[i];
            }
            return result;
        }

        // Destroys at once (Unity waits for the end of the frame): a GameObject with its children and
        // components, or one component; OnDestroy runs on each MonoBehaviour.
        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyTree();
            }
            else if (obj is Component component && !(component is Transform))
            {
                component.gameObject.RemoveComponent(component);
            }
            else if (!(obj is Component))
            {
                obj.destroyed = true;
            }
        }

        // Copies the object tree under the parent, with shallow copies of its components' fields;
        // references into the copied tree are pointed at the copies.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = original.CopyTree(parent, map);
            foreach (Object made in map.Values)
            {
                RemapFields(made, map);
            }
            foreach (Object made in map.Values)
            {
                if (made is MonoBehaviour behaviour)
                {
                    Invoke(behaviour, "Awake");
                }
            }
            return copy;
        }

        private static void RemapFields(Object target, Dictionary<Object, Object> map)
        {
            for (Type type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(target) is Object value
                        && map.TryGetValue(value, out Object mapped))
                    {
                        field.SetValue(target, mapped);
                    }
                }
            }
        }

        // Calls a parameterless method by name, private or not, as the engine calls its messages.
        internal static void Invoke(object target, string method)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info == null)
                {
                    continue;
                }
                try
                {
                    info.Invoke(target, null);
                }
                catch (TargetInvocationException exception)
                {
                    ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                }
                return;
            }
        }
    }

    // Every GameObject made is in the scene until it is destroyed.
    public static class SceneObjects
    {
        private static readonly List<GameObject> All = new List<GameObject>();

        internal static void Add(GameObject go)
        {
            All.Add(go);
        }

        internal static void Remove(GameObject go)
        {
            All.Remove(go);
        }

        public static GameObject[] Snapshot()
        {
            return All.ToArray();
        }

        // For the host: destroys every object left, so a new world starts empty.
        public static void Clear()
        {
            foreach (GameObject go in Snapshot())
            {
                if (go != null && go.transform.parent == null)
                {
                    Object.Destroy(go);
                }
            }
            All.Clear();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        private Transform ownTransform;
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = typeof(Transform);
            foreach (Type type in components)
            {
                if (typeof(Transform).IsAssignableFrom(type))
                {
                    transformType = type;
                }
            }
            ownTransform = (Transform)Activator.CreateInstance(transformType, true);
            Attach(ownTransform);
            SceneObjects.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        private GameObject(bool bare)
        {
        }

        public Transform transform
        {
            get { return ownTransform; }
        }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = ownTransform.parent;
                return active && (parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        /// <summary>
        /// Only the flag changes here. Unity also runs OnEnable or OnDisable on the object's
        /// enabled behaviours when activation changes.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
        }

        private void Attach(Component component)
        {
            component.owner = this;
            ComponentList.Add(component);
        }

        /// <summary>
        /// Awake runs at once even on an inactive object. Unity holds it until the object becomes
        /// active.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour)
            {
                Invoke(component, "Awake");
            }
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in ComponentList)
            {
                if (type.IsInstanceOfType(component))
                {
                    return component;
                }
            }
            return null;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in ComponentList)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        // Calls that method on each MonoBehaviour of the object: how the host runs Update.
        public void SendMessage(string methodName)
        {
            foreach (Component component in ComponentList.ToArray())
            {
                if (component is MonoBehaviour && !component.destroyed)
                {
                    Invoke(component, methodName);
                }
            }
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour)
            {
                Invoke(component, "OnDestroy");
            }
            component.destroyed = true;
            ComponentList.Remove(component);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform)
            {
                child.gameObject.DestroyTree();
            }
            foreach (Component component in ComponentList.ToArray())
            {
                if (!(component is Transform))
                {
                    RemoveComponent(component);
                }
            }
            ownTransform.SetParent(null, false);
            ownTransform.destroyed = true;
            destroyed = true;
            SceneObjects.Remove(this);
        }

        internal GameObject CopyTree(Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(true);
            copy.name = name;
            copy.active = active;
            map[this] = copy;
            foreach (Component component in ComponentList)
            {
                Component made = (Component)component.CloneShallow();
                if (made is Transform madeTransform)
                {
                    madeTransform.ResetLinks();
                    copy.ownTransform = madeTransform;
                }
                copy.Attach(made);
                map[component] = made;
            }
            SceneObjects.Add(copy);
            copy.ownTransform.SetParent(parent, false);
            foreach (Transform child in transform)
            {
                child.gameObject.CopyTree(copy.ownTransform, map);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject
        {
            get { return owner; }
        }

        public Transform transform
        {
            get { return owner.transform; }
        }

        public override string name
        {
            get { return owner.name; }
            set { owner.name = value; }
        }

        public Component GetComponent(Type type)
        {
            return owner.GetComponent(type);
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return owner.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so changing it runs no OnEnable or OnDisable, unlike Unity's enabled
        /// property.
        /// </summary>
        public bool enabled = true;

        public bool isActiveAndEnabled
        {
            get { return enabled && gameObject.activeInHierarchy; }
        }
    }

    /// <summary>
    /// Nothing here calls OnEnable, Start or Update on its own. Update runs only when something
    /// calls SendMessage with it, whereas Unity calls these itself.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
    }
}
