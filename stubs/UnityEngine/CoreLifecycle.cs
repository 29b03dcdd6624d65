// Stand-in for the Unity engine's object lifecycle: messages sent by reflection, destruction and Instantiate's cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // A message is any method of that name (any visibility, declared on the script or a base class); exceptions are logged.
        internal static void Send(MonoBehaviour behaviour, string message, params object[] args)
        {
            Type type = behaviour.GetType();
            if (!s_Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethods(Declared).FirstOrDefault(m => m.Name == message && !m.IsGenericMethodDefinition && m.GetParameters().Length == args.Length);
                s_Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, args.Length == 0 ? null : args, null); }
            catch (Exception exception) { Debug.LogException(exception, behaviour); }
        }

        internal static Component Create(GameObject go, Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.go = go;
            go.components.Add(component);
            if (component is MonoBehaviour behaviour) EngineLoop.Behaviours.Add(behaviour);
            return component;
        }

        // Awake once, then OnEnable if enabled; every step re-checks, since a message may deactivate or destroy.
        internal static void Wake(MonoBehaviour behaviour)
        {
            if (behaviour.destroyed || !behaviour.go.Live) return;
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.destroyed || !behaviour.go.Live || !behaviour.enabledSelf || behaviour.enableSent) return;
            behaviour.enableSent = true;
            Send(behaviour, "OnEnable");
        }

        private static void Disable(MonoBehaviour behaviour)
        {
            if (!behaviour.enableSent) return;
            behaviour.enableSent = false;
            Send(behaviour, "OnDisable");
        }

        internal static void EnabledChanged(MonoBehaviour behaviour)
        {
            if (!behaviour.awoken || behaviour.destroyed || !behaviour.go.Live) return;
            if (behaviour.enabledSelf) Wake(behaviour);
            else Disable(behaviour);
        }

        internal static void LiveChanged(GameObject go, bool was)
        {
            if (go.Live == was) return;
            if (was) Deactivate(go);
            else Activate(go);
        }

        private static void Activate(GameObject go)
        {
            foreach (Component component in go.components.ToArray())
            {
                if (!go.Live) return;
                if (component is MonoBehaviour behaviour) Wake(behaviour);
            }
            foreach (Transform child in go.transform.children.ToArray())
                if (go.Live && child.go.Live) Activate(child.go);
        }

        private static void Deactivate(GameObject go)
        {
            foreach (Component component in go.components.ToArray())
            {
                if (go.Live) return;
                if (component is MonoBehaviour behaviour) Disable(behaviour);
            }
            foreach (Transform child in go.transform.children.ToArray())
                if (!go.Live && !child.go.Live) Deactivate(child.go);
        }

        // A destroyed hierarchy gets OnDisable, then OnDestroy (where Awake ran), and only then counts as null.
        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.dying) return;
                    GameObject[] tree = go.Tree(true).ToArray();
                    foreach (GameObject g in tree) g.dying = true;
                    MonoBehaviour[] behaviours = tree.SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();
                    foreach (MonoBehaviour behaviour in behaviours) Disable(behaviour);
                    foreach (MonoBehaviour behaviour in behaviours)
                        if (behaviour.awoken && !behaviour.destroyed) Send(behaviour, "OnDestroy");
                    go.transform.Attach(null);
                    foreach (GameObject g in tree)
                    {
                        g.destroyed = true;
                        foreach (Component component in g.components) component.destroyed = true;
                    }
                    break;
                case Transform:
                    Debug.LogError("Can't destroy Transform component of " + obj.name + ".");
                    break;
                case Component component:
                    if (!component.go.components.Remove(component)) return;
                    if (component is MonoBehaviour mono)
                    {
                        Disable(mono);
                        if (mono.awoken) Send(mono, "OnDestroy");
                    }
                    component.destroyed = true;
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        // Instantiate: the whole hierarchy is copied inactive, references inside it are pointed at the copies, then the
        // copy is parented and activated as its original was (Awake and OnEnable run there if it is live).
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.go
                ?? throw new ArgumentException("Only GameObjects and components can be instantiated: " + original.GetType().Name);
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(source, map, true);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component from && from is not Transform) CopyFields(from, (Component)pair.Value, map);
            clone.name = source.name + "(Clone)";
            Transform s = source.transform, t = clone.transform;
            if (worldPositionStays)
            {
                t.localPosition = s.position;
                t.localRotation = s.rotation;
                t.localScale = s.lossyScale;
            }
            t.SetParent(parent, worldPositionStays);
            clone.SetActive(source.activeSelf);
            return map[original];
        }

        // The root stays inactive until Clone has finished, so no message reaches a half-made copy.
        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, bool root)
        {
            var clone = new GameObject(source.name);
            clone.SetActive(!root && source.activeSelf);
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.CopyFrom(source.transform);
            foreach (Component component in source.components)
                if (component is not Transform) map[component] = Create(clone, component.GetType());
            foreach (Transform child in source.transform.children)
                CloneTree(child.go, map, false).transform.Attach(clone.transform);
            return clone;
        }

        // Project scripts copy their serialized fields (others keep their initializers); engine types copy every field.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour behaviour) ((Behaviour)to).enabledSelf = behaviour.enabledSelf;
            IEnumerable<FieldInfo> fields = Content.SerializedFields(from.GetType());
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                if (t.Assembly == typeof(Object).Assembly) fields = fields.Concat(t.GetFields(Declared));
            foreach (FieldInfo field in fields)
                field.SetValue(to, CopyValue(field.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object obj:
                    return map.TryGetValue(obj, out Object clone) ? clone : obj;
                case UnityEventBase:
                    // The clone gets a new, empty event, so listeners set on the original are
                    // lost; Unity's Instantiate instead copies a UnityEvent's serialized
                    // persistent listeners.
                    return Activator.CreateInstance(value.GetType(), true);
                case Array array:
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var items = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) items.Add(CopyValue(item, map));
                    return items;
                default:
                    // Any other value is shared as it is, so a field holding a serializable plain
                    // class points at the original's instance; Unity's Instantiate gives the clone
                    // its own copy.
                    return value;
            }
        }
    }
}
