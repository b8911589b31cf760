/*
 * Runs the built host as a child process for the tests. Each start writes the command script into
 * one game folder, runs the host under dotnet there and keeps all of its standard output. The
 * folder outlives every Again call, so config, scenes and screenshots that one start writes are
 * seen by the next. After cuts that output at each echoed "> " prompt to get one command's
 * printout, and Scene parses a scene printout into object lines, transforms and component
 * key=value fields. Near compares floats and vectors within a tolerance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ThumbnailStudio.Tests
{
    /// <summary>
    /// Runs the built host in a fresh game folder with a command script, as a game start does,
    /// and reads what it prints.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Either the folder passed in or a new temporary folder with the "ts-" prefix; nothing
        /// here deletes it.
        /// </summary>
        public string Dir { get; }
        /// <summary>
        /// Holds the standard output of the latest start only; each Again replaces it, so After,
        /// Screen and Scene read just that start.
        /// </summary>
        public string Output { get; private set; } = "";

        public Host(string dir = null)
        {
            Dir = dir ?? Directory.CreateTempSubdirectory("ts-").FullName;
        }

        private static string HostDll
        {
            get
            {
                // tests/ThumbnailStudio.Tests/bin/<Config>/net10.0 → the host built in the same configuration.
                var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
                // TrimEnd drops the trailing separator of the base directory, so that bin names
                // the framework folder itself and Parent is the configuration folder.
                string config = bin.Parent.Name;
                // From tests/ThumbnailStudio.Tests/bin/<Config>/net10.0, five Parents (config,
                // bin, project, tests, root) reach the repository root.
                string root = bin.Parent.Parent.Parent.Parent.Parent.FullName;
                return Path.Combine(root, "stubs", "Host", "bin", config, "net10.0", "Host.dll");
            }
        }

        /// <summary>
        /// One start in a new temporary folder; the options go to the host after the script name,
        /// as in "--screen", "720x1280".
        /// </summary>
        public static Host Run(string script, params string[] options) => new Host().Again(script, options);

        /// <summary>A fresh game folder holding a saved scene file, before any start.</summary>
        public static Host WithScene(string name, string json)
        {
            var h = new Host();
            // A fresh temporary folder has no scene folder yet, so it is created here, ahead of
            // the first start that lists it.
            Directory.CreateDirectory(h.SceneFolder);
            File.WriteAllText(Path.Combine(h.SceneFolder, name + ".json"), json);
            return h;
        }

        /// <summary>
        /// Where saved scenes live inside the game folder; tests read and plant .json files here.
        /// </summary>
        public string SceneFolder => Path.Combine(Dir, "BepInEx", "config", "ThumbnailStudio", "Scenes");

        /// <summary>Another start in the same game folder.</summary>
        public Host Again(string script, params string[] options)
        {
            // Carriage returns are removed and a final quit is appended, so every script ends the
            // host; the host gets the file name relative to its working folder.
            File.WriteAllText(Path.Combine(Dir, "script.txt"), script.Replace("\r", "") + "\nquit\n");
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(HostDll);
            psi.ArgumentList.Add("script.txt");
            foreach (string o in options) psi.ArgumentList.Add(o);
            // The user's Pictures folder is inside the game folder for the test.
            psi.Environment["HOME"] = Dir;
            // With these removed, the host cannot take config or Pictures locations from the
            // tester's own environment, only from HOME.
            psi.Environment.Remove("XDG_CONFIG_HOME");
            psi.Environment.Remove("XDG_PICTURES_DIR");
            using Process p = Process.Start(psi);
            // Stderr is read on a task while stdout is read to its end, so neither pipe can fill
            // up and stall the child while the other is being drained.
            var err = p.StandardError.ReadToEndAsync();
            Output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(120000), "host timed out");
            // A nonzero exit fails the test, with both streams as the message.
            Assert.True(p.ExitCode == 0, Output + err.Result);
            return this;
        }

        /// <summary>What the Nth run of a command (1-based) printed.</summary>
        public string After(string command, int nth = 1)
        {
            // Splitting at each line that starts with "> " gives one part per echoed command.
            // Example: "> scene\nA\n> screen\nB\n" splits into "", "scene\nA\n" and "screen\nB\n",
            // and After("screen") returns "B\n".
            var parts = Regex.Split(Output, "^> ", RegexOptions.Multiline);
            // The command must fill its whole echoed line, so "gui Save" does not match "gui Save
            // current shot"; nth counts only runs of that exact command, and a missing run throws
            // with the full output.
            return parts.Where(p => p.StartsWith(command + "\n")).Skip(nth - 1).Select(p => p.Substring(command.Length + 1)).FirstOrDefault()
                ?? throw new InvalidOperationException("no output of " + command + " #" + nth + " in:\n" + Output);
        }

        public string Screen(int nth = 1) => After("screen", nth);
        public Scene Scene(int nth = 1) => new Scene(After("scene", nth));
    }

    /// <summary>The host's scene printout: one line an object, its components indented under it.</summary>
    public sealed class Scene
    {
        public string Text { get; }

        public Scene(string text) { Text = text; }

        /// <summary>
        /// The lazy path stops at the first state word followed by the rest of the pattern; flags
        /// are zero or more of " hidden" and " kept", and the layer is optional. Example: "Cube
        /// active kept pos (1, 2, 3) rot (0, 0, 0) scale (1, 1, 1) layer 3" gives path Cube, flags
        /// " kept" and layer 3. Indented component lines lack the state and pos fields and never
        /// match.
        /// </summary>
        private static readonly Regex ObjectLine = new Regex(@"^(?<path>.+?) (?<state>active|inactive|inactive-parent)(?<flags>( hidden| kept)*) pos (?<pos>\(.*?\)) rot (?<rot>\(.*?\)) scale (?<scale>\(.*?\))( layer (?<layer>\d+))?$");

        /// <summary>
        /// Recomputed on every enumeration from Text; objects that share a path, such as copies,
        /// each appear.
        /// </summary>
        public IEnumerable<Match> Objects => Text.Split('\n').Select(l => ObjectLine.Match(l)).Where(m => m.Success);

        /// <summary>
        /// Returns the first object with exactly that path and throws when there is none; to count
        /// duplicates, filter Objects instead.
        /// </summary>
        public Match Object(string path) =>
            Objects.FirstOrDefault(m => m.Groups["path"].Value == path) ?? throw new InvalidOperationException("no object " + path + " in:\n" + Text);

        public bool Has(string path) => Objects.Any(m => m.Groups["path"].Value == path);

        public float[] Pos(string path) => Vec(Object(path).Groups["pos"].Value);
        public float[] Rot(string path) => Vec(Object(path).Groups["rot"].Value);
        public float[] Scale(string path) => Vec(Object(path).Groups["scale"].Value);

        /// <summary>The line of that component under that object.</summary>
        public string Component(string path, string type)
        {
            string[] lines = Text.Split('\n');
            // Finds the first object line with that path, then scans only the lines indented under
            // it; the scan ends at the first line without two leading spaces, which is the next
            // object.
            int i = Array.FindIndex(lines, l => ObjectLine.Match(l) is var m && m.Success && m.Groups["path"].Value == path);
            if (i < 0) throw new InvalidOperationException("no object " + path + " in:\n" + Text);
            for (i++; i < lines.Length && lines[i].StartsWith("  "); i++)
                if (lines[i].StartsWith("  " + type + " ") || lines[i] == "  " + type) return lines[i];
            throw new InvalidOperationException("no " + type + " on " + path);
        }

        public string Value(string path, string type, string key)
        {
            // Takes the text after " key=" up to the next " word=" or the end of the line, so
            // values with spaces stay whole. Example: in "  Critter enabled=False speed=0.6
            // turn=20", the key speed gives "0.6", and colorFilter gives the whole "RGBA(0.5, 1,
            // 1, 1)".
            Match m = Regex.Match(Component(path, type), @" " + Regex.Escape(key) + @"=(.*?)(?= [\w.]+=|$)");
            if (!m.Success) throw new InvalidOperationException("no " + key + " in " + Component(path, type));
            return m.Groups[1].Value;
        }

        /// <summary>
        /// Parsed with the invariant culture, so "0.6" reads the same on any machine locale.
        /// </summary>
        public float Float(string path, string type, string key) => float.Parse(Value(path, type, key), CultureInfo.InvariantCulture);
        public float[] Vector(string path, string type, string key) => Vec(Value(path, type, key));

        /// <summary>A whole line of the printout that starts so (the time, cursor and shader lines).</summary>
        public string Line(string start) => Text.Split('\n').First(l => l.StartsWith(start));

        /// <summary>
        /// Pulls every signed decimal out of the text in order: "(1.24, -0.3, 4.548)" gives [1.24,
        /// -0.3, 4.548]. Exponents and plus signs are not matched.
        /// </summary>
        public static float[] Vec(string s) =>
            Regex.Matches(s, @"-?\d+(\.\d+)?").Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>The path of the first object whose path starts so.</summary>
        public string Find(string start) => Objects.Select(m => m.Groups["path"].Value).First(p => p.StartsWith(start));
    }

    public static class Near
    {
        /// <summary>
        /// Euclidean distance over a's length, so b must be at least as long as a.
        /// </summary>
        public static float Distance(float[] a, float[] b) =>
            (float)Math.Sqrt(Enumerable.Range(0, a.Length).Sum(i => (a[i] - b[i]) * (a[i] - b[i])));

        /// <summary>
        /// The tolerance is inclusive, 0.01 by default.
        /// </summary>
        public static void Equal(float expected, float actual, float tolerance = 0.01f) =>
            Assert.True(Math.Abs(expected - actual) <= tolerance, $"expected {expected} but was {actual}");

        public static void Equal(float[] expected, float[] actual, float tolerance = 0.01f)
        {
            // Lengths must match before any component is compared; a failure message shows both
            // whole vectors.
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
                Assert.True(Math.Abs(expected[i] - actual[i]) <= tolerance, $"expected ({string.Join(", ", expected)}) but was ({string.Join(", ", actual)})");
        }
    }
}
