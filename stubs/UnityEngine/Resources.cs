// Stand-in for UnityEngine.Resources: Load is served by the game's assets (GameAssets in the game
// stand-in), FindObjectsOfTypeAll sees every loaded object, in the scene or not.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        // Every live object that is not a GameObject or a component (clips, materials, meshes, ...).
        internal static readonly HashSet<Object> Loaded = new HashSet<Object>();

        public static T Load<T>(string path) where T : Object => GameAssets.Load(path) as T;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll(typeof(T), true).Cast<T>().ToArray();
    }
}
