// The host's part (a stand-in for the game's executable, not the game): it sets the game folder,
// the screen and the room, starts the game's run, loads the plug-in through the chainloader, then
// reads commands, one a line, and runs frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace Host
{
    /// <summary>
    /// Drives the game by hand: it reads --screen WxH, --players a,b and --airport from the
    /// arguments, joins the room, starts the run and plays one frame before the plug-in is loaded,
    /// then reads commands, one a line, from a script file or from standard input. Each command
    /// sets input, queues a GUI action, calls an RPC or prints state, and then one frame runs. The
    /// exceptions are quit, frames, key, click and unknown verbs, which run their own frames or
    /// none. A command that throws prints its message, and reading goes on.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            string script = null;
            var players = new List<string>();
            bool airport = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--screen")
                {
                    string[] wh = args[++i].Split('x');
                    Screen.width = int.Parse(wh[0]);
                    Screen.height = int.Parse(wh[1]);
                }
                else if (args[i] == "--players") players.AddRange(args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries));
                else if (args[i] == "--airport") airport = true;
                else script = args[i];
            }

            PhotonNetwork.JoinRoom("Player", players);
            GameRun.Start(airport);
            // The run has played a frame before the loader comes in.
            EngineLoop.Frame();
            Chainloader.LoadPlugins(Assembly.Load("ThumbnailStudio"));

            using (TextReader input = script != null ? File.OpenText(script) : Console.In)
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    // A typed text keeps its trailing spaces.
                    line = line.TrimStart();
                    if (line.Trim().Length == 0 || line.StartsWith("//")) continue;
                    Console.WriteLine("> " + line);
                    try
                    {
                        if (!Run(line)) break;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("error: " + e.Message);
                    }
                }
            }
            return 0;
        }

        /// <summary>One command, then its frames; false on quit.</summary>
        private static bool Run(string line)
        {
            string verb = Word(ref line);
            switch (verb)
            {
                case "quit": return false;
                case "frames":
                    for (int n = int.Parse(line); n > 0; n--) EngineLoop.Frame();
                    return true;
                case "key":
                    Input.SetKey(Key(line), true);
                    EngineLoop.Frame();
                    Input.SetKey(Key(line), false);
                    return true;
                case "down": Input.SetKey(Key(line), true); break;
                case "up": Input.SetKey(Key(line), false); break;
                case "mouse":
                    Input.SetMousePosition(Float(Word(ref line)), Float(line));
                    break;
                case "click":
                    Input.SetMouseButton(Button(line), true);
                    EngineLoop.Frame();
                    Input.SetMouseButton(Button(line), false);
                    return true;
                case "mdown": Input.SetMouseButton(Button(line), true); break;
                case "mup": Input.SetMouseButton(Button(line), false); break;
                case "look": Input.SetAxes(Float(Word(ref line)), Float(line)); break;
                case "scroll": Input.SetScroll(Float(line)); break;
                case "gui":
                {
                    string text = line.Trim();
                    Imgui.Queue("gui", Target(text, out int nth), nth, null, text);
                    break;
                }
                case "slide":
                case "type":
                {
                    string label = Label(ref line);
                    Imgui.Queue(verb, Target(label, out int nth), nth, line, label);
                    break;
                }
                case "rpc": Rpc(line.Trim()); break;
                case "screen":
                    foreach (string s in Imgui.LastScreen) Console.WriteLine(s);
                    Console.WriteLine("GL primitives: " + GL.primitives);
                    break;
                case "scene": SceneDump.Print(); break;
                default:
                    Console.WriteLine("unknown command: " + verb);
                    return true;
            }
            EngineLoop.Frame();
            return true;
        }

        private static string Word(ref string line)
        {
            line = line.TrimStart();
            int i = line.IndexOf(' ');
            string w = i < 0 ? line : line.Substring(0, i);
            line = i < 0 ? "" : line.Substring(i + 1).TrimStart();
            return w;
        }

        /// <summary>A label in double quotes may hold spaces.</summary>
        private static string Label(ref string line)
        {
            if (!line.StartsWith("\"")) return Word(ref line);
            int end = line.IndexOf('"', 1);
            string label = line.Substring(1, end - 1);
            line = line.Substring(end + 1).TrimStart();
            return label;
        }

        /// <summary>TEXT#N picks the Nth match; without it, the first.</summary>
        private static string Target(string text, out int nth)
        {
            nth = 1;
            int i = text.LastIndexOf('#');
            if (i >= 0 && i < text.Length - 1 && text.Substring(i + 1).All(char.IsDigit))
            {
                nth = int.Parse(text.Substring(i + 1));
                return text.Substring(0, i);
            }
            return text;
        }

        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true);
        private static int Button(string b) => b.Trim().Length == 0 ? 0 : int.Parse(b);
        private static float Float(string s) => float.Parse(s.Trim(), CultureInfo.InvariantCulture);

        /// <summary>A received RPC: the method called by name on the first scene component of that type.</summary>
        private static void Rpc(string line)
        {
            string type = Word(ref line), method = Word(ref line);
            string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Component target = EngineLoop.SceneObjects.ToList().SelectMany(g => g.GetComponents<Component>())
                .FirstOrDefault(c => c.GetType().Name == type);
            if (target == null) { Console.WriteLine("no component: " + type); return; }
            // The method is looked up by name among all instance methods, public or not, of the
            // first scene component whose type name matches, with no PunRPC attribute check. This
            // differs from PUN, which runs an RPC only on methods marked PunRPC on the components
            // of the PhotonView's object the call was sent through.
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) { Console.WriteLine("no method: " + type + "." + method); return; }
            ParameterInfo[] ps = m.GetParameters();
            object[] values = ps.Select((p, i) => i >= args.Length ? p.DefaultValue
                : p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, args[i], true)
                : Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            try { m.Invoke(target, values); }
            catch (TargetInvocationException e) { EngineLoop.LogException(type + "." + method, e.InnerException); }
        }
    }

    /// <summary>The host's printout of the scene: objects, components and their plain values.</summary>
    internal static class SceneDump
    {
        private static readonly Type[] Bases = { typeof(UnityEngine.Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour) };

        public static void Print()
        {
            foreach (GameObject go in EngineLoop.SceneObjects.ToList().Where(g => g.transform.parent == null)) Print(go);
            Console.WriteLine("Time timeScale=" + Num.F(Time.timeScale) + " fixedDeltaTime=" + Num.F(Time.fixedDeltaTime));
            Console.WriteLine("Cursor lockState=" + Cursor.lockState + " visible=" + Cursor.visible);
            Console.WriteLine("Shader globals " + string.Join(" ", Shader.GlobalFloats.Select(g => g.Key + "=" + Num.F(g.Value))));
        }

        private static void Print(GameObject go)
        {
            Transform t = go.transform;
            var sb = new StringBuilder(t.Path);
            sb.Append(go.activeInHierarchy ? " active" : go.activeSelf ? " inactive-parent" : " inactive");
            if ((go.hideFlags & HideFlags.HideInHierarchy) != 0) sb.Append(" hidden");
            if (go.kept) sb.Append(" kept");
            sb.Append(" pos ").Append(t.position).Append(" rot ").Append(t.eulerAngles).Append(" scale ").Append(t.localScale);
            if (go.layer != 0) sb.Append(" layer ").Append(go.layer);
            Console.WriteLine(sb);
            foreach (Component c in go.GetComponents<Component>().Where(c => !(c is Transform)))
            {
                var line = new StringBuilder("  " + c.GetType().Name);
                PropertyInfo enabled = c.GetType().GetProperty("enabled");
                if (enabled != null) line.Append(" enabled=").Append(enabled.GetValue(c));
                Values(c, line, "");
                Console.WriteLine(line);
                if (c is Volume v && v.sharedProfile)
                    foreach (VolumeComponent vc in v.sharedProfile.components)
                    {
                        var l = new StringBuilder("    " + vc.GetType().Name + " active=" + vc.active);
                        foreach (PropertyInfo p in vc.GetType().GetProperties().Where(p => p.DeclaringType == vc.GetType()))
                            l.Append(' ').Append(p.Name).Append('=').Append(p.GetValue(vc));
                        Console.WriteLine(l);
                    }
            }
            foreach (Transform child in Enumerable.Range(0, t.childCount).Select(t.GetChild).ToList()) Print(child.gameObject);
        }

        /// <summary>Own public fields and properties of plain values; a game data object one level down.</summary>
        private static void Values(object o, StringBuilder line, string prefix)
        {
            // An overriding property is printed once, from the most derived type.
            var seen = new HashSet<string>();
            for (Type t = o.GetType(); t != null && !Bases.Contains(t) && t != typeof(object); t = t.BaseType)
            {
                const BindingFlags own = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly;
                var members = t.GetFields(own).Select(f => (f.Name, f.FieldType, (Func<object>)(() => f.GetValue(o))))
                    .Concat(t.GetProperties(own).Where(p => p.GetIndexParameters().Length == 0 && p.CanRead && p.Name != "material" && p.Name != "enabled")
                        .Select(p => (p.Name, p.PropertyType, (Func<object>)(() => p.GetValue(o)))));
                foreach (var (name, type, get) in members.Where(m => seen.Add(m.Name)))
                {
                    object value;
                    try { value = get(); }
                    catch { continue; }
                    if (Plain(type)) line.Append(' ').Append(prefix).Append(name).Append('=').Append(Format(value));
                    else if (prefix.Length == 0 && value != null && type.IsClass && type.Namespace == null && !typeof(UnityEngine.Object).IsAssignableFrom(type)
                        && !typeof(IEnumerable).IsAssignableFrom(type))
                        Values(value, line, name + ".");
                }
            }
        }

        private static bool Plain(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Quaternion)
            || t == typeof(Color) || t == typeof(LayerMask) || t == typeof(Bounds) || (t.IsArray && Plain(t.GetElementType()));

        private static string Format(object v) =>
            v is float f ? Num.F(f)
            : v is Quaternion q ? q.eulerAngles.ToString()
            : v is LayerMask m ? m.value.ToString()
            : v is Bounds b ? "[center " + b.center + " size " + b.size + "]"
            : v is Array a ? "[" + string.Join(", ", a.Cast<object>().Select(Format)) + "]"
            : v?.ToString() ?? "null";
    }
}
