// The host side of the stand-in (no real counterpart): what the game engine does around the plug-in — stepping
// frames (Time, Update/LateUpdate on live enabled behaviours, then deferred destroys) and quitting.
using System.Linq;
using UnityEngine;

namespace StandIn
{
    public static partial class Host
    {
        /// <summary>One frame: advance Time, Start (once) and Update, then LateUpdate, on live enabled behaviours; then the deferred destroys.</summary>
        public static void Frame(float deltaSeconds = 1f / 30)
        {
            Time.Advance(deltaSeconds);
            var behaviours = UnityEngine.Object.All.OfType<MonoBehaviour>().Where(b => b.owner != null).ToArray();
            foreach (var b in behaviours)
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.started) { b.started = true; b.Call("Start"); if (!b.isActiveAndEnabled) continue; }
                b.Call("Update");
            }
            foreach (var b in behaviours) if (b.isActiveAndEnabled && b.started) b.Call("LateUpdate");
            UnityEngine.Object.FlushDestroys();
        }

        public static void Frames(int count, float deltaSeconds = 1f / 30) { for (var i = 0; i < count; i++) Frame(deltaSeconds); }

        /// <summary>The application quits: OnApplicationQuit on live behaviours, then Application.quitting.</summary>
        public static void Quit()
        {
            foreach (var b in UnityEngine.Object.All.OfType<MonoBehaviour>().ToArray()) if (b.owner != null && !b.destroyed) b.Call("OnApplicationQuit");
            Application.RaiseQuitting();
        }

        /// <summary>Where Application.persistentDataPath points (the save folder).</summary>
        public static string PersistentDataPath { get => Application.persistentDataPath; set => Application.persistentDataPath = value; }
    }
}
