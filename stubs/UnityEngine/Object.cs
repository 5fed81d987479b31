// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour, ScriptableObject). Destroyed objects compare equal to null, as in Unity. Prefab assets
// have no valid scene; scene objects get their messages (Awake, Start, Update, OnGUI, OnDestroy) from
// the frame loop in Simulation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> s_live = new List<Object>();
        private readonly int _id = ++s_nextId;
        internal bool _destroyed;

        public Object()
        {
            s_live.Add(this);
        }

        public string name { get; set; }

        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => _id;

        private static bool IsNull(Object o) => o is null || o._destroyed;

        private static GameObject GameObjectOf(Object o) => o as GameObject ?? (o as Component)?.gameObject;

        /// <summary>Copies the GameObject with its children and components into the active scene as "name(Clone)".</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.CloneTree(null);
            copy.name = original.name + "(Clone)";
            copy._scene = SceneManager.GetActiveScene();
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.WakeTree();
            return copy;
        }

        /// <summary>
        /// Destruction happens at once in this stub, so the object compares equal to null straight
        /// after the call. Unity waits until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;

            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform._children.ToList()) Destroy(child.gameObject);
                foreach (Component component in gameObject._components.ToList()) Destroy(component);
                gameObject.transform.parent?._children.Remove(gameObject.transform);
            }
            else if (obj is Component component)
            {
                if (component._awoken) Simulation.Send(component, "OnDestroy");
                component.gameObject?._components.Remove(component);
            }

            obj._destroyed = true;
            s_live.Remove(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = GameObjectOf(target);
            // This stub moves the root of whatever hierarchy the target is in. Unity only accepts
            // root GameObjects, or components on them, and otherwise logs a warning and does
            // nothing.
            if (gameObject != null) gameObject.transform.root.gameObject._scene = SceneManager.DontDestroyOnLoadScene;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>Active objects in loaded scenes only; prefab assets and inactive objects are skipped.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return s_live.OfType<T>().Where(o =>
            {
                GameObject gameObject = GameObjectOf(o);
                return gameObject != null && gameObject.scene.IsValid() && gameObject.activeInHierarchy;
            }).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Scene _scene;
        private bool _activeSelf = true;

        public GameObject(string name) : this(name, SceneManager.GetActiveScene())
        {
        }

        /// <summary>A default scene makes a prefab asset.</summary>
        internal GameObject(string name, Scene scene)
        {
            this.name = name;
            _scene = scene;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public Scene scene => transform.root.gameObject._scene;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake can result from activating here. Unity also sends OnEnable or OnDisable to
        /// the hierarchy's behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            _activeSelf = value;
            WakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (scene.IsValid() && activeInHierarchy) Wake(component);
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(_components.OfType<T>());
            foreach (Transform child in transform._children) child.gameObject.Collect(found, includeInactive);
        }

        private void Attach(Component component)
        {
            component._gameObject = this;
            _components.Add(component);
        }

        /// <summary>Runs Awake on every behaviour of this hierarchy that is in a scene, active and not yet awake.</summary>
        internal void WakeTree()
        {
            if (!scene.IsValid() || !activeInHierarchy) return;
            foreach (Component component in _components.ToList()) Wake(component);
            foreach (Transform child in transform._children.ToList()) child.gameObject.WakeTree();
        }

        private static void Wake(Component component)
        {
            if (!(component is MonoBehaviour) || component._awoken || component._destroyed) return;
            component._awoken = true;
            Simulation.Send(component, "Awake");
        }

        internal GameObject CloneTree(Transform parent)
        {
            GameObject copy = new GameObject(name, default(Scene)) { _activeSelf = _activeSelf };
            copy.transform._localPosition = transform._localPosition;
            copy.transform._localRotation = transform._localRotation;
            if (parent != null)
            {
                copy.transform._parent = parent;
                parent._children.Add(copy.transform);
            }

            foreach (Component component in _components)
            {
                if (component is Transform) continue;
                Component clone = (Component)Activator.CreateInstance(component.GetType(), true);
                // Field values are copied from the component's own class down to (not including) Component.
                for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        // Every instance field is copied as it stands, private and non-serialized
                        // ones included, and references keep pointing at the source's objects.
                        // Unity copies only serialized fields and remaps references inside the
                        // cloned hierarchy onto the clones.
                        field.SetValue(clone, field.GetValue(component));
                    }
                }

                copy.Attach(clone);
            }

            foreach (Transform child in transform._children) child.gameObject.CloneTree(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken;
        internal bool _started;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        /// <summary>Setting the parent keeps the world position and rotation.</summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 worldPosition = position;
                Quaternion worldRotation = rotation;
                _parent?._children.Remove(this);
                _parent = value;
                _parent?._children.Add(this);
                position = worldPosition;
                rotation = worldRotation;
                gameObject.WakeTree();
            }
        }

        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.position + _parent.rotation * _localPosition;
            set => _localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == parent) return true;
            }

            return false;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A bare flag in this stub: changing it sends no OnEnable or OnDisable, which Unity does.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Simulation.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine._done = true;
        }
    }
}
