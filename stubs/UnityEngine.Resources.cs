// Stand-in for Unity's Resources folder and its prefabs (UnityEngine).
//
// A prefab file (Resources/<path>.prefab) and a Player scene are JSON. A prefab is one object, a
// scene an array of root objects. An object:
//   { "name": "Panel", "active": true, "components": [ ... ], "children": [ ...objects ] }
// "active" may be left out (true). A component names its type (the class name; UI types by their
// short name) and sets fields or properties by name:
//   { "type": "Text", "text": "Hello", "color": [255, 255, 255, 255] }
// A field of an object or component type takes a path of names from a root of the same file, '/'
// between ("Canvas/Panel/Title"); an array field takes a list of them. Colors are [r, g, b, a], vectors
// [x, y]. A Button's "onClick" is a list of calls on components of the same file:
//   "onClick": [ { "on": "Canvas", "call": "MainScript.PinCodeUpdate", "arg": "0" } ]
// where "arg" (optional) is converted to the method's parameter type, an object type taking a path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine.UI;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>The Resources folder; set by the host.</summary>
        public static string folder = "Resources";

        public static Object Load(string path) => Load<Object>(path);

        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(folder, path);
            Object found = null;
            if ((typeof(T) == typeof(Object) || typeof(T) == typeof(GameObject)) && File.Exists(file + ".prefab"))
            {
                found = Prefab.Load(file + ".prefab").Single();
                ((GameObject)found).isAsset = true;
            }
            else if (File.Exists(file + ".png") && !typeof(T).IsAssignableFrom(typeof(TextAsset)))
            {
                var tex = new Texture2D(2, 2) { name = Path.GetFileName(path) };
                tex.LoadImage(File.ReadAllBytes(file + ".png"));
                found = typeof(T) == typeof(Sprite) ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2()) : tex;
            }
            else if (File.Exists(file + ".txt") || File.Exists(file + ".xml"))
                found = new TextAsset { name = path, text = File.ReadAllText(File.Exists(file + ".txt") ? file + ".txt" : file + ".xml") };
            return found as T;
        }

        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true };
    }

    public static class Prefab
    {
        /// <summary>Builds the root objects of a prefab or scene file; no Awake runs yet.</summary>
        public static List<GameObject> Load(string file)
        {
            JsonElement doc = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            var roots = new List<GameObject>();
            var pending = new List<Action>();
            PlayerLoop.Loading = true;
            try
            {
                foreach (JsonElement e in doc.ValueKind == JsonValueKind.Array ? doc.EnumerateArray().ToArray() : new[] { doc })
                    roots.Add(Build(e, null, pending));
                GameObject Find(string p)
                {
                    string[] parts = p.Split('/', 2);
                    GameObject r = roots.First(g => g.name == parts[0]);
                    return parts.Length == 1 ? r : r.transform.Find(parts[1])?.gameObject
                        ?? throw new InvalidDataException(file + ": no object " + p);
                }
                resolve = Find;
                pending.ForEach(a => a());
            }
            finally { PlayerLoop.Loading = false; }
            return roots;
        }

        [ThreadStatic] private static Func<string, GameObject> resolve;

        private static GameObject Build(JsonElement e, GameObject parent, List<Action> pending)
        {
            var go = new GameObject(e.GetProperty("name").GetString());
            if (e.TryGetProperty("active", out JsonElement a)) go.active = a.GetBoolean();
            if (parent != null) go.transform.SetParent(parent.transform, false);
            if (e.TryGetProperty("components", out JsonElement comps))
                foreach (JsonElement c in comps.EnumerateArray())
                {
                    string typeName = c.GetProperty("type").GetString();
                    Component comp = typeName == "RectTransform" ? go.transform : go.AddComponent(FindType(typeName));
                    foreach (JsonProperty p in c.EnumerateObject().Where(p => p.Name != "type"))
                    {
                        JsonProperty prop = p;
                        pending.Add(() => Set(comp, prop.Name, prop.Value));
                    }
                }
            if (e.TryGetProperty("children", out JsonElement children))
                foreach (JsonElement ch in children.EnumerateArray()) Build(ch, go, pending);
            return go;
        }

        private static Type FindType(string name) => PlayerLoop.FindType(name, typeof(Component));

        private static void Set(Component comp, string field, JsonElement v)
        {
            if (comp is Button b && field == "onClick")
            {
                foreach (JsonElement call in v.EnumerateArray())
                {
                    string name = call.GetProperty("call").GetString(), type = name.Substring(0, name.LastIndexOf('.'));
                    Component target = resolve(call.GetProperty("on").GetString()).GetComponent(FindType(type));
                    MethodInfo m = target.GetType().GetMethod(name.Substring(type.Length + 1)) ?? throw new MissingMethodException(name);
                    ParameterInfo[] ps = m.GetParameters();
                    object arg = ps.Length == 0 ? null
                        : call.TryGetProperty("arg", out JsonElement av) ? Convert(av, ps[0].ParameterType) : ps[0].DefaultValue;
                    b.onClick.calls.Add((target, m, arg));
                }
                return;
            }
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = comp.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, all | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(comp, Convert(v, f.FieldType)); return; }
            }
            throw new MissingFieldException(comp.GetType().Name, field);
        }

        private static object Convert(JsonElement v, Type t)
        {
            if (t == typeof(GameObject)) return resolve(v.GetString());
            if (typeof(Component).IsAssignableFrom(t)) return resolve(v.GetString()).GetComponent(t);
            if (t.IsArray)
            {
                JsonElement[] items = v.EnumerateArray().ToArray();
                Array arr = Array.CreateInstance(t.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++) arr.SetValue(Convert(items[i], t.GetElementType()), i);
                return arr;
            }
            if (t == typeof(Color32))
            {
                byte[] c = v.EnumerateArray().Select(x => x.GetByte()).ToArray();
                return new Color32(c[0], c[1], c[2], c[3]);
            }
            if (t == typeof(Vector2))
            {
                float[] c = v.EnumerateArray().Select(x => x.GetSingle()).ToArray();
                return new Vector2(c[0], c[1]);
            }
            if (t == typeof(Sprite) || t == typeof(Texture)) return t == typeof(Sprite) ? Resources.Load<Sprite>(v.GetString()) : Resources.Load<Texture>(v.GetString());
            if (t.IsEnum) return Enum.Parse(t, v.GetString());
            string s = v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            return System.Convert.ChangeType(s, t, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
