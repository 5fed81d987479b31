// The start: reads one command a line from standard input, carries it out, runs one frame, then prints
// the window's controls as the plugin drew them in that frame.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Unity.Netcode;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Each input line is one command. A successful command is followed by one frame and a print of
    /// the GUI controls; a failed one prints "error:" and runs no frame.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Game.Boot();
            // One frame runs before any input, so the first command acts on a world that has
            // already had a frame.
            Simulation.RunFrame();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with "#" are skipped without echo and without a
                // frame.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);

                // Splitting at the first space only: "type hello world" gives "type" and "hello
                // world", so the text keeps its inner spaces.
                string[] parts = line.Split(' ', 2);
                string argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                // "quit" leaves the loop, which then unloads the plugin.
                if (parts[0] == "quit") break;

                try
                {
                    Run(parts[0], argument);
                }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException || ex is InvalidCastException)
                {
                    Console.WriteLine("error: " + ex.Message);
                    continue;
                }

                Simulation.RunFrame();
                PrintControls();
            }

            Game.UnloadPlugin();
        }

        private static void Run(string command, string argument)
        {
            // Too few words make args[n] throw IndexOutOfRangeException, which Main reports; "move
            // 3 4" fails on args[2].
            string[] args = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (command)
            {
                case "host": Game.HostLobby(); break;
                case "start":
                    if (Game.Progression == null) throw new ArgumentException("host first");
                    Game.StartLevel();
                    break;
                case "end":
                    if (Game.Progression == null) throw new ArgumentException("host first");
                    Game.EndGame();
                    break;
                // Case-insensitive: "key f1" gives KeyCode.F1, and an unknown name throws
                // ArgumentException.
                case "key": Simulation.PressKey(Enum.Parse<KeyCode>(argument, true)); break;
                // The number is the one PrintControls shows after "#".
                case "click": Simulation.Click(int.Parse(argument)); break;
                case "type": Simulation.TypeText(argument); break;
                case "wait": Simulation.Run(Number(argument)); break;
                case "set": Set(args[0], args[1]); break;
                case "move":
                    if (Game.Player == null) throw new ArgumentException("no local player");
                    Game.Move(Number(args[0]), Number(args[1]), Number(args[2]));
                    break;
                case "nest": Game.AddNest(Number(args[0]), Number(args[1])); break;
                case "objects": PrintObjects(); break;
                default: throw new ArgumentException("unknown command: " + command);
            }
        }

        /// <summary>
        /// Invariant culture, so "1.5" parses the same whatever the machine's locale is.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>Changes a setting by section and key, as a configuration manager does.</summary>
        private static void Set(string name, string value)
        {
            // The split is at the first dot: "General.Speed" gives section "General" and key
            // "Speed"; a name with no dot, or one starting with a dot, counts as unknown.
            int dot = name.IndexOf('.');
            ConfigEntryBase entry = dot > 0 ? Game.Plugin.Config[name.Substring(0, dot), name.Substring(dot + 1)] : null;
            if (entry == null) throw new ArgumentException("unknown setting: " + name);
            // A value that does not parse throws from here and is reported by Main.
            entry.SetSerializedValue(value);
        }

        private static void PrintObjects()
        {
            Console.WriteLine("time " + Time.timeAsDouble.ToString("0.##", CultureInfo.InvariantCulture) + " s");
            // Only root objects that belong to a valid scene are listed; objects with no scene are
            // dropped.
            foreach (GameObject gameObject in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.scene.IsValid() && g.transform.parent == null))
            {
                string text = gameObject.name + " " + gameObject.transform.position;
                // This searches children, inactive ones included, so an object whose NetworkObject
                // sits on a child is still reported as spawned.
                NetworkObject networkObject = gameObject.GetComponentInChildren<NetworkObject>(true);
                if (networkObject != null && networkObject.IsSpawned) text += " spawned";
                Rigidbody body = gameObject.GetComponent<Rigidbody>();
                if (body != null && body.isKinematic) text += " kinematic";
                Bee bee = gameObject.GetComponent<Bee>();
                if (bee != null) text += " target " + (bee.Target == null ? "none" : bee.Target.gameObject.name);
                Seagull seagull = gameObject.GetComponent<Seagull>();
                if (seagull != null)
                {
                    text += " nest " + (seagull.CurrentNest == null ? "none" : seagull.CurrentNest.name + " " + seagull.CurrentNest.transform.position);
                    // This time is on the same clock as the time printed first, so the two can be
                    // compared.
                    text += ", next change at " + seagull.NextTimeChangeNest.ToString("0.##", CultureInfo.InvariantCulture) + " s";
                }

                Console.WriteLine("  " + text);
            }
        }

        /// <summary>Buttons and fields numbered as Simulation.Click takes them; identical labels in a row printed once.</summary>
        private static void PrintControls()
        {
            string lastLabel = null;
            foreach (GuiControl control in Simulation.Controls)
            {
                if (control.Kind == GuiControlKind.Label)
                {
                    if (control.Text != lastLabel) Console.WriteLine("  label \"" + control.Text + "\"");
                    lastLabel = control.Text;
                    continue;
                }

                // A button or field resets lastLabel, so a label repeated after a control prints
                // again; the labels A, A, B in a row print A then B.
                lastLabel = null;
                string kind = control.Kind == GuiControlKind.Button ? "button" : "field";
                Console.WriteLine("  #" + control.Number + " " + kind + " \"" + control.Text + "\"" + (control.Enabled ? string.Empty : " [disabled]"));
            }
        }
    }
}
