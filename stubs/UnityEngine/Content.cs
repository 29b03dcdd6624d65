// Stand-in for the content Unity would load (the scene, prefabs and assets): built from Content.json beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class Content
    {
        private static JObject file;
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();

        private static JObject File => file ??= JObject.Load(new JsonTextReader(new StringReader(
            System.IO.File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Content.json")))) { DateParseHandling = DateParseHandling.None });

        public static void LoadScene()
        {
            foreach (JObject entry in File["scene"])
            {
                var root = new GameObject((string)entry["type"]);
                // Each root is built inactive, so Awake and OnEnable run only once its fields and
                // children are set, as when Unity loads a scene.
                root.SetActive(false);
                Build(root, entry);
                root.SetActive(true);
            }
        }

        internal static bool Has(object key) => key is string address && File["assets"]?[address] != null;

        internal static Object Asset(string address)
        {
            if (Assets.TryGetValue(address, out Object cached) && cached != null) return cached;
            if (File["assets"]?[address] is not JObject entry) return null;
            Type type = FindType((string)entry["type"]);
            Object asset;
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                GameObject prefab = EngineLoop.NewAsset(address.Substring(address.LastIndexOf('/') + 1));
                Build(prefab, entry);
                asset = prefab;
            }
            else
            {
                asset = Blank(type, address);
                if (entry["data"] is JToken data) JsonUtility.FromJsonOverwrite(data.ToString(Formatting.None), asset);
            }
            return Assets[address] = asset;
        }

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType)
                 && !(t.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(t)); t = t.BaseType)
                chain.Insert(0, t);
            return chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))));
        }

        private static void Build(GameObject go, JObject entry)
        {
            Type type = FindType((string)entry["type"]);
            if (type != typeof(GameObject))
            {
                Component root = go.AddComponent(type);
                if (entry["fields"] is JObject fields)
                    foreach (JProperty value in fields.Properties())
                    {
                        FieldInfo field = SerializedFields(type).FirstOrDefault(f => f.Name == value.Name)
                            ?? throw new InvalidOperationException($"{type.Name} has no serialized field '{value.Name}'.");
                        field.SetValue(root, typeof(Object).IsAssignableFrom(field.FieldType)
                            ? Reference((string)value.Value, field.FieldType)
                            : value.Value.ToObject(field.FieldType));
                    }
                Wire(root);
            }
            if (entry["children"] is not JObject children) return;
            foreach (JProperty child in children.Properties())
            {
                Transform at = go.transform;
                foreach (string name in child.Name.Split('/', StringSplitOptions.RemoveEmptyEntries))
                    at = Child(at, name) ?? NewChild(name, at).transform;
                foreach (string name in Strings(child.Value["components"]))
                    Wire(at.gameObject.AddComponent(FindType(name)));
                for (int i = 0; i < ((int?)child.Value["count"] ?? 0); i++)
                    NewChild(i.ToString(), at);
                foreach (string name in Strings(child.Value["holds"]))
                    (Find(at == go.transform ? at : at.parent, name) ?? Find(go.transform, name)
                        ?? throw new InvalidOperationException($"No object '{name}' under '{go.name}'.")).SetParent(at, false);
            }
        }

        private static void Wire(Component component)
        {
            foreach (FieldInfo field in SerializedFields(component.GetType()))
            {
                Type type = field.FieldType;
                if (!typeof(Object).IsAssignableFrom(type) || field.GetValue(component) as Object != null) continue;
                Component existing = typeof(Component).IsAssignableFrom(type) && !typeof(Transform).IsAssignableFrom(type)
                    ? component.gameObject.GetComponent(type) : null;
                field.SetValue(component, existing != null ? existing : Create(field.Name, type, component.transform));
            }
        }

        private static Object Create(string name, Type type, Transform parent)
        {
            if (type != typeof(GameObject) && !typeof(Component).IsAssignableFrom(type)) return Blank(type, name);
            GameObject child = NewChild(name, parent);
            if (type == typeof(GameObject)) return child;
            if (typeof(Transform).IsAssignableFrom(type)) return child.transform;
            Component component = child.AddComponent(type);
            Wire(component);
            return component;
        }

        private static Object Reference(string address, Type type)
        {
            Object asset = Asset(address) ?? throw new InvalidOperationException($"Content.json has no asset '{address}'.");
            if (type.IsInstanceOfType(asset)) return asset;
            var prefab = (GameObject)asset;
            return typeof(Transform).IsAssignableFrom(type) ? prefab.transform : prefab.GetComponent(type);
        }

        private static Object Blank(Type type, string name)
        {
            Object asset = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type) : (Object)Activator.CreateInstance(type, true);
            asset.name = name;
            return asset;
        }

        private static GameObject NewChild(string name, Transform parent)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            return child;
        }

        private static Transform Child(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
                if (parent.GetChild(i).name == name) return parent.GetChild(i);
            return null;
        }

        private static Transform Find(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name) return child;
                if (Find(child, name) is Transform found) return found;
            }
            return null;
        }

        private static IEnumerable<string> Strings(JToken token) => token?.Values<string>() ?? Enumerable.Empty<string>();

        private static Type FindType(string name)
        {
            if (Types.TryGetValue(name, out Type type)) return type;
            type = AllTypes().FirstOrDefault(t => t.Name == name || t.FullName == name)
                ?? throw new InvalidOperationException($"Content.json names an unknown type '{name}'.");
            return Types[name] = type;
        }

        private static IEnumerable<Type> AllTypes()
        {
            Assembly project = Assembly.Load("Assembly-CSharp");
            return new[] { project, typeof(Object).Assembly }.Concat(AppDomain.CurrentDomain.GetAssemblies())
                .Distinct().SelectMany(LoadableTypes).Where(t => typeof(Object).IsAssignableFrom(t));
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception) { return exception.Types.Where(t => t != null); }
        }
    }
}
