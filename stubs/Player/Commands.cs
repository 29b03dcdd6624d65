// Stand-in for the Unity player: turns typed command lines into input, UI events and printed state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public sealed class Commands
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private Vector2 lastPointer;

    public bool QuitRequested { get; private set; }
    public double WaitUntil { get; private set; }

    public void Run(string line, double now)
    {
        var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        try
        {
            Execute(words, line, now);
        }
        catch (Exception e)
        {
            Console.WriteLine("! " + line.Trim() + ": " + e.Message);
        }
    }

    private void Execute(string[] w, string line, double now)
    {
        switch (w[0])
        {
            case "click":
                {
                    // Unlike Unity, where a button is clicked through the EventSystem at a pointer
                    // position and onClick.Invoke() runs even on a non-interactable button, this
                    // stub finds the button by the end of its scene path. It refuses an inactive
                    // or non-interactable button and invokes onClick directly.
                    var button = Find<Button>(w[1]);
                    if (button == null) return;
                    if (!button.isActiveAndEnabled || !button.interactable) Console.WriteLine("! " + PathOf(button.transform) + " is not interactable");
                    else Raise(() => button.onClick.Invoke());
                    return;
                }
            case "type":
                {
                    var input = Find<InputField>(w[1]);
                    if (input == null) return;
                    if (!input.isActiveAndEnabled || !input.interactable) { Console.WriteLine("! " + PathOf(input.transform) + " is not interactable"); return; }
                    var text = RestAfter(line, 2);
                    // Unity raises onEndEdit only when editing ends, never from assigning text;
                    // this stub raises it right after setting the text.
                    Raise(() => input.text = text);
                    Raise(() => input.onEndEdit.Invoke(input.text));
                    return;
                }
            case "key": Input.SetKeyDown(Enum.Parse<KeyCode>(w[1], true)); return;
            case "button": Input.SetButtonDown(RestAfter(line, 1)); return;
            case "axis": Input.SetAxis(string.Join(" ", w, 1, w.Length - 2), Float(w[^1])); return;
            case "mouse": Input.SetMouseButton(int.Parse(w[1], Inv), Down(w[2])); return;
            case "touch":
                Input.AddTouch(new Touch { fingerId = int.Parse(w[1], Inv), phase = Enum.Parse<TouchPhase>(w[2], true), position = new Vector2(Float(w[3]), Float(w[4])) });
                return;
            case "pointer": Pointer(w); return;
            case "pause": EngineLoop.SendApplicationPause(bool.Parse(w[1])); return;
            case "screen":
                {
                    int width = int.Parse(w[1], Inv), height = int.Parse(w[2], Inv);
                    Screen.SetSize(width, height);
                    Screen.SetSafeArea(w.Length >= 7 ? new Rect(Float(w[3]), Float(w[4]), Float(w[5]), Float(w[6])) : new Rect(0, 0, width, height));
                    return;
                }
            case "wait": WaitUntil = now + double.Parse(w[1], Inv); return;
            case "show": Show(); return;
            case "inspect": Inspect(w[1]); return;
            case "globals": Globals(); return;
            case "quit": QuitRequested = true; return;
            default: Console.WriteLine("! unknown command: " + w[0]); return;
        }
    }

    private void Pointer(string[] w)
    {
        var position = new Vector2(Float(w[3]), Float(w[4]));
        var delta = w.Length >= 7 ? new Vector2(Float(w[5]), Float(w[6]))
            : w[1] == "drag" ? new Vector2(position.x - lastPointer.x, position.y - lastPointer.y) : new Vector2(0, 0);
        lastPointer = position;
        // Unlike Unity, whose input module picks the target of pointer events by raycast from the
        // pointer position, this stub sends them to the handlers on the object named by path; the
        // position only fills the event data.
        var data = new PointerEventData(EventSystem.current) { position = position, delta = delta, pointerId = 0 };
        switch (w[1])
        {
            case "down": Send<IPointerDownHandler>(w[2], h => h.OnPointerDown(data)); return;
            case "drag": Send<IDragHandler>(w[2], h => h.OnDrag(data)); return;
            case "up": Send<IPointerUpHandler>(w[2], h => h.OnPointerUp(data)); return;
            default: Console.WriteLine("! pointer takes down, drag or up"); return;
        }
    }

    private static void Send<T>(string path, Action<T> call)
    {
        var target = Find<T>(path);
        if (target == null) return;
        foreach (var handler in ((Component)(object)target).GetComponents<Component>().OfType<T>())
            if (!(handler is Behaviour b) || b.isActiveAndEnabled) Raise(() => call(handler));
    }

    private static void Raise(Action action)
    {
        try { action(); }
        catch (Exception e) { Debug.LogException(e); }
    }

    private static void Show()
    {
        var any = false;
        foreach (var t in Hierarchy())
            foreach (var c in t.GetComponents<Component>())
            {
                string item = c switch
                {
                    Text x when x.isActiveAndEnabled => "text   " + PathOf(t) + " " + Quote(x.text),
                    TMP_Text x when x.isActiveAndEnabled => "text   " + PathOf(t) + " " + Quote(x.text),
                    InputField x when x.isActiveAndEnabled => "input  " + PathOf(t) + " " + Quote(x.text),
                    Button x when x.isActiveAndEnabled => "button " + PathOf(t) + (x.interactable ? " (clickable)" : " (not interactable)"),
                    _ => null
                };
                if (item == null) continue;
                Console.WriteLine("= " + item);
                any = true;
            }
        if (!any) Console.WriteLine("= no active UI");
    }

    private static void Inspect(string path)
    {
        var t = Find<Transform>(path);
        if (t == null) return;
        Console.WriteLine("= path " + PathOf(t));
        Console.WriteLine("= active " + Format(t.gameObject.activeInHierarchy) + " (self " + Format(t.gameObject.activeSelf) + ")");
        Console.WriteLine("= position " + Format(t.position));
        Console.WriteLine("= rotation " + Format(t.rotation.eulerAngles));
        foreach (var c in t.GetComponents<Component>())
        {
            var values = new List<string>();
            foreach (var p in c.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length > 0 || !p.CanRead || IsObjectPlumbing(p.DeclaringType)) continue;
                try { values.Add(p.Name + "=" + Format(p.GetValue(c))); } catch { }
            }
            foreach (var f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (!IsObjectPlumbing(f.DeclaringType)) values.Add(f.Name + "=" + Format(f.GetValue(c)));
            Console.WriteLine("= " + c.GetType().Name + ": " + string.Join("; ", values));
        }
    }

    private static void Globals()
    {
        foreach (var p in typeof(RenderSettings).GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
            if (!p.CanRead) continue;
            try { Console.WriteLine("= RenderSettings." + p.Name + " " + Format(p.GetValue(null))); } catch { }
        }
        foreach (var g in Shader.Globals.OrderBy(g => g.Key, StringComparer.Ordinal))
            Console.WriteLine("= Shader." + g.Key + " " + Format(g.Value));
    }

    private static bool IsObjectPlumbing(Type declaring) => declaring == typeof(Object) || declaring == typeof(Component);

    // The first active scene object, in hierarchy order, whose path ends with PATH and that has a T.
    private static T Find<T>(string path)
    {
        var matches = Hierarchy().Where(t => EndsWith(PathOf(t), path)).ToList();
        if (matches.Count == 0) { Console.WriteLine("! no active object matches " + path); return default; }
        foreach (var t in matches)
        {
            var found = t.GetComponents<Component>().OfType<T>().FirstOrDefault();
            if (found != null) return found;
        }
        Console.WriteLine("! " + PathOf(matches[0]) + " has no " + typeof(T).Name);
        return default;
    }

    private static bool EndsWith(string full, string path) => full == path || full.EndsWith("/" + path, StringComparison.Ordinal);

    private static IEnumerable<Transform> Hierarchy() =>
        EngineLoop.SceneObjects.Where(g => g != null && g.transform.parent == null).ToList()
            .SelectMany(g => g.GetComponentsInChildren<Transform>(true))
            .Where(t => t != null && t.gameObject.activeInHierarchy);

    private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

    private static string RestAfter(string line, int words)
    {
        var rest = line.TrimStart();
        for (var i = 0; i < words; i++)
        {
            var space = rest.IndexOfAny(new[] { ' ', '\t' });
            rest = space < 0 ? string.Empty : rest.Substring(space + 1).TrimStart(' ', '\t');
        }
        return rest.TrimEnd('\r');
    }

    private static float Float(string s) => float.Parse(s, Inv);

    private static bool Down(string s) => s switch { "down" => true, "up" => false, _ => throw new FormatException("expected down or up") };

    private static string Quote(string s) => s == null ? "null" : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "") + "\"";

    private static string Format(object value, int depth = 0)
    {
        switch (value)
        {
            case null: return "null";
            case Object o: return o == null ? "null" : o.name;
            case string s: return Quote(s);
            case bool b: return b ? "true" : "false";
            case IFormattable f when value.GetType().IsPrimitive || value is decimal || value is Enum: return f.ToString(null, Inv);
            case IEnumerable e: return "[" + string.Join(", ", e.Cast<object>().Select(x => Format(x, depth + 1))) + "]";
        }
        var type = value.GetType();
        if (type.IsValueType && depth < 2 && type.GetMethod("ToString", Type.EmptyTypes).DeclaringType == typeof(ValueType))
            return "{" + string.Join(", ", type.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.Name + "=" + Format(f.GetValue(value), depth + 1))) + "}";
        return Convert.ToString(value, Inv);
    }
}
