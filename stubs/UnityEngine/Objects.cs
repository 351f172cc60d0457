// Stand-in for the Unity engine (UnityEngine): objects and the registry of live objects, game
// objects with their active hierarchy, components, behaviours, transforms, scriptable objects,
// scenes and the attributes that scripts use.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Base of everything the engine owns. A destroyed object compares equal to null.
    /// </summary>
    public class Object
    {
        /// <summary>
        /// Every live object, in creation order.
        /// </summary>
        internal static readonly List<Object> Live = new List<Object>();
        private static int s_NextId;

        private readonly int m_InstanceID;
        private string m_Name = "";

        internal bool IsDestroyed;
        /// <summary>
        /// Set while OnDisable/OnDestroy run, so a second destroy of the same object is ignored.
        /// </summary>
        internal bool IsDestroying;
        /// <summary>
        /// Set by Destroy: the object goes at the end of the frame.
        /// </summary>
        internal bool DestroyPending;
        /// <summary>
        /// Set by DontDestroyOnLoad: EngineHost.UnloadScene leaves the object.
        /// </summary>
        internal bool KeptOnLoad;

        public Object()
        {
            m_InstanceID = ++s_NextId;
            Live.Add(this);
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() { return m_Name; }

        internal virtual void SetName(string value) { m_Name = value; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return m_InstanceID; }

        /// <summary>
        /// Destroys the object at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.DestroyPending) return;
            obj.DestroyPending = true;
            EngineHost.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj == null || obj.IsDestroyed || obj.IsDestroying) return;
            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target) { target.KeptOnLoad = true; }

        /// <summary>
        /// Components of the type on active game objects, enabled or not.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in Live)
            {
                T t = o as T;
                if (t != null && OnActiveObject(o)) result.Add(t);
            }
            return result.ToArray();
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            var result = new List<Object>();
            foreach (Object o in Live)
            {
                if (type.IsInstanceOfType(o) && OnActiveObject(o)) result.Add(o);
            }
            return result.ToArray();
        }

        private static bool OnActiveObject(Object o)
        {
            var c = o as Component;
            return c != null && c.gameObject != null && c.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Plain objects (textures, materials, meshes) are only marked destroyed.
        /// </summary>
        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            IsDestroyed = true;
            Live.Remove(this);
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.IsDestroyed;
            bool yNull = (object)y == null || y.IsDestroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return exists != null;
        }

        public override bool Equals(object other)
        {
            var o = other as Object;
            if (other != null && (object)o == null) return false;
            return this == o;
        }

        public override int GetHashCode()
        {
            return m_InstanceID;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }
    }

    /// <summary>
    /// An object of the scene: a transform, components, and an active flag that its children
    /// inherit.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        private readonly Transform m_Transform;
        private bool m_ActiveSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = (Transform)AddComponent(typeof(Transform));
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get { return m_Transform; } }

        public string tag { get; set; } = "Untagged";

        public int layer { get; set; }

        public bool isStatic { get; set; }

        /// <summary>
        /// Every live game object belongs to the loaded scene.
        /// </summary>
        public Scene scene { get { return IsDestroyed ? default(Scene) : SceneManager.Active; } }

        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = m_Transform != null ? m_Transform.parent : null;
                return m_ActiveSelf && (parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            if (value == m_ActiveSelf) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (activeInHierarchy != was) EngineHost.ActivationChanged(this, !was);
        }

        /// <summary>
        /// On an active object Awake and OnEnable run at once.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            Component c = Component.Create(componentType, this);
            m_Components.Add(c);
            var b = c as Behaviour;
            if (b != null && activeInHierarchy) EngineHost.Activate(b);
            return c;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T) return (T)(object)c;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (Component c in m_Components)
            {
                if (c is T) result.Add((T)(object)c);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Fills the list with the components on this object and its children, inactive ones
        /// left out.
        /// </summary>
        public void GetComponentsInChildren<T>(List<T> results)
        {
            results.Clear();
            var found = new List<Component>();
            CollectInChildren(typeof(T), found);
            foreach (Component c in found) results.Add((T)(object)c);
        }

        public Component[] GetComponentsInChildren(Type type)
        {
            var found = new List<Component>();
            CollectInChildren(type, found);
            return found.ToArray();
        }

        private void CollectInChildren(Type type, List<Component> found)
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c)) found.Add(c);
            }
            foreach (Transform child in m_Transform.m_Children) child.gameObject.CollectInChildren(type, found);
        }

        /// <summary>
        /// Children first, then the components; the object leaves its parent.
        /// </summary>
        internal override void DestroyNow()
        {
            IsDestroying = true;
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                if (!child.gameObject.IsDestroyed) child.gameObject.DestroyNow();
            }
            foreach (Component c in m_Components.ToArray())
            {
                if (!c.IsDestroyed) c.DestroyNow();
            }
            if (m_Transform.m_Parent != null) m_Transform.m_Parent.m_Children.Remove(m_Transform);
            MarkDestroyed();
        }
    }

    /// <summary>
    /// A part of a game object.
    /// </summary>
    public class Component : Object
    {
        /// <summary>
        /// The game object a component is being made for, read by the constructor.
        /// </summary>
        private static GameObject s_Owner;

        private readonly GameObject m_GameObject;

        public Component()
        {
            m_GameObject = s_Owner;
        }

        internal static Component Create(Type type, GameObject owner)
        {
            GameObject previous = s_Owner;
            s_Owner = owner;
            try
            {
                return (Component)Activator.CreateInstance(type, true);
            }
            finally
            {
                s_Owner = previous;
            }
        }

        public GameObject gameObject { get { return m_GameObject; } }

        public Transform transform { get { return m_GameObject != null ? m_GameObject.transform : null; } }

        public string tag
        {
            get { return m_GameObject.tag; }
            set { m_GameObject.tag = value; }
        }

        internal override string GetName()
        {
            return m_GameObject != null ? m_GameObject.name : base.GetName();
        }

        internal override void SetName(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }

        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }

        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }

        public void GetComponentsInChildren<T>(List<T> results) { m_GameObject.GetComponentsInChildren(results); }

        public Component[] GetComponentsInChildren(Type type) { return m_GameObject.GetComponentsInChildren(type); }

        /// <summary>
        /// OnDisable and OnDestroy of a behaviour, then the component leaves its object. A
        /// transform goes only with its object.
        /// </summary>
        internal override void DestroyNow()
        {
            if (this is Transform && !m_GameObject.IsDestroying) return;
            IsDestroying = true;
            var b = this as Behaviour;
            if (b != null && m_GameObject != null) EngineHost.Teardown(b);
            if (m_GameObject != null) m_GameObject.m_Components.Remove(this);
            MarkDestroyed();
        }
    }

    /// <summary>
    /// A component that can be enabled and disabled.
    /// </summary>
    public class Behaviour : Component
    {
        private bool m_Enabled = true;
        internal bool Awoken;
        internal bool Started;

        /// <summary>
        /// On an active object, enabling calls OnEnable and disabling calls OnDisable.
        /// </summary>
        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (value == m_Enabled) return;
                m_Enabled = value;
                if (IsDestroyed || gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) EngineHost.Activate(this);
                else EngineHost.Invoke(this, "OnDisable");
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_Enabled && gameObject != null && gameObject.activeInHierarchy; }
        }
    }

    /// <summary>
    /// A script: the engine calls its messages (Awake, Update, OnGUI...) by name.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs the routine to its first yield now, then on from the frame loop.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineHost.StartCoroutine(this, routine);
        }
    }

    /// <summary>
    /// Place in the hierarchy and position (no rotation or scale in the stand-in).
    /// </summary>
    public class Transform : Component
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Vector3 position
        {
            get { return m_Parent == null ? localPosition : m_Parent.position + localPosition; }
            set { localPosition = m_Parent == null ? value : value - m_Parent.position; }
        }

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value); }
        }

        public Matrix4x4 localToWorldMatrix { get { return Matrix4x4.Translate(position); } }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        /// <summary>
        /// Moving under an inactive parent deactivates the object, and the reverse.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            bool wasActive = gameObject.activeInHierarchy;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if (parent != null) parent.m_Children.Add(this);
            if (worldPositionStays) position = world;
            bool active = gameObject.activeInHierarchy;
            if (active != wasActive) EngineHost.ActivationChanged(gameObject, active);
        }
    }

    /// <summary>
    /// A data object outside the scene; Awake and OnEnable run when it is made.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineHost.Invoke(so, "Awake");
            EngineHost.Invoke(so, "OnEnable");
            return so;
        }

        internal override void DestroyNow()
        {
            IsDestroying = true;
            EngineHost.Invoke(this, "OnDisable");
            EngineHost.Invoke(this, "OnDestroy");
            MarkDestroyed();
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Every live object of the type: inactive ones, textures and materials included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in Object.Live)
            {
                T t = o as T;
                if (t != null) result.Add(t);
            }
            return result.ToArray();
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>
    /// Marks an OnRenderImage that runs before the transparent geometry.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ImageEffectOpaque : Attribute
    {
    }

    [Serializable]
    public class AnimationCurve
    {
    }

    [Serializable]
    public class Gradient
    {
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public struct Scene
    {
        private readonly string m_Name;

        internal Scene(string name)
        {
            m_Name = name;
        }

        public string name { get { return m_Name; } }

        /// <summary>
        /// A scene made by the engine is valid; default(Scene) is not.
        /// </summary>
        public bool IsValid() { return m_Name != null; }
    }

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public static class SceneManager
    {
        internal static Scene Active = new Scene("Untitled");

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Called by EngineHost.LoadScene; a failing listener is logged like Unity does.
        /// </summary>
        internal static void Load(string name)
        {
            Active = new Scene(name);
            UnityAction<Scene, LoadSceneMode> handlers = sceneLoaded;
            if (handlers == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> h in handlers.GetInvocationList())
            {
                try
                {
                    h(Active, LoadSceneMode.Single);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }
    }
}
