// Stand-in for UnityEngine's Resources/AssetBundle/Addressables and SceneManager (the real engine can't be had here).
// The game's assets can't be had: an asset asked for by key is a plain new object of the asked type, named after the key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)AddressableAssets.Addressables.Load(path, typeof(T));
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Frames.Find<T>(true).ToArray();
    }

    public class AssetBundle : Object
    {
        // Unity's bundle format can't be read here; loading fails the way a bad file does.
        public static AssetBundle LoadFromFile(string path) => null;
        /// <summary>
        /// This always gives null, and GetAllAssetNames always gives an empty array, whatever the
        /// bundle holds.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => null;
        public string[] GetAllAssetNames() => new string[0];
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        internal static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        // Lets the game's stand-ins supply an asset for a key (return null for the plain default).
        public static Func<string, Type, Object> Provider;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) => new AsyncOperationHandle<T>((T)(object)Load(key.ToString(), typeof(T)));

        internal static Object Load(string key, Type type)
        {
            if (cache.TryGetValue((key, type), out var o) && o) return o;
            var name = Path.GetFileNameWithoutExtension(key.Replace('\\', '/').Split('/').Last());
            o = Provider?.Invoke(key, type) ?? Make(type, name);
            return cache[(key, type)] = o;
        }

        static Object Make(Type type, string name)
        {
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                var g = new GameObject(name) { isAsset = true };
                return type == typeof(GameObject) ? g : g.GetComponent(type) ?? g.AddComponent(type);
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var s = ScriptableObject.CreateInstance(type); s.name = name; return s;
            }
            Object obj;
            if (type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                obj = (Object)Activator.CreateInstance(type, true);
            else
            {
                var ctor = type.GetConstructors().OrderBy(c => c.GetParameters().Length).First();
                obj = (Object)ctor.Invoke(ctor.GetParameters().Select(p => p.ParameterType == typeof(int) ? 1 :
                    p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray());
            }
            obj.name = name;
            return obj;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        readonly TObject result;
        public AsyncOperationHandle(TObject result) { this.result = result; }
        public TObject Result => result;
        public bool IsDone => true;
        public AsyncOperationStatus Status => result != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public TObject WaitForCompletion() => result;
        public event Action<AsyncOperationHandle<TObject>> Completed { add => value(this); remove { } }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string PrimaryKey { get; }
        string InternalId { get; }
        Type ResourceType { get; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; }
        internal Scene(string name) { this.name = name; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene("");
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;

        // Single-mode load: every scene object goes except those kept with DontDestroyOnLoad.
        public static void LoadScene(string sceneName)
        {
            foreach (var g in Frames.objects.ToArray())
                if (!g.destroyed && !g.persistent && !g.isAsset && g.transform.parentT is null) Frames.DestroyNow(g);
            var old = active;
            active = new Scene(sceneName);
            activeSceneChanged?.Invoke(old, active);
        }

        internal static void Clear() => active = new Scene("");
    }
}
