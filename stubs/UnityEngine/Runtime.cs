// Stand-in for Unity's runtime services: Time, Input and KeyCode, Cursor, Screen, coroutines,
// Resources, SceneManager and UnityAction. Time and input advance with Simulation's frame loop.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public static class Time
    {
        public static double timeAsDouble { get; internal set; }
        public static float unscaledTime => (float)timeAsDouble;
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        /// <summary>True in the frame after Simulation.PressKey.</summary>
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        public static void ResetInputAxes() => s_down.Clear();

        internal static void BeginFrame()
        {
            s_down.Clear();
            s_down.UnionWith(s_pressed);
            s_pressed.Clear();
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, whereas Unity reports the real screen or window
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal IEnumerator _routine;
        internal int _readyFrame;
        internal double _readyTime;
        internal bool _done;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: assets, scene objects and inactive ones alike.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int _handle;

        public string name { get; internal set; }

        public bool IsValid() => _handle != 0;
    }

    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public static class SceneManager
    {
        private static int s_lastHandle = 1;
        private static Scene s_active = new Scene { _handle = 1, name = "Startup" };
        internal static readonly Scene DontDestroyOnLoadScene = new Scene { _handle = -1, name = "DontDestroyOnLoad" };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => s_active;

        /// <summary>
        /// Destroys the active scene's objects (not those kept by DontDestroyOnLoad), raises sceneUnloaded,
        /// builds the new scene with the builder registered in Simulation, then raises sceneLoaded.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            Scene old = s_active;
            foreach (GameObject root in Object.s_live.OfType<GameObject>().Where(g => g.transform.parent == null && g._scene._handle == old._handle).ToList())
            {
                Object.Destroy(root);
            }

            sceneUnloaded?.Invoke(old);
            // This stub switches scenes and builds the new one at once, inside the call; Unity
            // finishes a LoadScene in the next frame.
            s_active = new Scene { _handle = ++s_lastHandle, name = sceneName };
            Simulation.BuildScene(sceneName);
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            sceneLoaded = null;
            sceneUnloaded = null;
            s_active = new Scene { _handle = ++s_lastHandle, name = "Startup" };
        }
    }
}
