// Stand-in for the Unity engine's object model: Object, GameObject, components, Transform and RectTransform.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int s_NextId;
        private readonly int m_Id = Interlocked.Increment(ref s_NextId);
        private string m_Name = string.Empty;
        internal bool destroyed;

        public string name
        {
            get => this is Component c ? c.gameObject.name : m_Name;
            set { if (this is Component c) c.gameObject.name = value; else m_Name = value; }
        }

        // Unity's null: a destroyed object equals null and converts to false.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other) || other is null && destroyed;
        public override int GetHashCode() => m_Id;

        public static void Destroy(Object obj) { if (obj) EngineLoop.PendingDestroy.Add(obj); }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Lifecycle.Clone(original, parent, worldPositionStays);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool assetRoot, dying;
        private bool m_Active = true;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new RectTransform { go = this });
            EngineLoop.Objects.Add(this);
        }

        public Transform transform => components[0] as Transform;
        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && (transform.parentT is null || transform.parentT.gameObject.activeInHierarchy);

        internal bool IsAsset
        {
            get
            {
                Transform t = transform;
                while (t.parentT is not null) t = t.parentT;
                return t.go.assetRoot;
            }
        }

        // Receives messages: in a scene, active in its hierarchy, not being destroyed.
        internal bool Live => !destroyed && !dying && activeInHierarchy && !IsAsset;

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool was = Live;
            m_Active = value;
            Lifecycle.LiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(require.type) == null) AddComponent(require.type);
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null)
            {
                Debug.LogError($"Can't add component '{type.Name}' to {name} because it already has one.");
                return null;
            }
            Component component = Lifecycle.Create(this, type);
            if (component is MonoBehaviour behaviour) Lifecycle.Wake(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive).ToArray();

        private IEnumerable<T> InChildren<T>(bool includeInactive) =>
            includeInactive || activeInHierarchy ? Tree(includeInactive).SelectMany(g => g.components).OfType<T>() : Enumerable.Empty<T>();

        // This object and its descendants, depth first; inactive branches skipped unless asked for.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                if (includeInactive || child.go.m_Active)
                    foreach (GameObject g in child.go.Tree(includeInactive)) yield return g;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledSelf = true;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (this is MonoBehaviour behaviour) Lifecycle.EnabledChanged(behaviour);
            }
        }

        public bool isActiveAndEnabled => this is MonoBehaviour behaviour ? behaviour.enableSent : enabledSelf && go.Live;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enableSent, started;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here, while Unity's CreateInstance also calls Awake and
        /// OnEnable on the new instance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => parentT is null ? m_LocalPosition : parentT.ToWorld(m_LocalPosition);
            set => m_LocalPosition = parentT is null ? value : parentT.ToLocal(value);
        }

        public Quaternion rotation
        {
            get => parentT is null ? m_LocalRotation : parentT.rotation * m_LocalRotation;
            set => m_LocalRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT is null ? m_LocalScale : Vector3.Scale(parentT.lossyScale, m_LocalScale);
        public Vector3 forward => rotation * Vector3.forward;

        private Vector3 ToWorld(Vector3 point)
        {
            Vector3 p = m_LocalRotation * Vector3.Scale(m_LocalScale, point) + m_LocalPosition;
            return parentT is null ? p : parentT.ToWorld(p);
        }

        private Vector3 ToLocal(Vector3 point)
        {
            Vector3 p = Quaternion.Inverse(m_LocalRotation) * ((parentT is null ? point : parentT.ToLocal(point)) - m_LocalPosition);
            return Vector3.Scale(Inverse(m_LocalScale), p);
        }

        private static Vector3 Inverse(Vector3 s) =>
            new Vector3(s.x == 0f ? 0f : 1f / s.x, s.y == 0f ? 0f : 1f / s.y, s.z == 0f ? 0f : 1f / s.z);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => m_LocalRotation *= Quaternion.Euler(xAngle, yAngle, zAngle);

        /// <summary>
        /// The parent is read-only in this stub, while Unity's setter reparents the transform the
        /// same way as SetParent(value, true).
        /// </summary>
        public Transform parent { get => parentT; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetAsFirstSibling() { if (parentT is null) return; parentT.children.Remove(this); parentT.children.Insert(0, this); }
        public void SetAsLastSibling() { if (parentT is null) return; parentT.children.Remove(this); parentT.children.Add(this); }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.parentT)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>
        /// Only direct children with an exactly matching name are found here, while Unity's Find
        /// also accepts a slash-separated path to reach deeper descendants.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            bool was = go.Live;
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            Attach(parent);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                m_LocalScale = parentT is null ? s : Vector3.Scale(s, Inverse(parentT.lossyScale));
            }
            Lifecycle.LiveChanged(go, was);
        }

        internal void Attach(Transform parent)
        {
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
        }

        internal virtual void CopyFrom(Transform source)
        {
            m_LocalPosition = source.m_LocalPosition;
            m_LocalRotation = source.m_LocalRotation;
            m_LocalScale = source.m_LocalScale;
        }
    }

    // Every GameObject's transform; the rect of a root is the screen.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Scale(sizeDelta, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 parentSize = parentT is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
                Vector2 size = Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        internal override void CopyFrom(Transform source)
        {
            base.CopyFrom(source);
            if (source is not RectTransform r) return;
            anchorMin = r.anchorMin;
            anchorMax = r.anchorMax;
            anchoredPosition = r.anchoredPosition;
            sizeDelta = r.sizeDelta;
            pivot = r.pivot;
        }
    }
}
