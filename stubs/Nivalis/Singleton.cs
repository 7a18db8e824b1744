// Stand-in for the game's Nivalis.Singleton<T> (a manager behaviour with one live instance), used by most parts.
using UnityEngine;

namespace Nivalis
{
    public partial class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T instance;
        /// <summary>The live instance in the scene (inactive ones included), or null.</summary>
        public static T Instance => instance != null ? instance : instance = FindObjectOfType<T>(true);
        public static bool InstanceExist() => Instance != null;
    }
}
