// Stand-in for the Unity engine: the members MamagenLoader and its host call, with no rendering and no frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object obj)
        {
            return (object)obj != null && !obj.destroyed;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Unlike Unity, which clones every component and works for any Object, this copy keeps
            // only names, active flags and the child hierarchy, and its cast fails for anything
            // but a GameObject.
            var copy = Copy((GameObject)(object)original);
            copy.transform.parent = parent;
            return (T)(object)copy;
        }

        private static GameObject Copy(GameObject original)
        {
            var copy = new GameObject(original.name);
            copy.SetActive(original.activeSelf);
            foreach (var child in original.transform.children)
            {
                Copy(child.gameObject).transform.parent = copy.transform;
            }
            return copy;
        }

        // The engine takes a destroyed object out of the scene at the end of the frame; here it is at once.
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.parent = null;
            }
        }

        // Runs a message such as Awake or Start where the object's class declares it.
        internal void SendMessage(string methodName)
        {
            // Unity's SendMessage goes to every component of a GameObject; this one runs the
            // method on this object alone and does nothing when it is missing.
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject() : this(null) { }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        // As the engine before the first frame: Awake, then Start.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.SendMessage("Awake");
            component.SendMessage("Start");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeSelf)
            {
                return;
            }
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public Transform transform
        {
            get { return gameObject.transform; }
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        private Transform parentTransform;

        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            // Only Awake is run here; Unity also runs OnEnable on a new ScriptableObject.
            instance.SendMessage("Awake");
            return instance;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Shader : Object { }

    public class Mesh : Object { }

    public class Sprite : Object { }

    public class AnimationCurve { }

    public struct Vector3
    {
        public static Vector3 zero => new Vector3();
    }

    // A bundle here is text, one asset path a line; each asset it holds is a blank object named by its file.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        private string[] paths;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var text = new StreamReader(stream).ReadToEnd();
            return new AssetBundle { paths = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) };
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            var key = Key(name);
            var path = paths.FirstOrDefault(p => Key(p) == key || Key(Path.GetFileName(p)) == key);
            if (path == null)
            {
                return null;
            }
            if (!assets.TryGetValue(path, out var asset))
            {
                assets[path] = asset = Activator.CreateInstance<T>();
                asset.name = Path.GetFileNameWithoutExtension(path);
            }
            return (T)asset;
        }

        private static string Key(string path)
        {
            return path.Replace('\\', '/').ToLowerInvariant();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
