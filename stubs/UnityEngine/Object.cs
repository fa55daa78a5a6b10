// Stand-in for the Unity engine: objects, game objects, components and their messages (Awake, OnEnable, Update, LateUpdate).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool m_destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool Alive(Object o) => (object)o != null && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) && Alive(b) ? ReferenceEquals(a, b) : Alive(a) == Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;

        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++_nextId;
            return copy;
        }

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj != null) PlayerLoop.PendingDestroy.Add(obj);
        }

        /// <summary>
        /// Does nothing in this stub; Unity keeps the target's root object alive when another scene
        /// loads, and this stub loads no scenes.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>Copies <paramref name="original"/> placed at <paramref name="position"/> before its components wake.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, null, position);

        /// <summary>
        /// worldPositionStays is ignored here, so the copy keeps the original's position; in Unity,
        /// false keeps the copy's local position relative to the new parent instead.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Instantiate(original, parent);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, (Vector3?)null);

        private static T Instantiate<T>(T original, Transform parent, Vector3? position) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject copy = GameObject.Copy(source, parent, position);
            if (original is GameObject) return (T)(Object)copy;
            return (T)(Object)copy.m_components[source.m_components.IndexOf((Component)(Object)original)];
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T self) found.Add(self);
                foreach (Component c in go.m_components) if (c is T t && c) found.Add(t);
            }
            return found.ToArray();
        }

        /// <summary>
        /// sortMode is ignored, and results come in the order the objects were registered; Unity
        /// sorts them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transform = Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            Attach((Component)Activator.CreateInstance(transform));
            All.Add(this);
            foreach (Type type in components) if (type != transform) AddComponent(type);
        }

        private GameObject(bool copy) { All.Add(this); }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Always the default scene, whose IsValid is false in this stub; Unity gives the scene
        /// that holds the object.
        /// </summary>
        public SceneManagement.Scene scene => default;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only behaviours not yet awake get Awake and OnEnable here; unlike Unity, turning an
        /// object on again sends no OnEnable, and turning it off sends no OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (activeInHierarchy) Wake(this);
        }

        private void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            Attach(component);
            if (activeInHierarchy) Wake(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (type.IsInstanceOfType(c) && c) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in m_components) if (c is T t && c) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            foreach (GameObject go in Hierarchy(this))
                if (includeInactive || go.activeInHierarchy) found.AddRange(go.GetComponents<T>());
            return found.ToArray();
        }

        internal static List<GameObject> Hierarchy(GameObject root)
        {
            var list = new List<GameObject> { root };
            for (int i = 0; i < list.Count; i++)
                foreach (Transform child in list[i].transform.m_children) list.Add(child.gameObject);
            return list;
        }

        /// <summary>Runs Awake, then OnEnable, on the components not yet awake under an active object.</summary>
        private static void Wake(GameObject root)
        {
            foreach (GameObject go in Hierarchy(root))
                if (go.activeInHierarchy)
                    foreach (Component c in go.m_components.ToArray()) Wake(c);
        }

        private static void Wake(Component c)
        {
            if (c is not MonoBehaviour behaviour || behaviour.m_awake || !behaviour) return;
            behaviour.m_awake = true;
            PlayerLoop.Send(behaviour, "Awake");
            if (behaviour.enabled) PlayerLoop.Send(behaviour, "OnEnable");
        }

        /// <summary>Copies a hierarchy with its components, pointing references inside it at the copies.</summary>
        internal static GameObject Copy(GameObject source, Transform parent, Vector3? position = null)
        {
            var map = new Dictionary<Object, Object>();
            var copies = new List<GameObject>();
            foreach (GameObject go in Hierarchy(source))
            {
                var copy = new GameObject(true) { name = go.name, _activeSelf = go._activeSelf, hideFlags = go.hideFlags };
                map[go] = copy;
                copies.Add(copy);
                foreach (Component c in go.m_components)
                {
                    // MemberwiseClone copies every field, private ones too, and leaves lists and
                    // other referenced objects shared with the original, apart from the Object
                    // references remapped below; Unity copies only serialized fields and gives the
                    // copy its own lists.
                    var clone = (Component)c.CloneShallow();
                    if (clone is MonoBehaviour mb) mb.m_awake = false;
                    copy.Attach(clone);
                    map[c] = clone;
                }
            }
            foreach (GameObject copy in copies)
                foreach (Component c in copy.m_components)
                {
                    if (c is Transform t) t.m_children = t.m_children.ConvertAll(child => (Transform)map[child]);
                    for (Type type = c.GetType(); type != typeof(Object); type = type.BaseType)
                        foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (field.GetValue(c) is Events.UnityEventBase unityEvent)
                                field.SetValue(c, Activator.CreateInstance(unityEvent.GetType())); // runtime listeners stay with the original
                            else if (field.Name != "m_gameObject" && field.GetValue(c) is Object target && map.TryGetValue(target, out Object mapped))
                                field.SetValue(c, mapped);
                }
            GameObject root = copies[0];
            root.name = source.name + "(Clone)";
            root.transform.m_parent = null;
            if (parent != null) root.transform.SetParent(parent);
            if (position.HasValue) root.transform.position = position.Value;
            if (root.activeInHierarchy) Wake(root);
            return root;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public new string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null) return found;
                }
            return default;
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 position { get; set; }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value);
        }

        /// <summary>
        /// Returns the vector unchanged; Unity applies the transform's rotation and scale.
        /// </summary>
        public Vector3 TransformVector(Vector3 vector) => vector;
        /// <summary>
        /// Only subtracts the position; Unity also undoes rotation and scale.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;

        public void SetParent(Transform value)
        {
            m_parent?.m_children.Remove(this);
            m_parent = value;
            value?.m_children.Add(this);
        }
    }

    /// <summary>A UI rectangle: its size and anchored position; world corners are its rect around the transform's position.</summary>
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>
        /// The size here is sizeDelta alone; Unity adds the anchors' spread times the parent's
        /// size, so the two agree only while anchorMin equals anchorMax.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public Vector2 offsetMin
        {
            get => anchoredPosition - sizeDelta * pivot;
            set
            {
                Vector2 delta = value - offsetMin;
                sizeDelta -= delta;
                anchoredPosition += delta * new Vector2(1f - pivot.x, 1f - pivot.y);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + sizeDelta * new Vector2(1f - pivot.x, 1f - pivot.y);
            set
            {
                Vector2 delta = value - offsetMax;
                sizeDelta += delta;
                anchoredPosition += delta * pivot;
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);

        /// <summary>Bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = position + new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = position + new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = position + new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = position + new Vector3(r.xMax, r.yMin, 0f);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool m_awake;

        public bool enabled
        {
            get => _enabled;
            // Disabling sends no OnDisable here, unlike Unity.
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (value && m_awake && gameObject.activeInHierarchy) PlayerLoop.Send((MonoBehaviour)this, "OnEnable");
            }
        }

        public bool isActiveAndEnabled => _enabled && m_awake && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var coroutine = new Coroutine { Owner = this, Routine = routine };
            PlayerLoop.Resume(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal System.Collections.IEnumerator Routine;
    }

    public sealed class WaitForEndOfFrame { }

    /// <summary>
    /// The host's frame: <see cref="Step"/> advances time, runs Update on active behaviours, resumes coroutines,
    /// runs LateUpdate, resumes those waiting for the end of the frame and removes destroyed objects.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static List<Coroutine> _nextFrame = new List<Coroutine>();
        private static List<Coroutine> _endOfFrame = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(message + " of " + type.Name + " failed: " + e.InnerException); }
        }

        internal static void Resume(Coroutine coroutine)
        {
            if (!coroutine.Owner || !coroutine.Owner.gameObject.activeInHierarchy) return;
            bool more;
            try { more = coroutine.Routine.MoveNext(); }
            catch (Exception e) { Console.Error.WriteLine("Coroutine failed: " + e); return; }
            // Any yielded value but WaitForEndOfFrame, including another IEnumerator, resumes on
            // the next Step; Unity runs a yielded IEnumerator as a nested coroutine before
            // resuming this one.
            if (more) (coroutine.Routine.Current is WaitForEndOfFrame ? _endOfFrame : _nextFrame).Add(coroutine);
        }

        /// <summary>Steps one frame of <paramref name="seconds"/> of unscaled time.</summary>
        public static void Step(float seconds = 0.02f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Input.NextFrame();
            // No Start message is ever sent here; Unity calls Start once before a behaviour's
            // first Update.
            foreach (GameObject go in GameObject.All.ToArray())
                if (go && go.activeInHierarchy)
                    foreach (Component c in go.m_components.ToArray())
                        if (c is MonoBehaviour mb && mb && mb.isActiveAndEnabled) Send(mb, "Update");
            List<Coroutine> resume = _nextFrame;
            _nextFrame = new List<Coroutine>();
            resume.ForEach(Resume);
            foreach (GameObject go in GameObject.All.ToArray())
                if (go && go.activeInHierarchy)
                    foreach (Component c in go.m_components.ToArray())
                        if (c is MonoBehaviour mb && mb && mb.isActiveAndEnabled) Send(mb, "LateUpdate");
            resume = _endOfFrame;
            _endOfFrame = new List<Coroutine>();
            resume.ForEach(Resume);
            // Destruction here sends neither OnDisable nor OnDestroy, which Unity calls on the
            // destroyed behaviours.
            foreach (Object obj in PendingDestroy.ToArray())
            {
                if (obj is GameObject go)
                {
                    go.transform.SetParent(null);
                    foreach (GameObject dead in GameObject.Hierarchy(go))
                    {
                        dead.m_destroyed = true;
                        dead.m_components.ForEach(c => c.m_destroyed = true);
                        GameObject.All.Remove(dead);
                    }
                }
                else if (obj is Component c && !(c is Transform))
                {
                    c.m_destroyed = true;
                    c.gameObject.m_components.Remove(c);
                }
                else obj.m_destroyed = true;
            }
            PendingDestroy.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => null;
        public bool IsValid() => false;
    }
}
