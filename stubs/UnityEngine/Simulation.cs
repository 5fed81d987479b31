// Stand-in only: the driver that the host and the tests use in place of Unity's player loop. It runs
// frames (Start, Update, coroutines, OnGUI on active behaviours), presses keys, queues a click or
// typed text for the GUI, reads the controls drawn in the last frame, loads scenes through registered
// builders, makes prefab assets and clears the world.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Simulation
    {
        public const float FrameSeconds = 1f / 60f;

        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<string, Action> s_sceneBuilders = new Dictionary<string, Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static List<GuiControl> s_lastControls = new List<GuiControl>();
        private static int s_frame;

        /// <summary>The controls drawn by the last frame's OnGUI pass.</summary>
        public static IReadOnlyList<GuiControl> Controls => s_lastControls;

        public static void RunFrame(float seconds = FrameSeconds)
        {
            s_frame++;
            Time.deltaTime = seconds;
            Time.timeAsDouble += seconds;
            Input.BeginFrame();

            foreach (MonoBehaviour behaviour in Running())
            {
                if (!behaviour._started)
                {
                    behaviour._started = true;
                    Send(behaviour, "Start");
                }

                if (IsRunning(behaviour)) Send(behaviour, "Update");
            }

            foreach (Coroutine routine in s_coroutines.ToList())
            {
                if (routine._done || routine._owner == null) s_coroutines.Remove(routine);
                else if (s_frame >= routine._readyFrame && Time.timeAsDouble >= routine._readyTime) Step(routine);
            }

            GUI.BeginPass();
            foreach (MonoBehaviour behaviour in Running()) Send(behaviour, "OnGUI");
            GUI.EndPass();
            s_lastControls = GUI.s_drawn;
        }

        /// <summary>Runs frames of FrameSeconds for that much game time.</summary>
        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameSeconds);
            for (int i = 0; i < frames; i++) RunFrame();
        }

        public static void PressKey(KeyCode key) => Input.s_pressed.Add(key);

        /// <summary>Clicks the button with that number (as in GuiControl.Number) in the next frame.</summary>
        public static void Click(int number) => GUI.s_pendingClick = number;

        /// <summary>The next TextField returns this text.</summary>
        public static void TypeText(string text) => GUI.s_pendingText = text ?? string.Empty;

        public static void RegisterScene(string sceneName, Action build) => s_sceneBuilders[sceneName] = build;

        /// <summary>A GameObject that is a prefab asset: outside every scene, its behaviours never run.</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name, default(Scene));

        /// <summary>Destroys every object without messages and resets time, input, cursor, GUI and scenes.</summary>
        public static void Reset()
        {
            foreach (Object obj in Object.s_live) obj._destroyed = true;
            Object.s_live.Clear();
            s_coroutines.Clear();
            s_sceneBuilders.Clear();
            s_lastControls = new List<GuiControl>();
            Time.timeAsDouble = 0;
            Input.s_pressed.Clear();
            Input.s_down.Clear();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            GUI.s_pendingClick = 0;
            GUI.s_pendingText = null;
            SceneManager.Reset();
        }

        internal static void BuildScene(string sceneName)
        {
            if (s_sceneBuilders.TryGetValue(sceneName, out Action build)) build();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { _owner = owner, _routine = routine };
            s_coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        /// <summary>Runs the routine to its next yield: null resumes next frame, WaitForSeconds after that much game time.</summary>
        private static void Step(Coroutine coroutine)
        {
            try
            {
                if (!coroutine._routine.MoveNext())
                {
                    coroutine._done = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                coroutine._done = true;
                ReportException(coroutine._owner, "coroutine", ex);
                return;
            }

            coroutine._readyFrame = s_frame + 1;
            coroutine._readyTime = coroutine._routine.Current is WaitForSeconds wait ? Time.timeAsDouble + wait._seconds : 0;
        }

        /// <summary>Calls a message method (public or private, declared anywhere in the class chain) as Unity does.</summary>
        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                s_messages[(type, message)] = method;
            }

            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                ReportException(target, message, ex.InnerException);
            }
        }

        /// <summary>As in Unity, an exception in a message is logged and the loop goes on.</summary>
        private static void ReportException(Component target, string message, Exception ex)
        {
            Console.WriteLine("[Error  :  Unity] " + target.GetType().Name + "." + message + ": " + ex.GetType().Name + ": " + ex.Message);
        }

        private static List<MonoBehaviour> Running() => Object.s_live.OfType<MonoBehaviour>().Where(IsRunning).ToList();

        private static bool IsRunning(MonoBehaviour behaviour)
        {
            return !behaviour._destroyed && behaviour._awoken && behaviour.enabled && behaviour.gameObject.activeInHierarchy && behaviour.gameObject.scene.IsValid();
        }
    }
}
